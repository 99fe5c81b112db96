using System;

namespace Destek.Shared;

/// <summary>
/// A session with a peer device has started.
/// </summary>
public record SessionStarted(Guid SessionId, string PeerDeviceCode, bool IsHost);

/// <summary>
/// Sent when a session has ended.
/// </summary>
public record SessionEnded(Guid SessionId, string Reason);

/// <summary>
/// A mouse event: position, button, action and wheel delta.
/// </summary>
public record MouseInput(int X, int Y, byte Button, byte Action, int Wheel);

/// <summary>
/// A key press/release identified by its virtual-key code.
/// </summary>
public record KeyInput(ushort VirtualKey, bool Down);

/// <summary>
/// Unattended-access settings for a host.
/// </summary>
public record UnattendedSettings(string Password, bool TrustMyCompany);

/// <summary>
/// Announces a file transfer with its name and size.
/// </summary>
public record FileOffer(Guid TransferId, string FileName, long SizeBytes);
