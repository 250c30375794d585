/*
 * Exercises the SDK wrappers directly: listing, opening and sending commands to devices, analog
 * single reads and streams, digital banks, counters, encoders, timing, PWM, pulse trains and the
 * firmware uploader. Most tests use Device.Simulated(), a board of their own whose AO0 and AO1 are
 * wired back to AI0 and AI1; the device and firmware tests use the board with the listed serial.
 * The Analog and Digital calls return a status, 0 on success, while Device throws
 * SolnoNexException carrying that status.
 */
using System.Diagnostics;
using System.Text;

// Every test shares the one simulated board of the stand-in driver, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoNex.Tests;

public class SdkDeviceTests
{
    /// <summary>
    /// The serial the board reports, also used by ClientTests and AppTests.
    /// </summary>
    public const string Serial = "SNX2412A0001";

    /// <summary>
    /// The client's streaming writer blocks a pool thread in each paced write, and the test host
    /// holds another, so on a two-core machine the pool would start with none to spare.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SpareThreads() => ThreadPool.SetMinThreads(Math.Max(8, Environment.ProcessorCount), Math.Max(8, Environment.ProcessorCount));

    [Fact]
    public void ReportsTheLoadedVersionAndStatusText()
    {
        // Status.Message gives text for a known code and includes the number for an unknown one
        // such as −42.
        Assert.Equal(new Version(0, 13, 0), SdkVersion.GetLoadedVersion());
        Assert.Equal("The device is busy", Status.Message((int)ErrorCode.Busy));
        Assert.Contains("-42", Status.Message(-42));
    }

    [Fact]
    public void ListsOpensCommandsAndClosesTheBoard()
    {
        // With the flag, SerialNumbers returns longer entries that start with the plain serial,
        // and Device opens those entries as well.
        Assert.Equal([Serial], Device.SerialNumbers());
        var full = Assert.Single(Device.SerialNumbers(true));
        Assert.True(full.StartsWith(Serial) && full.Length > Serial.Length);
        var board = new Device(full);
        using var simulated = Device.Simulated();
        // The simulated board gets its own handle, and its reply to command 1 differs from the
        // listed board's.
        Assert.NotEqual(board.Handle, simulated.Handle);
        Assert.Contains(Serial, Encoding.ASCII.GetString(board.Command(1)));
        Assert.Contains("simulated", Encoding.ASCII.GetString(simulated.Command(1)));
        // An unknown command number fails with InvalidArgument.
        Assert.Equal(ErrorCode.InvalidArgument, (ErrorCode)Assert.Throws<SolnoNexException>(() => board.Command(77)).Status);
        board.Dispose();
        // Dispose may run twice; after it, Handle and Command throw ObjectDisposedException.
        board.Dispose();
        Assert.Throws<ObjectDisposedException>(() => board.Handle);
        Assert.Throws<ObjectDisposedException>(() => board.Command(1));
        // An unknown serial fails with OpenFailed, and the message names the serial.
        var refused = Assert.Throws<SolnoNexException>(() => new Device("SNX0000"));
        Assert.Equal((int)ErrorCode.OpenFailed, refused.Status);
        Assert.Contains("SNX0000", refused.Message);
    }

    [Fact]
    public void AnalogOpensAndClosesHandlesByStatus()
    {
        Assert.Equal(0, Analog.Open(Serial, out var board));
        // An empty serial opens as well, and each open returns a distinct handle.
        Assert.Equal(0, Analog.Open("", out var any));
        Assert.Equal(0, Analog.OpenSimulated(out var simulated));
        Assert.Equal(3, new[] { board, any, simulated }.Distinct().Count());
        Assert.Equal((int)ErrorCode.OpenFailed, Analog.Open("other", out _));
        foreach (var handle in new[] { board, any, simulated }) Assert.Equal(0, Analog.Close(handle));
        // A handle already closed gives InvalidArgument, both to Close and to reads.
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.Close(board));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ReadSingleAI(board, [AIChannel.AI2_SE], out _));
    }

    [Fact]
    public void CommandsAnswerInTheLayoutsTheClientReads()
    {
        using var board = new Device(Serial);
        // These checks fix the reply layouts the client parses: minimum lengths, fixed bytes and
        // refused arguments.
        var coefficients = board.Command(122, [1]);
        Assert.True(coefficients.Length >= 18 && coefficients[0] == 2 && coefficients[1] == 1);
        var info = board.Command(112);
        Assert.Equal(3, info[24]);
        // The 32-bit value at byte 0 equals bytes 12, 13 and 14 packed as major, minor and patch;
        // 0.13.0 gives 0x000D00 either way.
        Assert.Equal(BitConverter.ToUInt32(info, 0), (uint)(info[12] << 16 | info[13] << 8 | info[14]));
        Assert.Equal(48, board.Command(118, [48, 1]).Length);
        Assert.Throws<SolnoNexException>(() => board.Command(118, [0, 2]));
        Assert.Throws<SolnoNexException>(() => board.Command(122, [2]));
        Assert.True(board.Command(36).Length >= 56);
    }
}

public class SdkAnalogTests
{
    [Fact]
    public void SingleReadsSeeTheOutputsWiredBackInVoltsAndCodes()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        Assert.Equal(0, Analog.WriteSingleAO(h, [AOChannel.AO0, AOChannel.AO1], [1.25, 4]));
        Assert.Equal(0, Analog.ReadSingleAI(h, [AIChannel.AI0_SE, AIChannel.AI1_SE, AIChannel.AI7_SE], out var volts));
        Assert.Equal(1.25, volts[0], 9);
        Assert.Equal(4, volts[1], 9);
        // AI7 only has to stay within ±1 V.
        Assert.InRange(volts[2], -1, 1);
        Assert.Equal(0, Analog.ReadSingleAICodes(h, [AIChannel.AI1_SE], out var codes));
        // AI1 reads 4 V as code 13107, which is 4 × 65535 / 20, while output code 65535 gives 5 V
        // below, so input and output codes use different scales.
        Assert.Equal(13107, codes[0]);
        Assert.Equal(0, Analog.WriteSingleAOCodes(h, [AOChannel.AO0], [65535]));
        Assert.Equal(0, Analog.ReadSingleAI(h, [AIChannel.AI0_SE], out volts));
        Assert.Equal(5, volts[0], 9);
    }

    /// <summary>
    /// Each list is refused: a repeated channel, an id of 24, and an empty list. The out array
    /// comes back empty rather than null.
    /// </summary>
    [Theory]
    [InlineData(new[] { AIChannel.AI3_SE, AIChannel.AI3_SE })]
    [InlineData(new[] { (AIChannel)24 })]
    [InlineData(new AIChannel[0])]
    public void RefusesChannelListsWithRepeatsOrUnknownIds(AIChannel[] channels)
    {
        using var device = Device.Simulated();
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ReadSingleAI(device.Handle, channels, out var volts));
        Assert.Empty(volts);
        // ConfigureAI applies the same channel checks.
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ConfigureAI(device.Handle, channels, 1000, AcquisitionMode.Continuous, out _));
    }

    [Fact]
    public void WriteChecksAndRefusals()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A repeated output, more values than channels and 5.5 V give InvalidArgument. WriteAO
        // fails with nothing configured. A null array, an empty raw block, a raw read with nothing
        // configured and unknown mode numbers also give InvalidArgument.
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteSingleAO(h, [AOChannel.AO0, AOChannel.AO0], [1, 1]));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteSingleAO(h, [AOChannel.AO0], [1, 2]));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteSingleAO(h, [AOChannel.AO1], [5.5]));
        Assert.NotEqual(0, Analog.WriteAO(h, [1.0]));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteAO(h, null!));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteAORaw(h, [], 0));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ReadAIRaw(h, out _, 100));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ConfigureAI(h, [AIChannel.AI2_SE], 1000, (AcquisitionMode)7, out _));
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ConfigureAO(h, [AOChannel.AO0], 1000, (GenerationMode)7, out _));
    }

    [Fact]
    public void FiniteAcquisitionDeliversItsTotalInInterleavedScansThenNothing()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        Analog.WriteSingleAO(h, [AOChannel.AO0], [2]);
        // A finite run on two channels whose last argument, 300, is the number of scans delivered
        // before the run ends.
        Assert.Equal(0, Analog.ConfigureAI(h, [AIChannel.AI0_SE, AIChannel.AI2_SE], 10_000, AcquisitionMode.Finite, out var rate, 300));
        Assert.Equal(10_000, rate);
        Assert.Equal(0, Analog.StartAI(h));
        Assert.Equal(0, Analog.ReadAI(h, out var volts, out var read, 200));
        Assert.Equal(200u, read);
        // 200 scans of two channels give 400 values interleaved AI0, AI2: the even entries are the
        // 2 V from AO0, and some odd entries show a signal on AI2.
        Assert.Equal(400, volts.Length);
        Assert.All(volts.Where((_, i) => i % 2 == 0), v => Assert.Equal(2, v, 9));
        Assert.Contains(volts.Where((_, i) => i % 2 == 1), v => Math.Abs(v) > 0.1);
        Assert.Equal(0, Analog.ReadAICodes(h, out var codes, out read, 1024));
        // Asking for 1,024 returns only the 100 scans left of 300.
        Assert.Equal(100u, read);
        Assert.Equal(200, codes.Length);
        Assert.Equal(0, Analog.ReadAI(h, out volts, out read, -1));
        Assert.Equal(0u, read);
        // After the whole total is delivered, a count of −1 returns nothing and no error. StartAI
        // then begins a new run whose 300 scans a −1 read returns at once.
        Assert.Empty(volts);
        Assert.Equal(0, Analog.StartAI(h));
        Assert.Equal(0, Analog.ReadAI(h, out _, out read, -1));
        Assert.Equal(300u, read);
        Assert.Equal(0, Analog.StopAI(h));
    }

    [Fact]
    public async Task ContinuousReadsTakeAsLongAsTheirScansAndStopEndsThem()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A count of 0 is refused, and reading with nothing configured fails.
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.ReadAI(h, out _, out _, 0));
        Assert.NotEqual(0, Analog.ReadAI(h, out _, out _, 10));
        Analog.ConfigureAI(h, [AIChannel.AI5_SE], 1000, AcquisitionMode.Continuous, out _, 999);
        Analog.StartAI(h);
        var watch = Stopwatch.StartNew();
        Assert.Equal(0, Analog.ReadAI(h, out var volts, out var read, 100));
        Assert.Equal(100, volts.Length);
        // 100 scans at 1,000 S/s take about 100 ms, so the read blocks for at least 80 ms.
        Assert.InRange(watch.ElapsedMilliseconds, 80, 3000);
        Assert.Equal(0, Analog.ReadAIRaw(h, out var raw, 512));
        Assert.Equal(512, raw.Length);
        // A read of 5,000 scans blocks on a pool thread. Meanwhile single reads answer Busy, and
        // StopAI makes the blocked read return a nonzero status within two seconds.
        var blocked = Task.Run(() => Analog.ReadAI(h, out _, out _, 5000));
        await Task.Delay(100);
        Assert.Equal((int)ErrorCode.Busy, Analog.ReadSingleAI(h, [AIChannel.AI0_SE], out _));
        Assert.Equal(0, Analog.StopAI(h));
        Assert.NotEqual(0, await blocked.WaitAsync(TimeSpan.FromSeconds(2)));
        // After StopAI, reads fail.
        Assert.NotEqual(0, Analog.ReadAI(h, out _, out _, 10));
    }

    [Fact]
    public void OnboardOutputRepeatsItsFramesAndStopHoldsTheLevel()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        AOChannel[] both = [AOChannel.AO0, AOChannel.AO1];
        // Onboard generation on both outputs with 4 frames needs 4 × 2 = 8 values interleaved AO0,
        // AO1. Three values are refused, and starting before any write gives BufferError.
        Assert.Equal(0, Analog.ConfigureAOOnboard(h, both, 1000, 4, out var rate));
        Assert.Equal(1000, rate);
        Assert.Equal((int)ErrorCode.InvalidArgument, Analog.WriteAO(h, [1, 2, 3]));
        Assert.Equal((int)ErrorCode.BufferError, Analog.StartAO(h));
        Assert.Equal(0, Analog.WriteAO(h, [1, 4, 2, 4, 3, 4, 4, 4]));
        Assert.Equal(0, Analog.StartAO(h));
        Assert.Equal(0, Analog.GetAOStatus(h, both, out var status));
        Assert.All(status!.WaveformRunning, Assert.True);
        Assert.All(status.OutputEnabled, Assert.True);
        // AO1 holds 4 V in every frame: 4 × 65535 / 5 = 52428.8, kept as code 52428.
        Assert.Equal(52428u, status.Codes[1]);
        Assert.Equal(4, status.EstimatedVolts[1], 9);
        var seen = new HashSet<double>();
        // AI0, sampled about once a millisecond, sees more than one of the levels 1, 2, 3 and 4 V
        // and nothing else.
        for (int i = 0; i < 40; i++) { Analog.ReadSingleAI(h, [AIChannel.AI0_SE], out var v); seen.Add(v[0]); Thread.Sleep(1); }
        Assert.True(seen.Count > 1 && seen.All(v => v is 1 or 2 or 3 or 4));
        Assert.Equal(0, Analog.StopAO(h));
        Analog.GetAOStatus(h, both, out status);
        Assert.False(status!.WaveformRunning[0]);
        Analog.ReadSingleAI(h, [AIChannel.AI0_SE], out var held);
        // After StopAO the output keeps its last level, and AI0 reads it within 0.0001 V.
        Assert.Equal(status.EstimatedVolts[0], held[0], 4);
    }

    [Fact]
    public void FiniteStreamPlaysItsCodesAndRawBytesThenStops()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A finite run of 60 samples on AO1: 30 codes before StartAO, then 60 bytes of 0xFF after
        // it, two bytes per sample for the other 30. With all 60 queued, a further write gives
        // BufferError.
        Assert.Equal(0, Analog.ConfigureAO(h, [AOChannel.AO1], 1000, GenerationMode.Finite, out _, 60));
        Assert.Equal(0, Analog.WriteAOCodes(h, new uint[30]));
        Assert.Equal(0, Analog.StartAO(h));
        Assert.Equal(0, Analog.WriteAORaw(h, Enumerable.Repeat((byte)0xFF, 60).ToArray()));
        Assert.Equal((int)ErrorCode.BufferError, Analog.WriteAO(h, [1.0]));
        Analog.GetAOStatus(h, [AOChannel.AO1], out var status);
        Assert.True(status!.WaveformRunning[0]);
        // 60 samples at 1,000 S/s take 60 ms, so by 150 ms the run has ended and the last code,
        // 0xFFFF, holds AO1 at 5 V.
        Thread.Sleep(150);
        Analog.GetAOStatus(h, [AOChannel.AO1], out status);
        Assert.False(status!.WaveformRunning[0]);
        Assert.Equal(5, status.EstimatedVolts[0], 9);
    }
}

public class SdkDigitalTests
{
    [Fact]
    public void BanksReadAcrossAndWriteThroughMasks()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // Bank A drives and bank B reads, so B reads what A outputs.
        Assert.Equal(0, Digital.ConfigureDIODirection(h, [DIOBank.A, DIOBank.B], [DIODirection.Output, DIODirection.Input]));
        Assert.Equal(0, Digital.WriteSingleDIO(h, [DIOBank.A], [0b1010101]));
        // The mask restricts the write to bits 0 and 1, so 0b1010101 becomes 0b1010110: bit 0
        // cleared, bit 1 set.
        Assert.Equal(0, Digital.WriteSingleDIO(h, [DIOBank.A], [0b0000010], [0b0000011]));
        Assert.Equal(0, Digital.ReadSingleDIO(h, [DIOBank.B, DIOBank.A], out var bits));
        Assert.Equal([0b1010110u, 0b1010110u], bits);
        Assert.Equal(0, Digital.GetDIOStatus(h, [DIOBank.A, DIOBank.B], out var status));
        Assert.Equal([DIODirection.Output, DIODirection.Input], status.Directions);
        Assert.Equal(0b1010110u, status.OutputBits[0]);
        Digital.ConfigureDIODirection(h, [DIOBank.A], [DIODirection.Input]);
        Digital.ReadSingleDIO(h, [DIOBank.B], out bits);
        // With both banks set to input, B reads 0.
        Assert.Equal([0u], bits);
        // Digital refusals return −1: a repeated bank, a mask count that does not match, an
        // unknown direction, an unknown bank (with an empty out array) and a value wider than
        // seven bits.
        Assert.Equal(-1, Digital.WriteSingleDIO(h, [DIOBank.A, DIOBank.A], [1, 1]));
        Assert.Equal(-1, Digital.WriteSingleDIO(h, [DIOBank.A], [1], [1, 1]));
        Assert.Equal(-1, Digital.ConfigureDIODirection(h, [DIOBank.A], [(DIODirection)2]));
        Assert.Equal(-1, Digital.ReadSingleDIO(h, [(DIOBank)2], out bits));
        Assert.Empty(bits);
        Assert.Equal(-1, Digital.WriteSingleDIO(h, [DIOBank.B], [0x80]));
    }

    [Fact]
    public void StreamDrivesOneBankAndReadsTheOtherUntilTheFiniteCount()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // Mode 3 is refused. The finite run that follows delivers 20 samples in total.
        Assert.Equal(-1, Digital.ConfigureDIO(h, [DIOBank.A], [DIODirection.Output], DIOWidth.SevenBit, 1000, (AcquisitionMode)3, out _));
        Assert.Equal(0, Digital.ConfigureDIO(h, [DIOBank.A, DIOBank.B], [DIODirection.Output, DIODirection.Input], DIOWidth.SevenBit, 1000, AcquisitionMode.Finite, out var rate, 20));
        Assert.Equal(1000, rate);
        Assert.Equal(0, Digital.StartDIO(h));
        Assert.Equal(0, Digital.WriteDIO(h, [5, 9]));
        Assert.Equal(-1, Digital.WriteDIO(h, []));
        Assert.Equal(0, Digital.ReadDIO(h, out var bits, out var read, 15));
        Assert.Equal(15u, read);
        // All 15 samples read from bank B are 9.
        Assert.All(bits, b => Assert.Equal(9u, b));
        // −1 returns the remaining 5 of the 20 and then nothing, while the stream still reports
        // running until StopDIO.
        Assert.Equal(0, Digital.ReadDIO(h, out bits, out read, -1));
        Assert.Equal(5u, read);
        Assert.Equal(0, Digital.ReadDIO(h, out bits, out read, -1));
        Assert.Equal(0u, read);
        Digital.GetDIOStatus(h, [DIOBank.A], out var status);
        Assert.True(status.StreamRunning[0]);
        Assert.Equal(0, Digital.StopDIO(h));
        Digital.GetDIOStatus(h, [DIOBank.A], out status);
        Assert.False(status.StreamRunning[0]);
        Assert.Equal(-1, Digital.ReadDIO(h, out _, out _, 0));
    }

    [Fact]
    public void CountersCountTheirLineSinceConfigureOrReset()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A0 counts rising edges and A1 counts both edges. After 50 ms, A0 has at least 50 counts,
        // and A1 has at least four times A0's count less 8.
        Assert.Equal(0, Digital.ConfigureCounter(h, [DigitalLine.A0, DigitalLine.A1], [DigitalEdge.Rising, DigitalEdge.Both]));
        Thread.Sleep(50);
        Assert.Equal(0, Digital.ReadCounter(h, [DigitalLine.A0, DigitalLine.A1], out var counts));
        Assert.True(counts[0] >= 50 && counts[1] >= 4 * counts[0] - 8, string.Join(",", counts));
        Assert.Equal(0, Digital.ResetCounter(h, [DigitalLine.A0]));
        Digital.ReadCounter(h, [DigitalLine.A0], out var afterReset);
        Assert.True(afterReset[0] < counts[0]);
        // 400 edges in a 100 ms window, counting both edges, give 400 / 2 / 0.1 = 2,000 Hz.
        Assert.Equal(0, Digital.ReadCounterFrequency(h, [DigitalLine.A1], [100], out counts, out var hz));
        Assert.Equal([2000u], hz);
        Assert.Equal([400u], counts);
        // B0 has no counter configured, so the read returns −1 and an empty array. An empty window
        // list, a repeated line and the Unused line are refused.
        Assert.Equal(-1, Digital.ReadCounter(h, [DigitalLine.B0], out counts));
        Assert.Empty(counts);
        Assert.Equal(-1, Digital.ReadCounterFrequency(h, [DigitalLine.A1], [], out _, out _));
        Assert.Equal(-1, Digital.ConfigureCounter(h, [DigitalLine.A0, DigitalLine.A0], [DigitalEdge.Rising, DigitalEdge.Rising]));
        Assert.Equal(-1, Digital.ConfigureCounter(h, [DigitalLine.Unused], [DigitalEdge.Rising]));
    }

    [Fact]
    public void EncodersCountUpOrDownByWhichLineLeads()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A2 with A3 in X4 mode and B1 with B0 in X2 mode. The first position must rise above 0
        // and the second fall below 0.
        Assert.Equal(0, Digital.ConfigureEncoder(h, [DigitalLine.A2, DigitalLine.B1], [DigitalLine.A3, DigitalLine.B0], [EncoderMode.X4, EncoderMode.X2]));
        Thread.Sleep(20);
        Assert.Equal(0, Digital.ReadEncoder(h, [DigitalLine.A2, DigitalLine.B1], out var positions));
        Assert.True(positions[0] > 0 && positions[1] < 0, string.Join(",", positions));
        Assert.Equal(0, Digital.ResetEncoder(h, [DigitalLine.A2]));
        Digital.ReadEncoder(h, [DigitalLine.A2], out var afterReset);
        Assert.InRange(afterReset[0], 0, positions[0] - 1);
        // Reading by A3, the second line of an encoder, fails. The same line used twice and a null
        // list are refused.
        Assert.Equal(-1, Digital.ReadEncoder(h, [DigitalLine.A3], out _));
        Assert.Equal(-1, Digital.ConfigureEncoder(h, [DigitalLine.A4], [DigitalLine.A4], [EncoderMode.X2]));
        Assert.Equal(-1, Digital.ConfigureEncoder(h, [DigitalLine.A4], null!, [EncoderMode.X2]));
    }

    [Fact]
    public void TimeMeasurementReportsThePeriodOrPulseWidthOfEachLine()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        // A4 measures its period and B2 its pulse width: 200 µs and 50 µs. With TickHz × prescaler
        // equal to 80 MHz, those are 16,000 and 4,000 ticks.
        Assert.Equal(0, Digital.ConfigureTime(h, [DigitalLine.A4, DigitalLine.B2], [TimeMode.Period, TimeMode.PulseWidth], [DigitalEdge.Rising, DigitalEdge.Rising]));
        Thread.Sleep(5);
        Assert.Equal(0, Digital.ReadTime(h, [DigitalLine.A4, DigitalLine.B2], out var time));
        Assert.Equal([200u, 50u], time.Microseconds);
        Assert.Equal([16000u, 4000u], time.Ticks);
        Assert.Equal(80_000_000u, time.TickHz[0] * time.Prescalers[0]);
        Assert.Equal(0, Digital.ResetTime(h, [DigitalLine.A4]));
        // A line not set up for timing returns −1 and a null result, and an empty edge list is
        // refused.
        Assert.Equal(-1, Digital.ReadTime(h, [DigitalLine.A5], out var none));
        Assert.Null(none);
        Assert.Equal(-1, Digital.ConfigureTime(h, [DigitalLine.A4], [TimeMode.Period], []));
    }

    [Fact]
    public void PwmReportsWhatWasConfiguredOrWritten()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        Assert.Equal(0, Digital.ConfigurePWM(h, [DigitalLine.A6], [1000], [0.25]));
        // The status reports the duty from WritePWM, not the one given to ConfigurePWM. A duty of
        // 1.5, an unconfigured line and mismatched counts are refused.
        Assert.Equal(0, Digital.WritePWM(h, [DigitalLine.A6], [0.75]));
        Assert.Equal(0, Digital.GetPWMStatus(h, [DigitalLine.A6], out var status));
        Assert.Equal([1000u], status.ActualFrequencyHz);
        Assert.Equal([0.75], status.ActualDuties);
        Assert.Equal(-1, Digital.WritePWM(h, [DigitalLine.A6], [1.5]));
        Assert.Equal(-1, Digital.WritePWM(h, [DigitalLine.A5], [0.5]));
        Assert.Equal(-1, Digital.ConfigurePWM(h, [DigitalLine.A6], [1000, 2000], [0.5]));
    }

    [Fact]
    public async Task PulseTrainSendsItsPulsesAndHoldsTheSpecialtyFlagMeanwhile()
    {
        using var device = Device.Simulated();
        var h = device.Handle;
        Digital.ConfigureCounter(h, [DigitalLine.B3], [DigitalEdge.Rising]);
        var watch = Stopwatch.StartNew();
        // 2,000 pulses at 10 kHz take 200 ms on a pool thread. Meanwhile ReadCounter returns −6,
        // and afterwards it succeeds again. The result is status 0, 2,000 pulses sent and 10,000
        // Hz.
        var run = Task.Run(() => (Digital.RunPulseTrain(h, DigitalLine.B5, DigitalLine.B6, DigitalLevel.High, 10_000, 0.5, 2000, 100, 0, 0, out var sent, out var hz), sent, hz));
        await Task.Delay(50);
        Assert.Equal(-6, Digital.ReadCounter(h, [DigitalLine.B3], out _));
        Assert.Equal((0, 2000u, 10_000u), await run);
        Assert.True(watch.ElapsedMilliseconds >= 190);
        Assert.Equal(0, Digital.ReadCounter(h, [DigitalLine.B3], out _));
        // Using the same line for both lines is refused, and the sent count comes back 0.
        Assert.Equal(-1, Digital.RunPulseTrain(h, DigitalLine.B5, DigitalLine.B5, DigitalLevel.Low, 1000, 0.5, 1, 0, 0, 0, out var none, out _));
        Assert.Equal(0u, none);
    }
}

public class SdkFirmwareTests
{
    [Fact]
    public async Task UploadWaitsForTheBootloaderThenInstallsThePackage()
    {
        uint version;
        using (var board = new Device(SdkDeviceTests.Serial)) version = BitConverter.ToUInt32(board.Command(112), 0);
        // The package carries the version after the one the board reports in byte 0 of command
        // 112's reply.
        var package = TestPackages.Write(version + 1, imageSize: 3000);
        var percents = new List<int>();
        var log = new List<string>();
        var upload = FirmwareUpload.UploadAsync(package, SdkDeviceTests.Serial, new SyncProgress(percents.Add), default, log.Add);
        await Task.Delay(600);
        // While the board is still in its application, the upload has not finished after 600 ms;
        // it goes on only after command 113.
        Assert.False(upload.IsCompleted);
        using (var board = new Device(SdkDeviceTests.Serial)) board.Command(113);
        var result = await upload;
        Assert.True(result.Accepted);
        Assert.True(result.RestartWarning);
        // Progress arrives as 34, 68 and 100, in the order SyncProgress keeps.
        Assert.Equal([34, 68, 100], percents);
        Assert.Contains("Update accepted by bootloader.", log);
        using var updated = new Device(SdkDeviceTests.Serial);
        // The board is listed again and now reports the new version.
        Assert.Equal(version + 1, BitConverter.ToUInt32(updated.Command(112), 0));
    }

    [Fact]
    public async Task UploadRefusesBadPackagesAndOtherBoards()
    {
        // A negative image size is refused when the package is read. An upload started while the
        // board is in its application is still waiting when the 300 ms token cancels it.
        await Assert.ThrowsAsync<InvalidDataException>(() => FirmwareUpload.UploadAsync(TestPackages.Write(1, imageSize: -100)));
        var canceled = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FirmwareUpload.UploadAsync(TestPackages.Write(1), cancellationToken: canceled.Token));
        uint version;
        using (var board = new Device(SdkDeviceTests.Serial))
        {
            version = BitConverter.ToUInt32(board.Command(112), 0);
            board.Command(113);
        }
        try
        {
            // After command 113 the board drops out of the list and cannot be opened, giving
            // status −3.
            Assert.Empty(Device.SerialNumbers());
            Assert.Equal(-3, Assert.Throws<SolnoNexException>(() => new Device(SdkDeviceTests.Serial)).Status);
            // An unknown serial also gives −3, and a package for revisions D–F gives −1 on this
            // revision C board.
            Assert.Equal(-3, (await Assert.ThrowsAsync<SolnoNexException>(() => FirmwareUpload.UploadAsync(TestPackages.Write(1), "SNX0000"))).Status);
            Assert.Equal(-1, (await Assert.ThrowsAsync<SolnoNexException>(() => FirmwareUpload.UploadAsync(TestPackages.Write(1, 'D', 'F')))).Status);
        }
        finally
        {
            // Leaves the bootloader with the version the board had.
            await FirmwareUpload.UploadAsync(TestPackages.Write(version));
        }
        // Once that upload finishes, the board is listed again for later tests.
        Assert.Single(Device.SerialNumbers());
    }
}

/// <summary>
/// Reports on the caller's thread, so the order of the reports is kept.
/// </summary>
sealed class SyncProgress(Action<int> report) : IProgress<int>
{
    public void Report(int value) => report(value);
}
