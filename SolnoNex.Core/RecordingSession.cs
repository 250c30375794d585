/*
 * Writes timestamped device readings to a newly created CSV or TSV file. RecordingOptions
 * validates the folder, format and name template and resolves the file name. DeviceRecording
 * creates the file without overwriting and writes one header line, then each Write appends one
 * flushed 22-field row until Dispose.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace SolnoNex.Core;

public sealed record RecordingOptions(string Folder, string FileName, string Format)
{
    public static RecordingOptions Default => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SolnoNex"), "SolnoNex-{date}-{time}", "CSV");

    public string ResolveFileName(DateTime localTime)
    {
        if (Format != "CSV" && Format != "TSV") throw new ArgumentException("Select CSV or TSV.");
        if (string.IsNullOrWhiteSpace(Folder)) throw new ArgumentException("Choose an output folder.");
        // Tokens are replaced before validation: {date} becomes yyyyMMdd and {time} becomes
        // HHmmssfff, which includes milliseconds.
        string stem = FileName.Trim().Replace("{date}", localTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Replace("{time}", localTime.ToString("HHmmssfff", CultureInfo.InvariantCulture));
        if (string.IsNullOrWhiteSpace(stem) || stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(stem) != stem || stem.EndsWith('.') || stem == "." || stem == "..")
            throw new ArgumentException("Enter a valid file name without a folder path.");
        // A full generated file name is stripped before appending the selected extension.
        if (Path.GetExtension(stem).Equals(".csv",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(stem).Equals(".tsv",StringComparison.OrdinalIgnoreCase))stem=Path.GetFileNameWithoutExtension(stem);
        // A name of just ".csv" strips to empty here and is rejected.
        if (string.IsNullOrWhiteSpace(stem)) throw new ArgumentException("Enter a file name before the extension.");
        return stem+(Format=="CSV"?".csv":".tsv");
    }
}
public sealed record RecordedAnalogPoint(int Channel, bool Differential, double Value);
public sealed class DeviceRecording : IDisposable
{
    /// <summary>
    /// The stopwatch starts at construction, so elapsed_s counts from file creation.
    /// </summary>
    private readonly StreamWriter writer; private readonly char delimiter; private readonly Stopwatch elapsed = Stopwatch.StartNew(); public string FilePath { get; }
    public DeviceRecording(RecordingOptions options)
    {
        string file = options.ResolveFileName(DateTime.Now);
        string folder = Path.GetFullPath(options.Folder);
        Directory.CreateDirectory(folder);
        delimiter = options.Format == "CSV" ? ',' : '\t';
        string stem = Path.GetFileNameWithoutExtension(file), suffixExtension = Path.GetExtension(file); FileStream stream;
        for (int i = 0; ; i++)
        {
            FilePath = Path.Combine(folder, i == 0 ? file : $"{stem}-{i}{suffixExtension}");
            // CreateNew refuses existing files. The IOException is swallowed only while the file
            // exists and i is below 9999, so name.csv is followed by name-1.csv, name-2.csv, and
            // any other failure propagates.
            try { stream = new(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read); break; } catch (IOException) when (File.Exists(FilePath) && i < 9999) { }
        }
        writer = new(stream, new UTF8Encoding(true));
        // If the header write fails, the writer and its stream are disposed before rethrowing,
        // because the caller never receives the object.
        try
        {
            // The header pairs each channel with its +8 partner: AI0, AI8, AI1, AI9 through AI7,
            // AI15.
            writer.WriteLine(string.Join(delimiter, new[] { "timestamp_utc", "elapsed_s" }.Concat(Enumerable.Range(0, 8).SelectMany(i => new[] { i, i + 8 }).Select(i => $"AI{i}_V")).Concat(new[] { "Bank_A_bits_DIO6_to_DIO0", "Bank_B_bits_DIO13_to_DIO7", "AO0_setpoint_V", "AO1_setpoint_V" })));
            writer.Flush();
        }
        catch { writer.Dispose(); throw; }
    }
    public void Write(DateTimeOffset timestamp, IEnumerable<RecordedAnalogPoint> analog, int digital, double? ao0, double? ao1)
    {
        string[] row = Enumerable.Repeat("", 22).ToArray(); row[0] = timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture); row[1] = elapsed.Elapsed.TotalSeconds.ToString("F6", CultureInfo.InvariantCulture);
        foreach (var point in analog)
        {
            if (point.Channel < 0 || point.Channel > 15 || point.Differential && point.Channel > 7 || !double.IsFinite(point.Value)) throw new ArgumentException("Invalid recording sample.");
            // The slot follows the header order: channel 9 gives 2 + 1*2 + 1 = 5, the AI9 column.
            // A differential reading marks its partner's column with "-", which is why
            // differential channels stop at 7.
            int slot = 2 + point.Channel % 8 * 2 + point.Channel / 8;
            row[slot] = point.Value.ToString("G17", CultureInfo.InvariantCulture);
            if (point.Differential) row[slot + 1] = "-";
        }
        // Shift binds tighter than &, so bits 0–6 fill bank A and bits 7–13 fill bank B. For
        // example, digital 130 gives 0000010 and 0000001.
        row[18] = Convert.ToString(digital & 127, 2).PadLeft(7, '0'); row[19] = Convert.ToString(digital >> 7 & 127, 2).PadLeft(7, '0');
        row[20] = ao0?.ToString("G17", CultureInfo.InvariantCulture) ?? ""; row[21] = ao1?.ToString("G17", CultureInfo.InvariantCulture) ?? "";
        writer.WriteLine(string.Join(delimiter, row)); writer.Flush();
    }
    public void Dispose() => writer.Dispose();
}
