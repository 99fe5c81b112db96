/*
 * Shared string constants that every side of the connection must agree on: the hub route, the
 * names of methods invoked on clients, restart codes, connection roles, and the stages reported
 * while a connection is being set up.
 */
namespace Destek.Shared;

public static class HubNames
{
    public const string SignalHub = "/hubs/signal";
}

public static class ClientMethods
{
    /// <summary>
    /// Each value is produced by nameof, so renaming a constant also changes the string sent, and
    /// every peer must then use the new name.
    /// </summary>
    public const string IncomingConnection  = nameof(IncomingConnection);
    public const string SessionStarted      = nameof(SessionStarted);
    public const string SessionEnded        = nameof(SessionEnded);
    public const string Packet              = nameof(Packet);
    public const string SendSas             = nameof(SendSas);
    public const string DeviceStatusChanged = nameof(DeviceStatusChanged);
    public const string UserStatusChanged   = nameof(UserStatusChanged);
    public const string Restart             = nameof(Restart);
    public const string ConnectProgress     = nameof(ConnectProgress);
    public const string CheckUpdate         = nameof(CheckUpdate);
    public const string ChooseWinSession    = nameof(ChooseWinSession);
}

public static class RestartCodes
{
    /// <summary>
    /// These use fixed literals rather than nameof, so renaming a constant leaves the sent value
    /// unchanged.
    /// </summary>
    public const string Wait    = "restart-wait";
    public const string Expired = "restart-expired";
}

public static class ConnectionRoles
{
    public const string Ui      = "ui";
    public const string Service = "service";
    public const string Agent   = "agent";
}

/// <summary>Stages reported via ConnectProgress.</summary>
public static class ConnectStages
{
    public const string Sent   = "sent";
    public const string Shown  = "shown";
    public const string NoAck  = "noack";
}
