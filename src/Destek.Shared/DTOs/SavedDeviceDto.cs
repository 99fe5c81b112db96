/*
 * Immutable view of a saved device, with its labels, visibility scope, OS type and online state.
 */
using System;

namespace Destek.Shared;

/// <summary>
/// CompanyName is the only parameter with a default, so callers can leave it out and get null.
/// </summary>
public record SavedDeviceDto(
    int Id,
    Guid DeviceId,
    string DeviceCode,
    string? DisplayName,
    string? CustomerName,
    string? GroupName,
    string? Notes,
    DeviceScope Visibility,
    string? MachineName,
    OsType OsType,
    bool IsOnline,
    DateTime? LastSeenAt,
    string? CompanyName = null
);
