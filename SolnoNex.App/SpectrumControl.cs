/*
 * Renders a spectrum result in a WPF element that draws everything in OnRender. SetSpectrum and
 * Clear replace the single stored result and request a redraw, and each render rebuilds the grid,
 * labels and curve from that field. A unit of "dB" gets a range snapped outward to a NiceStep grid
 * with labelled lines. Any other unit runs from zero to the maximum, with five unlabelled
 * divisions and end labels. The curve keeps one point per pixel column, the largest sample in that
 * column, and is clipped to the plot area. Brushes are looked up by resource key, so PanelBrush,
 * GridBrush, MutedBrush, WaveBrush and BorderBrush must resolve from this element or FindResource
 * throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SolnoNex.App;

public sealed class SpectrumControl : FrameworkElement
{
    /// <summary>
    /// Starting with an empty result makes OnRender take the empty-grid path before any data
    /// arrives.
    /// </summary>
    private SpectrumResult spectrum = new(Array.Empty<double>(), Array.Empty<double>(), 0, 0, 0, "V", Array.Empty<SpectrumPeak>());

    public SpectrumControl()
    {
        MinHeight = 120;
    }

    /// <summary>
    /// The field is read only in OnRender, so invalidating is what makes new data appear.
    /// </summary>
    public void SetSpectrum(SpectrumResult value)
    {
        spectrum = value;
        InvalidateVisual();
    }

    public void Clear()
    {
        spectrum = new SpectrumResult(Array.Empty<double>(), Array.Empty<double>(), 0, 0, 0, "V", Array.Empty<SpectrumPeak>());
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var panel = (Brush)FindResource("PanelBrush");
        var grid = (Brush)FindResource("GridBrush");
        var muted = (Brush)FindResource("MutedBrush");
        var wave = (Brush)FindResource("WaveBrush");
        dc.DrawRectangle(panel, null, new Rect(RenderSize));
        // The 64 px left margin holds value labels drawn at x=2, and the 25 px bottom margin holds
        // frequency labels drawn at plot.Bottom+4.
        var ox = 64.0; var oy = 10.0; var right = 10.0; var bottom = 25.0;
        // Math.Max(1, ...) keeps the plot size positive when the control is smaller than its
        // margins.
        var plot = new Rect(ox, oy, Math.Max(1, ActualWidth - ox - right), Math.Max(1, ActualHeight - oy - bottom));
        // With no values it draws a fixed 10 by 5 grid and the border, then returns, so
        // Frequencies[^1] is never read on an empty array.
        if (spectrum.Values.Length == 0)
        {
            for (var index = 0; index <= 10; index++) { var x = plot.Left + plot.Width * index / 10; dc.DrawLine(new Pen(grid, 1), new Point(x, plot.Top), new Point(x, plot.Bottom)); }
            for (var index = 0; index <= 5; index++) { var y = plot.Top + plot.Height * index / 5; dc.DrawLine(new Pen(grid, 1), new Point(plot.Left, y), new Point(plot.Right, y)); }
            dc.DrawRectangle(null, new Pen((Brush)FindResource("BorderBrush"), 1), plot);
            return;
        }

        // Linear units start at zero, while dB uses the data minimum because levels are usually
        // negative.
        var minValue = spectrum.Unit == "dB" ? spectrum.Values.Min() : 0;
        var maxValue = spectrum.Values.Max();
        // Flat data would give a zero range and divide by zero, so all values of 3 become a range
        // of 2 to 4.
        if (minValue == maxValue) { minValue -= 1; maxValue += 1; }
        // Allows about one division per 30 px, clamped to 6 to 12.
        var verticalDivisions = Math.Clamp((int)(plot.Height / 30), 6, 12);
        var dbStep = spectrum.Unit == "dB" ? Math.Min(20, NiceStep((maxValue - minValue) / verticalDivisions)) : 0;
        // With a step of 20, a range of -87 to -3 snaps outward to -100 to 0, so grid lines fall
        // exactly on both edges.
        if (spectrum.Unit == "dB") { minValue = Math.Floor(minValue / dbStep) * dbStep; maxValue = Math.Ceiling(maxValue / dbStep) * dbStep; }
        else maxValue = Math.Max(1e-9, maxValue);
        var valueRange = maxValue - minValue;

        var typeface = new Typeface("Segoe UI");
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double maximumFrequency = spectrum.Frequencies[^1];
        var horizontalDivisions = Math.Clamp((int)(plot.Width / 100), 5, 10);
        var frequencyTickStep = NiceStep(maximumFrequency / horizontalDivisions);
        var verticalLabels = new List<double>();
        // The 1e-9 step tolerance keeps a final tick equal to the maximum despite floating-point
        // accumulation.
        for (var tick = 0d; tick <= maximumFrequency + frequencyTickStep * 1e-9; tick += frequencyTickStep)
        {
            verticalLabels.Add(tick);
            var x = plot.Left + plot.Width * tick / maximumFrequency;
            dc.DrawLine(new Pen(grid, 1), new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
        if (spectrum.Unit == "dB")
        {
            for (var tick = Math.Ceiling(minValue / dbStep) * dbStep; tick <= maxValue + dbStep * 1e-9; tick += dbStep)
            {
                // Accumulated error near zero is forced to exactly 0 so the label does not read
                // "-0 dB".
                if (Math.Abs(tick) < dbStep * 1e-9) tick = 0;
                var y = plot.Bottom - (tick - minValue) / valueRange * plot.Height;
                dc.DrawLine(new Pen(grid, 1), new Point(plot.Left, y), new Point(plot.Right, y));
                DrawVerticalLabel($"{tick:0.#} dB", 2, Math.Clamp(y - 7, 0, Math.Max(0, ActualHeight - 14)));
            }
        }
        else
        {
            for (var index = 0; index <= 5; index++)
            {
                var y = plot.Top + plot.Height * index / 5;
                dc.DrawLine(new Pen(grid, 1), new Point(plot.Left, y), new Point(plot.Right, y));
            }
        }

        dc.DrawRectangle(null, new Pen((Brush)FindResource("BorderBrush"), 1), plot);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Only draw what can be represented at the available pixel width.
            // If multiple points would land on the same horizontal column,
            // keep their tallest sample.
            var columns = Math.Max(1, (int)plot.Width);
            // For example, 4097 values across 800 columns give a stride of ceil(5.12)=6, which
            // draws 683 points.
            var stride = Math.Max(1, (int)Math.Ceiling((double)spectrum.Values.Length / columns));
            var beginFigure = false;
            for (var start = 0; start < spectrum.Values.Length; start += stride)
            {
                var end = Math.Min(spectrum.Values.Length, start + stride);
                var peak = start;
                for (var index = start + 1; index < end; index++)
                    if (spectrum.Values[index] > spectrum.Values[peak]) peak = index;

                // Uses the peak's own index rather than the bucket start, mapping index 0 to the
                // left edge and the last index to the right edge.
                var x = plot.Left + plot.Width * peak / Math.Max(1, spectrum.Values.Length - 1);
                var y = plot.Bottom - (spectrum.Values[peak] - minValue) / valueRange * plot.Height;
                var point = new Point(x, Math.Clamp(y, plot.Top, plot.Bottom));
                // The first point opens an unfilled, open figure, and later points add stroked
                // segments.
                if (!beginFigure) { context.BeginFigure(point, false, false); beginFigure = true; }
                else context.LineTo(point, true, false);
            }
        }
        // The clip stops the 1.4 px stroke from spilling past the plot border.
        dc.PushClip(new RectangleGeometry(plot));
        dc.DrawGeometry(null, new Pen(wave, 1.4), geometry);
        dc.Pop();

        if (spectrum.Unit != "dB")
        {
            DrawVerticalLabel($"{maxValue:0.##} {spectrum.Unit}", 2, plot.Top - 5);
            DrawVerticalLabel($"{minValue:0.##} {spectrum.Unit}", 2, plot.Bottom - 12);
        }
        var leftFrequencyLabel = new FormattedText("0 Hz", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, muted, pixelsPerDip);
        var rightFrequencyLabel = new FormattedText($"{FormatFrequency(maximumFrequency)} Hz", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, muted, pixelsPerDip);
        dc.DrawText(leftFrequencyLabel, new Point(plot.Left, plot.Bottom + 4));
        dc.DrawText(rightFrequencyLabel, new Point(plot.Right - rightFrequencyLabel.Width, plot.Bottom + 4));
        foreach (var tick in verticalLabels.Where(value => value > 0 && value < maximumFrequency))
        {
            var x = plot.Left + plot.Width * tick / maximumFrequency;
            var label = new FormattedText($"{FormatFrequency(tick)} Hz", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, muted, pixelsPerDip);
            // Skips any tick label whose centred width would come within 8 px of the fixed "0 Hz"
            // or maximum-frequency labels.
            if (x - label.Width / 2 <= plot.Left + leftFrequencyLabel.Width + 8 || x + label.Width / 2 >= plot.Right - rightFrequencyLabel.Width - 8) continue;
            dc.DrawText(label, new Point(x - label.Width / 2, plot.Bottom + 4));
        }

        // Captures typeface, muted and pixelsPerDip so value labels match the 11 pt frequency
        // labels.
        void DrawVerticalLabel(string text, double x, double y)
        {
            var label = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 11, muted, pixelsPerDip);
            dc.DrawText(label, new Point(x, y));
        }
    }

    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times a power of ten, so 0.37 gives magnitude 0.1, normalized
    /// 3.7, then 5, then 0.5. Non-finite or non-positive input returns 1.
    /// </summary>
    private static double NiceStep(double roughStep)
    {
        if (!double.IsFinite(roughStep) || roughStep <= 0) return 1;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        var normalized = roughStep / magnitude;
        var nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    /// <summary>
    /// Uses fewer decimals as frequency grows, so 1234.5 gives "1235", 12.34 gives "12.3" and
    /// 0.1234 gives "0.123", with the current culture's decimal separator.
    /// </summary>
    private static string FormatFrequency(double frequency)
        => frequency.ToString(frequency >= 100 ? "0" : frequency >= 10 ? "0.#" : frequency >= 1 ? "0.##" : "0.###", CultureInfo.CurrentCulture);
}
