/*
 * Defines the uint-backed settings handed to the native driver, where each member's number is the
 * exact value sent across the interop boundary, so renumbering a member changes what the device
 * receives. AIChannel uses 0 to 7 for differential pairs and 8 to 23 for single-ended inputs, and
 * DigitalLine numbers bank A as 0 to 6 and bank B as 7 to 13.
 */
namespace SolnoNex;

public enum AIChannel : uint {
    AI0_AI8_DIFF = 0u, AI1_AI9_DIFF = 1u, AI2_AI10_DIFF = 2u, AI3_AI11_DIFF = 3u, AI4_AI12_DIFF = 4u,
    AI5_AI13_DIFF = 5u, AI6_AI14_DIFF = 6u, AI7_AI15_DIFF = 7u,
    AI0_SE = 8u, AI1_SE = 9u, AI2_SE = 10u, AI3_SE = 11u, AI4_SE = 12u, AI5_SE = 13u, AI6_SE = 14u,
    AI7_SE = 15u, AI8_SE = 16u, AI9_SE = 17u, AI10_SE = 18u, AI11_SE = 19u, AI12_SE = 20u,
    AI13_SE = 21u, AI14_SE = 22u, AI15_SE = 23u
}
public enum AOChannel : uint { AO0 = 0u, AO1 = 1u }
/// <summary>
/// FiniteMaxSamples equals uint.MaxValue, the largest count a uint sample argument can carry.
/// </summary>
public static class AOLimits {
    public const uint OnboardMaxSamples = 2048u;
    public const uint FiniteMaxSamples = 0xFFFFFFFFu;
    public const uint StreamPrefillSamples = 512u;
}
public enum AcquisitionMode : uint { Continuous = 0u, Finite = 1u }
public enum GenerationMode : uint { Continuous = 0u, Finite = 1u }
public enum DIOBank : uint { A = 0u, B = 1u }
public enum DIODirection : uint { Input = 0u, Output = 1u }
/// <summary>
/// Each width's value is its own bit count per bank sample.
/// </summary>
public enum DIOWidth : uint { FourBit = 4u, SevenBit = 7u }
public enum DIOStreamMode : uint { Output = 1u, Input = 2u, InputOutput = 3u }
public enum DigitalLine : uint {
    A0 = 0u, A1 = 1u, A2 = 2u, A3 = 3u, A4 = 4u, A5 = 5u, A6 = 6u,
    B0 = 7u, B1 = 8u, B2 = 9u, B3 = 10u, B4 = 11u, B5 = 12u, B6 = 13u, Unused = 255u
}
public enum DigitalEdge : uint { Rising = 0u, Falling = 1u, Both = 2u }
public enum EncoderMode : uint { X2 = 2u, X4 = 4u }
public enum TimeMode : uint { Period = 1u, PulseWidth = 2u }
public enum DigitalLevel : uint { Low = 0u, High = 1u }
