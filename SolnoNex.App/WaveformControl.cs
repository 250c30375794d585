/*
 * Draws a scrolling chart of recent samples for up to sixteen channels in one of three layouts:
 * stacked rows, one shared overlaid plot, or a single trace with labelled volt and time axes.
 * Callers push samples with Advance or AdvanceSeries, and SetHistoryLength resets every buffer.
 * Each of these calls invalidates the element so WPF calls OnRender, which reads the shared
 * history buffers and activeChannels. OnRender then picks the layout: overlay first, then the
 * single trace when ShowVerticalAxis is set and one channel is active, otherwise stacked rows.
 * Brushes come from resources named GridBrush, WaveBrush, PanelBrush and others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SolnoNex.App;

public sealed class WaveformControl : FrameworkElement
{
    private const int DefaultHistoryLength = 160;
    private int historyLength = DefaultHistoryLength;
    /// <summary>
    /// Sixteen fixed buffers, one per channel. Each always holds exactly historyLength values. NaN
    /// marks a slot with no sample and breaks the drawn line at that point.
    /// </summary>
    private readonly List<double>[] history = Enumerable.Range(0, 16).Select(_ => Enumerable.Repeat(double.NaN, DefaultHistoryLength).ToList()).ToArray();
    private int activeChannels = 12;
    private bool overlayChannels;
    /// <summary>
    /// Trace colour per channel index. Channels beyond the end of this list use the fallback wave
    /// brush.
    /// </summary>
    private IReadOnlyList<Brush> traceBrushes = [];
    public bool AutoScale { get; set; } = true;
    public double Minimum { get; set; } = -10;
    public double Maximum { get; set; } = 10;
    /// <summary>
    /// Per-row fixed ranges, used only by the stacked layout and only while AutoScale is off. Rows
    /// without an entry use Minimum and Maximum.
    /// </summary>
    private IReadOnlyList<(double Minimum, double Maximum)> channelRanges = [];

    public void SetTraceBrushes(IReadOnlyList<Brush> brushes)
    {
        // ToArray takes a copy, so later changes to the caller's list do not alter the colours
        // until this method is called again.
        traceBrushes = brushes.ToArray();
        InvalidateVisual();
    }

    private Brush TraceBrush(int channel, Brush fallback) => channel < traceBrushes.Count ? traceBrushes[channel] : fallback;

    public void SetChannelRanges(IReadOnlyList<(double Minimum, double Maximum)> ranges)
    {
        channelRanges = ranges.ToArray();
        InvalidateVisual();
    }
    public bool OverlayChannels
    {
        get => overlayChannels;
        set { overlayChannels = value; InvalidateVisual(); }
    }
    /// <summary>
    /// Unlike OverlayChannels, these setters do not invalidate, so a change shows on the next
    /// redraw.
    /// </summary>
    public bool ShowVerticalAxis { get; set; }
    public bool RenderAsPoints { get; set; }
    public double SampleRate { get; set; }

    public WaveformControl() => MinHeight = 120;

    public void Advance(IReadOnlyList<double> values)
    {
        // The number of values sets how many channels are shown, clamped to between 1 and 16, so
        // extra values beyond sixteen are ignored.
        activeChannels = Math.Clamp(values.Count, 1, history.Length);
        // Dropping the oldest value before appending keeps each buffer at historyLength while the
        // trace scrolls left by one sample.
        for (var c = 0; c < activeChannels; c++) { history[c].RemoveAt(0); history[c].Add(values[c]); }
        InvalidateVisual();
    }

    public void AdvanceSeries(IReadOnlyList<double> values)
    {
        activeChannels = 1;
        // A batch at least as long as the history replaces it with its newest historyLength
        // values. A shorter batch shifts out the same number of old values, so the length is
        // unchanged.
        if (values.Count >= historyLength)
        {
            history[0].Clear();
            history[0].AddRange(values.Skip(values.Count - historyLength));
        }
        else if (values.Count > 0)
        {
            history[0].RemoveRange(0, values.Count);
            history[0].AddRange(values);
        }
        InvalidateVisual();
    }

    public void SetHistoryLength(int sampleCount)
    {
        // At least one sample. Every buffer, including inactive ones, is rebuilt as all NaN at the
        // new length, so existing data is discarded.
        historyLength = Math.Max(1, sampleCount);
        foreach (var h in history)
        {
            h.Clear();
            h.AddRange(Enumerable.Repeat(double.NaN, historyLength));
        }
        InvalidateVisual();
    }

    public void Clear(int channelCount)
    {
        activeChannels = Math.Clamp(channelCount, 1, history.Length);
        // Keeps the current history length and blanks every slot rather than resizing.
        foreach (var h in history) for (var i = 0; i < h.Count; i++) h[i] = double.NaN;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var grid = (Brush)FindResource("GridBrush"); var wave = (Brush)FindResource("WaveBrush");
        dc.DrawRectangle((Brush)FindResource("PanelBrush"), null, new Rect(RenderSize));
        if (OverlayChannels)
        {
            DrawOverlay(dc, grid, wave);
            return;
        }
        // Overlay takes priority, so the axis view only appears when overlay is off and exactly
        // one channel is active.
        if (ShowVerticalAxis && activeChannels == 1)
        {
            DrawSingleTrace(dc, grid, TraceBrush(0, wave));
            return;
        }
        for (var x = 0; x <= 10; x++) { var px = ActualWidth * x / 10; dc.DrawLine(new Pen(grid, 1), new Point(px, 0), new Point(px, ActualHeight)); }
        // Draws activeChannels + 1 lines, so the top and bottom edges are included along with the
        // borders between rows.
        for (var c = 0; c <= activeChannels; c++) { var py = ActualHeight * c / activeChannels; dc.DrawLine(new Pen(grid, 1), new Point(0, py), new Point(ActualWidth, py)); }
        var rowHeight = ActualHeight / activeChannels;
        var lowest = Minimum; var highest = Maximum;
        if (AutoScale)
        {
            var finite = history.Take(activeChannels).SelectMany(h => h).Where(double.IsFinite).ToArray();
            // Symmetric range about zero with a floor of 1. For example, a largest magnitude of
            // 3.2 gives -3.2 to 3.2, while 0.4 or no finite data gives -1 to 1.
            var peak = Math.Max(1, finite.Select(Math.Abs).DefaultIfEmpty(1).Max());
            // When exactly two channels are active, auto scaling uses a fixed 0 to 5 range instead
            // of the symmetric one.
            lowest = activeChannels == 2 ? 0 : -peak; highest = activeChannels == 2 ? 5 : peak;
        }
        for (var c = 0; c < activeChannels; c++)
        {
            var rowLowest = !AutoScale && c < channelRanges.Count ? channelRanges[c].Minimum : lowest;
            var rowHighest = !AutoScale && c < channelRanges.Count ? channelRanges[c].Maximum : highest;
            // Floor on the span keeps the division finite when a row's range is empty or inverted.
            var span = Math.Max(0.000001, rowHighest - rowLowest);
            var bounds = new Rect(0, c * rowHeight, ActualWidth, rowHeight);
            var geometry = new StreamGeometry(); using (var gc = geometry.Open())
            {
                var started = false;
                for (var i = 0; i < historyLength; i++)
                {
                    var value = history[c][i];
                    // A non-finite sample ends the current figure, so the next finite one begins a
                    // new figure and leaves a gap instead of bridging across.
                    if (!double.IsFinite(value)) { started = false; continue; }
                    // Spreads the samples over the full width. With 160 samples, index 0 sits at
                    // the left edge and index 159 at ActualWidth.
                    var point = new Point(ActualWidth * i / Math.Max(1, historyLength - 1), bounds.Bottom - (value - rowLowest) / span * bounds.Height);
                    if (!started) { gc.BeginFigure(point, false, false); started = true; } else gc.LineTo(point, true, false);
                }
            }
            // Clipping to the row keeps values outside the row's range from drawing into
            // neighbouring rows.
            dc.PushClip(new RectangleGeometry(bounds));
            dc.DrawGeometry(null, new Pen(TraceBrush(c, wave), 1.25), geometry);
            dc.Pop();
        }
    }

    private void DrawOverlay(DrawingContext dc, Brush grid, Brush fallback)
    {
        // Skips drawing when the control is too small to hold the 72 px label margin and the plot.
        if (ActualWidth <= 85 || ActualHeight <= 30) return;
        var plot = new Rect(72, 10, ActualWidth - 80, ActualHeight - 20);
        var minimum = Minimum; var maximum = Maximum;
        if (AutoScale)
        {
            var values = history.Take(activeChannels).SelectMany(h => h).Where(double.IsFinite).ToArray();
            minimum = values.Length == 0 ? -1 : values.Min();
            maximum = values.Length == 0 ? 1 : values.Max();
            // Pads the observed range by 5%, and by at least 0.001 so that a flat signal still has
            // a nonzero span.
            var padding = Math.Max(0.001, (maximum - minimum) * 0.05);
            minimum -= padding; maximum += padding;
        }
        var pen = new Pen(grid, 1);
        var labelBrush = (Brush)FindResource("TextBrush");
        // Auto scale gives five intervals. Fixed scale uses steps of 5 volts when the span exceeds
        // 5, otherwise 1 volt. For example, -10 to 10 gives lines at -10, -5, 0, 5 and 10.
        var step = AutoScale ? (maximum - minimum) / 5 : maximum - minimum > 5 ? 5 : 1;
        // The tiny tolerance lets a gridline that lands on the maximum survive floating-point
        // rounding.
        for (var value = Math.Ceiling(minimum / step) * step; value <= maximum + 0.000000001; value += step)
        {
            var y = plot.Bottom - (value - minimum) / (maximum - minimum) * plot.Height;
            // The line at zero volts gets the muted brush at 1.5 px so it stands out from the
            // grid.
            var axisPen = Math.Abs(value) < 0.000000001 ? new Pen((Brush)FindResource("MutedBrush"), 1.5) : pen;
            dc.DrawLine(axisPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var text = new FormattedText($"{value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)} V", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, labelBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(Math.Max(0, plot.Left - text.Width - 6), y - text.Height / 2));
        }
        for (var x = 0; x <= 10; x++) { var px = plot.Left + plot.Width * x / 10; dc.DrawLine(pen, new Point(px, plot.Top), new Point(px, plot.Bottom)); }
        dc.PushClip(new RectangleGeometry(plot));
        for (var c = 0; c < activeChannels; c++)
        {
            var geometry = new StreamGeometry();
            var started = false;
            using (var gc = geometry.Open())
            {
                for (var i = 0; i < historyLength; i++)
                {
                    var value = history[c][i];
                    if (!double.IsFinite(value)) { started = false; continue; }
                    var point = new Point(plot.Left + plot.Width * i / Math.Max(1, historyLength - 1), plot.Bottom - (value - minimum) / (maximum - minimum) * plot.Height);
                    if (!started) { gc.BeginFigure(point, false, false); started = true; } else gc.LineTo(point, true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(TraceBrush(c, fallback), 1.25), geometry);
        }
        dc.Pop();
    }

    private void DrawSingleTrace(DrawingContext dc, Brush grid, Brush wave)
    {
        // Margins of 52 px on the left for volt labels, 8 px at the top and right, and 25 px at
        // the bottom for time labels.
        var plot = new Rect(52, 8, Math.Max(1, ActualWidth - 52 - 8), Math.Max(1, ActualHeight - 8 - 25));
        var finiteValues = history[0].Where(double.IsFinite).ToArray();
        double minimum, maximum;
        if (AutoScale)
        {
            var observedMinimum = finiteValues.Length == 0 ? 0 : finiteValues.Min();
            var observedMaximum = finiteValues.Length == 0 ? 0 : finiteValues.Max();
            // Auto scale rounds outward to whole volts. If an extreme already sits on an integer,
            // it moves one volt further. For example, 0.3 to 4.0 gives 0 to 5, and no data gives
            // -1 to 1.
            minimum = finiteValues.Length == 0 ? -1 : Math.Floor(observedMinimum);
            maximum = finiteValues.Length == 0 ? 1 : Math.Ceiling(observedMaximum);
            if (finiteValues.Length != 0 && minimum == observedMinimum) minimum -= 1;
            if (finiteValues.Length != 0 && maximum == observedMaximum) maximum += 1;
            if (minimum == maximum) { minimum -= 1; maximum += 1; }
        }
        else
        {
            minimum = Minimum; maximum = Maximum;
            // An empty or inverted fixed range falls back to -1 to 1.
            if (minimum >= maximum) { minimum = -1; maximum = 1; }
        }
        var span = maximum - minimum;
        double Y(double value) => plot.Bottom - (value - minimum) / span * plot.Height;
        // Time shown across the plot. For example, 160 samples at 1000 Hz is 0.16 s.
        var duration = SampleRate > 0 ? historyLength / SampleRate : 0;
        var timeTicks = new List<double>();
        if (duration > 0)
        {
            // Aims for about one gridline per 100 px, within 5 to 10 intervals. Width 640 gives 6
            // intervals, so 0.16/6 = 0.0267 becomes a step of 0.05 and ticks at 0, 0.05, 0.10 and
            // 0.15.
            var intervalCount = Math.Clamp((int)(plot.Width / 100), 5, 10);
            var verticalStep = NiceStep(duration / intervalCount);
            for (var t = 0.0; t <= duration + verticalStep * 0.000000001; t += verticalStep)
            {
                timeTicks.Add(t);
                var x = plot.Left + plot.Width * t / duration;
                dc.DrawLine(new Pen(grid, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
            }
        }
        else
        {
            for (var i = 0; i <= 10; i++) { var x = plot.Left + plot.Width * i / 10; dc.DrawLine(new Pen(grid, 1), new Point(x, plot.Top), new Point(x, plot.Bottom)); }
        }
        // About one volt gridline per 42 px. For example, a 0 to 5 range in 300 px gives 7
        // intervals, and 5/7 ≈ 0.71 rounds to a step of 1.
        var intervalCountVertical = Math.Clamp((int)(plot.Height / 42), 5, 10);
        var step = NiceStep(span / intervalCountVertical);
        // Ticks are whole multiples of the step that lie inside the range.
        var first = Math.Ceiling(minimum / step) * step;
        var last = Math.Floor(maximum / step) * step;
        var valueTicks = new List<double>();
        for (var value = first; value <= last + step * 0.000000001; value += step)
        {
            // Snaps rounding residue near zero to exact 0, so the zero line gets the accent pen
            // and is labelled 0 rather than a tiny value.
            if (Math.Abs(value) < step * 0.000000001) value = 0;
            valueTicks.Add(value);
            var y = Y(value);
            var gridPen = value == 0 ? new Pen((Brush)FindResource("AccentBrush"), 1.35) : new Pen(grid, 1);
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }
        dc.DrawRectangle(null, new Pen((Brush)FindResource("BorderBrush"), 1), plot);
        var labelTicks = new List<double>(valueTicks);
        var typeface = new Typeface("Segoe UI");
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        const double approximateLabelHeight = 14;
        // The range ends get their own labels only when no tick label lies within about 14 px,
        // which avoids overlapping text.
        if (valueTicks.All(value => Math.Abs(Y(value) - Y(minimum)) > approximateLabelHeight)) labelTicks.Add(minimum);
        if (valueTicks.All(value => Math.Abs(Y(value) - Y(maximum)) > approximateLabelHeight)) labelTicks.Add(maximum);
        foreach (var value in labelTicks)
        {
            var text = new FormattedText($"{value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} V", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, (Brush)FindResource("MutedBrush"), dpi);
            // Keeps labels for values at the very top or bottom inside the control.
            var y = Math.Clamp(Y(value) - text.Height / 2, 0, Math.Max(0, ActualHeight - text.Height));
            dc.DrawText(text, new Point(plot.Left - text.Width - 7, y));
        }
        dc.PushClip(new RectangleGeometry(plot));
        if (RenderAsPoints)
        {
            for (var i = 0; i < historyLength; i++)
            {
                var value = history[0][i];
                if (!double.IsFinite(value)) continue;
                // Out-of-range values are pinned to the plot edge rather than vanishing. Unlike
                // the line mode, points skip non-finite samples without any figure state.
                var point = new Point(plot.Left + plot.Width * i / Math.Max(1, historyLength - 1), Math.Clamp(Y(value), plot.Top, plot.Bottom));
                dc.DrawEllipse(wave, null, point, 1.35, 1.35);
            }
        }
        else
        {
            var geometry = new StreamGeometry(); using (var context = geometry.Open())
            {
                var started = false;
                for (var i = 0; i < historyLength; i++)
                {
                    var value = history[0][i];
                    if (!double.IsFinite(value)) { started = false; continue; }
                    var point = new Point(plot.Left + plot.Width * i / Math.Max(1, historyLength - 1), Math.Clamp(Y(value), plot.Top, plot.Bottom));
                    if (!started) { context.BeginFigure(point, false, false); started = true; } else context.LineTo(point, true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(wave, 1.5), geometry);
        }
        dc.Pop();
        if (SampleRate > 0)
        {
            var startLabel = new FormattedText("0 sec", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, (Brush)FindResource("MutedBrush"), dpi);
            var endLabel = new FormattedText($"{FormatSeconds(duration)} sec", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, (Brush)FindResource("MutedBrush"), dpi);
            dc.DrawText(startLabel, new Point(plot.Left, plot.Bottom + 4));
            dc.DrawText(endLabel, new Point(plot.Right - endLabel.Width, plot.Bottom + 4));
            foreach (var t in timeTicks.Where(t => t > 0 && t < duration))
            {
                var x = plot.Left + plot.Width * t / duration;
                var label = new FormattedText($"{FormatSeconds(t)} sec", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, (Brush)FindResource("MutedBrush"), dpi);
                // Intermediate time labels that would come within 8 px of the start or end label
                // are skipped.
                if (x - label.Width / 2 <= plot.Left + startLabel.Width + 8 || x + label.Width / 2 >= plot.Right - endLabel.Width - 8) continue;
                dc.DrawText(label, new Point(x - label.Width / 2, plot.Bottom + 4));
            }
        }
    }

    private static double NiceStep(double roughStep)
    {
        // Rounds a rough step up to 1, 2 or 5 times a power of ten. For example, 3.0 becomes 5 and
        // 0.0267 becomes 0.05. Non-finite or non-positive input yields 1.
        if (!double.IsFinite(roughStep) || roughStep <= 0) return 1;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalized = roughStep / magnitude;
        var nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    /// <summary>
    /// Shows fewer decimals as the value grows: 0.16 gives 0.16, 12.34 gives 12.3 and 150.7 gives
    /// 151. The current culture sets the decimal separator.
    /// </summary>
    private static string FormatSeconds(double seconds) => seconds.ToString(seconds >= 100 ? "0" : seconds >= 10 ? "0.#" : seconds >= 1 ? "0.##" : "0.######", System.Globalization.CultureInfo.CurrentCulture);
}
