/*
 * Two immutable records: one holds a USB device's status and presence, the other a driver's
 * provider, version, INF name and device details.
 */
namespace WinBtop;

internal readonly record struct UsbDeviceSnapshot(
    string Name,
    string Status,
    string Class,
    string InstanceId,
    bool Present);

internal readonly record struct UsbDriverSnapshot(
    string DeviceName,
    string Provider,
    string Version,
    string InfName,
    string DeviceClass,
    string DeviceId);
