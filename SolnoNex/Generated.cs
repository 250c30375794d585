/*
 * Declares the device families and models, the negative statuses that the wrapper and the native
 * driver return, and the ADC ranges. Every native call returns an int status, which the wrapper
 * treats as success only when it is 0; the bindings themselves live in Native.cs.
 */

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
