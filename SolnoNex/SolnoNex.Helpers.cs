/*
 * Wraps the native bindings in two layers. Analog is a static layer that returns status codes and
 * keeps a State record per native handle in a concurrent dictionary. Its busy flags refuse
 * overlapping AI or AO calls with ErrorCode.Busy instead of blocking. The channel counts and
 * totals saved by a successful configure size later reads and split interleaved writes, so
 * ConfigureAI must precede StartAI and ReadAI, and AO configure must precede WriteAO. Device owns
 * one handle, throws through Check with the native error text, and closes through Analog.Close so
 * the per-handle state goes with it.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;

namespace SolnoNex;

public static class SdkVersion
{
    public static Version? GetLoadedVersion()
    {
        try
        {
            unsafe
            {
                uint major = 0;
                uint feature = 0;
                // feature packs three bytes. For example, 0x020301 gives 2 from bits 23–16, 3 from
                // bits 15–8 and 1 from bits 7–0, so the result is Version 2.3.1. A nonzero status
                // yields null.
                return Native.sdaq_version(&major, &feature) == 0
                    ? new Version((int)(feature >> 16), (int)((feature >> 8) & 0xff), (int)(feature & 0xff))
                    : null;
            }
        }
        catch (TypeInitializationException)
        {
            // A failure while initialising the native layer is reported as no loaded version
            // rather than thrown.
            return null;
        }
    }
}

public static class Analog
{
    /// <summary>
    /// Per-handle bookkeeping shared by every Analog call on the same handle. It lives until Close
    /// removes it.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Holds 0 or 1 and is set with CompareExchange by AI calls. A second AI caller on the same
        /// handle gets Busy instead of waiting.
        /// </summary>
        public int AIBusy;
        /// <summary>
        /// The same guard for AO configure, streamed writes and raw writes. Single-sample writes,
        /// status queries, StartAO and StopAO do not take it.
        /// </summary>
        public int AOBusy;
        /// <summary>
        /// The AI channel count from the last successful ConfigureAI. A value of 0 tells Read that
        /// no streaming layout is known, and each successful single read sets it back to 0.
        /// </summary>
        public uint Channels;
        /// <summary>
        /// The output count from the last successful AO configure. It turns an interleaved array
        /// length into a frame count.
        /// </summary>
        public uint Outputs;
        /// <summary>
        /// Finite samples per channel, or 0 in continuous mode.
        /// </summary>
        public uint Total;
        /// <summary>
        /// The per-channel scan count that a ReadAI of -1 returns in continuous mode.
        /// </summary>
        public uint Capacity;
        /// <summary>
        /// Scans per channel handed out since the last configure or start. Compared against Total,
        /// it gives what is left.
        /// </summary>
        public ulong Delivered;
    }

    /// <summary>
    /// Get creates an entry on first use, even for a handle that was never opened. Only Close
    /// removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<uint, State> states = new();

    private static State Get(uint handle) => states.GetOrAdd(handle, _ => new State());

    /// <summary>
    /// Appends a zero byte so the native side gets a terminated UTF-8 string, and a null serial
    /// concatenates as empty. Returns the native status without throwing, and handle is whatever
    /// the native call wrote, starting from 0.
    /// </summary>
    public static unsafe int Open(string serial, out uint handle)
    {
        uint value = 0;
        int status;
        fixed (byte* ptr = Encoding.UTF8.GetBytes(serial + "\0")) status = Native.sdaq_open(ptr, &value);
        handle = value;
        return status;
    }

    public static unsafe int OpenSimulated(out uint handle)
    {
        uint value = 0;
        int status = Native.sdaq_open_simulated(&value);
        handle = value;
        return status;
    }

    /// <summary>
    /// State is removed and Digital.Forget is called even when the native close fails. A later
    /// handle with the same value therefore starts with cleared flags and no stale channel counts.
    /// </summary>
    public static int Close(uint handle)
    {
        int status = Native.sdaq_close(handle);
        states.TryRemove(handle, out _);
        Digital.Forget(handle);
        return status;
    }
    /// <summary>
    /// Accepts 1 to 24 channels, each below 24 and none repeated, and keeps the given order. seen
    /// holds one bit per channel already taken. For [AI3, AI5, AI3], seen becomes 0b1000 and then
    /// 0b101000, and the second AI3 finds bit 3 set and throws. Callers turn the ArgumentException
    /// into InvalidArgument.
    /// </summary>
    private static uint[] IDs(AIChannel[] channels)
    {
        if (channels == null || channels.Length < 1 || channels.Length > 24) throw new ArgumentException();
        var result = new uint[channels.Length]; uint seen = 0;
        for (int i = 0; i < result.Length; i++)
        {
            uint id = (uint)channels[i];
            if (id >= 24 || ((int)seen & (1 << (int)id)) != 0) throw new ArgumentException();
            result[i] = id; seen |= 1u << (int)id;
        }
        return result;
    }

    /// <summary>
    /// The same check for outputs: one or two entries from {0, 1} with no repeats. So [AO1, AO0]
    /// passes and [AO0, AO0] throws.
    /// </summary>
    private static uint[] IDs(AOChannel[] channels)
    {
        if (channels == null || channels.Length < 1 || channels.Length > 2) throw new ArgumentException();
        var result = new uint[channels.Length]; uint seen = 0;
        for (int i = 0; i < result.Length; i++)
        {
            uint id = (uint)channels[i];
            if (id >= 2 || ((int)seen & (1 << (int)id)) != 0) throw new ArgumentException();
            result[i] = id; seen |= 1u << (int)id;
        }
        return result;
    }

    /// <summary>
    /// Reads one value per listed channel, and volts stays empty unless the status is 0. A
    /// successful read sets Channels to 0, so a later ReadAI calls the native read with a null
    /// buffer until ConfigureAI runs again.
    /// </summary>
    public static unsafe int ReadSingleAI(uint handle, AIChannel[] inputChannels, out double[] volts)
    {
        volts = []; var state = Get(handle);
        // Returning Busy here, before the try, skips the finally. The flag therefore still belongs
        // to the caller that set it.
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            var c = IDs(inputChannels); var buffer = new double[c.Length];
            int status; fixed (uint* cp = c) fixed (double* bp = buffer) status = Native.sdaq_ai_single_read(handle, cp, (uint)c.Length, bp);
            if (status == 0) { volts = buffer; state.Channels = 0; }
            return status;
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }

    /// <summary>
    /// Same flow as ReadSingleAI but returns integer codes instead of volts; it also clears
    /// Channels.
    /// </summary>
    public static unsafe int ReadSingleAICodes(uint handle, AIChannel[] inputChannels, out int[] codes)
    {
        codes = []; var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            var c = IDs(inputChannels); var buffer = new int[c.Length];
            int status; fixed (uint* cp = c) fixed (int* bp = buffer) status = Native.sdaq_ai_single_read_codes(handle, cp, (uint)c.Length, bp);
            if (status == 0) { codes = buffer; state.Channels = 0; }
            return status;
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }

    /// <summary>
    /// Continuous mode sends 0 as the sample total, whatever
    /// totalFiniteAcquisitionSamplesPerChannel holds. Only a zero status updates State, so a failed
    /// configure leaves the previous layout in place.
    /// </summary>
    public static unsafe int ConfigureAI(uint handle, AIChannel[] inputChannels,
        uint requestedSamplesPerSecondPerChannel,
        AcquisitionMode acquisitionModeFiniteContinuous,
        out double actualNominalSamplesPerSecondPerChannel,
        uint totalFiniteAcquisitionSamplesPerChannel = 0)
    {
        actualNominalSamplesPerSecondPerChannel = 0;
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            var c = IDs(inputChannels);
            if (acquisitionModeFiniteContinuous is not (AcquisitionMode.Finite or AcquisitionMode.Continuous))
                return (int)ErrorCode.InvalidArgument;
            var total = acquisitionModeFiniteContinuous == AcquisitionMode.Finite
                ? totalFiniteAcquisitionSamplesPerChannel : 0;
            double actual = 0;
            int status;
            fixed (uint* cp = c) status = Native.sdaq_ai_configure(handle, cp, (uint)c.Length,
                requestedSamplesPerSecondPerChannel, (uint)acquisitionModeFiniteContinuous, total, &actual);
            if (status == 0)
            {
                state.Channels = (uint)c.Length;
                state.Total = total;
                state.Delivered = 0;
                // Capacity is at least five seconds of data at the granted rate and at least
                // ceiling(2640 / Channels). It is at most 16,000,000 / Channels. With 4 channels
                // at 1000 S/s: ceil(5000) is 5000, (2640 + 3) / 4 is 660, the max is 5000, and the
                // min with 4,000,000 leaves 5000.
                state.Capacity = Math.Min(16_000_000 / state.Channels,
                    Math.Max((uint)Math.Ceiling(actual * 5.0), (2640 + state.Channels - 1) / state.Channels));
                // A finite run never needs more than its total, so a total of 300 gives Capacity
                // 300.
                if (total != 0) state.Capacity = Math.Min(state.Capacity, total);
                actualNominalSamplesPerSecondPerChannel = actual;
            }
            return status;
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }

    public static int StartAI(uint handle)
    {
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        // Zeroing Delivered on a successful start lets a finite run be read to its full Total
        // again.
        try { int status = Native.sdaq_ai_start(handle); if (status == 0) state.Delivered = 0; return status; }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }
    /// <summary>
    /// Takes no busy flag, so it is not refused while a read holds AIBusy.
    /// </summary>
    public static int StopAI(uint handle) => Native.sdaq_ai_stop(handle);

    /// <summary>
    /// Pass -1 to read Capacity scans in continuous mode or everything left in finite mode. Read
    /// refuses 0 and values below -1.
    /// </summary>
    public static int ReadAI(uint handle, out double[] volts, out uint samplesReadPerChannel, int samplesToReadPerChannel = 1024)
        => Read(handle, false, samplesToReadPerChannel, out volts, out _, out samplesReadPerChannel);

    public static int ReadAICodes(uint handle, out int[] codes, out uint samplesReadPerChannel, int samplesToReadPerChannel = 1024)
        => Read(handle, true, samplesToReadPerChannel, out _, out codes, out samplesReadPerChannel);

    private static unsafe int Read(uint handle, bool codesOnly, int requested,
        out double[] volts, out int[] codes, out uint count)
    {
        volts = []; codes = []; count = 0;
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            if (requested == 0 || requested < -1) return (int)ErrorCode.InvalidArgument;
            // Without a known layout no buffer can be sized. The native read therefore gets a null
            // buffer and a cap of 0, and only its status and count are returned.
            if (state.Channels == 0)
            {
                uint unused = 0;
                int status = codesOnly
                    ? Native.sdaq_ai_read_codes(handle, null, requested, 0, &unused)
                    : Native.sdaq_ai_read(handle, null, requested, 0, &unused);
                count = unused;
                return status;
            }
            // Scans still owed in finite mode, clamped at 0. For example, Total 1000 and Delivered
            // 600 leave 400.
            var remaining = (uint)(state.Total != 0 ? Math.Max(0L, state.Total - (long)state.Delivered) : 0);
            // A positive request is taken as is, then clipped to what remains in finite mode.
            // Asking for 1024 with 400 left reads at most 400.
            var limit = requested == -1 ? state.Total != 0 ? remaining : state.Capacity : (uint)requested;
            if (state.Total != 0) limit = Math.Min(limit, remaining);
            // Refuse a request which needs more than 16M samples.
            if ((ulong)limit * state.Channels > 16_000_000) return (int)ErrorCode.InvalidArgument;
            // At least 1, so an array exists even when limit is 0, as when a finite run is fully
            // delivered. The native call is still given a cap of 0.
            var capacity = (int)Math.Max(1, limit * state.Channels);
            uint read = 0;
            int returned;
            if (codesOnly)
            {
                var buffer = new int[capacity];
                // The native call gets the caller's request, possibly -1, as scans and limit as
                // the cap. read comes back as scans per channel.
                fixed (int* bp = buffer) returned = Native.sdaq_ai_read_codes(handle, bp, requested, limit, &read);
                // Resize occurs after the fixed block has been released.
                Array.Resize(ref buffer, (int)(read * state.Channels));
                // The array is trimmed to read × Channels values; 37 scans of 4 channels leave
                // 148.
                codes = buffer;
            }
            else
            {
                var buffer = new double[capacity];
                fixed (double* bp = buffer) returned = Native.sdaq_ai_read(handle, bp, requested, limit, &read);
                // Resize occurs after the fixed block has been released.
                Array.Resize(ref buffer, (int)(read * state.Channels));
                volts = buffer;
            }
            count = read;
            // Delivered advances by what the native call reports, even when the status is nonzero.
            state.Delivered += read;
            return returned;
        }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }


    /// <summary>
    /// Takes no busy flag. volts must hold exactly one value per listed channel, in the same order.
    /// </summary>
    public static unsafe int WriteSingleAO(uint handle, AOChannel[] outputChannels, double[] volts)
    {
        try
        {
            var c = IDs(outputChannels);
            if (volts == null || volts.Length != c.Length) return (int)ErrorCode.InvalidArgument;
            fixed (uint* cp = c) fixed (double* vp = volts) return Native.sdaq_ao_single_write(handle, cp, (uint)c.Length, vp);
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
    }

    public static unsafe int WriteSingleAOCodes(uint handle, AOChannel[] outputChannels, uint[] codes)
    {
        try
        {
            var c = IDs(outputChannels);
            if (codes == null || codes.Length != c.Length) return (int)ErrorCode.InvalidArgument;
            fixed (uint* cp = c) fixed (uint* vp = codes) return Native.sdaq_ao_single_write_codes(handle, cp, (uint)c.Length, vp);
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
    }

    /// <summary>
    /// The four arrays are sized to the channel list and filled by index, and result stays null
    /// unless the status is 0. No busy flag is taken.
    /// </summary>
    public static unsafe int GetAOStatus(uint handle, AOChannel[] outputChannels, out AOStatus? result)
    {
        result = null;
        try
        {
            var c = IDs(outputChannels);
            var codes = new uint[c.Length];
            var enabled = new uint[c.Length];
            var running = new uint[c.Length];
            var volts = new double[c.Length];
            int status;
            fixed (uint* cp = c, op = codes, ep = enabled, rp = running)
            fixed (double* vp = volts)
                status = Native.sdaq_ao_status(handle, cp, (uint)c.Length, op, vp, ep, rp);
            if (status == 0) result = new AOStatus(codes, volts, enabled, running);
            return status;
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
    }
    public static int ConfigureAO(uint handle, AOChannel[] outputChannels,
        uint requestedSamplesPerSecondPerChannel,
        GenerationMode generationModeFiniteContinuous,
        out double actualSamplesPerSecondPerChannel,
        uint finiteSamplesPerChannel = 0)
        => ConfigureOutput(handle, outputChannels, requestedSamplesPerSecondPerChannel,
            generationModeFiniteContinuous, finiteSamplesPerChannel, false,
            out actualSamplesPerSecondPerChannel);

    /// <summary>
    /// Always passes Continuous. The waveform length reaches the native onboard configure as its
    /// samples-per-channel argument.
    /// </summary>
    public static int ConfigureAOOnboard(uint handle, AOChannel[] outputChannels,
        uint requestedSamplesPerSecondPerChannel,
        uint waveformSamplesPerChannel,
        out double actualSamplesPerSecondPerChannel)
        => ConfigureOutput(handle, outputChannels, requestedSamplesPerSecondPerChannel,
            GenerationMode.Continuous, waveformSamplesPerChannel, true,
            out actualSamplesPerSecondPerChannel);

    /// <summary>
    /// Shared by both AO configure paths and run under AOBusy. The host-streamed path sends total
    /// only in Finite mode, while the onboard path sends it as given. On success, Outputs records
    /// the channel count that WriteAO relies on.
    /// </summary>
    private static unsafe int ConfigureOutput(uint handle, AOChannel[] channels, uint rate,
        GenerationMode mode, uint total, bool onboard, out double actualRate)
    {
        actualRate = 0;
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AOBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            var c = IDs(channels);
            if (mode is not (GenerationMode.Continuous or GenerationMode.Finite)) return (int)ErrorCode.InvalidArgument;
            double actual = 0;
            int status;
            fixed (uint* cp = c)
                status = onboard
                    ? Native.sdaq_ao_configure_onboard(handle, cp, (uint)c.Length, rate, total, &actual)
                    : Native.sdaq_ao_configure(handle, cp, (uint)c.Length, rate, (uint)mode,
                        mode == GenerationMode.Finite ? total : 0, &actual);
            if (status == 0) { state.Outputs = (uint)c.Length; actualRate = actual; }
            return status;
        }
        catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
        finally { Volatile.Write(ref state.AOBusy, 0); }
    }

    public static unsafe int WriteAO(uint handle, double[] volts)
    {
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AOBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            if (volts == null) return (int)ErrorCode.InvalidArgument;
            // With no known output count, the native write is still called with a null buffer and
            // 0 scans, and its status is returned.
            if (state.Outputs == 0) return Native.sdaq_ao_write(handle, null, 0);
            // Every interleaved frame supplies exactly one sample for each output.
            if (volts.Length == 0 || volts.Length % state.Outputs != 0) return (int)ErrorCode.InvalidArgument;
            // Scans are frames: 2 outputs and 10 values give 5 scans, while 9 values fail the
            // check above.
            fixed (double* p = volts) return Native.sdaq_ao_write(handle, p, (uint)(volts.Length / state.Outputs));
        }
        finally { Volatile.Write(ref state.AOBusy, 0); }
    }

    /// <summary>
    /// Codes counterpart of WriteAO, with the same frame rules.
    /// </summary>
    public static unsafe int WriteAOCodes(uint handle, uint[] codes)
    {
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AOBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            if (codes == null) return (int)ErrorCode.InvalidArgument;
            if (state.Outputs == 0) return Native.sdaq_ao_write_codes(handle, null, 0);
            if (codes.Length == 0 || codes.Length % state.Outputs != 0) return (int)ErrorCode.InvalidArgument;
            fixed (uint* p = codes) return Native.sdaq_ao_write_codes(handle, p, (uint)(codes.Length / state.Outputs));
        }
        finally { Volatile.Write(ref state.AOBusy, 0); }
    }

    /// <summary>
    /// Neither start nor stop takes AOBusy.
    /// </summary>
    public static int StartAO(uint handle) => Native.sdaq_ao_start(handle);
    public static int StopAO(uint handle) => Native.sdaq_ao_stop(handle);

    public static unsafe int ReadAIRaw(uint handle, out byte[] data,
        uint capacityBytes = 512, uint timeoutMs = 1000)
    {
        data = [];
        // Capacity must be 512 to 16,777,216 bytes and the timeout nonzero. Both are checked
        // before the flag is taken.
        if (capacityBytes is < 512 or > 16_777_216 || timeoutMs == 0) return (int)ErrorCode.InvalidArgument;
        var state = Get(handle);
        // Shares AIBusy, so a raw read cannot overlap a sample read or configure on the same
        // handle.
        if (Interlocked.CompareExchange(ref state.AIBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            var c = new byte[capacityBytes]; uint read = 0;
            int status;
            fixed (byte* p = c) status = Native.sdaq_ai_raw_read(handle, p, capacityBytes, &read, timeoutMs);
            // The array is trimmed to the bytes reported, whatever the status.
            Array.Resize(ref c, (int)read);
            data = c;
            return status;
        }
        finally { Volatile.Write(ref state.AIBusy, 0); }
    }

    public static unsafe int WriteAORaw(uint handle, byte[] data, uint timeoutMs = 1000)
    {
        // An empty array is allowed. fixed on an empty array yields a null pointer, which is sent
        // with a length of 0.
        if (data == null || timeoutMs == 0) return (int)ErrorCode.InvalidArgument;
        var state = Get(handle);
        if (Interlocked.CompareExchange(ref state.AOBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
        try
        {
            fixed (byte* p = data) return Native.sdaq_ao_raw_write(handle, p, (uint)data.Length, timeoutMs);
        }
        finally { Volatile.Write(ref state.AOBusy, 0); }
    }
}
/// <summary>
/// Each array has one entry per channel passed to GetAOStatus, in that order. Nonzero native words
/// become true.
/// </summary>
public sealed class AOStatus
{
    public uint[] Codes { get; }
    public double[] EstimatedVolts { get; }
    public bool[] OutputEnabled { get; }
    public bool[] WaveformRunning { get; }
    internal AOStatus(uint[] codes, double[] volts, uint[] enabled, uint[] running)
    {
        Codes = codes; EstimatedVolts = volts;
        OutputEnabled = Array.ConvertAll(enabled, x => x != 0);
        WaveformRunning = Array.ConvertAll(running, x => x != 0);
    }
}
/// <summary>
/// Built from three parallel arrays, and the direction words are cast to DIODirection without a
/// range check.
/// </summary>
public sealed class DIOStatus
{
    public uint[] OutputBits { get; }
    public DIODirection[] Directions { get; }
    public bool[] StreamRunning { get; }
    internal DIOStatus(uint[] bits, uint[] directions, uint[] running)
    {
        OutputBits = bits;
        Directions = Array.ConvertAll(directions, x => (DIODirection)x);
        StreamRunning = Array.ConvertAll(running, x => x != 0);
    }
}

internal static class NativeLoader
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryEx")]
    private static extern nint LoadLibraryEx(string name, nint file, uint flags);
    private static nint module;
    /// <summary>
    /// Loads once, and later calls return while module is nonzero. SOLNONEX_DLL overrides the
    /// search; otherwise the runtimes folder for the process bitness is tried before the assembly
    /// folder.
    /// </summary>
    internal static void Load()
    {
        if (module != 0) return;
        var suffix = nint.Size == 8 ? "x64" : "x86";
        var path = Environment.GetEnvironmentVariable("SOLNONEX_DLL");
        if (string.IsNullOrEmpty(path))
        {
            var directory = Path.GetDirectoryName(typeof(Device).Assembly.Location)!;
            var candidates = new[] {
                Path.Combine(directory, "runtimes", "win-" + suffix, "native", "solnonex.dll"),
                Path.Combine(directory, "solnonex.dll"),
            };
            path = candidates.FirstOrDefault(File.Exists);
        }
        // Only a rooted path is loaded, so a relative SOLNONEX_DLL value is refused, as is a
        // missing file.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) throw new DllNotFoundException("Set SOLNONEX_DLL to the absolute path of the matching x64/x86 DLL.");
        module = LoadLibraryEx(path, 0, 0x1100);
        // The Win32 error captured through SetLastError describes the failed load.
        if (module == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}

public class SolnoNexException : Exception
{
    /// <summary>
    /// The native or wrapper status that caused the failure.
    /// </summary>
    public int Status { get; }
    public SolnoNexException(int status, string message) : base(message) { Status = status; }
}

/// <summary>
/// Owns one native handle, and a handle of 0 marks the object as disposed.
/// </summary>
public sealed class Device : IDisposable
{
    /// <summary>
    /// Guards reads and the clearing of handle, so Dispose and OpenHandle always see a consistent
    /// value.
    /// </summary>
    private readonly object lifetime = new();
    private uint handle;
    /// <summary>
    /// Per-instance flags for Command, separate from Analog's per-handle flags.
    /// </summary>
    private int aiMetadataBusy;
    private int aoMetadataBusy;
    private int dioReadBusy;
    private int dioWriteBusy;

    /// <summary>
    /// A zero status returns at once. Any other status fetches the native error text into a
    /// 2048-byte buffer, cuts it at the first zero byte or takes it whole, and throws it with the
    /// status.
    /// </summary>
    internal static unsafe void Check(int status)
    {
        if (status == 0) return;
        byte[] buffer = new byte[2048];
        fixed (byte* ptr = buffer) Native.sdaq_error_message(ptr, (uint)buffer.Length);
        var end = Array.IndexOf(buffer, (byte)0);
        throw new SolnoNexException(status,
            Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end));
    }
    public uint Handle { get { return OpenHandle(); } }

    private uint OpenHandle()
    {
        lock (lifetime)
        {
            if (handle == 0) throw new ObjectDisposedException(nameof(Device));
            return handle;
        }
    }

    private static SolnoNexException MetadataBusy(string subsystem)
        => new((int)ErrorCode.Busy, $"{subsystem} operation already pending");

    public Device(string? serial = null) : this(serial, false) { }
    /// <summary>
    /// When simulated is true, serial is ignored. A failing open throws from Check before handle is
    /// set, so no instance is returned.
    /// </summary>
    public unsafe Device(string? serial, bool simulated)
    {
        uint result = 0;
        if (simulated) Check(Native.sdaq_open_simulated(&result));
        else fixed (byte* ptr = Encoding.UTF8.GetBytes(serial + "\0")) Check(Native.sdaq_open(ptr, &result));
        handle = result;
    }
    public static Device Simulated() => new(null, true);

    public static string[] SerialNumbers() => SerialNumbers(false);
    /// <summary>
    /// Counts devices, then reads each serial into one reused 1024-byte buffer. fullUid selects the
    /// full-id call, and any nonzero status throws.
    /// </summary>
    public static unsafe string[] SerialNumbers(bool fullUid)
    {
        uint count = 0; Check(Native.sdaq_device_count(&count));
        var result = new string[count];
        var buffer = new byte[1024];
        for (uint i = 0; i < count; i++)
        {
            fixed (byte* ptr = buffer) Check(fullUid
                ? Native.sdaq_device_serial_full(i, ptr, (uint)buffer.Length)
                : Native.sdaq_device_serial(i, ptr, (uint)buffer.Length));
            result[i] = Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        }
        return result;
    }

    /// <summary>
    /// The handle is swapped to 0 under the lock and closed outside it. A second Dispose therefore
    /// does nothing, and Handle throws afterwards. A failed close still throws, with the handle
    /// already cleared.
    /// </summary>
    public void Dispose()
    {
        uint current;
        lock (lifetime) { current = handle; handle = 0; }
        try { if (current != 0) Check(Analog.Close(current)); }
        finally { GC.SuppressFinalize(this); }
    }

    /// <summary>
    /// Throws ObjectDisposedException after Dispose. An empty payload is pinned as a null pointer
    /// with length 0.
    /// </summary>
    private unsafe byte[] SendCommand(uint command, byte[] payload, uint timeoutMs)
    {
        var handle = OpenHandle();
        // The native call is given 59 bytes of room, and the array is then trimmed to the count it
        // reports.
        byte[] response = new byte[59]; uint count = 0;
        fixed (byte* payloadPointer = payload) fixed (byte* responsePointer = response)
            Check(Native.sdaq_command(handle, command,
                payloadPointer, (uint)payload.Length, responsePointer, (uint)response.Length, &count, timeoutMs));
        Array.Resize(ref response, (int)count);
        return response;
    }

    /// <summary>
    /// The listed command numbers, and 126 when the first payload byte is 0, 1 or 5, go straight to
    /// the device. The DIO group takes the DIO input flag, then the output flag. Every other
    /// command takes the AI flag, then the AO flag. A flag already held throws SolnoNexException
    /// with Busy instead of waiting. Nested finally blocks release the flags in reverse order,
    /// including the first when the second is refused. Command 126 with payload [2] or an empty
    /// payload takes the AI/AO path.
    /// </summary>
    public byte[] Command(uint command, byte[]? payload = null, uint timeoutMs = 3000)
    {
        payload ??= [];
        if (command is 1 or 19 or 23 or 34 or 36 or 39 or 88 or 96 or 112 or 118 or 120 or 122 ||
            (command == 126 && payload.Length > 0 && (payload[0] <= 1 || payload[0] == 5)))
            return SendCommand(command, payload, timeoutMs);
        if (command is 85 or 86 or 87 or 93 or 94 or 95)
        {
            if (Interlocked.CompareExchange(ref dioReadBusy, 1, 0) != 0)
                throw MetadataBusy("DIO input");
            try
            {
                if (Interlocked.CompareExchange(ref dioWriteBusy, 1, 0) != 0)
                    throw MetadataBusy("DIO output");
                try { return SendCommand(command, payload, timeoutMs); }
                finally { Volatile.Write(ref dioWriteBusy, 0); }
            }
            finally { Volatile.Write(ref dioReadBusy, 0); }
        }
        if (Interlocked.CompareExchange(ref aiMetadataBusy, 1, 0) != 0)
            throw MetadataBusy("AI");
        try
        {
            if (Interlocked.CompareExchange(ref aoMetadataBusy, 1, 0) != 0)
                throw MetadataBusy("AO");
            try { return SendCommand(command, payload, timeoutMs); }
            finally { Volatile.Write(ref aoMetadataBusy, 0); }
        }
        finally { Volatile.Write(ref aiMetadataBusy, 0); }
    }
}
