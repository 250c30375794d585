/*
 * Immutable record of a device's firmware versions, image limits and hardware revision, compared
 * by value.
 */
namespace SolnoNex.Hardware;

public sealed record FirmwareInfo(
    uint Version,
    string VersionText,
    uint ApplicationBase,
    uint MaximumImageSize,
    int ProtocolVersion,
    string HardwareRevision,
    uint BootloaderVersion,
    int PackageFormat);
