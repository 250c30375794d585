/*
 * Turns a named waveform and a phase into a voltage between a low and a high level. It also parses
 * CSV text of one or two 0–5 V columns into one flat sample array, interleaved by row when there
 * are two columns.
 */
using System.Globalization;
namespace SolnoNex.Core;
public static class AnalogOutputWaveform
{
    public static bool IsSupported(string waveform) => waveform is "flat"or"sine"or"ramp"or"triangle"or"square"or"half_sine"or"positive_sine";

    public static double Sample(string waveform, double phase, double low, double high, double dutyCycle)
    {
        // Each shape yields a 0–1 level that is then scaled: sine at phase 0.25 gives 1, triangle
        // peaks at phase 0.5, and flat always returns low.
        double normalized = waveform switch
        {
            "flat" => 0,
            "sine" => (1 + Math.Sin(2 * Math.PI * phase)) / 2,
            "triangle" => 1 - 2 * Math.Abs(phase - .5),
            "square" => phase < dutyCycle ? 1 : 0,
            "half_sine" => Math.Max(0, Math.Sin(2 * Math.PI * phase)),
            "positive_sine" => Math.Abs(Math.Sin(2 * Math.PI * phase)),
            "ramp" => phase,
            _ => throw new ArgumentException("Unknown waveform.", nameof(waveform))
        };
        return low + (high - low) * normalized;
    }
    public static (int Authored, double[] Samples) ReadCsv(TextReader reader, int maximumSamples)
    {
        int authored = 0, row = 0; var values = new List<double>();
        while (reader.ReadLine() is {} line)
        {
            row++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            string[] fields = line.Split(',');
            if (authored == 0) authored = fields.Length;
            // The first non-blank row fixes the column count. The limit is checked before a row is
            // added, so with maximumSamples 2 the third row throws. The row counter includes blank
            // lines, so messages match file line numbers.
            if (fields.Length != authored || authored > 2 || values.Count / authored >= maximumSamples) throw new FormatException($"Use up to {maximumSamples:N0} rows of one or two voltage columns. Check row {row}.");
            foreach (string field in fields)
                if (!double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || value < 0 || value > 5) throw new FormatException($"Row {row} must contain voltages from 0 to 5 V.");
                else values.Add(value);
        }
        return values.Count == 0 ? throw new FormatException("The waveform file contains no samples.") : (authored, values.ToArray());
    }
}
