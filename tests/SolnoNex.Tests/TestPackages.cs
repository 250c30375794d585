/*
 * Builds a test firmware package: a 336-byte header plus a patterned image, which the caller may
 * alter, written to a uniquely named temporary file whose path is returned.
 */
using System.Buffers.Binary;
using System.Text;

namespace SolnoNex.Tests;

/// <summary>
/// Writes format-v3 firmware packages in the layout that FirmwarePackage.Read checks.
/// </summary>
static class TestPackages
{
    public static string Write(uint version, char hardwareMin = 'A', char hardwareMax = 'Z', int imageSize = 64, Action<byte[]>? edit = null)
    {
        // Header bytes that no line below sets stay zero, and the image starts at offset 336.
        var data = new byte[336 + imageSize];
        BinaryPrimitives.WriteUInt32LittleEndian(data, 0x5141_4453);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), 0x100);
        Encoding.ASCII.GetBytes("SolnoNex-2421").CopyTo(data, 8);
        data[24] = (byte)hardwareMin; data[25] = (byte)hardwareMax;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(48), version);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(52), (uint)imageSize);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(56), (uint)imageSize);
        // Each image byte is its offset truncated to a byte, so offset 336 holds 80.
        for (int i = 336; i < data.Length; i++) data[i] = (byte)i;
        // Runs after every field is written, so a test can corrupt any header or image byte before
        // saving.
        edit?.Invoke(data);
        var path = Path.Combine(Path.GetTempPath(), $"solnonex-{Guid.NewGuid():N}.sdaq");
        File.WriteAllBytes(path, data);
        return path;
    }
}
