/*
 * Checks, with no board, the recording name rules and file writer, the waveform sampler and the
 * CSV reader of the core library. Each recording test writes into a fresh temporary folder, so
 * file numbering starts from nothing.
 */
using SolnoNex.Core;

namespace SolnoNex.Tests;

public class RecordingTests
{
    /// <summary>
    /// A new GUID in the name gives every call its own empty folder.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "solnonex-rec-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ResolvesTheNameTemplateAndTheFormatExtension()
    {
        var time = new DateTime(2026, 3, 4, 5, 6, 7, 89);
        // The name is trimmed, {date} becomes yyyyMMdd and {time} becomes HHmmssfff, and the
        // extension follows the format in lower case. An extension of the other format is replaced
        // (data.csv becomes data.tsv), and any other extension is kept (data.x becomes
        // data.x.tsv).
        Assert.Equal("run-20260304-050607089.csv", new RecordingOptions("f", " run-{date}-{time} ", "CSV").ResolveFileName(time));
        Assert.Equal("data.tsv", new RecordingOptions("f", "data.csv", "TSV").ResolveFileName(time));
        Assert.Equal("data.x.tsv", new RecordingOptions("f", "data.x", "TSV").ResolveFileName(time));
    }

    /// <summary>
    /// Each row breaks one rule: an unknown format, a blank folder, a path separator in the name, a
    /// trailing dot, a name that is only an extension, and a blank name.
    /// </summary>
    [Theory]
    [InlineData("f", "name", "XLS")]
    [InlineData(" ", "name", "CSV")]
    [InlineData("f", "sub/name", "CSV")]
    [InlineData("f", "name.", "CSV")]
    [InlineData("f", ".csv", "CSV")]
    [InlineData("f", "  ", "CSV")]
    public void RefusesInvalidSettings(string folder, string name, string format)
        => Assert.Throws<ArgumentException>(() => new RecordingOptions(folder, name, format).ResolveFileName(DateTime.Now));

    [Fact]
    public void RecordingWritesTheHeaderAndOneRowPerSnapshotWithoutOverwriting()
    {
        var options = new RecordingOptions(Folder(), "rec", "CSV");
        string first, second;
        using (var recording = new DeviceRecording(options))
        {
            first = recording.FilePath;
            recording.Write(DateTimeOffset.UnixEpoch, [new(9, false, 1.5), new(2, true, -0.25)], 130, 2.5, null);
        }
        using (var recording = new DeviceRecording(options)) second = recording.FilePath;
        Assert.EndsWith("rec.csv", first);
        // A second recording with the same options does not overwrite the first; it adds "-1"
        // before the extension.
        Assert.EndsWith("rec-1.csv", second);
        var lines = File.ReadAllLines(first);
        Assert.Equal(2, lines.Length);
        var header = lines[0].TrimStart('\uFEFF').Split(',');
        // The file starts with a byte order mark, which is trimmed before splitting. Inputs come
        // in pairs with the channel eight higher (AI0, AI8, AI1, AI9 and so on), so 2 time
        // columns, 16 inputs and 4 more columns make 22.
        Assert.Equal(["timestamp_utc", "elapsed_s", "AI0_V", "AI8_V", "AI1_V", "AI9_V", "AI2_V", "AI10_V"], header[..8]);
        Assert.Equal(22, header.Length);
        var row = lines[1].Split(',');
        Assert.Equal("1970-01-01T00:00:00.0000000+00:00", row[0]);
        Assert.Equal("1.5", row[5]);
        // The flagged sample on AI2 fills the AI2 column and marks its partner AI10 with "-". AI9
        // landed in column 5, per the pairing order.
        Assert.Equal(["-0.25", "-"], row[6..8]);
        // The digital value 130 is written as two seven-bit binary fields: 130 & 127 = 2 gives
        // 0000010, and 130 >> 7 = 1 gives 0000001. Then come 2.5 and an empty field for null.
        Assert.Equal(["0000010", "0000001", "2.5", ""], row[18..]);
        // Inputs with no sample in the call are left empty.
        Assert.Equal("", row[2]);
    }

    [Fact]
    public void TsvRecordingUsesTabsAndRefusesInvalidSamples()
    {
        using var recording = new DeviceRecording(new RecordingOptions(Folder(), "rec", "TSV"));
        Assert.EndsWith(".tsv", recording.FilePath);
        // A flagged sample on channel 8, channel 16 and a NaN value are each refused.
        Assert.Throws<ArgumentException>(() => recording.Write(DateTimeOffset.Now, [new(8, true, 1)], 0, null, null));
        Assert.Throws<ArgumentException>(() => recording.Write(DateTimeOffset.Now, [new(16, false, 1)], 0, null, null));
        Assert.Throws<ArgumentException>(() => recording.Write(DateTimeOffset.Now, [new(1, false, double.NaN)], 0, null, null));
        recording.Write(DateTimeOffset.Now, [], 0, null, 1);
        // The file is opened with FileShare.ReadWrite because the recording still holds it open
        // for writing.
        using var reader = new StreamReader(new FileStream(recording.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Equal(22, reader.ReadLine()!.Split('\t').Length);
        // The last of the 22 columns holds the final argument of Write, here 1.
        Assert.Equal("1", reader.ReadLine()!.Split('\t')[21]);
    }
}

public class AnalogOutputWaveformTests
{
    [Fact]
    public void SamplesEachShapeBetweenLowAndHigh()
    {
        Assert.True(AnalogOutputWaveform.IsSupported("half_sine"));
        Assert.False(AnalogOutputWaveform.IsSupported("csv"));
        // Phase is a fraction of one period. The sine sits at the 3 V midpoint of 1–5 V at phase 0
        // and reaches 5 V at phase 0.25.
        Assert.Equal(5, AnalogOutputWaveform.Sample("sine", 0.25, 1, 5, 0.5), 9);
        Assert.Equal(3, AnalogOutputWaveform.Sample("sine", 0, 1, 5, 0.5), 9);
        Assert.Equal(5, AnalogOutputWaveform.Sample("triangle", 0.5, 1, 5, 0.5), 9);
        Assert.Equal(1, AnalogOutputWaveform.Sample("triangle", 0, 1, 5, 0.5), 9);
        // The square is high while the phase is below the duty: 0.2 < 0.25 gives 5 V, and 0.3
        // gives 1 V.
        Assert.Equal(5, AnalogOutputWaveform.Sample("square", 0.2, 1, 5, 0.25));
        Assert.Equal(1, AnalogOutputWaveform.Sample("square", 0.3, 1, 5, 0.25));
        // At phase 0.75, half_sine sits at the low level while positive_sine reaches the high
        // level.
        Assert.Equal(1, AnalogOutputWaveform.Sample("half_sine", 0.75, 1, 5, 0.5), 9);
        Assert.Equal(5, AnalogOutputWaveform.Sample("positive_sine", 0.75, 1, 5, 0.5), 9);
        // The ramp rises in a straight line: 1 + 0.25 × (5 − 1) = 2 V. Flat stays at the low
        // level.
        Assert.Equal(2, AnalogOutputWaveform.Sample("ramp", 0.25, 1, 5, 0.5));
        Assert.Equal(1, AnalogOutputWaveform.Sample("flat", 0.7, 1, 5, 0.5));
        Assert.Throws<ArgumentException>(() => AnalogOutputWaveform.Sample("noise", 0, 0, 1, 0.5));
    }

    [Fact]
    public void ReadsOneOrTwoColumnsInterleavedByRow()
    {
        // Blank lines are skipped, and the two columns are interleaved row by row in the returned
        // samples.
        var (columns, samples) = AnalogOutputWaveform.ReadCsv(new StringReader("0,5\n\n1.5,2.5\n"), 2048);
        Assert.Equal(2, columns);
        Assert.Equal([0, 5, 1.5, 2.5], samples);
        Assert.Equal(1, AnalogOutputWaveform.ReadCsv(new StringReader("4"), 1).Authored);
    }

    /// <summary>
    /// The limit here is 2 rows. Row numbers count blank lines, so "1\n\n5.5" fails at row 3. A
    /// third row, a short row, a third column, 5.5, text that is not a number and an empty file are
    /// all refused.
    /// </summary>
    [Theory]
    [InlineData("1\n2\n3", "row 3")]
    [InlineData("1,2\n3", "row 2")]
    [InlineData("1,2,3", "row 1")]
    [InlineData("1\n\n5.5", "Row 3")]
    [InlineData("1\nx", "Row 2")]
    [InlineData("\n", "no samples")]
    public void RefusesFilesOutsideTheColumnsRangeOrRowLimit(string text, string message)
        => Assert.Contains(message, Assert.Throws<FormatException>(() => AnalogOutputWaveform.ReadCsv(new StringReader(text), 2)).Message);
}
