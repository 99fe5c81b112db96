/*
 * Groups a device code with its display name, customer, group, notes and visibility.
 */
namespace Destek.Shared;

public record SaveDeviceRequest(
    string DeviceCode,
    string DisplayName,
    string CustomerName,
    string GroupName,
    string Notes,
    DeviceScope Visibility);
