/*
 * Result of a device registration: a Guid, a device code and a secret string.
 */
using System;

namespace Destek.Shared;

public record RegisterDeviceResponse(Guid DeviceId, string DeviceCode, string DeviceSecret);
