using System.Collections.Generic;

namespace Destek.Shared;

/// <summary>
/// One Windows logon session on a multi-session host.
/// </summary>
public record WinSessionInfo(int Id, string User, bool Console);

/// <summary>
/// Asks for a choice among the listed Windows sessions of a device.
/// </summary>
public record ChooseWinSessionRequest(string DeviceCode, List<WinSessionInfo> Sessions);
