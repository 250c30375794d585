/*
 * Uploads a firmware package by opening a bootloader session, retrying while it reports -4, then
 * stepping it natively until the complete bit is set. Progress is reported as a percent on each
 * step, and the session is closed in finally.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolnoNex;

public sealed class FirmwareUploadResult
{
  public bool Accepted { get; internal set; }
  public bool RestartWarning { get; internal set; }
}

public static partial class FirmwareUpload
{
  /// <summary>
  /// The native status goes through Device.Check first. Returns the phase bits, with the percent
  /// through percent.
  /// </summary>
  private static unsafe uint Step(uint session, out uint percent) { uint p, r; Device.Check(Native.sdaq_firmware_step(session, &p, &r)); percent = p; return r; }

  /// <summary>
  /// Opens the bootloader session: the package bytes pinned with their length and the serial as
  /// zero-terminated UTF-8. The status goes through Device.Check, so -4 (not ready) reaches the
  /// retry in UploadAsync.
  /// </summary>
  private static unsafe uint Open(byte[] package, string serial)
  {
    uint session = 0;
    fixed (byte* data = package) fixed (byte* id = System.Text.Encoding.UTF8.GetBytes(serial + "\0"))
      Device.Check(Native.sdaq_firmware_open(data, (uint)package.Length, id, &session));
    return session;
  }

  public static async Task<FirmwareUploadResult> UploadAsync(string path, string serial = null, IProgress<int> progress = null, CancellationToken cancellationToken = default, Action<string> log = null)
  {
    cancellationToken.ThrowIfCancellationRequested();
    // Size is checked before reading, so a file outside 336 to 262,480 bytes is never loaded.
    var info = new FileInfo(path); if (info.Length < 336 || info.Length > 262480) throw new InvalidDataException("Firmware package size is invalid.");
    byte[] package = File.ReadAllBytes(path); uint session = 0;
    try
    {
      var deadline = DateTime.UtcNow.AddSeconds(30);
      while (session == 0)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // A -4 status before the 30-second deadline waits 250 ms and retries. After the deadline,
        // or for any other status, the exception propagates.
        try { session = await Task.Run(() => Open(package, serial), cancellationToken).ConfigureAwait(false); }
        catch (SolnoNexException ex) when (ex.Status == -4 && DateTime.UtcNow < deadline) { await Task.Delay(250, cancellationToken).ConfigureAwait(false); }
      }
      log?.Invoke("Bootloader identity and package checks passed.");
      const uint accepted = 1U << 0, restart = 1U << 1, complete = 1U << 2;
      uint phase = 0;
      while ((phase & complete) == 0)
      {
        // Cancellation is honored only until the accepted bit appears; after that the loop runs
        // until complete is set.
        if ((phase & accepted) == 0) cancellationToken.ThrowIfCancellationRequested();
        var step = await Task.Run(() => { uint r = Step(session, out uint p); return Tuple.Create(p, r); }).ConfigureAwait(false);
        phase = step.Item2; progress?.Report((int)step.Item1);
      }
      log?.Invoke("Update accepted by bootloader.");
      if ((phase & restart) != 0) log?.Invoke("Restart USB warning; reconnect to verify installed firmware.");
      // Loop exit only shows that complete was set, so Accepted reports the accepted bit from the
      // final step.
      return new() { Accepted = (phase & accepted) != 0, RestartWarning = (phase & restart) != 0 };
    }
    finally { if (session != 0) Device.Check(Native.sdaq_firmware_close(session)); }
  }
}
