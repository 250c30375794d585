/*
 * Turns a sample history into a one-sided amplitude spectrum and its strongest peaks. Compute
 * removes the mean, windows the newest samples, runs the in-place Transform, scales each bin to
 * volts or dB, then picks up to three separated local maxima and refines each by parabolic
 * interpolation. The first, highest peak is reported as PeakFrequency and PeakValue.
 */
using System.Numerics;

namespace SolnoNex.App;

public sealed record SpectrumPeak(double Frequency, double Value);

public sealed record SpectrumResult(
    double[] Frequencies,
    double[] Values,
    double PeakFrequency,
    double PeakValue,
    int FftSize,
    string Unit,
    SpectrumPeak[] Peaks);

public static class SpectrumAnalysis
{
    public static SpectrumResult Compute(IReadOnlyList<double> samples, double sampleRate,
        int fftSize, string window, string display)
    {
        // Degenerate input returns empty arrays and no peaks but still reports the unit.
        if (fftSize < 2 || samples.Count < 2 || sampleRate <= 0)
            return new(Array.Empty<double>(), Array.Empty<double>(), 0, 0, fftSize, display == "db" ? "dB" : "V", Array.Empty<SpectrumPeak>());

        Complex[] fftData = new Complex[fftSize];
        double coherentGain = 0;
        // Takes the newest min(count, fftSize) samples; when there are fewer, the rest of fftData
        // stays zero as padding.
        int n = Math.Min(samples.Count, fftSize);
        int start = samples.Count - n;
        double mean = 0;
        for (int index = 0; index < n; index++) mean += samples[start + index];
        mean /= n;
        for (int index = 0; index < n; index++)
        {
            // Hann is used for any unrecognised window name; n is at least 2 here, so n - 1 is
            // never zero.
            double tapering = window switch
            {
                "rectangular" => 1,
                "blackman" => 0.42 - 0.5 * Math.Cos(2 * Math.PI * index / (n - 1)) + 0.08 * Math.Cos(4 * Math.PI * index / (n - 1)),
                _ => 0.5 * (1 - Math.Cos(2 * Math.PI * index / (n - 1)))
            };
            fftData[index] = new((samples[start + index] - mean) * tapering, 0);
            // Sum of window weights, dividing it out undoes the window's amplitude loss; for
            // rectangular it equals n.
            coherentGain += tapering;
        }
        // Two samples under Hann or Blackman weigh nothing; their spectrum is then zero, not NaN.
        if (coherentGain == 0) coherentGain = 1;

        Transform(fftData);
        int bins = fftSize / 2 + 1;
        double[] frequencies = new double[bins], values = new double[bins];
        for (int bin = 0; bin < bins; bin++)
        {
            // Bin spacing is sampleRate / fftSize, e.g. 1000 Hz with 1024 points gives about 0.977
            // Hz per bin over 513 bins.
            frequencies[bin] = bin * sampleRate / fftSize;
            // Every bin except DC and Nyquist is doubled, since those two have no mirror; dB
            // values are floored at 1e-12, i.e. -240 dB.
            double amplitude = fftData[bin].Magnitude / coherentGain * (bin == 0 || bin == fftSize / 2 ? 1 : 2);
            values[bin] = display == "db" ? 20 * Math.Log10(Math.Max(amplitude, 1e-12)) : amplitude;
        }

        // Interior bins at least as high as both neighbours, highest first; later ones within two
        // bins of a chosen peak are skipped.
        var candidates = Enumerable.Range(1, Math.Max(0, bins - 2))
            .Where(i => values[i] >= values[i - 1] && values[i] >= values[i + 1])
            .OrderByDescending(i => values[i]);
        List<int> selected = new(3);
        foreach (int index in candidates)
        {
            if (selected.Any(existing => Math.Abs(existing - index) <= 2)) continue;
            selected.Add(index);
            if (selected.Count == 3) break;
        }
        // With no interior maximum, e.g. fftSize 2, the highest non-DC bin is used.
        if (selected.Count == 0 && bins > 1) selected.Add(Enumerable.Range(1, bins - 1).MaxBy(i => values[i]));
        SpectrumPeak[] peaks = selected.Select(index =>
        {
            if (index <= 0 || index >= bins - 1) return new SpectrumPeak(frequencies[index], values[index]);
            double left = values[index - 1];
            double center = values[index];
            double right = values[index + 1];
            double curve = left - 2 * center + right;
            // Vertex offset of the parabola through three bins, clamped to half a bin; e.g. left
            // 1, centre 3, right 2 gives curve -3, delta about 0.167 and value about 3.042.
            double delta = Math.Abs(curve) > 1e-20 ? 0.5 * (left - right) / curve : 0;
            delta = Math.Clamp(delta, -0.5, 0.5);
            double interpolatedFrequency = (index + delta) * sampleRate / fftSize;
            double interpolatedValue = center - 0.25 * (left - right) * delta;
            return new SpectrumPeak(interpolatedFrequency, interpolatedValue);
        }).ToArray();
        SpectrumPeak selectedPeak = peaks.Length > 0 ? peaks[0] : new(frequencies[0], values[0]);
        return new(frequencies, values, selectedPeak.Frequency, selectedPeak.Value, fftSize, display == "db" ? "dB" : "V", peaks);
    }

    /// <summary>
    /// In-place radix-2 FFT that expects a power-of-two length: a bit-reversal permutation, then
    /// butterflies over blocks of doubling length using twiddle factor e^(-2πi/length).
    /// </summary>
    static void Transform(Complex[] values)
    {
        int n = values.Length;
        for (int i = 1, reversed = 0; i < n; i++)
        {
            int bit = n >> 1;
            while (reversed >= bit) { reversed -= bit; bit >>= 1; }
            reversed += bit;
            if (i < reversed) (values[i], values[reversed]) = (values[reversed], values[i]);
        }
        for (int length = 2; length <= n; length <<= 1)
        {
            double angle = -2 * Math.PI / length;
            Complex step = new(Math.Cos(angle), Math.Sin(angle));
            for (int start = 0; start < n; start += length)
            {
                Complex rotation = Complex.One;
                for (int i = 0; i < length / 2; i++)
                {
                    Complex even = values[start + i];
                    Complex odd = values[start + i + length / 2] * rotation;
                    values[start + i] = even + odd;
                    values[start + i + length / 2] = even - odd;
                    rotation *= step;
                }
            }
        }
    }
}
