/*
 * Holds one SignalR hub connection to the server, using MessagePack. ConnectAsync discards any
 * previous hub and builds a new one. Its URL carries the device id, the secret, the role, the
 * client version and an optional session id. Each server-to-client method is mapped to an event or
 * a handler property. Outgoing calls are thin wrappers over InvokeAsync or SendAsync on the
 * current hub. _hub is the only shared state: it is replaced on connect and cleared on disconnect.
 * The Closed handler compares against it, so only the live hub reports a disconnect. Wrappers
 * using `_hub!` throw NullReferenceException until ConnectAsync has assigned a hub.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

public sealed class SignalClient
{
    /// <summary>
    /// Base server URL; any trailing slash is trimmed before the hub path is appended.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Null before the first connect and after DisconnectAsync. Wrappers using ?. then return a
    /// completed task without contacting the server, and those using ! throw.
    /// </summary>
    private HubConnection? _hub;
    public SignalClient(string serverUrl) { _url = serverUrl; }

    public event Action<IncomingConnection>? IncomingConnection;
    public event Action<SessionStarted>? SessionStarted;
    public event Action<SessionEnded>? SessionEnded;
    public event Action<Guid, byte[]>? PacketReceived;
    public event Action<string>? StatusChanged;
    public event Action<DeviceStatusChanged>? DeviceStatusChanged;
    public event Action<UserStatusChanged>? UserStatusChanged;
    public event Action<Guid>? SendSasRequested;
    public event Action<Exception?>? Disconnected;
    public event Action? Reconnected;
    /// <summary>
    /// Answers the server's Restart call with a message; while unset, a fixed "not supported" text
    /// is returned instead.
    /// </summary>
    public Func<bool, Task<string>>? RestartHandler { get; set; }
    /// <summary>
    /// While unset, the server's request is answered with the console session's id, or else the
    /// first listed session's id.
    /// </summary>
    public Func<ChooseWinSessionRequest, Task<int>>? ChooseWinSessionHandler { get; set; }
    public event Action<ConnectProgress>? ConnectProgress;
    public event Action? CheckUpdateRequested;
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    /// <summary>role: "ui" veya "agent" (agent, oturum kimliği ile bağlanır).</summary>
    public async Task ConnectAsync(DeviceIdentity id, Func<string> tokenProvider, string role = ConnectionRoles.Ui, Guid? sessionId = null)
    {
        // _hub is cleared before the old hub is disposed, so that hub's Closed handler sees a
        // mismatch and raises no Disconnected for this deliberate replacement.
        var old = _hub; _hub = null;
        if (old != null) await old.DisposeAsync();

        // The secret is URI-escaped because it may hold characters reserved in a query; the
        // version has three parts, for example 1.2.3.
        var url = $"{_url.TrimEnd('/')}{HubNames.SignalHub}?deviceId={id.DeviceId}&deviceSecret={Uri.EscapeDataString(id.DeviceSecret)}&role={role}&ver={UpdateService.Current.ToString(3)}";
        if (sessionId != null) url += $"&sessionId={sessionId}";
        var b = new HubConnectionBuilder()
            .WithUrl(url, o => o.AccessTokenProvider = () => Task.FromResult(tokenProvider())!)
            .AddMessagePackProtocol();
        // Agent connections do not reconnect automatically.
        if (role != ConnectionRoles.Agent) b = b.WithAutomaticReconnect();
        // _hub is assigned before the handlers are attached, so Closed's ReferenceEquals treats
        // this hub as current.
        var hub = _hub = b.Build();

        hub.On<IncomingConnection>(ClientMethods.IncomingConnection, m => IncomingConnection?.Invoke(m));
        hub.On<SessionStarted>(ClientMethods.SessionStarted, m => SessionStarted?.Invoke(m));
        hub.On<SessionEnded>(ClientMethods.SessionEnded, m => SessionEnded?.Invoke(m));
        hub.On<Guid, byte[]>(ClientMethods.Packet, (s, p) => PacketReceived?.Invoke(s, p));
        hub.On<DeviceStatusChanged>(ClientMethods.DeviceStatusChanged, m => DeviceStatusChanged?.Invoke(m));
        hub.On<UserStatusChanged>(ClientMethods.UserStatusChanged, m => UserStatusChanged?.Invoke(m));
        hub.On<Guid>(ClientMethods.SendSas, s => SendSasRequested?.Invoke(s));
        // The handler is read when the call arrives, so it may be set after connecting; its string
        // is returned to the server.
        hub.On<bool, string>(ClientMethods.Restart, async safe =>
        {
            var h = RestartHandler; return h != null ? await h(safe) : "Bu bilgisayar uzaktan yeniden başlatmayı desteklemiyor.";
        });
        hub.On<ConnectProgress>(ClientMethods.ConnectProgress, m => ConnectProgress?.Invoke(m));
        hub.On(ClientMethods.CheckUpdate, () => CheckUpdateRequested?.Invoke());
        hub.On<ChooseWinSessionRequest, int>(ClientMethods.ChooseWinSession, async r =>
        {
            // If no session is the console and the list is empty, Sessions[0] throws.
            var h = ChooseWinSessionHandler; return h != null ? await h(r)
                : (r.Sessions.FirstOrDefault(s => s.Console) ?? r.Sessions[0]).Id;
        });
        // Fires only on hubs built with automatic reconnect, which means non-agent roles.
        hub.Reconnecting += ex => { AppLog.Warn($"Sunucu bağlantısı koptu, yeniden bağlanıyor ({role}): {ex?.Message}"); StatusChanged?.Invoke("Yeniden bağlanıyor..."); return Task.CompletedTask; };
        hub.Reconnected += _ => { AppLog.Info($"Sunucuya yeniden bağlandı ({role})"); StatusChanged?.Invoke("Hazır"); Reconnected?.Invoke(); return Task.CompletedTask; };
        // Only report closure of the current hub; a replaced or disposed hub is ignored.
        hub.Closed += ex => { if (ReferenceEquals(hub, _hub)) { AppLog.Warn($"Sunucu bağlantısı kapandı ({role}): {ex?.Message}"); StatusChanged?.Invoke("Sunucu bağlantısı yok"); Disconnected?.Invoke(ex); } return Task.CompletedTask; };

        // If StartAsync has not finished within 20 s, it is cancelled and throws; _hub still
        // refers to this unstarted hub. AgentMode counts that as a failed attempt.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)); // 20 sn içinde bağlanılamazsa hata fırlatılır
        await hub.StartAsync(cts.Token);
        AppLog.Info($"Sunucuya bağlandı ({role}) {_url}");
        StatusChanged?.Invoke("Hazır");
    }

    /// <summary>
    /// _hub is cleared first, so the Closed handler raises no Disconnected for a deliberate
    /// disconnect.
    /// </summary>
    public async Task DisconnectAsync()
    {
        var h = _hub; _hub = null;
        if (h != null) await h.DisposeAsync();
    }

    public Task<ConnectResult> RequestConnectAsync(string code, string password)
        => _hub!.InvokeAsync<ConnectResult>("RequestConnect", new ConnectRequest(code, password));

    /// <summary>
    /// A null reason is sent as an empty string.
    /// </summary>
    public Task RespondAsync(Guid sessionId, bool accept, string? reason = null)
        => _hub!.InvokeAsync("RespondConnectWithReason", sessionId, accept, reason ?? "");

    public Task<bool> DelegateToServiceAsync(Guid sessionId, int windowsSession)
        => _hub!.InvokeAsync<bool>("DelegateToService", sessionId, windowsSession);

    /// <summary>
    /// When no hub exists this completes at once, so AgentMode's notification never throws for that
    /// reason.
    /// </summary>
    public Task ApprovalShownAsync(Guid sessionId) => _hub?.InvokeAsync("ApprovalShown", sessionId) ?? Task.CompletedTask;
    public Task ExpectAgentsAsync(Guid sessionId, int count) => _hub!.InvokeAsync("ExpectAgents", sessionId, count);
    public Task<int> ChooseWinSessionAsync(Guid sessionId, List<WinSessionInfo> sessions)
        => _hub!.InvokeAsync<int>("ChooseWinSession", sessionId, sessions);

    public Task CancelConnectAsync() => _hub?.InvokeAsync("CancelConnect") ?? Task.CompletedTask;

    public Task<string> RequestDeviceUpdateAsync(Guid deviceId)
        => _hub!.InvokeAsync<string>("RequestDeviceUpdate", deviceId);

    public Task<int> RequestUpdateAllAsync()
        => _hub!.InvokeAsync<int>("RequestUpdateAll");

    /// <summary>
    /// SendAsync does not wait for a server result, unlike the InvokeAsync wrappers; it is a no-op
    /// with no hub.
    /// </summary>
    public Task SendPacketAsync(Guid sessionId, byte[] packet) =>
        _hub?.SendAsync("SendPacket", sessionId, packet) ?? Task.CompletedTask;

    public Task EndSessionAsync(Guid sessionId) =>
        _hub?.InvokeAsync("EndSession", sessionId) ?? Task.CompletedTask;

    public Task<RestartResult> RequestRestartAsync(Guid sessionId, bool safeMode)
        => _hub!.InvokeAsync<RestartResult>("RequestRestart", sessionId, safeMode);
    public Task<ConnectResult> ReconnectAfterRestartAsync(string token)
        => _hub!.InvokeAsync<ConnectResult>("ReconnectAfterRestart", token);

    /// <summary>Viewer "Ctrl+Alt+Del Gönder": sunucudan oturum için Ctrl+Alt+Del gönderilmesini ister.</summary>
    public Task<bool> SendCtrlAltDelAsync(Guid sessionId) => _hub!.InvokeAsync<bool>("SendCtrlAltDel", sessionId);

    public Task<string> SetUnattendedAsync(string password, bool trustMyCompany)
        => _hub!.InvokeAsync<string>("SetUnattended", new UnattendedSettings(password, trustMyCompany));

    /// <summary>
    /// Like SendPacketAsync, it only reports the transfer and does nothing when no hub exists.
    /// </summary>
    public Task LogFileAsync(Guid sessionId, string name, long size) =>
        _hub?.SendAsync("LogFileTransfer", sessionId, name, size) ?? Task.CompletedTask;
}
