/*
 * Checks firmware package reading, the check against the connected board, the uploader receipt and
 * the retry loop that waits for the board after an install. Board builds a FirmwareInfo for
 * revision C at 0.13.0 with format 3, and TestPackages writes package files whose bytes a test can
 * alter before reading.
 */
using SolnoNex.Hardware;

namespace SolnoNex.Tests;

public class FirmwarePackageTests
{
    static FirmwareInfo Board(uint version = 0x000D00, string hardware = "C", int format = 3)
        => new(version, "0.13.0", 0x8000, 0x40000, 1, hardware, 0x010000, format);

    [Fact]
    public void ReadsAValidPackageAndAcceptsANewerVersionForTheBoard()
    {
        // The package allows revisions B to D and has a 100-byte image. CheckDevice accepts it on
        // revision C at 0.13.0, since 0x000E00 is newer.
        var package = FirmwarePackage.Read(TestPackages.Write(0x000E00, 'B', 'D', 100));
        Assert.Equal(new FirmwarePackage(0x000E00, 100, 'B', 'D'), package);
        package.CheckDevice(Board());
    }

    /// <summary>
    /// XOR with 0x5A changes one byte at each offset, and every such change must make Read throw.
    /// </summary>
    [Theory]
    [InlineData(0)]   // magic
    [InlineData(4)]   // format
    [InlineData(8)]   // product
    [InlineData(24)]  // hardware range
    [InlineData(30)]  // reserved bytes
    [InlineData(56)]  // image size copy
    public void RejectsAPackageWithABrokenHeaderField(int offset)
    {
        var path = TestPackages.Write(0x000E00, edit: data => data[offset] ^= 0x5a);
        Assert.Throws<InvalidDataException>(() => FirmwarePackage.Read(path));
    }

    [Fact]
    public void RejectsAPackageWhoseImageDoesNotFillTheFile()
    {
        var path = TestPackages.Write(0x000E00);
        // One extra byte makes the file longer than its header describes, and Read refuses it.
        File.AppendAllText(path, "x");
        Assert.Throws<InvalidDataException>(() => FirmwarePackage.Read(path));
    }

    [Fact]
    public void CheckDeviceRefusesOtherHardwareSameOrOlderVersionsAndUnknownBootloaders()
    {
        // The revision range B–D includes both ends. E is outside it and named in the message; the
        // same version is not newer; format 2 is refused; and a revision of "C1" is refused.
        var package = new FirmwarePackage(0x000E00, 64, 'B', 'D');
        package.CheckDevice(Board(hardware: "B"));
        package.CheckDevice(Board(hardware: "D"));
        Assert.Contains("revision E", Assert.Throws<InvalidDataException>(() => package.CheckDevice(Board(hardware: "E"))).Message);
        Assert.Throws<InvalidDataException>(() => package.CheckDevice(Board(version: 0x000E00)));
        Assert.Throws<InvalidDataException>(() => package.CheckDevice(Board(format: 2)));
        Assert.Throws<InvalidDataException>(() => package.CheckDevice(Board(hardware: "C1")));
    }

    [Fact]
    public void ReceiptLatchesAcceptanceAndOtherwiseReportsTheUploaderError()
    {
        var receipt = new FirmwareUploadReceipt();
        receipt.Observe("PROGRESS 50");
        // Before acceptance, Complete throws the trimmed error text, or the exit code when that
        // text is empty.
        Assert.Equal("boom", Assert.Throws<IOException>(() => receipt.Complete(1, " boom ")).Message);
        Assert.Contains("exit 3", Assert.Throws<IOException>(() => receipt.Complete(3, "")).Message);
        // Acceptance is matched after trimming and without regard to case, and once seen it holds:
        // later lines and a nonzero exit no longer throw.
        receipt.Observe("  update accepted ");
        receipt.Observe("PROGRESS 10");
        receipt.Complete(7, "ignored");
        Assert.True(receipt.Accepted);
    }

    [Fact]
    public async Task WaitForApplicationRetriesUntilTheSameBoardRunsTheNewVersion()
    {
        // Answers are taken in order: a failure, another board, the right board on the old
        // version, then the right board on the new version.
        var answers = new Queue<Func<(string, FirmwareInfo)>>([
            () => throw new IOException("not back yet"),
            () => ("OTHER", Board(0x000E00)),
            () => ("SN1", Board(0x000D00)),
            () => ("SN1", Board(0x000E00)),
        ]);
        int cleanups = 0; var log = new List<string>();
        var info = await FirmwareUpdateWorkflow.WaitForApplicationAsync("SN1", 0x000E00,
            _ => Task.FromResult(answers.Dequeue()()), () => cleanups++, _ => { }, log.Add,
            TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(1));
        Assert.Equal(0x000E00u, info.Version);
        // Cleanup runs after each of the three failed attempts and not after the final one.
        Assert.Equal(3, cleanups);
        Assert.Contains(log, line => line.Contains("different board"));
    }

    [Fact]
    public async Task WaitForApplicationTimesOutWithTheLastFailure()
    {
        // Attempts that fail until the 200 ms limit end in a TimeoutException that wraps the last
        // failure.
        var error = await Assert.ThrowsAsync<TimeoutException>(() => FirmwareUpdateWorkflow.WaitForApplicationAsync("SN1", 1,
            _ => throw new SolnoNexException(-2, "no devices"), () => { }, _ => { }, _ => { },
            TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(20)));
        Assert.IsType<SolnoNexException>(error.InnerException);
    }
}
