/*
 * Validates a firmware package file against its header and against the connected board's identity.
 * It then records whether the uploader acknowledged installation and polls until the board
 * returns. A caller reads and checks the package, feeds uploader lines to the receipt before
 * calling Complete, then waits with the package version.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

namespace SolnoNex.Hardware;

public sealed record FirmwarePackage(uint Version, uint ImageSize, char HardwareMin, char HardwareMax)
{
    public static FirmwarePackage Read(string path)
    {
        var data = File.ReadAllBytes(path);
        // The file must hold at least the 336-byte header, a fixed magic value, format 3 at offset
        // 4 and a fixed field at offset 6, all little-endian.
        if (data.Length < 336 || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x5141_4453
            || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)) != 3
            || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)) != 0x100)
        {
            throw new InvalidDataException("A format-v3 SolnoNex firmware package is required.");
        }
        var image = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(52));
        // The image size at offset 52 must be nonzero and at most 262144 bytes. It must equal the
        // copy at offset 56 and fill the rest of the file exactly: a 1000-byte image needs a
        // 1336-byte file.
        if (image == 0 || image > 0x40000 || data.Length != 336 + image
            || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56)) != image)
        {
            throw new InvalidDataException("Invalid firmware package size.");
        }
        if (Encoding.ASCII.GetString(data, 8, 16).TrimEnd('\0') != "SolnoNex-2421")
            throw new InvalidDataException("This package is for another product.");
        // Bytes 24 and 25 are the lowest and highest hardware letters, which together must stay
        // within 'A' to 'Z' with min not above max. Reserved bytes 26–47 and 136–255 must be zero.
        if (data[24] < 65 || data[25] > 90 || data[24] > data[25]
            || data.AsSpan(26, 22).IndexOfAnyExcept((byte)0) >= 0
            || data.AsSpan(136, 120).IndexOfAnyExcept((byte)0) >= 0)
            throw new InvalidDataException("Invalid hardware range or unsupported package fields.");
        return new(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48)), image, (char)data[24], (char)data[25]);
    }

    public void CheckDevice(FirmwareInfo device)
    {
        if (device.PackageFormat != 3 || device.HardwareRevision.Length != 1)
            throw new InvalidDataException("The device does not report a supported bootloader identity.");
        var hw = device.HardwareRevision[0];
        // Both bounds are inclusive: range B to D accepts B, C and D.
        if (hw < HardwareMin || hw > HardwareMax)
            throw new InvalidDataException($"This update supports hardware {HardwareMin} through {HardwareMax}. Your device is revision {hw}. No changes were made.");
        // Equal versions are rejected too, so reinstalling or downgrading always fails.
        if (Version <= device.Version)
            throw new InvalidDataException("The update must have a newer application version.");
    }
}

public sealed class FirmwareUploadReceipt
{
    public bool Accepted { get; private set; }

    public void Observe(string line)
    {
        // Acceptance latches and never resets; surrounding whitespace is ignored.
        if (line.Trim() is "PROGRESS 100" or "update accepted") Accepted = true;
    }

    public void Complete(int exitCode, string error)
    {
        // The exit code is ignored once Accepted is true. Otherwise the uploader's error text is
        // preferred over the exit-code message.
        if (!Accepted) throw new IOException(string.IsNullOrWhiteSpace(error) ? $"Installation was not acknowledged (uploader exit {exitCode})." : error.Trim());
    }
}

public static class FirmwareUpdateWorkflow
{
    /// <summary>
    /// Polls probe until it returns the expected serial (ordinal match) and exact version, or the
    /// overall timeout, 90 seconds by default, runs out.
    /// </summary>
    public static async Task<FirmwareInfo> WaitForApplicationAsync(
        string expectedSerial,
        uint expectedVersion,
        Func<CancellationToken, Task<(string Serial, FirmwareInfo Info)>> probe,
        Action cleanup,
        Action<string> status,
        Action<string> log,
        TimeSpan? timeout = null,
        TimeSpan? retryDelay = null)
    {
        using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(90));
        var elapsed = Stopwatch.StartNew();
        Exception? last = null;
        while (!deadline.IsCancellationRequested)
        {
            status($"Installation accepted. Waiting for device… {elapsed.Elapsed.TotalSeconds:0} / {(timeout ?? TimeSpan.FromSeconds(90)).TotalSeconds:0} s");
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            // The 5-second per-attempt cap stops a hung probe from stalling the loop, and the
            // linked token also cuts it at the deadline.
            attempt.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var (serial, info) = await probe(attempt.Token);
                log("Reconnected: serial=" + serial + ", version=" + info.VersionText);
                // Mismatches are thrown only so the catch below logs them, runs cleanup and
                // retries like a connection failure.
                if (!string.Equals(serial, expectedSerial, StringComparison.Ordinal))
                    throw new InvalidDataException("A different board was detected; waiting for the original board.");
                if (info.Version != expectedVersion)
                    throw new InvalidDataException($"Expected version 0x{expectedVersion:X6}, received {info.VersionText}.");
                return info;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException
                or InvalidOperationException or SolnoNexException)
            {
                last = ex;
                log("Reconnect attempt: " + ex.Message);
                cleanup();
            }
            // A cancelled delay means the deadline passed, so no further attempt runs. The last
            // failure becomes the inner exception.
            try { await Task.Delay(retryDelay ?? TimeSpan.FromSeconds(1), deadline.Token); }
            catch (OperationCanceledException) { break; }
        }
        throw new TimeoutException("Installation accepted, but the expected board and firmware version could not be confirmed. Reconnect to check the installed version.", last);
    }
}
