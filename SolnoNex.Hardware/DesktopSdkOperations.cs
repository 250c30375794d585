/*
 * Extension methods on Device forward analog input, analog output and digital I/O calls to the
 * SDK's Analog and Digital functions using the device handle. Every SDK status passes through
 * Check, and out values are returned only after that check succeeds.
 */
using System.Text.Json.Serialization;

namespace SolnoNex.Hardware;

static class DesktopSdkOperations
{
    /// <summary>
    /// Zero is the only success status; any other value throws SolnoNexException with the SDK's
    /// message, so callers never receive output from a failed call.
    /// </summary>
    static void Check(int status)
    {
        if (status != 0) throw new SolnoNexException(status, Status.Message(status));
    }

    public static void StopAI(this Device device) => Check(Analog.StopAI(device.Handle));
    public static void StartAI(this Device device) => Check(Analog.StartAI(device.Handle));
    public static void StopAO(this Device device) => Check(Analog.StopAO(device.Handle));
    public static void StartAO(this Device device) => Check(Analog.StartAO(device.Handle));

    public static double[] ReadSingle(this Device device, AIChannel[] channels)
    {
        Check(Analog.ReadSingleAI(device.Handle, channels, out var volts));
        return volts;
    }

    public static double ConfigureAI(this Device device, AIChannel[] channels, uint rate, AcquisitionMode mode, uint samples)
    {
        Check(Analog.ConfigureAI(device.Handle, channels, rate, mode, out var actual, samples));
        return actual;
    }

    /// <summary>
    /// Returns the SDK's reported per-channel read count with the voltages, so callers should use
    /// that count rather than the requested samples.
    /// </summary>
    public static InputBlock ReadAI(this Device device, int samples)
    {
        Check(Analog.ReadAI(device.Handle, out var volts, out var read, samples));
        return new(volts, read);
    }

    public static void WriteSingleAO(this Device device, AOChannel[] channels, double[] volts)
    {
        Check(Analog.WriteSingleAO(device.Handle, channels, volts));
    }

    public static AOStatus GetAOStatus(this Device device, AOChannel[] channels)
    {
        Check(Analog.GetAOStatus(device.Handle, channels, out var status));
        // A success status with a null status object is still a failure, raised as IOException
        // rather than SolnoNexException.
        return status ?? throw new IOException("SDK returned no analog output status.");
    }

    public static double ConfigureAO(this Device device, AOChannel[] channels, uint rate, GenerationMode mode, uint samples)
    {
        Check(Analog.ConfigureAO(device.Handle, channels, rate, mode, out var actual, samples));
        return actual;
    }

    public static double ConfigureAOOnboard(this Device device, AOChannel[] channels, uint rate, uint samples)
    {
        Check(Analog.ConfigureAOOnboard(device.Handle, channels, rate, samples, out var actual));
        return actual;
    }

    public static void WriteAO(this Device device, double[] volts) => Check(Analog.WriteAO(device.Handle, volts));
    public static void WriteAOCodes(this Device device, uint[] codes) => Check(Analog.WriteAOCodes(device.Handle, codes));

    public static void ConfigureDIO(this Device device, uint bank, bool output)
    {
        // The bank number is cast straight to the DIOBank enum, so it must match an enum value.
        // One bank and one direction are sent as single-element arrays.
        Check(Digital.ConfigureDIODirection(device.Handle, [(DIOBank)bank],
            [output ? DIODirection.Output : DIODirection.Input]));
    }

    public static void WriteDIO(this Device device, uint bank, uint value)
    {
        Check(Digital.WriteSingleDIO(device.Handle, [(DIOBank)bank], [value], null));
    }

    public static uint ReadDIO(this Device device)
    {
        Check(Digital.ReadSingleDIO(device.Handle, [DIOBank.A, DIOBank.B], out var values));
        // Bank A fills bits 0 to 6 and bank B is shifted into bits 7 and up. For example,
        // values 5 and 1 give 5 | 128 = 133.
        return values[0] | (values[1] << 7);
    }

    internal sealed record InputBlock(double[] Volts, uint SamplesReadPerChannel);
}
