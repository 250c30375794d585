/*
 * Declares the enums whose values cross into the native driver, and the source-generated
 * LibraryImport bindings to it. Every binding returns an int status, which the wrapper treats as
 * success only when it is 0. Results come back through pointer out-parameters and caller-supplied
 * buffers, so callers pin managed arrays with fixed for each call. Channel lists are passed as a
 * pointer plus a count, and per-channel results are written in the same order.
 */
using System.Runtime.InteropServices;

namespace SolnoNex;

public enum DeviceFamily : uint
{
    USB1608GX_2AO = 0,
    USB1608GX_4AO = 1,
    USB1608GY = 2,
    USB1608GX = 3,
    USB1608G = 4,
}

public enum DeviceModelId : uint
{
    USB1608G_2AO = 0,
    USB1608G_4AO = 1,
    USB1608G_4AO_Plus = 2,
    USB1608G_2AO_Plus = 3,
    USB1208FS_Plus = 4,
    USB1208FS_Express = 5,
    USB1208LP_Plus = 6,
    USB1408FS_Plus = 7,
    USB1408FS_Express = 8,
    USB1808HS = 9,
    USB1808HS_2AO = 10,
    USB1808HS_4AO = 11,
    USB1808X = 12,
    USB1808X_2AO = 13,
    USB1808X_4AO = 14,
    USB287 = 15,
    USB289 = 16,
    USB290 = 17,
    USB290_2AO = 18,
    USB290_4AO = 19,
    USB289_2AO_6FG_DIO = 20,
    USB289_4AO_6FG_DIO = 21,
}

/// <summary>
/// Negative statuses. Analog returns InvalidArgument and Busy itself, without calling native code,
/// when a check fails or a call would overlap. Device.Check turns any nonzero status into a
/// SolnoNexException.
/// </summary>
public enum ErrorCode : int
{
    InvalidArgument = -1,
    NoDevices = -2,
    OpenFailed = -3,
    Timeout = -5,
    Busy = -6,
    BufferError = -7,
    SignalError = -8,
    SdkError = -9,
}

/// <summary>
/// Values run from 0 to 23. Analog's channel check rejects any cast value of 24 or more and any
/// channel listed twice.
/// </summary>
public enum AIChannel : uint
{
    AI0 = 0,
    AI1 = 1,
    AI2 = 2,
    AI3 = 3,
    AI4 = 4,
    AI5 = 5,
    AI6 = 6,
    AI7 = 7,
    AI8 = 8,
    AI9 = 9,
    AI10 = 10,
    AI11 = 11,
    AI12 = 12,
    AI13 = 13,
    AI14 = 14,
    AI15 = 15,
    AI16 = 16,
    AI17 = 17,
    AI18 = 18,
    AI19 = 19,
    AI20 = 20,
    AI21 = 21,
    AI22 = 22,
    AI23 = 23,
}

/// <summary>
/// Only two outputs exist, so an AO channel list holds one or two distinct entries.
/// </summary>
public enum AOChannel : uint
{
    AO0 = 0,
    AO1 = 1,
}

/// <summary>
/// Finite is 1 and Continuous is 0, the same numbers as GenerationMode. ConfigureAI casts the value
/// straight to the native mode argument and refuses any other number.
/// </summary>
public enum AcquisitionMode : uint
{
    Finite = 1,
    Continuous = 0,
}

public enum GenerationMode : uint
{
    Continuous = 0,
    Finite = 1,
}

public enum ADCRange : uint
{
    PlusMinus10V = 0,
    PlusMinus5V = 1,
    PlusMinus4V = 2,
    PlusMinus2p5V = 3,
    PlusMinus2V = 4,
    PlusMinus1p25V = 5,
    PlusMinus1V = 6,
    PlusMinus0p625V = 7,
    Zero2Plus10V = 8,
    Zero2Plus5V = 9,
    Zero2Plus2p5V = 10,
    Zero2Plus1V = 11,
}

/// <summary>
/// DIOStatus casts native direction words to this type with no range check, so a word other than 0
/// or 1 shows up as an unnamed value.
/// </summary>
public enum DIODirection : uint
{
    Input = 0,
    Output = 1,
}

internal static partial class Native
{
    /// <summary>
    /// Fills both words on success. SdkVersion builds its Version from the three low bytes of
    /// feature.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_version(uint* major, uint* feature);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_device_count(uint* count);

    /// <summary>
    /// Writes the serial of the device at index into buffer, using at most capacity bytes.
    /// SerialNumbers reads it up to the first zero byte.
    /// </summary>
    [LibraryImport(DllName, StringMarshalling=StringMarshalling.Utf8)]
    internal static unsafe partial int sdaq_device_serial(uint index, byte* buffer, uint capacity);

    [LibraryImport(DllName, StringMarshalling=StringMarshalling.Utf8)]
    internal static unsafe partial int sdaq_device_serial_full(uint index, byte* buffer, uint capacity);

    /// <summary>
    /// serial points at zero-terminated UTF-8 bytes built by the caller, and handle receives the
    /// new device handle.
    /// </summary>
    [LibraryImport(DllName, StringMarshalling=StringMarshalling.Utf8)]
    internal static unsafe partial int sdaq_open(byte* serial, uint* handle);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_open_simulated(uint* handle);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_close(uint handle);

    [LibraryImport(DllName)]
    internal static partial int sdaq_ai_start(uint handle);

    [LibraryImport(DllName)]
    internal static partial int sdaq_ai_stop(uint handle);

    /// <summary>
    /// channels holds count ids, and volts receives count values, one per channel in the same
    /// order.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_single_read(uint handle, uint* channels, uint count, double* volts);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_single_read_codes(uint handle, uint* channels, uint count, int* codes);

    /// <summary>
    /// samples is the per-channel count in finite mode and 0 in continuous mode. actualRate
    /// receives the rate the device settled on.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_configure(uint handle, uint* channels, uint count, uint requestedRate, uint mode, uint samples, double* actualRate);

    /// <summary>
    /// scans is signed because Analog passes -1 through. cap is the per-channel scan limit the
    /// buffer can hold, and read receives the number of scans filled.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_read(uint handle, double* buffer, int scans, uint cap, uint* read);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_read_codes(uint handle, int* buffer, int scans, uint cap, uint* read);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ai_raw_read(uint handle, byte* buffer, uint cap, uint* read, uint timeout);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_configure(uint handle, uint* channels, uint count, uint requestedRate, uint mode, uint samples, double* actualRate);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_configure_onboard(uint handle, uint* channels, uint count, uint requestedRate, uint samplesPerChannel, double* actualRate);

    /// <summary>
    /// All four output arrays hold count elements, matched by index to channels.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_status(uint handle, uint* channels, uint count, uint* codes, double* volts, uint* enabled, uint* running);

    [LibraryImport(DllName)]
    internal static partial int sdaq_ao_start(uint handle);

    [LibraryImport(DllName)]
    internal static partial int sdaq_ao_stop(uint handle);

    /// <summary>
    /// values holds scans interleaved frames, with one value per configured output in each frame.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_write(uint handle, double* values, uint scans);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_single_write(uint handle, uint* channels, uint count, double* volts);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_write_codes(uint handle, uint* values, uint scans);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_single_write_codes(uint handle, uint* channels, uint count, uint* codes);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_ao_raw_write(uint handle, byte* data, uint bytes, uint timeout);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_configure(uint handle, uint channel, uint direction);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_write(uint handle, uint channel, uint value);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_read(uint handle, uint channel, uint* value);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_status(uint handle, uint* bits, uint* directions, uint* running);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_streaming_start(uint handle);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_dio_streaming_stop(uint handle);

    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_error_message(byte* buffer, uint capacity);

    /// <summary>
    /// response receives at most responseCapacityBytes bytes, and responseBytes receives the count
    /// written.
    /// </summary>
    [LibraryImport(DllName)]
    internal static unsafe partial int sdaq_command(uint handle, uint command, byte* payload, uint payloadBytes, byte* response, uint responseCapacityBytes, uint* responseBytes, uint timeoutMs);

}
