/*
 * Drives SinglePointDeviceClient end to end against the board whose serial is
 * SdkDeviceTests.Serial: connecting, snapshots, digital banks, captures, output generation,
 * firmware installs and disposal. Most tests get a client from Connected and release it with await
 * using, and disposal stops everything and frees the board for the next test. Tests never overlap,
 * because of the assembly setting in SdkTests. Running opens a second Device beside the client's
 * and reads from it whether each output's waveform runs, so the assertions check the board's own
 * state rather than the client's view of it.
 */
using SolnoNex.Core;
using SolnoNex.Hardware;

namespace SolnoNex.Tests;

/// <summary>
/// The desktop app's jobs, through the client calls that MainWindow makes, on the stand-in board.
/// </summary>
public class ClientTests
{
    const string Serial = SdkDeviceTests.Serial;

    /// <summary>
    /// Connects with no cancellation token to the one known serial. The caller owns the returned
    /// client and must dispose it.
    /// </summary>
    static async Task<SinglePointDeviceClient> Connected()
    {
        var client = new SinglePointDeviceClient();
        await client.ConnectAsync(default, Serial);
        return client;
    }

    /// <summary>
    /// Works while a client is connected, so the board accepts a second open handle. Returns 1 or 0
    /// for each output, AO0 first, so results compare directly with short arrays.
    /// </summary>
    static uint[] Running()
    {
        using var board = new Device(Serial);
        Analog.GetAOStatus(board.Handle, [AOChannel.AO0, AOChannel.AO1], out var status);
        return [.. status!.WaveformRunning.Select(r => r ? 1u : 0u)];
    }

    [Fact]
    public async Task ListsTheAttachedBoards()
    {
        await using var client = new SinglePointDeviceClient();
        // Only one board is attached, so the list holds just its serial.
        Assert.Equal([Serial], await client.ListSerialNumbersAsync());
    }

    [Fact]
    public async Task ConnectsAsTheAppDoesAndDisconnects()
    {
        var client = new SinglePointDeviceClient();
        var identity = await client.ConnectAsync(default, Serial);
        Assert.Contains(Serial, identity);
        Assert.Equal(Serial, client.SerialNumber);
        Assert.Equal("AO0: Calibrated | AO1: Calibrated", client.DacCalibrationStatus);
        await client.SetAnalogOutputAsync(1, 3.3);
        Assert.Equal(0, await client.ConfigureDigitalBankAsync(0, false));
        Assert.Equal(0, await client.ConfigureDigitalBankAsync(1, false));
        var info = await client.GetFirmwareInfoAsync();
        // The board reports hardware revision C, package format 3, an application base of 0x8000
        // and a maximum image of 0x40000 bytes (256 KiB).
        Assert.Equal(("C", 3, 0x8000u, 0x40000u), (info.HardwareRevision, info.PackageFormat, info.ApplicationBase, info.MaximumImageSize));
        // VersionText splits the packed version into three bytes: bits 16 and up, bits 8–15 and
        // bits 0–7. For example, 0x000D00 reads as 0.13.0.
        Assert.Equal($"{info.Version >> 16}.{info.Version >> 8 & 255}.{info.Version & 255}", info.VersionText);
        var calibration = await client.GetCalibrationInfoAsync();
        Assert.StartsWith("Factory calibration active", calibration);
        Assert.Contains("Factory — Valid (active)", calibration);
        Assert.Contains("Field — Unavailable / invalid", calibration);
        Assert.Contains("ADC start °C: 23.456", calibration);
        Assert.Contains("Date (UTC): 2026-01-01T00:00:00.0000000+00:00", calibration);
        // Connecting a client that is already connected throws InvalidOperationException rather
        // than replacing its board.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(default, Serial));
        await client.DisconnectAsync();
        Assert.Null(client.SerialNumber);
        // After DisconnectAsync the status text resets, and calls that need the board throw
        // InvalidOperationException.
        Assert.Equal("Not connected", client.DacCalibrationStatus);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetFirmwareInfoAsync());
        // With no serial given, ConnectAsync uses the one attached board. A disconnected client
        // can connect again.
        await client.ConnectAsync();
        await client.DisposeAsync();
    }

    [Fact]
    public async Task ConnectFailuresLeaveTheClientDisconnected()
    {
        await using var client = new SinglePointDeviceClient();
        // An unknown serial surfaces status −3, OpenFailed in SdkTests, and the failed attempt
        // leaves SerialNumber null.
        Assert.Equal(-3, (await Assert.ThrowsAsync<SolnoNexException>(() => client.ConnectAsync(default, "SNX0000"))).Status);
        Assert.Null(client.SerialNumber);
        // This constructor takes a Device factory and a source of serial numbers. When that source
        // lists two boards, or none, a connect without a serial throws IOException, because no
        // single board can be chosen.
        await using var two = new SinglePointDeviceClient(s => new Device(s), () => [Serial, "SNX0002"]);
        await Assert.ThrowsAsync<IOException>(() => two.ConnectAsync());
        await using var none = new SinglePointDeviceClient(s => new Device(s), () => []);
        await Assert.ThrowsAsync<IOException>(() => none.ConnectAsync());
        // Calls that need a board throw InvalidOperationException when the client is not
        // connected, even with an empty row list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => none.ReadSnapshotAsync([]));
    }

    [Fact]
    public async Task SnapshotReadsEachRowTheDigitalWordAndBothOutputs()
    {
        await using var client = await Connected();
        await client.SetAnalogOutputAsync(0, 1.5);
        await client.SetAnalogOutputAsync(1, 3);
        await client.ConfigureDigitalBankAsync(0, true);
        // The returned word holds bank 0 in bits 0–6 and bank 1 in bits 7–13. Bank 1 reads back
        // what bank 0 drives, so 5 appears in both halves: 5 | 5 << 7 = 645.
        Assert.Equal(5 | 5 << 7, await client.WriteDigitalBankAsync(0, 5));
        await client.ConfigureDigitalBankAsync(1, false);
        // Mode names are matched without regard to case.
        var snapshot = await client.ReadSnapshotAsync([new(0, "SE"), new(1, "se"), new(3, "DIFF"), new(15, "SE")]);
        // AO0 and AO1 are wired back to AI0 and AI1, so the first two rows read back the 1.5 V and
        // 3 V just set.
        Assert.Equal(1.5, snapshot.Analog[0], 9);
        Assert.Equal(3, snapshot.Analog[1], 9);
        Assert.InRange(snapshot.Analog[2], -2, 2);
        Assert.InRange(snapshot.Analog[3], -1, 1);
        Assert.Equal(5 | 5 << 7, snapshot.Digital);
        Assert.Equal([1.5, 3], snapshot.Ao.Select(v => Math.Round(v, 4)));
        // A DIFF row pairs AI n with AI n+8, as AI2 pairs with AI10, so channel 8 has no partner
        // and is refused. Any mode other than SE or DIFF is refused too.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ReadSnapshotAsync([new(8, "DIFF")]));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ReadSnapshotAsync([new(1, "RSE")]));
        // 5.5 V is beyond the output range and comes back as a SolnoNexException from the board. A
        // negative channel number throws OverflowException instead.
        await Assert.ThrowsAsync<SolnoNexException>(() => client.SetAnalogOutputAsync(0, 5.5));
        await Assert.ThrowsAsync<OverflowException>(() => client.SetAnalogOutputAsync(-1, 1));
    }

    [Fact]
    public async Task DigitalBanksTurnAndToggleLikeTheDigitalTab()
    {
        await using var client = await Connected();
        await client.ConfigureDigitalBankAsync(0, false);
        Assert.Equal(0, await client.ConfigureDigitalBankAsync(1, true));
        Assert.Equal(0b1000001 | 0b1000001 << 7, await client.WriteDigitalBankAsync(1, 0b1000001));
        Assert.Equal(0, await client.ConfigureDigitalBankAsync(1, false));
        // 0x80 is an eighth bit, beyond the seven lines of a bank, so the write is refused.
        await Assert.ThrowsAsync<SolnoNexException>(() => client.WriteDigitalBankAsync(1, 0x80));
    }

    [Fact]
    public async Task CapturesBlocksContinuousOrFiniteOnSeOrDiffChannels()
    {
        await using var client = await Connected();
        await client.SetAnalogOutputAsync(0, 2.5);
        // Continuous reads can follow one another, and every sample in both is the 2.5 V that AO0
        // drives into AI0.
        var first = await client.ReadAnalogAsync(new(0, "se"), 1000, 100, "continuous", -10, 10);
        var next = await client.ReadAnalogAsync(new(0, "se"), 1000, 100, "continuous", -10, 10);
        Assert.Equal(1000, first.ActualRatePerChannel);
        Assert.All(first.Samples.Concat(next.Samples), v => Assert.Equal(2.5, v, 9));
        // A finite capture returns exactly the requested number of samples.
        var capture = await client.ReadAnalogAsync(new(2, "diff"), 2000, 5000, "finite", -10, 10);
        Assert.Equal(5000, capture.Samples.Length);
        Assert.InRange(capture.Samples.Max(), 1, 2);
        // The board answers single reads with Busy while an acquisition runs (see SdkAnalogTests),
        // so this snapshot succeeding after a continuous capture shows that the client ended that
        // acquisition.
        Assert.Equal(2.5, (await client.ReadSnapshotAsync([new(0, "se")])).Analog[0], 9);
        // A range beyond ±10 V, an unknown mode and a zero rate each throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ReadAnalogAsync(new(0, "se"), 1000, 100, "continuous", -20, 10));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ReadAnalogAsync(new(0, "se"), 1000, 100, "once", -10, 10));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ReadAnalogAsync(new(0, "se"), 0, 100, "finite", -10, 10));
        // 2,000 samples at 100 S/s would take 20 s, so the 200 ms token cancels the read. The
        // snapshot afterwards shows the board is still usable.
        var canceled = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ReadAnalogAsync(new(3, "se"), 100, 2000, "finite", -10, 10, canceled.Token));
        Assert.Equal(2.5, (await client.ReadSnapshotAsync([new(0, "se")])).Analog[0], 9);
    }

    [Fact]
    public async Task OutputsRepeatOnboardStreamOrPlayFiniteAndStopReportsTheRun()
    {
        await using var client = await Connected();
        // Onboard repeat returns the rate actually used, 100,000 S/s. Only AO0 was asked for, so
        // Running reads [1, 0].
        Assert.Equal(100_000, await client.StartAnalogOutputAsync("AO0", "sine", "continuous", "onboard_repeat", 100_000, 1000, 100, 1, 4, 0.5, default));
        Assert.Equal([1u, 0u], Running());
        var loopback = await client.ReadAnalogAsync(new(0, "se"), 10_000, 2000, "finite", -10, 10);
        // The sine swings from 1 V to 4 V and reaches AI0 through the wiring back, so the captured
        // minimum and maximum sit just inside those levels.
        Assert.InRange(loopback.Samples.Min(), 1, 1.1);
        Assert.InRange(loopback.Samples.Max(), 3.9, 4);
        // StopAnalogOutputAsync reports the finished run: samples sent, underflow count and any
        // error from the writer.
        var stopped = await client.StopAnalogOutputAsync();
        Assert.True(stopped.OutputSamples > 0 && stopped.Underflows == 0 && stopped.WriterError is null);
        Assert.Equal([0u, 0u], Running());

        // A finite stream of 100 samples at 10,000 S/s lasts 10 ms and has already ended when the
        // start call returns. Nothing is left running, and both outputs read 0 V.
        await client.StartAnalogOutputAsync("both", "square", "finite", "stream", 10_000, 1000, 100, 0, 5, 0.25, default);
        Assert.Equal([0u, 0u], Running());
        var after = await client.ReadSnapshotAsync([]);
        Assert.Equal([0.0, 0.0], after.Ao);

        // 125 samples per period at 6,250 S/s, stopped after about 300 ms, is roughly 6250 × 0.3 =
        // 1,875 samples, inside the asserted range of 1,000 to 4,000.
        await client.StartAnalogOutputAsync("AO1", "triangle", "continuous", "stream", 6250, 125, 50, 0, 2, 0.5, default);
        await Task.Delay(300);
        var streamed = await client.StopAnalogOutputAsync();
        Assert.InRange(streamed.OutputSamples, 1000, 4000);
        Assert.Null(streamed.WriterError);

        // For "both", values alternate AO0 then AO1, so four values make two frames. An odd count
        // of three is refused, and 2,049 values are too many for a single channel.
        Assert.Equal(1000, await client.StartAnalogOutputCsvAsync("both", 1000, [1, 2, 3, 4]));
        Assert.Equal([1u, 1u], Running());
        await client.StopAnalogOutputAsync();
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartAnalogOutputCsvAsync("both", 1000, [1, 2, 3]));
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartAnalogOutputCsvAsync("AO0", 1000, new double[2049]));
    }

    /// <summary>
    /// Each row breaks one rule: an unknown channel, an unknown waveform, an unknown mode, an
    /// unknown buffer kind, 4,096 samples for onboard repeat, a 5.5 V high level, a low level above
    /// the high one, and a square wave with a duty of 1.0.
    /// </summary>
    [Theory]
    [InlineData("AO2", "sine", "continuous", "stream", 100, 1, 5, 0.5)]
    [InlineData("AO0", "noise", "continuous", "stream", 100, 1, 5, 0.5)]
    [InlineData("AO0", "sine", "once", "stream", 100, 1, 5, 0.5)]
    [InlineData("AO0", "sine", "continuous", "fifo", 100, 1, 5, 0.5)]
    [InlineData("AO0", "sine", "continuous", "onboard_repeat", 4096, 1, 5, 0.5)]
    [InlineData("AO0", "sine", "continuous", "stream", 100, 1, 5.5, 0.5)]
    [InlineData("AO0", "sine", "continuous", "stream", 100, 3, 2, 0.5)]
    [InlineData("AO0", "square", "continuous", "stream", 100, 1, 5, 1.0)]
    public async Task OutputSettingsOutsideTheRulesAreRefused(string channel, string waveform, string mode, string buffer, int samples, double low, double high, double duty)
    {
        await using var client = await Connected();
        // The other arguments are fixed, so only the row's values decide the refusal.
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartAnalogOutputAsync(channel, waveform, mode, buffer, 10_000, samples, 100, low, high, duty, default));
    }

    [Fact]
    public async Task TriangleStreamKeepsPaceAndCustomCodesRepeatOnboard()
    {
        await using var client = await Connected();
        // The queue holds the prefill, which is written before the start.
        await client.StartTriangleOutputAsync("ao1", 1000, 10, 0, 5, 100, 1024, 0, 0, 64, 1, 50);
        await Task.Delay(300);
        // The test reads a 32-bit value at byte 24 of the reply to command 36 and expects it
        // within 64 of 1,024, the figure passed to the start call.
        using (var board = new Device(Serial))
            Assert.InRange(BitConverter.ToUInt32(board.Command(36), 24), 1024u - 64u, 1024u + 64u);
        var stopped = await client.StopTriangleOutputAsync();
        // About 300 ms at 1,000 S/s is roughly 300 samples, inside 250–1,000, and a queue filled
        // before the start leaves no underflows.
        Assert.InRange(stopped.OutputSamples, 250, 1000);
        Assert.Equal(0, stopped.Underflows);
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartTriangleOutputAsync("ao1", 1000, 10, 0, 5, 100, 100, 0, 0, 64, 1, 0));

        // Codes 0 and 65535 repeat onboard on both outputs. AI1 reads AO1 back, so twenty
        // snapshots see only 0 V and 5 V, the two ends of the 16-bit code range.
        await client.StartCustomAnalogOutputAsync("both", 1000, [0, 65535]);
        Assert.Equal([1u, 1u], Running());
        var levels = new HashSet<double>();
        for (int i = 0; i < 20; i++) { levels.Add(Math.Round((await client.ReadSnapshotAsync([new(1, "se")])).Analog[0], 6)); await Task.Delay(1); }
        Assert.Equal([0.0, 5.0], levels.Order());
        // An empty code list is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => client.StartCustomAnalogOutputAsync("both", 1000, []));
        await client.StopTriangleOutputAsync();
    }

    [Fact]
    public async Task InstallsFirmwareThroughTheBootloaderAndWaitsForTheSameBoard()
    {
        var client = await Connected();
        var current = await client.GetFirmwareInfoAsync();
        // The package carries the next version up, so CheckDevice accepts it for the running
        // board.
        var path = TestPackages.Write(current.Version + 1, 'B', 'D', 5000);
        var package = FirmwarePackage.Read(path);
        package.CheckDevice(current);
        var serial = client.SerialNumber!;
        await client.StartAnalogOutputAsync("AO0", "sine", "continuous", "stream", 10_000, 100, 100, 0, 5, 0.5, default);
        await client.StopAnalogOutputAsync();
        // Once the board is in its bootloader it drops out of the application's serial list, so
        // the client disconnects and no serial is listed.
        await client.EnterBootloaderAsync();
        await client.DisconnectAsync();
        Assert.Empty(await client.ListSerialNumbersAsync());
        var log = new List<string>();
        var percents = new List<int>();
        // UploadFirmwareAsync is static and finds the board by serial. SyncProgress keeps the
        // reports in order, so the last percent can be checked to be 100.
        await SinglePointDeviceClient.UploadFirmwareAsync(path, new SyncProgress(percents.Add), log: log.Add, serial: serial);
        Assert.Equal(100, percents[^1]);
        // WaitForApplicationAsync repeats connect and firmware-info reads, aborting between
        // attempts, until the same serial runs the package version. Afterwards CheckDevice refuses
        // the package, because it is no longer newer than the board.
        var installed = await FirmwareUpdateWorkflow.WaitForApplicationAsync(serial, package.Version,
            async ct => { await client.ConnectAsync(ct, serial); return (client.SerialNumber!, await client.GetFirmwareInfoAsync(ct)); },
            () => client.AbortConnection(), _ => { }, log.Add);
        Assert.Equal(package.Version, installed.Version);
        Assert.Throws<InvalidDataException>(() => package.CheckDevice(installed));
        await client.DisposeAsync();
    }

    [Fact]
    public async Task DisposeStopsEveryActivityAndReleasesTheBoard()
    {
        // Disposing or aborting a client that never connected must not throw.
        await new SinglePointDeviceClient().DisposeAsync();
        new SinglePointDeviceClient().AbortConnection();
        var client = await Connected();
        await client.StartAnalogOutputAsync("both", "sine", "continuous", "stream", 10_000, 100, 100, 0, 5, 0.5, default);
        await client.ReadAnalogAsync(new(4, "se"), 1000, 10, "continuous", -10, 10);
        // DisposeAsync stops the streamed output and the continuous acquisition, so Running reads
        // [0, 0]. A second dispose is allowed.
        await client.DisposeAsync();
        Assert.Equal([0u, 0u], Running());
        await client.DisposeAsync();
    }
}
