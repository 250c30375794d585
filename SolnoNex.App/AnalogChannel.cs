/*
 * Holds one analog input's display state and raises PropertyChanged so bound views refresh. Mode,
 * name and reading come from the constructor and later through SetMode and Reading. Inclusion, the
 * measuring flag and the trace brush drive derived values. IndicatorFill, ReadingText and
 * MeasurementStatus are computed on every read, so each setter that affects them raises their
 * change notices through NotifyMeasurement.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace SolnoNex.App;

public sealed class AnalogChannel(int inputIndex, string channel, string mode, double reading = 0) : INotifyPropertyChanged
{
    /// <summary>
    /// A new channel starts included and not measuring.
    /// </summary>
    bool included = true, measuring;
    Brush traceBrush = Brushes.Transparent;
    string channelName = channel, channelMode = mode;
    double currentReading = reading;

    public int InputIndex { get; } = inputIndex;
    public Brush TraceBrush
    {
        get => traceBrush;
        // IndicatorFill shows this brush, so its notices are raised as well.
        set { traceBrush = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TraceBrush))); NotifyMeasurement(); }
    }
    public string Channel => channelName;
    public string Mode => channelMode;
    public bool IsDifferential => channelMode == "DIFF";
    /// <summary>
    /// Depends only on the index: inputs 0 to 7 qualify, whatever the current mode.
    /// </summary>
    public bool CanDifferential => InputIndex < 8;
    public bool Included
    {
        get => included;
        set
        {
            included = value;
            NotifyMeasurement();
        }
    }
    public bool Measuring
    {
        get => measuring;
        set
        {
            measuring = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Measuring)));
            NotifyMeasurement();
        }
    }
    /// <summary>
    /// Shows the trace colour only while the channel is both included and measuring.
    /// </summary>
    public Brush IndicatorFill => Included && Measuring ? TraceBrush : Brushes.Transparent;
    public double Reading
    {
        get => currentReading;
        set
        {
            currentReading = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reading)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReadingText)));
        }
    }
    /// <summary>
    /// Three decimals with an explicit sign, e.g. 1.5 gives +1.500 and -0.25 gives -0.250, while
    /// exactly zero gives 0.000.
    /// </summary>
    public string ReadingText => Included ? Reading.ToString("+0.000;-0.000;0.000") : "--";
    public string MeasurementStatus => Channel + ": " + (Included
        ? (Measuring ? "measuring" : "included, idle")
        : "disabled") + ". Click row or dot to toggle inclusion.";
    public void SetMode(string value, string label)
    {
        channelMode = value;
        channelName = label;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mode)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Channel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDifferential)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MeasurementStatus)));
    }
    void NotifyMeasurement()
    {
        foreach (string name in new[] { nameof(Included), nameof(IndicatorFill), nameof(ReadingText), nameof(MeasurementStatus) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
