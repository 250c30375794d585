/*
 * Validates bank and line selections, turns enum arrays into the raw uint arrays the native layer
 * takes, and pins them for each call. Bank configuration shares the read and write busy flags with
 * the stream calls. On success it records direction, finite target and buffer capacity, which
 * ReadDIO later uses. Counter, encoder, timing, PWM and pulse-train calls all run through
 * Specialty, which allows one at a time per handle and turns validation errors into
 * InvalidArgument. Results are published only on a zero status, through closure variables, because
 * out parameters cannot be assigned inside a lambda.
 */
using System;
using System.Threading;

namespace SolnoNex;

public static partial class Digital
{
  /// <summary>
  /// Accepts one or two banks with ids 0 or 1 and no repeats, tracked as bits in mask. For example,
  /// banks {1,1} set bit 1, then find it already set and throw. Callers catch the ArgumentException
  /// and return InvalidArgument.
  /// </summary>
  private static uint[] BankIds(DIOBank[] dioBanks)
  {
    if (dioBanks == null || dioBanks.Length < 1 || dioBanks.Length > 2) throw new ArgumentException();
    uint mask = 0; var ids = new uint[dioBanks.Length];
    for (int i = 0; i < ids.Length; i++) {
      uint id = (uint)dioBanks[i]; if (id >= 2 || ((int)mask & (1 << (int)id)) != 0) throw new ArgumentException();
      ids[i] = id; mask |= 1u << (int)id;
    }
    return ids;
  }

  public static unsafe int ConfigureDIODirection(uint handle, DIOBank[] dioBanks, DIODirection[] directions)
  {
    try {
      var ids = BankIds(dioBanks); if (directions == null || directions.Length != ids.Length) return (int)ErrorCode.InvalidArgument;
      var raw = new uint[ids.Length];
      // Each direction must be Input or Output; any other value returns InvalidArgument first.
      for (int i = 0; i < raw.Length; i++) { if (directions[i] != DIODirection.Input && directions[i] != DIODirection.Output) return (int)ErrorCode.InvalidArgument; raw[i] = (uint)directions[i]; }
      fixed (uint* ip = ids, dp = raw) return Native.sdaq_dio_configure_direction(handle, ip, dp, (uint)ids.Length);
    } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
  }

  public static unsafe int WriteSingleDIO(uint handle, DIOBank[] dioBanks, uint[] outputBits, uint[] writeMasks = null)
  {
    try {
      // writeMasks may be null, in which case fixed pins nothing and passes a null pointer.
      // Otherwise it must have one entry per bank.
      var ids = BankIds(dioBanks); if (outputBits == null || outputBits.Length != ids.Length || (writeMasks != null && writeMasks.Length != ids.Length)) return (int)ErrorCode.InvalidArgument;
      fixed (uint* ip = ids, op = outputBits, mp = writeMasks) return Native.sdaq_dio_single_write(handle, ip, op, mp, (uint)ids.Length);
    } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
  }

  public static unsafe int ReadSingleDIO(uint handle, DIOBank[] dioBanks, out uint[] inputBits)
  {
    inputBits = Array.Empty<uint>();
    try { var ids = BankIds(dioBanks); var data = new uint[ids.Length]; int status;
      fixed (uint* ip = ids, dp = data) status = Native.sdaq_dio_single_read(handle, ip, (uint)ids.Length, dp);
      // inputBits stays empty unless the native read returns 0.
      if (status == 0) inputBits = data; return status;
    } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
  }

  public static unsafe int ConfigureDIO(uint handle, DIOBank[] dioBanks, DIODirection[] directions, DIOWidth width, uint requestedSamplesPerSecond, AcquisitionMode acquisitionModeFiniteContinuous, out double actualSamplesPerSecond, uint finiteSamplesPerBank = 0)
  {
    actualSamplesPerSecond = 0; var s = Get(handle);
    // Takes both the read and write flags, so configuration cannot change the stored state while a
    // stream read or write is running.
    if (Interlocked.CompareExchange(ref s.ReadBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
    if (Interlocked.CompareExchange(ref s.WriteBusy, 1, 0) != 0) { Volatile.Write(ref s.ReadBusy, 0); return (int)ErrorCode.Busy; }
    try {
      // Only Continuous or Finite is accepted.
      var ids = BankIds(dioBanks); if (directions == null || directions.Length != ids.Length || (acquisitionModeFiniteContinuous != AcquisitionMode.Continuous && acquisitionModeFiniteContinuous != AcquisitionMode.Finite)) return (int)ErrorCode.InvalidArgument;
      var raw = new uint[ids.Length];
      for (int i = 0; i < raw.Length; i++) { if (directions[i] != DIODirection.Input && directions[i] != DIODirection.Output) return (int)ErrorCode.InvalidArgument; raw[i] = (uint)directions[i]; }
      // Continuous mode passes a target of 0, which ReadDIO treats as having no sample limit.
      uint target = acquisitionModeFiniteContinuous == AcquisitionMode.Finite ? finiteSamplesPerBank : 0; double actual = 0; int status;
      fixed (uint* ip = ids, dp = raw) status = Native.sdaq_dio_configure(handle, ip, dp, (uint)ids.Length, (uint)width, requestedSamplesPerSecond, (uint)acquisitionModeFiniteContinuous, target, &actual);
      // Capacity is the requested rate times five, kept between 8,000 and 16,000,000 and capped to
      // a finite target. For example, 1,000 S/s gives 5,000, which is raised to 8,000, then
      // lowered to 2,000 if finiteSamplesPerBank is 2,000. Input is set when any bank has
      // direction zero, and Delivered restarts at 0.
      if (status == 0) { actualSamplesPerSecond = actual; s.Input = Array.IndexOf(raw, 0u) >= 0; s.Total = target; s.Delivered = 0; s.Capacity = (uint)Math.Min(16_000_000UL, Math.Max(8_000UL, requestedSamplesPerSecond * 5UL)); if (target != 0) s.Capacity = Math.Min(s.Capacity, target); }
      return status;
    } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; }
    finally { Volatile.Write(ref s.WriteBusy, 0); Volatile.Write(ref s.ReadBusy, 0); }
  }

  /// <summary>
  /// Returns Busy if another specialty call on the same handle holds the flag. The flag is released
  /// in finally even when call throws.
  /// </summary>
  private static int Specialty(uint handle, Func<int> call)
  {
    var s = Get(handle);
    if (Interlocked.CompareExchange(ref s.SpecialtyBusy, 1, 0) != 0) return (int)ErrorCode.Busy;
    try { return call(); } catch (ArgumentException) { return (int)ErrorCode.InvalidArgument; } finally { Volatile.Write(ref s.SpecialtyBusy, 0); }
  }

  private static uint[] LineIds(DigitalLine[] lines)
  {
    // Accepts one to five distinct line ids below 14, using the seen bitmask to catch repeats.
    if (lines == null || lines.Length == 0 || lines.Length > 5) throw new ArgumentException("Select supported lines");
    var ids = new uint[lines.Length]; uint seen = 0;
    for (int i = 0; i < ids.Length; i++) { uint id = (uint)lines[i]; if (id >= 14 || (seen & (1u << (int)id)) != 0) throw new ArgumentException("Duplicate/invalid line"); seen |= 1u << (int)id; ids[i] = id; }
    return ids;
  }

  /// <summary>
  /// Throws, so Specialty reports InvalidArgument, when a per-line array is null or its length
  /// differs from the line count.
  /// </summary>
  private static void Match(int n, Array values) { if (values == null || values.Length != n) throw new ArgumentException("Matching array dimensions required"); }

  public static unsafe int ConfigureCounter(uint handle, DigitalLine[] lines, DigitalEdge[] edges) =>
    Specialty(handle, () => { var ids = LineIds(lines); Match(ids.Length, edges); var raw = Array.ConvertAll(edges, x => (uint)x); fixed (uint* lp = ids, ep = raw) return Native.sdaq_counter_configure(handle, lp, ep, (uint)ids.Length); });

  public static unsafe int ReadCounter(uint handle, DigitalLine[] lines, out uint[] counts)
  {
    uint[] result = Array.Empty<uint>();
    // Counts are copied out only on a zero status; otherwise the caller gets an empty array.
    int status = Specialty(handle, () => { var ids = LineIds(lines); var data = new uint[ids.Length]; int r; fixed (uint* lp = ids, dp = data) r = Native.sdaq_counter_read(handle, lp, (uint)ids.Length, dp); if (r == 0) result = data; return r; });
    counts = result; return status;
  }

  public static unsafe int ResetCounter(uint handle, DigitalLine[] lines) => Specialty(handle, () => { var ids = LineIds(lines); fixed (uint* lp = ids) return Native.sdaq_counter_reset(handle, lp, (uint)ids.Length); });

  public static unsafe int ReadCounterFrequency(uint handle, DigitalLine[] lines, uint[] gateMs, out uint[] counts, out uint[] frequencyHz)
  {
    uint[] c = Array.Empty<uint>(), f = Array.Empty<uint>();
    // gateMs supplies one gate time per line and is pinned as given. Counts and frequencies are
    // published together, and only when the native read returns 0.
    int status = Specialty(handle, () => { var ids = LineIds(lines); Match(ids.Length, gateMs); var cv = new uint[ids.Length]; var fv = new uint[ids.Length]; int r; fixed (uint* lp = ids, gp = gateMs, cp = cv, fp = fv) r = Native.sdaq_counter_read_frequency(handle, lp, gp, (uint)ids.Length, cp, fp); if (r == 0) { c = cv; f = fv; } return r; });
    counts = c; frequencyHz = f; return status;
  }

  /// <summary>
  /// linesA and linesB must each be valid line sets of the same length, with one mode per pair. A
  /// null linesB throws at once and so returns InvalidArgument.
  /// </summary>
  public static unsafe int ConfigureEncoder(uint handle, DigitalLine[] linesA, DigitalLine[] linesB, EncoderMode[] modes) =>
    Specialty(handle, () => { var a = LineIds(linesA); var b = LineIds(linesB ?? throw new ArgumentException()); Match(a.Length, b); Match(a.Length, modes); var raw = Array.ConvertAll(modes, x => (uint)x); fixed (uint* ap = a, bp = b, mp = raw) return Native.sdaq_encoder_configure(handle, ap, bp, mp, (uint)a.Length); });

  public static unsafe int ReadEncoder(uint handle, DigitalLine[] linesA, out int[] positions)
  {
    int[] result = Array.Empty<int>();
    // Positions are read as signed values, unlike counter counts.
    int status = Specialty(handle, () => { var ids = LineIds(linesA); var data = new int[ids.Length]; int r; fixed (uint* lp = ids) fixed (int* xp = data) r = Native.sdaq_encoder_read(handle, lp, (uint)ids.Length, xp); if (r == 0) result = data; return r; });
    positions = result; return status;
  }

  public static unsafe int ResetEncoder(uint handle, DigitalLine[] linesA) => Specialty(handle, () => { var ids = LineIds(linesA); fixed (uint* lp = ids) return Native.sdaq_encoder_reset(handle, lp, (uint)ids.Length); });

  public static unsafe int ConfigureTime(uint handle, DigitalLine[] lines, TimeMode[] modes, DigitalEdge[] edges) =>
    Specialty(handle, () => { var ids = LineIds(lines); Match(ids.Length, modes); Match(ids.Length, edges); var m = Array.ConvertAll(modes, x => (uint)x); var e = Array.ConvertAll(edges, x => (uint)x); fixed (uint* lp = ids, mp = m, ep = e) return Native.sdaq_time_configure(handle, lp, mp, ep, (uint)ids.Length); });

  public static unsafe int ReadTime(uint handle, DigitalLine[] lines, out TimeResult result)
  {
    TimeResult value = null;
    // The four per-line arrays are filled by sdaq_time_read in order and wrapped in a TimeResult
    // only on success; otherwise result stays null.
    int status = Specialty(handle, () => { var ids = LineIds(lines); var a = new uint[ids.Length]; var b = new uint[ids.Length]; var c = new uint[ids.Length]; var d = new uint[ids.Length]; int r; fixed (uint* lp = ids, ap = a, bp = b, cp = c, dp = d) r = Native.sdaq_time_read(handle, lp, (uint)ids.Length, ap, bp, cp, dp); if (r == 0) value = new(a, b, c, d); return r; });
    result = value; return status;
  }

  public static unsafe int ResetTime(uint handle, DigitalLine[] lines) => Specialty(handle, () => { var ids = LineIds(lines); fixed (uint* lp = ids) return Native.sdaq_time_reset(handle, lp, (uint)ids.Length); });

  /// <summary>
  /// Frequencies and duties must each have one entry per line and are pinned as given.
  /// </summary>
  public static unsafe int ConfigurePWM(uint handle, DigitalLine[] lines, uint[] frequencyHz, double[] duties) =>
    Specialty(handle, () => { var ids = LineIds(lines); Match(ids.Length, frequencyHz); Match(ids.Length, duties); fixed (uint* lp = ids, fp = frequencyHz) fixed (double* dp = duties) return Native.sdaq_pwm_configure(handle, lp, fp, dp, (uint)ids.Length); });

  /// <summary>
  /// Needs one duty per line; no frequency is passed.
  /// </summary>
  public static unsafe int WritePWM(uint handle, DigitalLine[] lines, double[] duties) => Specialty(handle, () => { var ids = LineIds(lines); Match(ids.Length, duties); fixed (uint* lp = ids) fixed (double* dp = duties) return Native.sdaq_pwm_write(handle, lp, dp, (uint)ids.Length); });

  public static unsafe int GetPWMStatus(uint handle, DigitalLine[] lines, out PWMStatus result)
  {
    PWMStatus value = null;
    // On a nonzero status, result stays null.
    int status = Specialty(handle, () => { var ids = LineIds(lines); var f = new uint[ids.Length]; var d = new double[ids.Length]; int r; fixed (uint* lp = ids, fp = f) fixed (double* dp = d) r = Native.sdaq_pwm_status(handle, lp, (uint)ids.Length, fp, dp); if (r == 0) value = new(f, d); return r; });
    result = value; return status;
  }

  public static unsafe int RunPulseTrain(uint handle, DigitalLine line, DigitalLine directionLine, DigitalLevel directionValue, uint frequencyHz, double duty, uint pulses, uint directionSetupUs, uint startFrequencyHz, uint accelerationHzPerS, out uint pulsesSent, out uint actualFrequencyHz)
  {
    uint sent = 0, actual = 0;
    // Takes single lines rather than arrays, so no line validation runs here, only Specialty's
    // busy check. pulsesSent and actualFrequencyHz stay 0 unless the native run returns 0.
    int status = Specialty(handle, () => { uint pSent = 0, pActual = 0; int r = Native.sdaq_pulse_train_run(handle, (uint)line, (uint)directionLine, (uint)directionValue, frequencyHz, duty, pulses, directionSetupUs, startFrequencyHz, accelerationHzPerS, &pSent, &pActual); if (r == 0) { sent = pSent; actual = pActual; } return r; });
    pulsesSent = sent; actualFrequencyHz = actual; return status;
  }
}
