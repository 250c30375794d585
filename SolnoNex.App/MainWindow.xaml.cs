/*
 * Runs the main window: it connects to a board through one SinglePointDeviceClient or to a
 * built-in simulator, then drives dashboard acquisition, the Analog input tab's block reads with
 * FFT, analog output, digital banks and firmware installation. Boolean flags shared by every
 * handler (connected, connectionChanging, refreshingDevices, closing, firmwareUpdating,
 * analogOutputChanging) decide what a click may start. Each running activity owns a
 * CancellationTokenSource (acquisitionCts, analogTabCts, analogOutputCts). Starting a conflicting
 * activity first cancels the others, and analog output commands are serialised by a one-slot
 * semaphore. Disconnecting, closing and updating firmware all stop dashboard acquisition, then the
 * AI tab, then analog output, before they touch the connection.
 */
using Microsoft.Win32;
using SolnoNex.Hardware;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SolnoNex.Core;
namespace SolnoNex.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// One-slot gate around the device calls that start or stop analog output. An apply holds it
    /// for the whole start, and StopAnalogOutputAsync cancels the run first and then waits here, so
    /// a stop command cannot interleave with a start.
    /// </summary>
    private readonly SemaphoreSlim analogOutputGate = new(1, 1);
    /// <summary>
    /// Channel label shown in the status bar as "Generating - …" while a run exists; reset to empty
    /// by ClearAnalogOutputRun.
    /// </summary>
    private string activeAnalogOutputChannels = "";
    private RecordingOptions recordingOptions = RecordingOptions.Default;
    /// <summary>
    /// True while ApplyAnalogOutputAsync is between reading the plan and finishing; blocks other
    /// applies and disables the AO controls, except for the apply's own recheck through
    /// CanChangeAnalogOutput(true).
    /// </summary>
    private bool analogOutputChanging;
    /// <summary>
    /// A counter rather than a flag, because stops from the Stop button, Connect, close and
    /// firmware update can overlap; any non-zero value refuses new applies and disables Stop.
    /// </summary>
    private int analogOutputStopRequests;
    /// <summary>
    /// Last CSV read by AoLoadCsv_Click; Volts holds Channels values per row, interleaved, so
    /// Volts.Length / Channels is the per-channel sample count. It stays loaded when a later load
    /// fails.
    /// </summary>
    private (int Channels, double[] Volts)? csvWaveform;
    /// <summary>
    /// Snapshot of the Analog output tab taken once per apply, so edits made while the device call
    /// is awaited do not change the running plan. Rate and Samples are per channel; DutyCycle is a
    /// fraction (0.5 = 50 %).
    /// </summary>
    private sealed record AnalogOutputPlan(
        string Channel,
        string Waveform,
        string Mode,
        string Method,
        int Rate,
        int Samples,
        double Frequency,
        double Low,
        double High,
        double DutyCycle,
        double[]? CsvVolts = null)
    {
        /// <summary>
        /// A constant level is written as one DAC value instead of a generated waveform.
        /// </summary>
        public bool IsDc => Waveform == "flat";
        /// <summary>
        /// Decides whether the run stays registered after it starts: finite generated plans clear
        /// themselves once they return, while CSV and DC plans always stay until stopped.
        /// </summary>
        public bool IsFinite => CsvVolts is null && !IsDc && Mode == "finite";
        public string ChannelLabel => Channel == "both" ? "AO0 + AO1" : Channel;
    }
    /// <summary>
    /// Throws if a picker has no selection; the AO pickers all start with SelectedIndex 0 in the
    /// XAML.
    /// </summary>
    private static string SelectedTag(ComboBox picker)
        => ((ComboBoxItem)picker.SelectedItem).Tag!.ToString()!;
    /// <summary>
    /// Start only acts when no run exists; ApplyAnalogOutputAsync(false) returns at once if one is
    /// already registered.
    /// </summary>
    private async void AoStart_Click(object sender, RoutedEventArgs e)
    {
        if (!connected)
        {
            MessageBox.Show("Connect a device or select Simulation before starting.", "Analog output");
            return;
        }
        await ApplyAnalogOutputAsync(false);
    }
    /// <summary>
    /// Apply only replaces an existing run; with no run it returns without effect.
    /// </summary>
    private async void AoApply_Click(object sender, RoutedEventArgs e) => await ApplyAnalogOutputAsync(true);
    private async void AoStop_Click(object sender, RoutedEventArgs e) => await StopAnalogOutputAsync();
    /// <summary>
    /// Changing the waveform during a run reapplies it straight away, so the new shape takes over
    /// without pressing Apply.
    /// </summary>
    private async void AoWaveform_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateAnalogOutputConfiguration();
        if (analogOutputCts is not null) await ApplyAnalogOutputAsync(true);
    }
    /// <summary>
    /// Loads a CSV waveform; on a read or format error the message goes to the status line and the
    /// previously loaded waveform stays in place.
    /// </summary>
    private async void AoLoadCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Load CSV waveform",
            Filter = "CSV or text|*.csv;*.txt|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var reader = File.OpenText(dialog.FileName);
            csvWaveform = AnalogOutputWaveform.ReadCsv(reader, (int)AOLimits.OnboardMaxSamples);
            // For example, a two-column file of 2,000 values shows "1,000 samples per channel".
            AoCsvFileText.Text = $"{Path.GetFileName(dialog.FileName)} · {csvWaveform.Value.Volts.Length / csvWaveform.Value.Channels:N0} samples per channel";
            AoStatusText.Text = "";
            UpdateAnalogOutputConfiguration();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            AoStatusText.Text = ex.Message;
            return;
        }
        // Only a successful load reaches this point, so a running output switches to the new file
        // immediately.
        if (analogOutputCts is not null) await ApplyAnalogOutputAsync(true);
    }
    /// <summary>
    /// Starts (replacing false) or replaces (replacing true) the output. It refuses when the
    /// request does not match whether a run exists, reads the plan before stopping anything, so an
    /// invalid form leaves every activity running, then registers the new run under the gate.
    /// </summary>
    private async Task ApplyAnalogOutputAsync(bool replacing)
    {
        if (!CanChangeAnalogOutput() || replacing != (analogOutputCts is not null)) return;
        AnalogOutputPlan plan;
        try { plan = ReadAnalogOutputPlan(); }
        catch (ArgumentException ex) { AoStatusText.Text = ex.Message; return; }

        analogOutputChanging = true;
        UpdateAnalogOutputControls();
        try
        {
            // A constant level is a single DAC write, so it leaves acquisition running; every
            // other plan stops dashboard acquisition and the AI tab first.
            if (!plan.IsDc)
            {
                // A failed cleanup of the dashboard loop has already been reported, so output is
                // not started on top of it.
                if (!await StopAcquisitionAsync()) return;
                StopAnalogTabAcquisition();
            }
            await analogOutputGate.WaitAsync();
            try
            {
                // State may have changed during the awaits above (disconnect, close, a stop), so
                // the checks repeat; allowCurrentChange lets this call pass its own
                // analogOutputChanging flag.
                if (!CanChangeAnalogOutput(true) || replacing != (analogOutputCts is not null)) return;
                // The previous run's token source is disposed here without being cancelled, and
                // the new one replaces it.
                analogOutputCts?.Dispose();
                var run = new CancellationTokenSource();
                analogOutputCts = run;
                activeAnalogOutputChannels = plan.ChannelLabel;
                UpdateAnalogOutputControls();
                RefreshActivityStatus();
                AoStatusText.Text = replacing ? "Applying waveform…" : "Starting output…";
                // Stays false unless the start succeeded and the plan keeps running, so failed and
                // finite runs are cleared in the finally block.
                bool keepRunning = false;
                try
                {
                    var actualRate = await RunAnalogOutputAsync(plan, replacing, run.Token);
                    // If a stop cancelled this run while the device call was completing, the
                    // preview and status are skipped and StopAnalogOutputAsync owns the cleanup.
                    run.Token.ThrowIfCancellationRequested();
                    ShowAnalogOutputPreview(plan, actualRate);
                    AoStatusText.Text = OutputStatus(plan, actualRate);
                    keepRunning = !plan.IsFinite;
                }
                catch (OperationCanceledException) when (run.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    AoStatusText.Text = "Output error. " + ex.Message;
                }
                finally
                {
                    // A cancelled run is left for StopAnalogOutputAsync to clear, so its "Stopped"
                    // message is not replaced here.
                    if (!keepRunning && !run.IsCancellationRequested) ClearAnalogOutputRun();
                }
            }
            finally { analogOutputGate.Release(); }
        }
        finally
        {
            // Runs on every early return as well, so the controls never stay locked after an
            // invalid or refused apply.
            analogOutputChanging = false;
            UpdateAnalogOutputControls();
        }
    }
    /// <summary>
    /// Common guard for AO changes: connected, not closing, not switching connection, not flashing
    /// firmware, no stop pending, and no other apply in progress unless the caller is that apply.
    /// </summary>
    private bool CanChangeAnalogOutput(bool allowCurrentChange = false)
        => connected && !closing && !connectionChanging && !firmwareUpdating &&
           analogOutputStopRequests == 0 && (!analogOutputChanging || allowCurrentChange);
    /// <summary>
    /// Builds a plan from the form or throws ArgumentException with a message for the status line.
    /// CSV plans always repeat onboard at the typed rate; constant plans carry only the low
    /// voltage; generated plans take their rate and samples from TryCalculateAutomaticAoTiming.
    /// </summary>
    private AnalogOutputPlan ReadAnalogOutputPlan()
    {
        string waveform = SelectedTag(AoWaveformPicker);
        string channel = SelectedTag(AoChannelPicker);
        if (waveform == "csv")
        {
            if (csvWaveform is not { } csv) throw new ArgumentException("Load a CSV waveform to apply it.");
            if (!int.TryParse(AoCsvRateText.Text, out int csvRate) || csvRate is < 1 or > 500_000)
                throw new ArgumentException("Enter an update rate from 1 to 500,000 samples/s per channel.");
            // A two-column CSV ignores the channel picker and drives both outputs; for example
            // 3,000 interleaved values give Samples = 1,500. A one-column CSV on both outputs
            // plays each value on each, interleaved the same way.
            double[] volts = csv.Channels == 1 && channel == "both" ? [.. csv.Volts.SelectMany(v => new[] { v, v })] : csv.Volts;
            return new AnalogOutputPlan(csv.Channels == 2 ? "both" : channel, waveform, "continuous",
                "onboard_repeat", csvRate, csv.Volts.Length / csv.Channels, 0, 0, 0, 0.5, volts);
        }
        double low = ReadVoltage(AoLowText.Text);
        // Rate 0 and one sample: the DC path never uses timing, and the status shows Low.
        if (waveform == "flat") return new AnalogOutputPlan(channel, waveform, "continuous", "", 0, 1, 0, low, low, 0.5);
        double high = ReadVoltage(AoHighText.Text);
        if (high < low) throw new ArgumentException("High output must be at or above low output.");
        if (!TryCalculateAutomaticAoTiming(out double autoFrequency, out int autoRate, out int autoSamples))
            throw new ArgumentException("Enter a frequency that fits 6,250 to 200,000 samples/s and at most 2,048 samples per cycle.");
        double duty = 50;
        // The duty cycle is parsed only for square waves; other shapes keep 50, which becomes 0.5
        // below.
        if (waveform == "square" && (!double.TryParse(AoDutyText.Text, out duty) || !double.IsFinite(duty) || duty is < 0.1 or > 99.9))
            throw new ArgumentException("Enter a duty cycle from 0.1% to 99.9%.");
        return new AnalogOutputPlan(channel, waveform, SelectedTag(AoGenerationModePicker), SelectedTag(AoOutputMethodPicker),
            autoRate, autoSamples, autoFrequency, low, high, duty / 100);
    }
    /// <summary>
    /// Accepts 0 to 5 V inclusive; NaN and infinities are rejected before the range test.
    /// </summary>
    private static double ReadVoltage(string text)
    {
        if (!double.TryParse(text, out double voltage) || !double.IsFinite(voltage) || voltage is < 0 or > 5)
            throw new ArgumentException("Enter an output voltage from 0 to 5 V.");
        return voltage;
    }
    /// <summary>
    /// Performs the plan and returns the per-channel rate the preview should use: the plan's own
    /// rate for DC and simulation, or the rate reported by the device for hardware waveform starts.
    /// </summary>
    private async Task<double> RunAnalogOutputAsync(AnalogOutputPlan plan, bool replacing, CancellationToken token)
    {
        if (plan.IsDc)
        {
            // AO0 writes channel 0, AO1 channel 1, and both writes each of them.
            int[] channels = plan.Channel switch { "AO0" => [0], "AO1" => [1], _ => [0, 1] };
            if (!simulation)
            {
                // On hardware, a running generated output is stopped before the constant level is
                // written.
                if (replacing) await device.StopAnalogOutputAsync(token);
                foreach (int channel in channels) await device.SetAnalogOutputAsync(channel, plan.Low, token);
            }
            // Remembered as the commanded value, which the simulation snapshot reports.
            foreach (int channel in channels) aoCommanded[channel] = plan.Low;
            return plan.Rate;
        }
        if (simulation)
        {
            // The simulator waits for as long as a finite burst would last, for example 1,000
            // samples at 100,000 S/s gives 10 ms; continuous plans return at once.
            if (plan.IsFinite) await Task.Delay(TimeSpan.FromSeconds((double)plan.Samples / plan.Rate), token);
            return plan.Rate;
        }
        return plan.CsvVolts is { } csv
            ? await device.StartAnalogOutputCsvAsync(plan.Channel, plan.Rate, csv, token)
            : await device.StartAnalogOutputAsync(plan.Channel, plan.Waveform, plan.Mode, plan.Method, plan.Rate, plan.Samples,
                plan.Frequency, plan.Low, plan.High, plan.DutyCycle, token);
    }
    /// <summary>
    /// The branches are tested in order (DC, CSV, finite, onboard repeat, stream), so a CSV plan
    /// never reaches the method-based text.
    /// </summary>
    private static string OutputStatus(AnalogOutputPlan plan, double actualRate)
        => plan.IsDc
            ? $"{plan.ChannelLabel} set to {plan.Low:0.#####} V."
            : plan.CsvVolts is not null
                ? $"{plan.ChannelLabel} repeating at {actualRate:N3} samples/s per channel."
                : plan.IsFinite
                ? $"Generated {plan.Samples:N0} samples."
                : plan.Method == "onboard_repeat"
                    ? plan.ChannelLabel + " repeating onboard. Stop holds the last voltage."
                    : plan.ChannelLabel + " streaming from computer. Stop holds the last voltage.";
    /// <summary>
    /// Draws the plan on the AO tab on a fixed 0–5 V axis, with history sized to one plan period,
    /// so the view shows exactly one cycle or one CSV pass.
    /// </summary>
    private void ShowAnalogOutputPreview(AnalogOutputPlan plan, double actualRate)
    {
        bool both = plan.Channel == "both";
        AoTabWaveform.Minimum = 0;
        AoTabWaveform.Maximum = 5;
        AoTabWaveform.SampleRate = actualRate;
        AoTabWaveform.OverlayChannels = both;
        // AO0 and AO1 use palette colours 0 and 8, matching the dashboard AO dots.
        AoTabWaveform.SetTraceBrushes(both ? [ChannelPalette.Get(0), ChannelPalette.Get(8)] : [ChannelPalette.Get(plan.Channel == "AO1" ? 8 : 0)]);
        AoTabWaveform.SetHistoryLength(plan.Samples);
        if (plan.CsvVolts is { } csv)
        {
            // Two-channel CSV values are interleaved, so each pair is pushed as one two-trace
            // sample.
            if (both)
            {
                var sample = new double[2];
                for (int i = 0; i < csv.Length; i += 2)
                {
                    sample[0] = csv[i];
                    sample[1] = csv[i + 1];
                    AoTabWaveform.Advance(sample);
                }
            }
            else AoTabWaveform.AdvanceSeries(csv);
            return;
        }
        if (plan.IsDc)
        {
            AoTabWaveform.AdvanceSeries([plan.Low]);
            return;
        }
        // Computes one cycle with the device's actual rate: phase = i·f / rate mod 1. For example
        // f = 100 Hz, rate 100,000 S/s, 1,000 samples, and i = 250 gives phase 0.25.
        var values = new double[plan.Samples];
        for (int i = 0; i < values.Length; ++i)
            values[i] = AnalogOutputWaveform.Sample(plan.Waveform, i * plan.Frequency / actualRate % 1, plan.Low, plan.High, plan.DutyCycle);
        AoTabWaveform.AdvanceSeries(values);
    }
    /// <summary>
    /// Stops analog output and leaves the last voltage on the pins. With no run it returns at once
    /// unless failOnError is set, in which case it still sends the device stop and rethrows a
    /// failure to the caller.
    /// </summary>
    private async Task StopAnalogOutputAsync(bool failOnError = false)
    {
        var run = analogOutputCts;
        if (run is null && !failOnError) return;
        // Raising the counter before the await disables Start, Apply and Stop and makes any apply
        // waiting on the gate give up at its recheck.
        analogOutputStopRequests++;
        UpdateAnalogOutputControls();
        try
        {
            // Cancelling first lets an apply that holds the gate finish or abandon its start, so
            // the wait below does not sit behind a whole device start.
            if (run is not null) await run.CancelAsync();
            await analogOutputGate.WaitAsync();
            try
            {
                if (simulation) AoStatusText.Text = "Stopped. Output holds the last voltage.";
                else
                {
                    // On hardware the stop reply carries the underflow count that is reported to
                    // the user.
                    var stopStatus = await device.StopAnalogOutputAsync();
                    AoStatusText.Text = $"Stopped · {stopStatus.Underflows:N0} underflows. Output holds the last voltage.";
                }
                ClearAnalogOutputRun();
            }
            finally { analogOutputGate.Release(); }
        }
        catch (Exception ex)
        {
            AoStatusText.Text = "Stop error. " + ex.Message;
            if (failOnError) throw;
        }
        finally
        {
            analogOutputStopRequests--;
            UpdateAnalogOutputControls();
        }
    }
    /// <summary>
    /// Forgets the current run and refreshes the status bar; callers hold the gate or own the run
    /// being cleared.
    /// </summary>
    private void ClearAnalogOutputRun()
    {
        analogOutputCts?.Dispose();
        analogOutputCts = null;
        activeAnalogOutputChannels = "";
        RefreshActivityStatus();
    }
    private void AoConfiguration_Changed(object sender, SelectionChangedEventArgs e)
        => UpdateAnalogOutputConfiguration();
    /// <summary>
    /// Shows only the fields that apply to the chosen waveform and writes a one-line hint. For
    /// example Square with Continuous shows mode, method, low, high, frequency and duty; CSV shows
    /// only the rate and the load button.
    /// </summary>
    private void UpdateAnalogOutputConfiguration()
    {
        // SelectionChanged fires while InitializeComponent is still building the window, before
        // later-named elements exist.
        if (AoConfigurationHint is null) return;
        string waveform = SelectedTag(AoWaveformPicker);
        bool csv = waveform == "csv";
        bool generated = waveform != "flat" && !csv;
        bool repeating = SelectedTag(AoGenerationModePicker) != "finite";
        var generatedVisible = VisibilityFor(generated);
        AoModeLabel.Visibility = AoGenerationModePicker.Visibility = generatedVisible;
        // The output method applies only to repeating generated waveforms; finite runs hide it.
        AoMethodLabel.Visibility = AoOutputMethodPicker.Visibility = VisibilityFor(generated && repeating);
        AoLowLabel.Visibility = AoLowText.Visibility = VisibilityFor(!csv);
        AoHighLabel.Visibility = AoHighText.Visibility = generatedVisible;
        AoFrequencyLabel.Visibility = AoFrequencyText.Visibility = AoTimingPanel.Visibility = generatedVisible;
        AoDutyLabel.Visibility = AoDutyText.Visibility = VisibilityFor(waveform == "square");
        AoCsvRateLabel.Visibility = AoCsvRateText.Visibility = AoCsvPanel.Visibility = VisibilityFor(csv);
        AoLowLabel.Content = generated ? "Low output (V)" : "Output level (V)";
        AoConfigurationHint.Text = waveform switch
        {
            "flat" => "Sets a constant output voltage.",
            "csv" => "Repeats onboard. One column uses the selected channel. Two columns drive AO0 and AO1.",
            _ when !repeating => "Generates one calculated cycle.",
            _ when SelectedTag(AoOutputMethodPicker) == "stream" => "Streams continuously from the computer.",
            _ => "Uploads one calculated cycle and repeats it onboard.",
        };
        UpdateAutomaticAoTiming();
        UpdateAnalogOutputControls();
    }
    private static Visibility VisibilityFor(bool visible)
        => visible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// running is true while a run is registered. Apply is disabled once its token is cancelled,
    /// and the null-forgiving access is reached only after running is checked.
    /// </summary>
    private void UpdateAnalogOutputControls()
    {
        bool running = analogOutputCts is not null;
        bool operationIdle = !analogOutputChanging && analogOutputStopRequests == 0;
        AoStartButton.IsEnabled = operationIdle && !running;
        AoStopButton.IsEnabled = running && analogOutputStopRequests == 0;
        AoApplyButton.IsEnabled = operationIdle && running && !analogOutputCts!.IsCancellationRequested;
        // The channel is fixed while a two-column CSV is selected, because that plan always drives
        // both outputs.
        AoChannelPicker.IsEnabled = operationIdle && !running &&
            (SelectedTag(AoWaveformPicker) != "csv" || csvWaveform?.Channels != 2);
        AoGenerationModePicker.IsEnabled = AoOutputMethodPicker.IsEnabled = operationIdle && !running;
        AoWaveformPicker.IsEnabled = AoLowText.IsEnabled = AoHighText.IsEnabled =
            AoFrequencyText.IsEnabled = AoDutyText.IsEnabled = AoLoadCsvButton.IsEnabled =
            AoCsvRateText.IsEnabled = operationIdle;
    }
    private void AoFrequencyText_Changed(object sender, TextChangedEventArgs e) => UpdateAutomaticAoTiming();
    /// <summary>
    /// Shows the rate and samples the frequency will use, and the actual frequency only when
    /// rounding moved it by more than 1 µHz.
    /// </summary>
    private void UpdateAutomaticAoTiming()
    {
        if (AoFrequencyActualText is null) return;
        bool valid = TryCalculateAutomaticAoTiming(out double actual, out int rate, out int samples);
        AoRateText.Text = valid ? $"Rate per channel   {rate:N0} S/s" : "Rate per channel   —";
        AoSamplesText.Text = valid ? $"Samples per cycle   {samples:N0}" : "Samples per cycle   —";
        // double.Parse runs only when valid is true, which required the same text to parse in
        // TryCalculateAutomaticAoTiming.
        AoFrequencyActualText.Text = valid && Math.Abs(actual - double.Parse(AoFrequencyText.Text)) > 0.000001
            ? $"Actual frequency   {actual:0.######} Hz" : "";
    }
    /// <summary>
    /// Chooses one cycle of samples for a frequency. The count is 1,000 clamped into [max(4,
    /// ceil(6,250 / f)), min(2,048, floor(200,000 / f))]; rate = round(f · samples) and actual =
    /// rate / samples. The bounds 3.0517578125 = 6,250 / 2,048 and 50,000 = 200,000 / 4 are where
    /// that window stays non-empty.
    /// </summary>
    private bool TryCalculateAutomaticAoTiming(out double actualFrequency, out int rate, out int samples)
    {
        actualFrequency = 0;
        rate = samples = 0;
        if (!double.TryParse(AoFrequencyText.Text, out double frequency) || !double.IsFinite(frequency) ||
            frequency is < 3.0517578125 or > 50_000)
            return false;
        int minimum = Math.Max(4, (int)Math.Ceiling(6_250 / frequency));
        int maximum = Math.Min((int)AOLimits.OnboardMaxSamples, (int)Math.Floor(200_000 / frequency));
        if (maximum < minimum) return false;
        // Example f = 1,234.567 Hz: minimum 6, maximum 162, samples 162, rate round(199,999.854) =
        // 200,000, actual 1,234.5679 Hz. At f = 100 Hz: 1,000 samples, 100,000 S/s, exact.
        samples = Math.Clamp(1_000, minimum, maximum);
        rate = (int)Math.Round(frequency * samples);
        if (rate is < 6_250 or > 200_000) return false;
        actualFrequency = (double)rate / samples;
        return true;
    }
    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();
    /// <summary>
    /// Lists serial numbers only while disconnected and idle, and keeps the previous selection when
    /// that serial is still present. If the window started closing during the await, the result is
    /// dropped.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (connected || refreshingDevices || connectionChanging || closing || firmwareUpdating) return;
        var previous = DevicePicker.SelectedItem as ComboBoxItem;
        refreshingDevices = true;
        UpdateConnectionControls();
        try
        {
            string[] serials = await device.ListSerialNumbersAsync();
            if (closing || closeReady) return;
            UpdateDeviceList(serials, previous);
            ConnectionText.Text = "Disconnected";
            ConnectionText.ToolTip = null;
        }
        catch (Exception ex)
        {
            if (closing || closeReady) return;
            // After a failure the old list stays; only an empty list is replaced, so Simulation
            // remains available.
            if (DevicePicker.Items.Count == 0) UpdateDeviceList([], previous);
            ConnectionText.Text = "Device discovery failed";
            ConnectionText.ToolTip = ex.Message;
        }
        finally
        {
            refreshingDevices = false;
            UpdateConnectionControls();
        }
    }
    /// <summary>
    /// Rebuilds the picker with one item per serial plus a Simulation item with no Tag, and
    /// Connect_Click treats that missing Tag as simulation. Reselection compares tags, so a
    /// previously chosen Simulation (null tag) matches the new Simulation item; anything unmatched
    /// falls back to the first item.
    /// </summary>
    private void UpdateDeviceList(IEnumerable<string> serials, ComboBoxItem? previous)
    {
        DevicePicker.Items.Clear();
        foreach (string serial in serials)
            DevicePicker.Items.Add(new ComboBoxItem { Tag = serial, Content = serial });
        DevicePicker.Items.Add(new ComboBoxItem { Content = "Simulation" });
        DevicePicker.SelectedItem = previous is null
            ? DevicePicker.Items[0]
            : DevicePicker.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, previous.Tag)) ?? DevicePicker.Items[0];
    }
    private void DevicePicker_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConnectionControls();
    /// <summary>
    /// Also runs from SelectionChanged during InitializeComponent, hence the null guard. The
    /// Connect button remains usable while connected so it can disconnect.
    /// </summary>
    private void UpdateConnectionControls()
    {
        if (ConnectButton is null) return;
        bool busy = connectionChanging || refreshingDevices || closing || closeReady || firmwareUpdating;
        DevicePicker.IsEnabled = DeviceRefreshButton.IsEnabled = !busy && !connected;
        ConnectButton.IsEnabled = !busy && (connected || DevicePicker.SelectedItem is not null);
    }
    /// <summary>
    /// Toggles the connection. Disconnect stops dashboard acquisition, the AI tab and analog output
    /// before closing the device. Connect validates both AO voltages first, opens the board,
    /// applies those voltages to calibrated DACs, resets both digital banks to input, then reads
    /// firmware and calibration details.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (connectionChanging || refreshingDevices || closing || firmwareUpdating) return;
        connectionChanging = true;
        UpdateConnectionControls();
        try
        {
            if (connected)
            {
                // A failed acquisition cleanup keeps the connection open; the error has already
                // been shown.
                if (!await StopAcquisitionAsync()) return;
                StopAnalogTabAcquisition();
                await StopAnalogOutputAsync();
                if (!simulation) await device.DisconnectAsync();
                SetConnection(false);
                FirmwareVersionText.Text = CalibrationInfoText.Text = "Connect the USB device";
                return;
            }
            if (DevicePicker.SelectedItem is not ComboBoxItem selected) return;
            string? serial = selected.Tag as string;
            simulation = serial is null;
            ConnectionText.Text = "Connecting…";
            // The AO text boxes are checked before any device call, so a bad value aborts with
            // nothing opened.
            TextBox[] fields = [Ao0Text, Ao1Text];
            var requested = new double[fields.Length];
            for (int i = 0; i < fields.Length; ++i)
                if (!double.TryParse(fields[i].Text, out requested[i]) || !double.IsFinite(requested[i]) || requested[i] is < 0 or > 5)
                    throw new InvalidOperationException($"Enter an AO{i} voltage from 0 to 5 V before connecting.");
            if (!simulation)
            {
                await device.ConnectAsync(default, serial);
                for (int channel = 0; channel < fields.Length; ++channel)
                    if (device.DacCalibrationStatus.Contains($"AO{channel}: Calibrated", StringComparison.Ordinal))
                        await device.SetAnalogOutputAsync(channel, requested[channel]);
            }
            // Both banks start as inputs with all output bits cleared, which matches the Input
            // highlight that AddBank sets.
            for (int bank = 0; bank < 2; ++bank)
            {
                if (!simulation) await device.ConfigureDigitalBankAsync(bank, false);
                bankOutput[bank] = false;
                bankValues[bank] = 0;
                RefreshBankControls(bank);
            }
            OutputWaveform.Clear(2);
            // Recorded in both simulation and hardware modes, so the simulation snapshot reports
            // the typed voltages.
            Array.Copy(requested, aoCommanded, requested.Length);
            DacCalibrationText.Text = simulation ? "Simulated outputs" : device.DacCalibrationStatus;
            if (simulation)
            {
                FirmwareVersionText.Text = "Simulator";
                CalibrationInfoText.Text = "Simulation has no board calibration";
            }
            else
            {
                var info = await device.GetFirmwareInfoAsync();
                await RefreshCalibrationInfoAsync();
                // The bootloader version is printed from its three low bytes, so 0x010203 shows as
                // 1.2.3.
                FirmwareVersionText.Text = $"{info.VersionText} - hardware {info.HardwareRevision} - bootloader {info.BootloaderVersion >> 16 & 255}.{info.BootloaderVersion >> 8 & 255}.{info.BootloaderVersion & 255}";
            }
            SetConnection(true);
        }
        catch (Exception ex)
        {
            // A hardware connect that failed part-way is closed with errors ignored; a failed
            // disconnect keeps connected true until SetConnection below, which picks the dialog
            // title.
            if (!simulation && !connected)
            {
                try { await device.DisconnectAsync(); }
                catch { }
            }
            bool wasConnected = connected;
            SetConnection(false);
            MessageBox.Show(ex.Message, wasConnected ? "Disconnect cleanup failed" : "SolnoNex connection error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            connectionChanging = false;
            UpdateConnectionControls();
        }
    }
    /// <summary>
    /// The single place that sets connected, so the button text, status text and dot, picker state
    /// and channel indicators always change together.
    /// </summary>
    private void SetConnection(bool state)
    {
        connected = state;
        ConnectButton.Content = state ? "Disconnect" : "Connect";
        ConnectionText.Text = state ? simulation ? "Simulation connected" : "Connected" : "Disconnected";
        ConnectionText.ToolTip = null;
        ConnectionDot.Fill = state ? Brushes.LightGreen : (Brush)FindResource("MutedBrush");
        UpdateConnectionControls();
        RefreshChannelIndicators();
    }
    /// <summary>
    /// Settings cannot change while a recording is open; accepted settings are written to disk at
    /// once.
    /// </summary>
    private void RecordingSettings_Click(object sender, RoutedEventArgs e)
    {
        if (recording) return;
        var dialog = new RecordingSettingsWindow(recordingOptions) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        recordingOptions = dialog.Options;
        try { SaveAppSettings(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Could not save recording settings"); }
    }
    /// <summary>
    /// Stores the recording options as JSON at SettingsPath, creating the folder first.
    /// </summary>
    private void SaveAppSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new AppSettings(recordingOptions)));
    }
    /// <summary>
    /// Opens the recording file before raising the flag, so a failure in DeviceRecording leaves
    /// nothing recording. If dashboard acquisition is idle it is started through Start_Click;
    /// otherwise the running loop keeps going and only the status text changes.
    /// </summary>
    private void Record_Click(object sender, RoutedEventArgs e)
    {
        if (recording || closing || connectionChanging || firmwareUpdating || analogOutputChanging) return;
        if (!connected)
        {
            MessageBox.Show("Connect a device before recording.", "Recording");
            return;
        }
        try
        {
            deviceRecording = new DeviceRecording(recordingOptions);
            recording = true;
            RecordingPathText.Text = "● " + deviceRecording.FilePath;
            RecordingPathText.ToolTip = deviceRecording.FilePath;
            RecordingPathText.Visibility = Visibility.Visible;
            // Pulses the path label between full and 30 % opacity every 800 ms until EndRecording
            // removes the animation.
            RecordingPathText.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(800)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            RefreshDeviceButtons();
            if (!acquiring) Start_Click(sender, e);
            else RefreshActivityStatus();
        }
        catch (Exception ex)
        {
            EndRecording();
            MessageBox.Show(ex.Message, "Recording could not start", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Called from every StopAcquisitionAsync, so it must cope with no recording. The UI resets
    /// before the file is disposed, so a close error is shown without leaving the window in a
    /// recording state. The health text is reset only when it still reads Recording, so an error
    /// status survives.
    /// </summary>
    private void EndRecording()
    {
        var finished = deviceRecording;
        deviceRecording = null;
        recording = false;
        RefreshActivityStatus();
        if (HealthText.Text == "●  Recording")
        {
            HealthText.Text = simulation ? "●  Simulation" : "●  Ready";
            HealthText.Foreground = Brushes.LimeGreen;
        }
        RecordingPathText.BeginAnimation(UIElement.OpacityProperty, null);
        RecordingPathText.Visibility = Visibility.Collapsed;
        RecordingPathText.Text = "";
        RefreshDeviceButtons();
        try { finished?.Dispose(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Recording file could not be closed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Stop stays enabled during a recording even without acquisition, so the recording can always
    /// be ended; the null guard covers calls before the layout exists.
    /// </summary>
    private void RefreshDeviceButtons()
    {
        if (DeviceStopButton is null) return;
        DeviceStopButton.IsEnabled = acquiring || recording;
        DeviceStartButton.IsEnabled = !acquiring && !closing;
        DeviceRecordButton.IsEnabled = !recording && !closing;
        RecordingSettingsMenu.IsEnabled = !recording;
    }
    /// <summary>
    /// Stored under the user's local application data folder as SolnoNex2412\settings.json.
    /// </summary>
    private string SettingsPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoNex2412", "settings.json");
    /// <summary>
    /// Dashboard rows: a differential pair takes one row, a single-ended line one row each;
    /// InputMode_Click edits this list in place.
    /// </summary>
    private readonly ObservableCollection<AnalogChannel> channels = [];
    /// <summary>
    /// Drives the elapsed-time display and the counter every 250 ms.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly SinglePointDeviceClient device = new();
    private readonly Border[] dashboardDio = new Border[14];
    /// <summary>
    /// The fixed seed makes each simulation session produce the same random sequence.
    /// </summary>
    private readonly Random simulatorRandom = new(2412);
    /// <summary>
    /// Random-walk level per analog input AI0–AI15, kept within −1 to 1 V.
    /// </summary>
    private readonly double[] simulatedAnalog = new double[16];
    /// <summary>
    /// Starts completed so StopAcquisitionAsync can await it before any acquisition has run.
    /// </summary>
    private Task acquisitionTask = Task.CompletedTask;
    /// <summary>
    /// Last AI-tab block and its rate, used by both save buttons and the FFT.
    /// </summary>
    private double[] latestAnalogSamples = [];
    private double latestAnalogRate;
    private SpectrumResult? latestSpectrum;
    /// <summary>
    /// Time of the last FFT start, used to limit unforced updates to one per 250 ms.
    /// </summary>
    private DateTime lastFftUpdate = DateTime.MinValue;
    /// <summary>
    /// fftBusy marks a computation in flight; fftRefreshPending asks for one more forced pass when
    /// it ends.
    /// </summary>
    private bool fftBusy;
    private bool fftRefreshPending;
    private DateTime started;
    private bool connected, acquiring, recording, counterRunning, simulation;
    private DeviceRecording? deviceRecording;
    private long counter;
    /// <summary>
    /// Both outputs start enabled; clicking an AO row flips the entry after writing 0 V.
    /// </summary>
    private readonly bool[] aoIncluded = [true, true];
    private readonly bool[] aoToggleBusy = new bool[2];
    /// <summary>
    /// Last voltage written, or set in simulation, for each output.
    /// </summary>
    private readonly double[] aoCommanded = new double[2];
    /// <summary>
    /// aoStepPending allows one step write at a time; suppressAoFocusApply stops LostKeyboardFocus
    /// applying a value again after Enter already did.
    /// </summary>
    private bool aoStepPending, suppressAoFocusApply;
    private bool inputModeBusy;
    /// <summary>
    /// Per bank of seven lines: direction (true = output), a busy flag during device writes, and
    /// the seven output bits.
    /// </summary>
    private readonly bool[] bankOutput = new bool[2];
    private readonly bool[] bankBusy = new bool[2];
    private readonly int[] bankValues = new int[2];
    /// <summary>
    /// Single-ended range in volts; differential rows use ±20 V in UpdateChannelColors.
    /// </summary>
    private const double AnalogMinimum = -10.0;
    private const double AnalogMaximum = 10.0;
    /// <summary>
    /// closing is set for the first close attempt and closeReady after cleanup succeeds, when the
    /// second Close may proceed.
    /// </summary>
    private bool closing, closeReady;
    private bool connectionChanging, refreshingDevices;
    private bool firmwareUpdating;
    private readonly List<Button> bankDirectionButtons = [];
    private readonly List<Border> digitalIndicators = [];
    /// <summary>
    /// Text boxes whose value is being written now; a second apply on the same box returns early.
    /// </summary>
    private readonly HashSet<TextBox> pendingAoText = [];
    /// <summary>
    /// Text copied by "Copy update details"; replaced by the log of each update attempt.
    /// </summary>
    private string firmwareUpdateDetails = "No firmware update has run in this session.";
    private CancellationTokenSource? acquisitionCts;
    private CancellationTokenSource? analogTabCts;
    private CancellationTokenSource? analogOutputCts;
    private double analogSimulationPhase;
    private double OutputTraceValue(double volts,int output){return aoIncluded[output]&&!aoToggleBusy[output]?volts:double.NaN;}
    /// <summary>
    /// Builds the dashboard lists and both copies of the digital banks, then sets the AI views and
    /// AO form to match their pickers. Dashboard acquisition is not started here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        OutputWaveform.Clear(2);
        timer.Tick += Tick;
        timer.Start();
        for (int i = 0; i < 8; ++i) if (i is 0 or 1 or 2 or 5) channels.Add(new AnalogChannel(i, $"AI{i}–AI{i+8}", "DIFF")); else { channels.Add(new AnalogChannel(i, $"AI{i}", "SE")); channels.Add(new AnalogChannel(i+8, $"AI{i+8}", "SE")); }
        DashboardAnalogGrid.ItemsSource = channels; DeviceWaveform.Clear(channels.Count);
        UpdateChannelColors();
        RebuildAiChannelPicker();
        // Each bank is built twice, on the Digital I/O tab and on the dashboard; both register in
        // the shared button and indicator lists, so one state change updates both.
        AddBank(DigitalPanel, "Bank A (DIO0–DIO6)", 0, false); AddBank(DigitalPanel, "Bank B (DIO7–DIO13)", 7, false);
        AddBank(DashboardDigitalPanel, "Bank A (DIO0–DIO6)", 0, true); AddBank(DashboardDigitalPanel, "Bank B (DIO7–DIO13)", 7, true);
        ApplyAnalogView();
        UpdateAvailableFftSizes();
        UpdateAnalogOutputConfiguration();
    }
    /// <summary>
    /// Builds one bank group: Input and Output buttons tagged (bank, isOutput) and seven line dots
    /// tagged with their line number; bank is start / 7, so 0 or 7 gives 0 or 1. The dashboard
    /// variant is narrower, uses a framed segmented selector and records its dots in dashboardDio.
    /// </summary>
    private void AddBank(Panel parent,string title,int start,bool dashboard){int bank=start/7;var group=new GroupBox{Header=title,Width=dashboard?205:560,Margin=new Thickness(4)};var content=new StackPanel();
    var selector=new StackPanel{Orientation=Orientation.Horizontal};
    var input=new Button{Content="Input",Width=dashboard?82:100,Tag=(bank,false)};var output=new Button{Content="Output",Width=dashboard?82:100,Tag=(bank,true)};
    input.Style=output.Style=(Style)FindResource(dashboard?"ModeSegmentStyle":"AcquisitionButtonStyle");if(dashboard){input.Padding=output.Padding=new Thickness(8);}
    input.Click+=BankDirection_Click;output.Click+=BankDirection_Click;bankDirectionButtons.Add(input);bankDirectionButtons.Add(output);
    // Input is highlighted from the start because banks begin as inputs.
    input.SetResourceReference(Button.BackgroundProperty,"SelectionBrush"); selector.Children.Add(input);
    if(dashboard){var divider=new Border{Width=1};divider.SetResourceReference(Border.BackgroundProperty,"BorderBrush");selector.Children.Add(divider);}
    selector.Children.Add(output);
    if(dashboard){var selectorFrame=new Border{BorderThickness=new Thickness(1),Margin=new Thickness(4),HorizontalAlignment=HorizontalAlignment.Left,Child=selector};selectorFrame.SetResourceReference(Border.BorderBrushProperty,"BorderBrush");content.Children.Add(selectorFrame);}
    else{content.Children.Add(selector);}
    for(int line=start;line<start+7;++line){var row=new Grid{Margin=new Thickness(6,3,6,3)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(34)});
row.Children.Add(new TextBlock{Text=$"DIO{line}"});
var dot=new Border{Tag=line,CornerRadius=new CornerRadius(12),Background=(Brush)FindResource("ControlBrush"),Width=24,Height=24,Child=new TextBlock{Text="0",HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
dot.SetResourceReference(Border.BackgroundProperty,"ControlBrush");
((TextBlock)dot.Child).SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");
// Clicks are ignored by DigitalDot_Click unless the bank is an output.
dot.MouseLeftButtonUp+=DigitalDot_Click; digitalIndicators.Add(dot);
dot.ToolTip="Input state (read only)"; Grid.SetColumn(dot,1); row.Children.Add(dot); content.Children.Add(row); if(dashboard)dashboardDio[line]=dot;}
group.Content=content;parent.Children.Add(group);}
    /// <summary>
    /// Errors become text instead of exceptions, so Connect and Check carry on without calibration
    /// details.
    /// </summary>
    private async Task RefreshCalibrationInfoAsync()
    {
        try { CalibrationInfoText.Text = await device.GetCalibrationInfoAsync(); }
        catch (Exception ex) { CalibrationInfoText.Text = "Calibration metadata unavailable: " + ex.Message; }
    }
    /// <summary>
    /// Starts the dashboard loop. The AI tab loop is only signalled to cancel and stops at its next
    /// check; recording, if on, was set by Record_Click before this call.
    /// </summary>
    private void Start_Click(object s, RoutedEventArgs e)
    {
        if (!connected)
        {
            MessageBox.Show("Connect the SolnoNex 2412 before starting acquisition.", "SolnoNex 2412");
            return;
        }
        if (acquiring || closing || connectionChanging || firmwareUpdating || analogOutputChanging) return;
        StopAnalogTabAcquisition();
        acquiring = true;RefreshChannelIndicators();RefreshDeviceButtons();
        RefreshActivityStatus();
        acquisitionCts=new CancellationTokenSource();
        acquisitionTask=AcquisitionLoopAsync(acquisitionCts.Token);
    }

    /// <summary>
    /// The dashboard loop: until cancelled, reads one snapshot of the included rows, shows it in the
    /// rows, traces and digital dots, records it while recording is on, then waits the selected
    /// refresh. Cancelling ends it quietly; a read error is shown and ends it without faulting the
    /// task, so Stop, Disconnect and Close still work.
    /// </summary>
    private async Task AcquisitionLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var selected = channels.Where(c => c.Included).ToArray();
                var snapshot = simulation
                    ? CreateSimulationSnapshot(selected)
                    : await device.ReadSnapshotAsync(selected.Select(c => new AnalogInputRequest(c.InputIndex, c.Mode)).ToArray(), token);
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < selected.Length; ++i) selected[i].Reading = snapshot.Analog[i];
                DeviceWaveform.Advance(channels.Select(c => selected.Contains(c) ? c.Reading : double.NaN).ToArray());
                OutputWaveform.Advance([OutputTraceValue(snapshot.Ao[0], 0), OutputTraceValue(snapshot.Ao[1], 1)]);
                for (int line = 0; line < 14; ++line) UpdateDigital(line, (snapshot.Digital & (1 << line)) != 0);
                if (recording && deviceRecording is not null)
                    deviceRecording.Write(DateTimeOffset.Now, selected.Select((c, i) => new RecordedAnalogPoint(c.InputIndex, c.IsDifferential, snapshot.Analog[i])),
                        snapshot.Digital, aoIncluded[0] ? snapshot.Ao[0] : null, aoIncluded[1] ? snapshot.Ao[1] : null);
                HealthText.Text = recording ? "●  Recording" : simulation ? "●  Simulation" : "●  Ready";
                HealthText.Foreground = Brushes.LimeGreen;
                await Task.Delay(DashboardRefreshPicker.SelectedValue is int milliseconds ? milliseconds : 250, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            HealthText.Text = "●  Acquisition error";
            HealthText.Foreground = Brushes.Red;
            MessageBox.Show(ex.Message, "SolnoNex acquisition error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            acquiring = false;
            RefreshChannelIndicators();
            RefreshDeviceButtons();
            RefreshActivityStatus();
        }
    }

    /// <summary>
    /// Builds one simulated dashboard sample: each input wanders by up to ±0.04 V per call within
    /// ±1 V. A differential row reads its input minus the partner eight lines up, and output banks
    /// report the bits the user set.
    /// </summary>
    private DeviceSnapshot CreateSimulationSnapshot(AnalogChannel[] selected)
    {
        for (int i = 0; i < simulatedAnalog.Length; ++i) simulatedAnalog[i] = Math.Clamp(simulatedAnalog[i] + (simulatorRandom.NextDouble() - 0.5) * 0.08, -1, 1);
        var values = selected.Select(c => c.IsDifferential ? simulatedAnalog[c.InputIndex] - simulatedAnalog[c.InputIndex + 8] : simulatedAnalog[c.InputIndex]).ToArray();
        int digital = 0;
        for (int i = 0; i < 14; ++i) if ((i + (int)(DateTime.Now.Ticks / 10_000_000)) % 3 != 0) digital |= 1 << i;
        for (int bank = 0; bank < 2; ++bank)
            if (bankOutput[bank]) digital = digital & ~(0x7f << (bank * 7)) | (bankValues[bank] << (bank * 7));
        return new DeviceSnapshot(values, digital, aoCommanded.ToArray());
    }

    /// <summary>
    /// Runs the Analog input tab: validates the form, stops dashboard acquisition, then reads
    /// blocks of the requested size until cancelled, or once in finite mode. Each block replaces
    /// the saved samples, redraws the trace and requests an FFT.
    /// </summary>
    private async void AiStart_Click(object sender, RoutedEventArgs e)
    {
        if (!connected)
        {
            MessageBox.Show("Connect a device or select the simulator before starting.", "Analog input");
            return;
        }
        // Only one tab run at a time; its token source doubles as the running flag.
        if (analogTabCts is not null) return;
        if (!TryGetAnalogConfiguration(out int channel, out string inputMode, out string acquisitionMode, out double minimum, out double maximum, out int rate, out int samples)) return;
        if (!await StopAcquisitionAsync()) return;
        InputWaveform.AutoScale = AiAutoScaleCheck.IsChecked == true;
        InputWaveform.Minimum = minimum;
        InputWaveform.Maximum = maximum;
        InputWaveform.SampleRate = rate;
        InputWaveform.SetHistoryLength(samples);
        InputWaveform.Clear(1);
        InputSpectrum.Clear();
        latestAnalogSamples = [];
        latestSpectrum = null;
        latestAnalogRate = rate;
        AiSaveButton.IsEnabled = false;
        AiSaveFftButton.IsEnabled = false;
        AiFftStatus.Text = "Waiting for samples…";
        analogTabCts = new CancellationTokenSource();
        var cts = analogTabCts;
        SetAnalogControlsRunning(true);
        RefreshActivityStatus();
        try
        {
            do
            {
                double[] values;
                double actualRate;
                if (simulation)
                {
                    values = CreateAnalogSimulation(samples, rate, channel, inputMode);
                    actualRate = rate;
                    // The rate box is overwritten with the rate actually used, rounded to whole
                    // samples/s, so the next start requests that value.
                    AiRateText.Text = Math.Round(actualRate).ToString();
                    // The simulator paces blocks at their real duration, at least 20 ms; for
                    // example 1,000 samples at 1,000 Hz waits one second.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(0.02, samples / (double)rate)), cts.Token);
                }
                else
                {
                    var capture = await device.ReadAnalogAsync(new AnalogInputRequest(channel, inputMode), rate, samples, acquisitionMode, minimum, maximum);
                    values = capture.Samples;
                    actualRate = capture.ActualRatePerChannel;
                    AiRateText.Text = Math.Round(actualRate).ToString();
                    // The read itself takes no token, so a stop takes effect after the current
                    // block returns.
                    cts.Token.ThrowIfCancellationRequested();
                }
                latestAnalogSamples = values;
                latestAnalogRate = actualRate;
                InputWaveform.SampleRate = actualRate;
                InputWaveform.AdvanceSeries(values);
                AiSaveButton.IsEnabled = values.Length != 0;
                QueueFftUpdate();
                AiReadStatus.Text = $"{values.Length:N0} samples  •  {actualRate:N1} samples/s  •  average {GetAverage(values):0.000} V  •  latest {values[^1]:+0.000;-0.000;0.000} V";
            } while (acquisitionMode == "continuous" && !cts.IsCancellationRequested);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            HealthText.Text = "●  Acquisition error";
            HealthText.Foreground = Brushes.Red;
            MessageBox.Show(ex.Message, "SolnoNex acquisition error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the run that still owns analogTabCts releases it and unlocks the controls.
            if (ReferenceEquals(analogTabCts, cts))
            {
                analogTabCts.Dispose();
                analogTabCts = null;
                SetAnalogControlsRunning(false);
                RefreshActivityStatus();
            }
        }
    }
    private void AiStop_Click(object s, RoutedEventArgs e) => StopAnalogTabAcquisition();
    /// <summary>
    /// Writes the last block as CSV with invariant culture and round-trip ("R") formatting, in
    /// UTF-8 without a byte order mark; time = index / rate, so at 1,000 S/s row 3 is 0.003 s, and
    /// 0 when no rate is known.
    /// </summary>
    private void AiSaveWaveform_Click(object sender, RoutedEventArgs e)
    {
        if (latestAnalogSamples.Length == 0)
        {
            MessageBox.Show("Acquire analog input samples before saving.", "No waveform available");
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Save acquired analog input waveform",
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"SolnoNex-analog-input-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(false));
        writer.WriteLine("sample_index,time_seconds,voltage");
        for (int i = 0; i < latestAnalogSamples.Length; ++i)
        {
            double time = latestAnalogRate > 0 ? i / latestAnalogRate : 0;
            writer.Write(i.ToString(CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.Write(time.ToString("R", CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.WriteLine(latestAnalogSamples[i].ToString("R", CultureInfo.InvariantCulture));
        }
        AiReadStatus.Text = $"Saved {latestAnalogSamples.Length:N0} samples to {Path.GetFileName(dialog.FileName)}";
    }
    /// <summary>
    /// Saves the last displayed spectrum; the header names the unit the spectrum was computed in
    /// (dB or volts).
    /// </summary>
    private void AiSaveFft_Click(object sender, RoutedEventArgs e)
    {
        if (latestSpectrum is null || latestSpectrum.Values.Length == 0)
        {
            MessageBox.Show("Display a calculated FFT before saving.", "No spectrum available");
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Save analog input FFT",
            Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"SolnoNex-analog-input-fft-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        using var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(false));
        writer.WriteLine(latestSpectrum.Unit == "dB" ? "frequency_hz,level_db" : "frequency_hz,amplitude_volts");
        for (int i = 0; i < latestSpectrum.Values.Length; ++i)
        {
            writer.Write(latestSpectrum.Frequencies[i].ToString("R", CultureInfo.InvariantCulture));
            writer.Write(',');
            writer.WriteLine(latestSpectrum.Values[i].ToString("R", CultureInfo.InvariantCulture));
        }
        AiFftStatus.Text = $"Saved {latestSpectrum.Values.Length:N0} FFT bins to {Path.GetFileName(dialog.FileName)}";
    }
    /// <summary>
    /// Only signals cancellation; the loop in AiStart_Click ends and cleans up by itself.
    /// </summary>
    private void StopAnalogTabAcquisition() => analogTabCts?.Cancel();
    /// <summary>
    /// Reads the AI form into out values, showing a message and returning false on the first
    /// invalid field. The voltage range is always ±10 V; rate must be 1–400,000 Hz and samples
    /// 1–65,535. A missing selection falls back to AI0 single-ended.
    /// </summary>
    private bool TryGetAnalogConfiguration(out int channel, out string inputMode, out string acquisitionMode, out double minimum, out double maximum, out int rate, out int samples)
    {
        var request = ((ComboBoxItem?)AiChannelPicker.SelectedItem)?.Tag as AnalogInputRequest ?? new AnalogInputRequest(0, "se");
        channel = request.Channel;
        inputMode = request.Mode;
        acquisitionMode = ((ComboBoxItem?)AiAcquisitionModePicker.SelectedItem)?.Tag?.ToString() ?? "continuous";
        if (inputMode == "diff" && channel > 7)
        {
            MessageBox.Show("Differential inputs are AI0–AI7, paired with AI8–AI15.", "Invalid channel");
            minimum = maximum = 0; rate = samples = 0;
            return false;
        }
        minimum = AnalogMinimum;
        maximum = AnalogMaximum;
        if (!int.TryParse(AiRateText.Text, out rate) || rate is < 1 or > 400_000)
        {
            MessageBox.Show("Rate per channel must be between 1 and 400,000 Hz.", "Invalid sample rate");
            samples = 0;
            return false;
        }
        if (!int.TryParse(AiSamplesText.Text, out samples) || samples is < 1 or > 65_535)
        {
            MessageBox.Show("Samples to read must be between 1 and 65,535.", "Invalid sample count");
            return false;
        }
        return true;
    }
    /// <summary>
    /// Generates a 5 Hz sine whose phase continues across blocks through analogSimulationPhase,
    /// scaled 1 + 0.08·channel with ±0.0125 V noise and ×1.8 for differential. For example channel
    /// 3 peaks near 1.24 V, or 2.23 V differential; at 1,000 Hz each sample advances about 0.0314
    /// rad.
    /// </summary>
    private double[] CreateAnalogSimulation(int count, int rate, int channel, string inputMode)
    {
        double[] values = new double[count];
        for (int i = 0; i < count; ++i)
        {
            analogSimulationPhase += 2 * Math.PI * 5 / rate;
            double wave = Math.Sin(analogSimulationPhase) *
                (1 + channel * 0.08) + (simulatorRandom.NextDouble() - 0.5) * 0.025;
            values[i] = inputMode == "diff" ? wave * 1.8 : wave;
        }
        return values;
    }
    /// <summary>
    /// Locks the AI form during a run; Start is handled by ValidateAiSamples, which enables it only
    /// when the count is valid and no run exists.
    /// </summary>
    private void SetAnalogControlsRunning(bool running)
    {
        AiStopButton.IsEnabled = running;
        AiChannelPicker.IsEnabled = !running;
        AiAcquisitionModePicker.IsEnabled = !running;
        AiRateText.IsEnabled = !running;
        AiSamplesText.IsEnabled = !running;
        ValidateAiSamples();
    }
    private void AiSamplesText_Changed(object s, TextChangedEventArgs e) => ValidateAiSamples();
    /// <summary>
    /// Checks the sample count as the user types, shows the reason, and refreshes which FFT sizes
    /// fit. The guards cover TextChanged during InitializeComponent.
    /// </summary>
    private void ValidateAiSamples()
    {
        if (AiSamplesText is null || AiSamplesValidationText is null || AiStartButton is null) return;
        string? message = null;
        if (!int.TryParse(AiSamplesText.Text, out int samples)) message = "Enter a whole number.";
        else if (samples < 1) message = "Minimum is 1.";
        else if (samples > 65_535) message = "Maximum is 65,535.";
        AiSamplesValidationText.Text = message ?? "";
        AiSamplesValidationText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        AiStartButton.IsEnabled = message is null && analogTabCts is null;
        UpdateAvailableFftSizes();
    }
    /// <summary>
    /// Writes the mode hint, and for differential inputs names the measured pair, for example AI2
    /// (+) minus AI10 (−).
    /// </summary>
    private void AiConfiguration_Changed(object s, SelectionChangedEventArgs e)
    {
        if (AiConfigurationHint is null) return;
        bool finite = ((ComboBoxItem?)AiAcquisitionModePicker.SelectedItem)?.Tag?.ToString() == "finite";
        var selected = ((ComboBoxItem?)AiChannelPicker.SelectedItem)?.Tag as AnalogInputRequest;
        string mode = finite ? "Finite acquisition stops after the requested sample count." : "Continuous acquisition reads one block at a time.";
        string inputHint = selected?.Mode == "diff" ? $" Measures AI{selected.Channel} (+) minus AI{selected.Channel + 8} (−)." : "";
        AiConfigurationHint.Text = mode + inputHint;
    }
    /// <summary>
    /// Lists the eight differential pairs and then the sixteen single-ended inputs (24 items) and
    /// reselects the previous request by Equals; First throws if nothing matches.
    /// </summary>
    private void RebuildAiChannelPicker()
    {
        if (AiChannelPicker is null) return;
        var previous = ((ComboBoxItem?)AiChannelPicker.SelectedItem)?.Tag as AnalogInputRequest ?? new AnalogInputRequest(0, "se");
        AiChannelPicker.Items.Clear();
        for (int i = 0; i < 8; ++i)
            AiChannelPicker.Items.Add(new ComboBoxItem { Tag = new AnalogInputRequest(i, "diff"), Content = $"AI{i}_AI{i + 8}_DIFF" });
        for (int i = 0; i < 16; ++i)
            AiChannelPicker.Items.Add(new ComboBoxItem { Tag = new AnalogInputRequest(i, "se"), Content = $"AI{i}_SE" });
        AiChannelPicker.SelectedItem = AiChannelPicker.Items.OfType<ComboBoxItem>().First(item => Equals(item.Tag, previous));
    }
    /// <summary>
    /// Turning auto scale off also restores the fixed ±10 V axis.
    /// </summary>
    private void AiScale_Changed(object s, RoutedEventArgs e)
    {
        if (InputWaveform is null) return;
        InputWaveform.AutoScale = AiAutoScaleCheck.IsChecked == true;
        InputWaveform.Minimum = AnalogMinimum;
        InputWaveform.Maximum = AnalogMaximum;
        InputWaveform.InvalidateVisual();
    }
    private void AiView_Changed(object s, SelectionChangedEventArgs e)
    {
        if (AiChartGrid is null) return;
        ApplyAnalogView();
    }
    /// <summary>
    /// Shows the time chart, the spectrum or both. Time gives the whole grid to the waveform, FFT
    /// gives it to the spectrum, and Split shares it with a 6-pixel splitter row. Entering an FFT
    /// view forces a recompute from the latest block.
    /// </summary>
    private void ApplyAnalogView()
    {
        if (AiViewPicker is null || AiFftSettingsPanel is null || AiFftTopSettingsPanel is null || InputWaveform is null || InputSpectrum is null) return;
        string view = ((ComboBoxItem?)AiViewPicker.SelectedItem)?.Tag?.ToString() ?? "time";
        bool fft = view != "time";
        AiFftSettingsPanel.Visibility = fft ? Visibility.Visible : Visibility.Collapsed;
        AiFftTopSettingsPanel.Visibility = fft ? Visibility.Visible : Visibility.Collapsed;
        AiFftStatus.Visibility = fft ? Visibility.Visible : Visibility.Collapsed;
        AiAutoScaleCheck.Visibility = view == "fft" ? Visibility.Collapsed : Visibility.Visible;
        InputWaveform.Visibility = view == "fft" ? Visibility.Collapsed : Visibility.Visible;
        AiSpectrumPanel.Visibility = view == "time" ? Visibility.Collapsed : Visibility.Visible;
        AiChartSplitter.Visibility = view == "split" ? Visibility.Visible : Visibility.Collapsed;
        if (view == "time") { AiTimeChartRow.Height = new GridLength(1, GridUnitType.Star); AiChartSplitterRow.Height = new GridLength(0); AiSpectrumChartRow.Height = new GridLength(0); }
        else if (view == "fft") { AiTimeChartRow.Height = new GridLength(0); AiChartSplitterRow.Height = new GridLength(0); AiSpectrumChartRow.Height = new GridLength(1, GridUnitType.Star); }
        else { AiTimeChartRow.Height = new GridLength(1, GridUnitType.Star); AiChartSplitterRow.Height = new GridLength(6); AiSpectrumChartRow.Height = new GridLength(1, GridUnitType.Star); }
        if (fft) QueueFftUpdate(force: true);
    }
    private void AiFftSetting_Changed(object s, SelectionChangedEventArgs e)
    {
        if (AiFftSizePicker is null) return;
        UpdateAvailableFftSizes();
        QueueFftUpdate(force: true);
    }
    /// <summary>
    /// Disables fixed FFT sizes larger than the sample count and returns to Auto (index 0) if the
    /// chosen size no longer fits; for example 1,000 samples leaves only Auto, 256 and 512 enabled.
    /// </summary>
    private void UpdateAvailableFftSizes()
    {
        if (AiFftSizePicker is null || AiSamplesText is null) return;
        bool validSamples = int.TryParse(AiSamplesText.Text, out int sampleCount);
        foreach (var item in AiFftSizePicker.Items.OfType<ComboBoxItem>())
            if (int.TryParse(item.Tag?.ToString(), out int configured))
                item.IsEnabled = validSamples && sampleCount >= configured;
        if (AiFftSizePicker.SelectedItem is ComboBoxItem selected
            && int.TryParse(selected.Tag?.ToString(), out int selectedSize)
            && (!validSamples || sampleCount < selectedSize))
            AiFftSizePicker.SelectedIndex = 0;
    }
    /// <summary>
    /// A fixed size larger than the block returns 0. Auto picks the largest power of two not above
    /// min(count, 8,192): 1,000 samples give 512, 8,192 or more give 8,192, 2 give 2, and a single
    /// sample gives 0.
    /// </summary>
    private int ResolveFftSize(int sampleCount)
    {
        string tag = (AiFftSizePicker.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        if (int.TryParse(tag, out int requested)) return requested > sampleCount ? 0 : requested;
        int limit = Math.Min(sampleCount, 8192);
        if (limit < 2) return 0;
        int size = 1;
        while (size <= limit / 2) size *= 2;
        return size;
    }
    /// <summary>
    /// Recomputes the spectrum off the UI thread. Requests are ignored in the time view, with fewer
    /// than two samples, or within 250 ms of the last start unless forced. A request during a
    /// computation sets fftRefreshPending, so exactly one forced pass follows.
    /// </summary>
    private async void QueueFftUpdate(bool force = false)
    {
        if (AiViewPicker is null || InputSpectrum is null || AiFftStatus is null ||
            ((ComboBoxItem?)AiViewPicker.SelectedItem)?.Tag?.ToString() is null or "time" ||
            latestAnalogSamples.Length < 2 || (!force && DateTime.UtcNow - lastFftUpdate < TimeSpan.FromMilliseconds(250))) return;
        if (fftBusy)
        {
            fftRefreshPending = true;
            return;
        }
        var fftSize = ResolveFftSize(latestAnalogSamples.Length);
        if (fftSize < 2)
        {
            AiFftStatus.Text = "FFT size requires more acquired samples.";
            return;
        }
        // The computation works on a copy with the rate captured now, so a new block arriving
        // meanwhile does not affect it.
        var samples = (double[])latestAnalogSamples.Clone();
        var rate = latestAnalogRate;
        string window = ((ComboBoxItem?)AiFftWindowPicker.SelectedItem)?.Tag?.ToString() ?? "hann";
        string display = ((ComboBoxItem?)AiFftDisplayPicker.SelectedItem)?.Tag?.ToString() ?? "amplitude";
        fftBusy = true;
        lastFftUpdate = DateTime.UtcNow;
        try
        {
            var result = await Task.Run(() => SpectrumAnalysis.Compute(samples, rate, fftSize, window, display));
            // The result is discarded if the view was switched to time while it was computing.
            if (((ComboBoxItem?)AiViewPicker.SelectedItem)?.Tag?.ToString() != "time")
            {
                latestSpectrum = result;
                InputSpectrum.SetSpectrum(result);
                AiSaveFftButton.IsEnabled = result.Values.Length != 0;
                string peaks = string.Join(", ", result.Peaks.Select(peak => $"{FormatPeakFrequency(peak.Frequency)} {(result.Unit == "dB" ? peak.Value.ToString("N1") : peak.Value.ToString("0.####"))} {result.Unit}"));
                AiFftStatus.Text = $"FFT {result.FftSize:N0}  •  {(window == "rectangular" ? "Rectangular" : window == "blackman" ? "Blackman" : "Hann")}  •  Top peaks: {peaks}";
            }
        }
        catch (Exception ex)
        {
            AiFftStatus.Text = "FFT unavailable: " + ex.Message;
        }
        finally
        {
            fftBusy = false;
            if (fftRefreshPending)
            {
                fftRefreshPending = false;
                QueueFftUpdate(force: true);
            }
        }
    }
    /// <summary>
    /// Frequencies from 999.5 Hz are shown in kHz, for example 1,500 → "1.500 kHz" and 50 → "50.00
    /// Hz".
    /// </summary>
    private static string FormatPeakFrequency(double frequency)
        => frequency >= 999.5 ? $"{frequency / 1000:0.000} kHz" : $"{frequency:N2} Hz";
    private async void Stop_Click(object s, RoutedEventArgs e)
        => await StopAcquisitionAsync();
    /// <summary>
    /// Cancels and awaits the dashboard loop. A loop failure is shown and returns false, so callers
    /// stop before changing the connection or outputs. The token source is released only if no
    /// newer run replaced it, and any recording is closed whether or not cleanup succeeded.
    /// </summary>
    private async Task<bool> StopAcquisitionAsync()
    {
        var cts = acquisitionCts;
        cts?.Cancel();
        try
        {
            await acquisitionTask;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "SolnoNex cleanup error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            if (ReferenceEquals(acquisitionCts, cts))
            {
                cts?.Dispose();
                acquisitionCts = null;
            }
            EndRecording();
        }
    }
    /// <summary>
    /// Moves an output by 0.01 V per click, clamped to 0–5 V and rounded to five decimals, so 4.995
    /// + 0.01 becomes 5.00000. The Tag reads "channel,direction". While held, the RepeatButton
    /// keeps firing, and clicks arriving during a device write are dropped. The text changes even
    /// when disconnected.
    /// </summary>
    private async void AoStep_Click(object sender, RoutedEventArgs e)
    {
        if (aoStepPending) return;
        string[] parts = ((string)((RepeatButton)sender).Tag).Split(',');
        int channel = int.Parse(parts[0]);
        int factor = int.Parse(parts[1]);
        if (!aoIncluded[channel] || aoToggleBusy[channel]) return;
        var box = channel == 0 ? Ao0Text : Ao1Text;
        if (!double.TryParse(box.Text, out double volts) || !double.IsFinite(volts)) return;
        volts = Math.Round(Math.Clamp(volts + factor * 0.01, 0, 5), 5);
        box.Text = volts.ToString("F5");
        if (!connected) return;
        if (simulation) { aoCommanded[channel] = volts; return; }
        aoStepPending = true;
        try
        {
            await device.SetAnalogOutputAsync(channel, volts);
            aoCommanded[channel] = volts;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Analog output error"); }
        finally { aoStepPending = false; }
    }
    /// <summary>
    /// Enter applies the value once (auto-repeat is ignored); on success focus is cleared with the
    /// suppress flag set, so LostKeyboardFocus does not send the same value again.
    /// </summary>
    private async void AoText_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        if (e.IsRepeat) return;
        var box = (TextBox)sender;
        if (await ApplyAoTextAsync(box) && box.IsKeyboardFocused)
        {
            suppressAoFocusApply = true;
            try
            {
                System.Windows.Input.Keyboard.ClearFocus();
                System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(box), null);
            }
            finally { suppressAoFocusApply = false; }
        }
    }
    private async void AoText_LostKeyboardFocus(object s, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (!suppressAoFocusApply) await ApplyAoTextAsync((TextBox)s);
    }
    /// <summary>
    /// Validates and writes one AO text box, returning true only when the value was applied and the
    /// box was left unchanged. A box with a write already in flight, or a disabled or toggling
    /// channel, returns false at once.
    /// </summary>
    private async Task<bool> ApplyAoTextAsync(TextBox box)
    {
        int ch = box == Ao0Text ? 0 : 1;
        if (!aoIncluded[ch] || aoToggleBusy[ch] || !pendingAoText.Add(box)) return false;
        try
        {
            if (!double.TryParse(box.Text, out double volts) || !double.IsFinite(volts) || volts < 0 || volts > 5)
            {
                MessageBox.Show("Enter an output voltage from 0 to 5 V.", "Invalid analog output");
                box.Focus();
                return false;
            }
            if (!connected)
            {
                MessageBox.Show("Connect the device before applying an output voltage.", "Analog output");
                return false;
            }
            var submittedText = box.Text;
            if (!simulation) await device.SetAnalogOutputAsync(ch, volts);
            aoCommanded[ch] = volts;
            // If the user typed during the device write, their new text is kept and the reformat
            // is skipped.
            if (box.Text != submittedText) return false;
            // Reformats to at least three decimals, for example 2.5 → "2.500" and 1.23456 →
            // "1.23456".
            box.Text = volts.ToString("0.000##");
            return true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Analog output error"); return false; }
        finally { pendingAoText.Remove(box); }
    }
    /// <summary>
    /// Highlights the direction button that matches the bank's state in both copies, and sets the
    /// dots' cursor and tooltip so only output lines look clickable.
    /// </summary>
    private void RefreshBankControls(int bank)
    {
        foreach (var button in bankDirectionButtons)
        {
            var tag = ((int Bank, bool Output))button.Tag;
            if (tag.Bank == bank)
            {
                button.SetResourceReference(Button.BackgroundProperty, tag.Output == bankOutput[bank] ? "SelectionBrush" : "ControlBrush");
                button.IsEnabled = true;
            }
        }
        foreach (var indicator in digitalIndicators)
            if ((int)indicator.Tag / 7 == bank)
            {
                indicator.Cursor = bankOutput[bank] ? Cursors.Hand : Cursors.Arrow;
                indicator.ToolTip = bankOutput[bank] ? "Click to drive low/high" : "Input state (read only)";
            }
    }
    /// <summary>
    /// Switches a bank's direction; a switch to output drives all seven lines low first. On
    /// hardware the returned mask refreshes all 14 indicators, and UpdateDigital then shows
    /// commanded bits for output lines.
    /// </summary>
    private async void BankDirection_Click(object s, RoutedEventArgs e)
    {
        if (!connected) return;
        var (bank, output) = ((int, bool))((Button)s).Tag;
        if (bankBusy[bank] || bankOutput[bank] == output) return;
        bankBusy[bank] = true;
        RefreshBankControls(bank);
        try
        {
            int? outputMask = null;
            if (!simulation) outputMask = await device.ConfigureDigitalBankAsync(bank, output);
            bankOutput[bank] = output;
            if (output)
            {
                if (!simulation) outputMask = await device.WriteDigitalBankAsync(bank, 0);
                bankValues[bank] = 0;
                for (int i = 0; i < 7; ++i) UpdateDigital(bank * 7 + i, (bankValues[bank] & (1 << i)) != 0);
            }
            if (outputMask is int configured)
                for (int i = 0; i < 14; ++i) UpdateDigital(i, (configured & (1 << i)) != 0);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Digital I/O error"); }
        finally { bankBusy[bank] = false; RefreshBankControls(bank); }
    }
    private async void DigitalDot_Click(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!connected) return;
        int line = (int)((Border)s).Tag;
        int bank = line / 7;
        if (!bankOutput[bank] || bankBusy[bank]) return;
        bankBusy[bank] = true;
        RefreshBankControls(bank);
        int value = bankValues[bank] ^ (1 << (line % 7));
        try
        {
            int? outputMask = null;
            if (!simulation) outputMask = await device.WriteDigitalBankAsync(bank, value);
            bankValues[bank] = value;
            if (outputMask is int configured)
                for (int i = 0; i < 14; ++i) UpdateDigital(i, (configured & (1 << i)) != 0);
            for (int i = 0; i < 7; ++i) UpdateDigital(bank * 7 + i, (value & (1 << i)) != 0);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Digital I/O error"); }
        finally { bankBusy[bank] = false; RefreshBankControls(bank); }
    }
    /// <summary>
    /// For an output bank the passed state is replaced by the commanded bit, so readback cannot
    /// show a value the user did not set. Both the tab and dashboard indicators for the line are
    /// updated.
    /// </summary>
    private void UpdateDigital(int line, bool high)
    {
        if (bankOutput[line / 7]) high = (bankValues[line / 7] & (1 << line % 7)) != 0;
        foreach (Border indicator in digitalIndicators)
            if ((int)indicator.Tag == line)
            {
                ((TextBlock)indicator.Child).Text = high ? "1" : "0";
                indicator.SetResourceReference(Border.BackgroundProperty, high ? "SelectionBrush" : "ControlBrush");
                ((TextBlock)indicator.Child).SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            }
    }
    /// <summary>
    /// Switches a dashboard pair between one differential row and two single-ended rows. SE renames
    /// the row to AI n and inserts AI n+8 just below it, keeping the row's included state; DIFF
    /// removes the AI n+8 row and renames the pair. The click is marked handled so it does not
    /// bubble further.
    /// </summary>
    private void InputMode_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { DataContext: AnalogChannel channel, Tag: string mode } || !channel.CanDifferential ||
            inputModeBusy || channel.Mode == mode) return;
        inputModeBusy = true;
        try
        {
            if (mode == "SE")
            {
                channel.SetMode("SE", $"AI{channel.InputIndex}");
                var partner = new AnalogChannel(channel.InputIndex + 8, $"AI{channel.InputIndex + 8}", "SE") { Included = channel.Included };
                channels.Insert(channels.IndexOf(channel) + 1, partner);
            }
            else
            {
                var partner = channels.FirstOrDefault(c => c.InputIndex == channel.InputIndex + 8);
                if (partner != null) channels.Remove(partner);
                channel.SetMode("DIFF", $"AI{channel.InputIndex}–AI{channel.InputIndex + 8}");
            }
            // The waveform is cleared to the new row count because the trace order follows the
            // channel list.
            DeviceWaveform.Clear(channels.Count);
            UpdateChannelColors();
            UpdateAnalogRowHeights();
            RefreshChannelIndicators();
        }
        finally { inputModeBusy = false; }
    }
    /// <summary>
    /// The same choice, separate traces or overlaid, applies to both dashboard charts.
    /// </summary>
    private void GraphView_Click(object sender, RoutedEventArgs e)
    {
        bool all = ((Button)sender).Tag?.ToString() == "All";
        DeviceWaveform.OverlayChannels = all;
        OutputWaveform.OverlayChannels = all;
        IndividualGraphButton.SetResourceReference(Button.BackgroundProperty, all ? "ControlBrush" : "SelectionBrush");
        AllChannelsGraphButton.SetResourceReference(Button.BackgroundProperty, all ? "SelectionBrush" : "ControlBrush");
    }
    private void AnalogGrid_SizeChanged(object s, SizeChangedEventArgs e) => UpdateAnalogRowHeights();
    /// <summary>
    /// Splits the waveform's height equally between the rows, for example 600 px over 12 rows gives
    /// 50 px each; nothing changes before the chart is laid out.
    /// </summary>
    private void UpdateAnalogRowHeights()
    {
        if (channels.Count == 0 || DeviceWaveform is null) return;
        if (DeviceWaveform.ActualHeight > 0) DashboardAnalogGrid.RowHeight = DeviceWaveform.ActualHeight / channels.Count;
    }
    /// <summary>
    /// Rereads firmware and calibration details from connected hardware; the simulator and a
    /// disconnected state only update the label.
    /// </summary>
    private async void FirmwareCheck_Click(object s, RoutedEventArgs e)
    {
        if (firmwareUpdating) return;
        if (!connected || simulation) { FirmwareVersionText.Text = simulation ? "Simulator" : "Connect the USB hardware first"; return; }
        try
        {
            var info = await device.GetFirmwareInfoAsync();
            await RefreshCalibrationInfoAsync();
            FirmwareVersionText.Text = $"{info.VersionText} - hardware {info.HardwareRevision} - bootloader {info.BootloaderVersion >> 16 & 255}.{info.BootloaderVersion >> 8 & 255}.{info.BootloaderVersion & 255}";
            // Shows the application address in hex and the size limit in KiB, for example 262,144
            // bytes → 256 KiB.
            FirmwarePackageInfoText.Text = $"Application address 0x{info.ApplicationBase:X8} • maximum {info.MaximumImageSize / 1024u:N0} KiB • protocol {info.ProtocolVersion}";
        }
        catch (Exception ex) { FirmwareVersionText.Text = "Unavailable"; MessageBox.Show(ex.Message, "Firmware version", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Parses the chosen package and shows its version bytes, hardware range and size. Install is
    /// enabled only when parsing succeeds; a failure clears the path and shows the error instead.
    /// </summary>
    private void FirmwareBrowse_Click(object s, RoutedEventArgs e)
    {
        if (firmwareUpdating) return;
        var dialog = new OpenFileDialog
        {
            Title = "Select signed SolnoNex firmware",
            Filter = "SolnoNex firmware (*.sdaq)|*.sdaq",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var package = FirmwarePackage.Read(dialog.FileName);
            uint v = package.Version;
            FirmwarePackageText.Text = dialog.FileName;
            FirmwarePackageInfoText.Text = $"Package {v >> 16 & 255}.{v >> 8 & 255}.{v & 255} - hardware {package.HardwareMin} through {package.HardwareMax} - {package.ImageSize:N0} bytes - signature checked by bootloader";
            FirmwareUploadButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            FirmwarePackageText.Text = "";
            FirmwareUploadButton.IsEnabled = false;
            FirmwarePackageInfoText.Text = ex.Message;
        }
    }
    private void FirmwareCopyDetails_Click(object s, RoutedEventArgs e)
    {
        try { Clipboard.SetText(firmwareUpdateDetails); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Copy update details"); }
    }
    /// <summary>
    /// Installs firmware in stages: parse the package and check it against the connected board,
    /// record the serial, stop all activity, reboot into the bootloader, upload, then wait for the
    /// same serial to return running the package version. Each stage is logged in memory and to a
    /// per-attempt file. accepted marks a finished upload, so a later failure is reported as
    /// unverified instead of failed.
    /// </summary>
    private async void FirmwareUpload_Click(object s, RoutedEventArgs e)
    {
        if (firmwareUpdating) return;
        if (!connected || simulation)
        { MessageBox.Show("Connect the SolnoNex USB hardware before installing firmware.", "Firmware update"); return; }
        if (!File.Exists(FirmwarePackageText.Text)) return;
        firmwareUpdating = true;
        UpdateConnectionControls();
        FirmwareUploadButton.IsEnabled = false;
        FirmwareProgress.Value = 0;
        bool accepted = false, uploadFinished = false, enteredBootloader = false;
        var bootloaderWait = new System.Diagnostics.Stopwatch();
        // Counts down the 30-second bootloader wait once a second until the first upload progress
        // arrives.
        var bootloaderCountdown = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        bootloaderCountdown.Tick += (_, _) =>
        {
            int remaining = Math.Max(0, 30 - (int)bootloaderWait.Elapsed.TotalSeconds);
            FirmwarePackageInfoText.Text = remaining > 0
                ? $"Restarting in secure bootloader mode… Do not disconnect. Waiting up to {remaining} seconds."
                : "Waiting for the bootloader response… Do not disconnect.";
        };
        string? logPath = null;
        var details = new System.Text.StringBuilder();
        // Appends a timestamped line to the in-memory details and to the log file; if a file write
        // fails, file logging stops and the failure is noted in memory only.
        void Log(string message)
        {
            string entry = $"{DateTimeOffset.Now:O} {message}";
            details.AppendLine(entry);
            firmwareUpdateDetails = details.ToString();
            if (logPath is not null)
                try { File.AppendAllText(logPath, entry + Environment.NewLine); }
                catch (Exception ex) { details.AppendLine("Could not save log: " + ex.Message); logPath = null; firmwareUpdateDetails = details.ToString(); }
        }
        void ShowStatus(string message) { FirmwarePackageInfoText.Text = message; Log(message); }
        try
        {
            var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolnoNex", "FirmwareUpdates");
            Directory.CreateDirectory(logDirectory);
            logPath = Path.Combine(logDirectory, $"update-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.log");
            Log("Log: " + logPath);
            Log("Package: " + FirmwarePackageText.Text);
            var package = FirmwarePackage.Read(FirmwarePackageText.Text);
            var currentInfo = await device.GetFirmwareInfoAsync();
            package.CheckDevice(currentInfo);
            // The serial is required so the upload and the restart check go to the original board.
            string serial = device.SerialNumber;
            if (string.IsNullOrWhiteSpace(serial))
                throw new InvalidOperationException("Reconnect the board before updating so its serial number can be verified.");
            Log($"Original board: {serial}; expected version: 0x{package.Version:X6}");
            ShowStatus("Stopping device activity…");
            // A failed acquisition cleanup aborts before the bootloader is entered; the finally
            // block still resets the update state.
            if (!await StopAcquisitionAsync()) return;
            StopAnalogTabAcquisition();
            await StopAnalogOutputAsync();
            ShowStatus("Restarting in secure bootloader mode… Do not disconnect. Waiting up to 30 seconds.");
            bootloaderWait.Start();
            bootloaderCountdown.Start();
            await device.EnterBootloaderAsync();
            // From here the application connection is gone, so a failure must abort the connection
            // and mark the window disconnected.
            enteredBootloader = true;
            await device.DisconnectAsync();
            SetConnection(false);
            var progress = new Progress<int>(value =>
            {
                // Progress can arrive after completion or failure; those late reports are ignored
                // so they do not replace the final status.
                if (uploadFinished) return;
                bootloaderCountdown.Stop();
                FirmwareProgress.Value = value;
                FirmwarePackageInfoText.Text = value != 100
                    ? $"Installing firmware… {value}% — Do not disconnect."
                    : "Installation accepted—restarting… Do not disconnect.";
            });
            await SinglePointDeviceClient.UploadFirmwareAsync(
                FirmwarePackageText.Text,
                progress,
                log: Log,
                serial: serial);
            bootloaderCountdown.Stop();
            accepted = true;
            uploadFinished = true;
            FirmwareProgress.Value = 100;
            ShowStatus("Installation accepted—restarting…");
            // Retries the connection through the delegate until the board with this serial reports
            // the expected version, aborting a pending connection through the second delegate.
            var installedInfo = await FirmwareUpdateWorkflow.WaitForApplicationAsync(
                serial,
                package.Version,
                async ct =>
                {
                    await device.ConnectAsync(ct, serial);
                    return (device.SerialNumber, await device.GetFirmwareInfoAsync(ct));
                },
                () => device.AbortConnection(),
                ShowStatus,
                Log);
            SetConnection(true);
            DacCalibrationText.Text = simulation ? "Simulated outputs" : device.DacCalibrationStatus;
            FirmwareVersionText.Text = $"{installedInfo.VersionText} - hardware {installedInfo.HardwareRevision} - bootloader {installedInfo.BootloaderVersion >> 16 & 255}.{installedInfo.BootloaderVersion >> 8 & 255}.{installedInfo.BootloaderVersion & 255}";
            ShowStatus("Firmware update completed. Version " + installedInfo.VersionText + " confirmed on the original board.");
        }
        catch (Exception ex)
        {
            // Set here as well so late upload progress cannot overwrite the failure message.
            uploadFinished = true;
            Log(ex.ToString());
            if (enteredBootloader)
            {
                device.AbortConnection();
                SetConnection(false);
            }
            string prefix = accepted
                ? "Installation accepted, but restart verification is incomplete. Reconnect to confirm the installed version."
                : "Update did not complete. See details for the stage and error.";
            ShowStatus(prefix);
            MessageBox.Show(prefix + "\n\n" + ex.Message + "\n\nUse Copy update details to share the diagnostic log.",
                "Firmware update", MessageBoxButton.OK, accepted ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }
        finally
        {
            bootloaderCountdown.Stop();
            firmwareUpdating = false;
            UpdateConnectionControls();
            // Install is re-enabled only if the package file still exists.
            FirmwareUploadButton.IsEnabled = File.Exists(FirmwarePackageText.Text);
        }
    }
    /// <summary>
    /// Whether the status bar showed an activity on the last refresh; used to restart the elapsed
    /// clock only on a change from idle to active.
    /// </summary>
    private bool activityStatusRunning;
    /// <summary>
    /// Lists every running activity, for example "Recording / Acquiring - AI / Generating - AO0".
    /// The elapsed clock resets only when the first activity begins, so starting a second one keeps
    /// the count.
    /// </summary>
    private void RefreshActivityStatus()
    {
        var activities = new List<string>();
        if (acquiring) activities.Add(recording ? "Recording" : "Device acquisition");
        if (analogTabCts is not null) activities.Add("Acquiring - AI");
        if (analogOutputCts is not null) activities.Add("Generating - " + activeAnalogOutputChannels);
        bool active = activities.Count > 0;
        if (active && !activityStatusRunning)
        {
            started = DateTime.Now;
            ElapsedText.Text = "Elapsed  00:00:00";
        }
        activityStatusRunning = active;
        AcquireStatus.Text = active ? "●  " + string.Join(" / ", activities) : "●  Idle";
        if (active) AcquireStatus.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        else AcquireStatus.ClearValue(Control.ForegroundProperty);
    }
    /// <summary>
    /// Every 250 ms: updates the elapsed time while any activity runs, and adds one to the counter
    /// while it is started.
    /// </summary>
    private void Tick(object? s, EventArgs e)
    {
        if (acquiring || analogTabCts is not null || analogOutputCts is not null) ElapsedText.Text = $"Elapsed  {DateTime.Now-started:hh\\:mm\\:ss}";
        if (counterRunning) CounterValue.Text = (++counter).ToString();
    }
    private void CounterStart_Click(object s, RoutedEventArgs e) => counterRunning = true;
    private void CounterStop_Click(object s, RoutedEventArgs e) => counterRunning = false;
    private void CounterReset_Click(object s, RoutedEventArgs e) { counter = 0; CounterValue.Text = "0"; }
    /// <summary>
    /// Content elements such as a Run inside a TextBlock are not visuals, so their logical parent
    /// is used.
    /// </summary>
    private static DependencyObject? InputParent(DependencyObject node)
        => node is FrameworkContentElement content ? content.Parent : System.Windows.Media.VisualTreeHelper.GetParent(node);
    /// <summary>
    /// Walks up from the clicked element toward boundary; any button or text box on the way means a
    /// control inside the row was clicked.
    /// </summary>
    private static bool IsChannelEditor(DependencyObject? node, DependencyObject boundary)
    {
        while (node is not null && node != boundary)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase or TextBox) return true;
            node = InputParent(node);
        }
        return false;
    }
    /// <summary>
    /// A click on a dashboard row outside its mode buttons includes or excludes that channel;
    /// marking it handled keeps the DataGrid from changing its selection.
    /// </summary>
    private void AiRow_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (IsChannelEditor(e.OriginalSource as DependencyObject, DashboardAnalogGrid)) return;
        DependencyObject? node = e.OriginalSource as DependencyObject;
        while (node is not null && node is not DataGridRow) node = InputParent(node);
        if (node is DataGridRow { Item: AnalogChannel channel })
        {
            e.Handled = true;
            channel.Included = !channel.Included;
            RefreshChannelIndicators();
        }
    }
    /// <summary>
    /// Clicking an AO row outside its editor toggles the channel, and both directions first write 0
    /// V. The toggle is refused while another write on either output is pending, and the included
    /// flag flips only after the write succeeds.
    /// </summary>
    private async void AoRow_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var grid = (Grid)sender;
        if (IsChannelEditor(e.OriginalSource as DependencyObject, grid)) return;
        e.Handled = true;
        int ch = int.Parse(grid.Tag.ToString()!);
        var box = ch == 0 ? Ao0Text : Ao1Text;
        if (aoToggleBusy[ch] || aoStepPending || pendingAoText.Count != 0) return;
        if (!connected) { MessageBox.Show("Connect the device before changing an output channel.", "Analog output"); return; }
        aoToggleBusy[ch] = true;
        RefreshChannelIndicators();
        try
        {
            if (!simulation) await device.SetAnalogOutputAsync(ch, 0);
            aoCommanded[ch] = 0;
            box.Text = "0.000";
            aoIncluded[ch] = !aoIncluded[ch];
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Analog output error"); }
        finally
        {
            aoToggleBusy[ch] = false;
            RefreshChannelIndicators();
        }
    }
    /// <summary>
    /// AI dots are filled only while dashboard acquisition runs on an included row. For AO, a
    /// goldenrod fill marks a pending toggle, the channel colour marks included during acquisition,
    /// and a muted outline marks excluded.
    /// </summary>
    private void RefreshChannelIndicators()
    {
        foreach (var channel in channels) channel.Measuring = connected && acquiring && channel.Included;
        for (int i = 0; i < 2; ++i)
        {
            var row = i == 0 ? Ao0Row : Ao1Row;
            var controls = i == 0 ? Ao0Controls : Ao1Controls;
            var dot = i == 0 ? Ao0ColorDot : Ao1ColorDot;
            var color = ChannelPalette.Get(i == 0 ? 0 : 8);
            controls.IsEnabled = aoIncluded[i] && !aoToggleBusy[i];
            row.Opacity = aoIncluded[i] ? 1.0 : 0.5;
            dot.Stroke = aoIncluded[i] ? color : (Brush)FindResource("MutedBrush"); dot.StrokeThickness = 1;
            dot.Fill = aoToggleBusy[i] ? Brushes.Goldenrod : aoIncluded[i] && connected && acquiring ? color : Brushes.Transparent;
            row.ToolTip = aoToggleBusy[i] ? $"AO{i}: setting output to 0 V..." :
                          aoIncluded[i] ? $"AO{i}: included. Click row or dot to set 0 V and disable." : $"AO{i}: disabled; set to 0 V. Click row or dot to enable at 0 V.";
            dot.ToolTip = row.ToolTip;
        }
    }
    /// <summary>
    /// Colours follow the physical input, so AI3 and AI11 use palette entries 3 and 11, and a pair
    /// uses its positive input's colour. The shared axis widens to ±20 V when any row is
    /// differential, and each row gets its own range.
    /// </summary>
    private void UpdateChannelColors()
    {
        foreach (var channel in channels) channel.TraceBrush = ChannelPalette.Get(channel.InputIndex);
        DeviceWaveform.Minimum = channels.Any(c => c.IsDifferential) ? -20 : -10;
        DeviceWaveform.Maximum = channels.Any(c => c.IsDifferential) ? 20 : 10;
        DeviceWaveform.SetChannelRanges(channels.Select(c => c.IsDifferential ? (-20.0, 20.0) : (AnalogMinimum, AnalogMaximum)).ToArray());
        DeviceWaveform.SetTraceBrushes([.. channels.Select(c => c.TraceBrush)]);
        RefreshChannelIndicators();
        OutputWaveform.SetTraceBrushes([ChannelPalette.Get(0), ChannelPalette.Get(8)]);
    }
    /// <summary>
    /// Loads saved recording options and falls back to defaults when the file is missing,
    /// unreadable or invalid, then lists devices.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(SettingsPath))
                recordingOptions = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath))?.Recording
                    ?? RecordingOptions.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        UpdateChannelColors();
        await RefreshDevicesAsync();
    }
    /// <summary>
    /// Closes in two passes: the first close is cancelled while activity stops and the device is
    /// disposed, then Close is queued again with closeReady set so the second pass goes through. If
    /// cleanup fails, closing is cleared so the user can retry, and a settings save error does not
    /// block closing.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeReady) return;
        e.Cancel = true;
        if (closing || connectionChanging || firmwareUpdating) return;
        closing = true;
        UpdateConnectionControls();
        try
        {
            if (!await StopAcquisitionAsync()) return;
            StopAnalogTabAcquisition();
            await StopAnalogOutputAsync();
            await device.DisposeAsync();
            try { SaveAppSettings(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            closeReady = true;
            Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Close cleanup failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (!closeReady)
            {
                closing = false;
                UpdateConnectionControls();
            }
        }
    }
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Returns 0 for a null or empty array instead of dividing by zero.
    /// </summary>
    public static double GetAverage(double[] array)
    {
        if (array == null || array.Length == 0) return 0;
        double total = 0;
        foreach (double value in array) total += value;
        return total / array.Length;
    }

}
