/*
 * Registration data that describes a device: its machine name, OS type, OS version and app
 * version.
 */
namespace Destek.Shared;

public record RegisterDeviceRequest(string MachineName, OsType OsType, string OsVersion, string AppVersion);
