/*
 * Checks the spectrum analysis on sines built in code and on a block captured from the board, and
 * checks that app settings survive a JSON round trip. The Sine helper always samples at 1,000 S/s,
 * so each test can predict its bins exactly: a 1,024-point FFT has bins 1000 / 1024 ≈ 0.977 Hz
 * apart, and 62.5 Hz is exactly bin 64.
 */
using System.Text.Json;
using SolnoNex.App;
using SolnoNex.Core;
using SolnoNex.Hardware;

namespace SolnoNex.Tests;

public class SpectrumAnalysisTests
{
    // 62.5 Hz falls on bin 64 of a 1,024-point FFT at 1,000 S/s.
    static double[] Sine(int count, double hz = 62.5, double volts = 1, double offset = 0.3)
        => [.. Enumerable.Range(0, count).Select(i => offset + volts * Math.Sin(2 * Math.PI * hz * i / 1000))];

    [Theory]
    [InlineData("hann")]
    [InlineData("rectangular")]
    [InlineData("blackman")]
    [InlineData("unknown")]
    public void FindsAKnownSinesFrequencyAndAmplitudeWithEachWindow(string window)
    {
        var result = SpectrumAnalysis.Compute(Sine(1024), 1000, 1024, window, "amplitude");
        // A 1,024-point real FFT gives 1024 / 2 + 1 = 513 bins, running from 0 Hz up to the 500 Hz
        // Nyquist frequency.
        Assert.Equal(513, result.Values.Length);
        Assert.Equal(1000.0 / 1024, result.Frequencies[1], 9);
        Assert.Equal(62.5, result.PeakFrequency, 6);
        // The amplitude scale reports the sine's peak volts, 1 V, whichever window is chosen, so
        // each window's gain is corrected. An unrecognised window name is still expected to give
        // the same frequency and amplitude.
        Assert.Equal(1, result.PeakValue, 3);
        Assert.Equal("V", result.Unit);
        Assert.True(result.Values[0] < 1e-6, "the mean is removed");
    }

    [Fact]
    public void ReportsDecibelsAndUpToThreeSeparatedPeaks()
    {
        var two = Sine(1024).Zip(Sine(1024, 250, 0.1, 0), (a, b) => a + b).ToArray();
        var result = SpectrumAnalysis.Compute(two, 1000, 1024, "rectangular", "db");
        Assert.Equal("dB", result.Unit);
        // In dB the strongest peak reads 0, so every value is relative to it. The 0.1 V sine at
        // 250 Hz therefore reads 20·log10(0.1 / 1) = −20 dB.
        Assert.Equal(0, result.PeakValue, 3);
        Assert.Equal(-20, result.Peaks[1].Value, 3);
        Assert.Equal(250, result.Peaks[1].Frequency, 6);
        Assert.True(result.Peaks.Length <= 3);
        // Every peak after the first must lie more than two bins, about 1.95 Hz, from 62.5 Hz, so
        // the bins next to one peak are not reported as further peaks.
        Assert.All(result.Peaks.Skip(1), p => Assert.True(Math.Abs(p.Frequency - 62.5) > 2 * 1000.0 / 1024));
        // The 0.3 V offset leaves bin 0 near zero, and the dB scale reports that bin as exactly
        // −240 rather than minus infinity.
        Assert.Equal(-240, result.Values[0], 6);
    }

    [Fact]
    public void PadsShortHistoriesAndRefusesTooFewSamples()
    {
        var padded = SpectrumAnalysis.Compute(Sine(2000), 1000, 4096, "hann", "amplitude");
        // 2,000 samples are fewer than the 4,096-point size, yet the result still has 4096 / 2 + 1
        // = 2049 bins, so the history is padded out to the FFT length.
        Assert.Equal(2049, padded.Values.Length);
        Assert.InRange(padded.PeakFrequency, 62, 63);
        // A single sample here, and a zero sample rate below, give empty results instead of
        // throwing. The unit still follows the requested scale.
        var empty = SpectrumAnalysis.Compute([1.0], 1000, 1024, "hann", "db");
        Assert.Empty(empty.Values);
        Assert.Empty(empty.Peaks);
        Assert.Equal("dB", empty.Unit);
        Assert.Empty(SpectrumAnalysis.Compute(Sine(10), 0, 8, "hann", "amplitude").Values);
    }

    [Fact]
    public async Task AnalogInputTabCapturesABlockAndItsSpectrum()
    {
        await using var client = new SinglePointDeviceClient();
        await client.ConnectAsync(default, SdkDeviceTests.Serial);
        // AI2 of the stand-in board sees a 1 V sine at 30 Hz.
        var capture = await client.ReadAnalogAsync(new(2, "se"), 1024, 2048, "finite", -10, 10);
        // The 1,024-sample block is padded to 2,048 points, and at 2,048 S/s the bins are 1 Hz
        // apart, so 30 Hz falls exactly on a bin.
        var spectrum = SpectrumAnalysis.Compute(capture.Samples, capture.ActualRatePerChannel, 2048, "hann", "amplitude");
        Assert.Equal(30, spectrum.PeakFrequency, 0);
        Assert.Equal(1, spectrum.PeakValue, 1);
    }
}

public class AppSettingsTests
{
    [Fact]
    public void RecordingSettingsSavedAsJsonLoadBack()
    {
        var saved = JsonSerializer.Serialize(new AppSettings(new RecordingOptions("/data", "run-{date}", "TSV")));
        Assert.Equal(new RecordingOptions("/data", "run-{date}", "TSV"), JsonSerializer.Deserialize<AppSettings>(saved)?.Recording);
        // A settings document with no Recording property loads with null recording options, so
        // callers must handle that absence.
        Assert.Null(JsonSerializer.Deserialize<AppSettings>("{}")?.Recording);
    }
}
