/*
 * Tracks per-handle state for buffered digital I/O and wraps the native calls that start, stop,
 * write and read the stream. Each handle gets a State whose busy flags are taken with
 * compare-exchange, so an overlapping call returns Busy and never reaches the native layer. The
 * configuration stored in State sets how ReadDIO sizes its buffer and how many finite samples
 * remain.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SolnoNex;

public static partial class Digital {
  /// <summary>
  /// Each busy flag is 0 when free and 1 when held. Delivered counts samples handed out since the
  /// last successful start or configure.
  /// </summary>
  private sealed class State {
    public int ReadBusy, WriteBusy, SpecialtyBusy;
    public bool Input;
    public uint Total;
    public uint Capacity;
    public ulong Delivered;
  }

  private static readonly ConcurrentDictionary<uint, State> states = new();

  /// <summary>
  /// State is created on first use of a handle and lasts until Forget removes it.
  /// </summary>
  private static State Get(uint handle) => states.GetOrAdd(handle, _ => new State());

  internal static void Forget(uint handle) => states.TryRemove(handle, out _);

  public static unsafe int GetDIOStatus(uint handle, DIOBank[] dioBanks, out DIOStatus result) {
    result = null!;
    try {
      var ids = BankIds(dioBanks);
      var levels = new uint[ids.Length]; var active = new uint[ids.Length]; var inputs = new uint[ids.Length];
      int status;
      fixed (uint* idp = ids, lp = levels, ap = active, ip = inputs) { status = Native.sdaq_dio_status(handle, idp, (uint)ids.Length, lp, ap, ip); }
      if (status == 0) result = new(levels, active, inputs);
      return status;
    } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
  }

  public static int StartDIO(uint handle) {
    var s = Get(handle);
    // Start takes both flags, so it cannot overlap a read or a write. If the second flag is held,
    // the first is released before returning.
    if (Interlocked.CompareExchange(ref s.ReadBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
    if (Interlocked.CompareExchange(ref s.WriteBusy, 1, 0) != 0) { Volatile.Write(ref s.ReadBusy, 0); return (int)ErrorCode.Busy; }
    try { int status = Native.sdaq_dio_start(handle); if (status == 0) s.Delivered = 0; return status; }
    finally { Volatile.Write(ref s.WriteBusy, 0); Volatile.Write(ref s.ReadBusy, 0); }
  }

  public static int StopDIO(uint handle) => Native.sdaq_dio_stop(handle);

  public static unsafe int WriteDIO(uint handle, uint[] outputBits) {
    var s = Get(handle);
    if (Interlocked.CompareExchange(ref s.WriteBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
    try {
      if (outputBits == null || outputBits.Length == 0 || outputBits.Length > 16_000_000) return (int)ErrorCode.InvalidArgument;
      fixed (uint* p = outputBits) return Native.sdaq_dio_write(handle, p, (uint)outputBits.Length);
    } finally { Volatile.Write(ref s.WriteBusy, 0); }
  }

  public static unsafe int ReadDIO(uint handle, out uint[] inputBits, out uint samplesReadPerBank, int samplesToReadPerBank = 1024) {
    inputBits = Array.Empty<uint>(); samplesReadPerBank = 0;
    var s = Get(handle);
    if (Interlocked.CompareExchange(ref s.ReadBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
    try {
      // Only -1 or a positive count is accepted; zero and other negatives return InvalidArgument.
      if (samplesToReadPerBank == 0 || samplesToReadPerBank < -1) return (int)ErrorCode.InvalidArgument;
      uint actual = 0; int status;
      // With no input bank, the native read gets no buffer and only the count is reported.
      if (!s.Input) { status = Native.sdaq_dio_read(handle, null, samplesToReadPerBank, 0, &actual); samplesReadPerBank = actual; return status; }
      uint remaining = s.Total != 0 ? (uint)Math.Max(0L, s.Total - (long)s.Delivered) : 0;
      // Example: Total 2000, Delivered 1500 and a request of 1024 give remaining 500, so capacity
      // is 500. A request of -1 with Total 0 uses the configured Capacity.
      uint capacity = samplesToReadPerBank == -1 ? (s.Total != 0 ? remaining : s.Capacity) : (uint)samplesToReadPerBank;
      if (s.Total != 0) capacity = Math.Min(capacity, remaining);
      if (capacity > 16_000_000) return (int)ErrorCode.InvalidArgument;
      // At least one element is allocated, so fixed has storage even when capacity is 0. The array
      // is then trimmed to the count actually read.
      var data = new uint[Math.Max(1, (int)capacity)];
      fixed (uint* p = data) status = Native.sdaq_dio_read(handle, p, samplesToReadPerBank, capacity, &actual);
      Array.Resize(ref data, (int)actual); inputBits = data; samplesReadPerBank = actual; s.Delivered += actual;
      return status;
    } finally { Volatile.Write(ref s.ReadBusy, 0); }
  }
}
