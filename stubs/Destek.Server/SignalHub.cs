// Ürünün kendi sunucusunun yerine geçen sade sunucu (stand-in); istemcinin çağrılarından yazıldı.
// Hub (SignalClient'ın çağırdığı adlar ve biçimler) ile bağlantı isteği ve oturum durumu (Relay).
// Durum, REST ile aynı kilitle korunur: lock (db). Kilit içinde beklenmez (await yok).
using Destek.Shared;
using Microsoft.AspNetCore.SignalR;

namespace Destek.Server;

/// <summary>Hub bağlantısı: cihaz, rol (ui/service/agent), istemci sürümü, giriş yapmış kullanıcı.</summary>
public sealed record Conn(string Id, Guid DeviceId, string Code, string Role, string Ver, User? User, Guid? Sid);

/// <summary>Karara bağlanmamış bağlantı isteği (RequestConnect bunu bekler).</summary>
public sealed class Pending(Guid sid, Conn viewer, Device target, string password, string? viewerCompany)
{
    public Guid Sid { get; } = sid;
    public Conn Viewer { get; } = viewer;
    public Device Target { get; } = target;
    public string Password { get; } = password;
    public string? ViewerCompany { get; } = viewerCompany;
    public bool PreAuth, Accepted, Shown;
    public int Expected, Rejects;
    public string? LastReason;
    public TaskCompletionSource<ConnectResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>Süren oturum: viewer ve host bağlantıları, aktarılan bayt.</summary>
public sealed class Live(Guid id, Conn viewer, Conn host, SessionRecord rec)
{
    public Guid Id { get; } = id;
    public Conn Viewer { get; } = viewer;
    public Conn Host { get; } = host;
    public SessionRecord Rec { get; } = rec;
    public long Bytes;
}

public sealed class SignalHub(Relay r) : Hub
{
    private string Id => Context.ConnectionId;
    public override Task OnConnectedAsync() => r.Connected(Context);
    public override Task OnDisconnectedAsync(Exception? exception) => r.Disconnected(Id);

    public Task<ConnectResult> RequestConnect(ConnectRequest req) => r.RequestConnect(Id, req.TargetDeviceCode, req.Password);
    public Task RespondConnectWithReason(Guid sessionId, bool accept, string reason) => r.Respond(Id, sessionId, accept, reason);
    public Task<bool> DelegateToService(Guid sessionId, int windowsSession) => r.Delegate(Id, sessionId, windowsSession);
    public Task ApprovalShown(Guid sessionId) => r.ApprovalShown(Id, sessionId);
    public Task ExpectAgents(Guid sessionId, int count) => r.ExpectAgents(Id, sessionId, count);
    public Task<int> ChooseWinSession(Guid sessionId, List<WinSessionInfo> sessions) => r.ChooseWinSession(Id, sessionId, sessions);
    public Task CancelConnect() => r.CancelConnect(Id);
    public Task<string> RequestDeviceUpdate(Guid deviceId) => r.RequestDeviceUpdate(deviceId);
    public Task<int> RequestUpdateAll() => r.RequestUpdateAll(Id);
    public Task SendPacket(Guid sessionId, byte[] packet) => r.SendPacket(Id, sessionId, packet);
    public Task EndSession(Guid sessionId) => r.EndSession(Id, sessionId);
    public Task<RestartResult> RequestRestart(Guid sessionId, bool safeMode) => r.RequestRestart(Id, sessionId, safeMode);
    public Task<ConnectResult> ReconnectAfterRestart(string token) => r.ReconnectAfterRestart(Id, token);
    public Task<bool> SendCtrlAltDel(Guid sessionId) => r.SendCtrlAltDel(Id, sessionId);
    public Task<string?> SetUnattended(UnattendedSettings settings) => Task.FromResult(r.SetUnattended(Id, settings));
    public Task LogFileTransfer(Guid sessionId, string name, long size) { r.LogFile(Id, sessionId, name, size); return Task.CompletedTask; }
}

public sealed class Relay(Store db, Updates updates, IHubContext<SignalHub> hub)
{
    private const string UiGroup = "ui";
    private const string Ui = ConnectionRoles.Ui, Service = ConnectionRoles.Service, Agent = ConnectionRoles.Agent;
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(60), AckTimeout = TimeSpan.FromSeconds(10),
        RestartWindow = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, Conn> _conns = [];
    private readonly Dictionary<Guid, Pending> _pending = [];
    private readonly Dictionary<Guid, Live> _live = [];
    private readonly Dictionary<string, (Guid DeviceId, DateTime Issued, bool WentOffline)> _restarts = [];

    // ---- durum sorguları (REST de kullanır) ----

    public bool IsOnline(Guid deviceId) { lock (db) return _conns.Values.Any(c => c.DeviceId == deviceId && c.Role != Agent); }

    /// <summary>Kullanıcının canlı "ui" bağlantısının cihaz kodu; çevrimdışıysa null.</summary>
    public string? UserDevice(int userId) { lock (db) return _conns.Values.FirstOrDefault(c => c.Role == Ui && c.User?.Id == userId)?.Code; }

    public long? LiveBytes(Guid sid) { lock (db) return _live.TryGetValue(sid, out var s) ? s.Bytes : null; }

    private Conn? ConnOf(Guid deviceId, string role) => _conns.Values.FirstOrDefault(c => c.DeviceId == deviceId && c.Role == role);
    private Conn? Caller(string id) => _conns.GetValueOrDefault(id);
    private Task Send(string connId, string method, object arg) => hub.Clients.Client(connId).SendAsync(method, arg);
    private static ConnectResult No(string error) => new(false, null, error);

    /// <summary>Hub isteğinden önce: bilinmeyen cihaz, yanlış şifre, bekleyen isteği olmayan agent → red metni.</summary>
    public string? Refuse(IQueryCollection q)
    {
        lock (db)
        {
            if (!Guid.TryParse(q["deviceId"], out var id) || db.DeviceById(id) is not { } d || d.SecretHash != Store.Sha(q["deviceSecret"].ToString()))
                return "Cihaz tanınmadı.";
            var role = q["role"].ToString();
            if (role is not (Ui or Service or Agent)) return "Geçersiz bağlantı rolü.";
            if (role == Agent && !(Guid.TryParse(q["sessionId"], out var sid) && _pending.TryGetValue(sid, out var p) && p.Target.Id == id))
                return "Bu oturum için bekleyen bağlantı isteği yok.";
            return null;
        }
    }

    // ---- bağlantılar ve çevrimiçi durumu ----

    public async Task Connected(HubCallerContext ctx)
    {
        var http = ctx.GetHttpContext()!;
        var q = http.Request.Query;
        var token = q["access_token"].ToString();
        if (token.Length == 0) token = ServerApp.Bearer(http) ?? "";
        Conn c;
        Pending? accepted = null;
        bool deviceUp, userUp;
        lock (db)
        {
            Guid? sid = Guid.TryParse(q["sessionId"], out var g) ? g : null;
            var d = Guid.TryParse(q["deviceId"], out var id) ? db.DeviceById(id) : null;
            var role = q["role"].ToString();
            Pending? p = null;
            if (d == null || (role == Agent && (sid == null || !_pending.TryGetValue(sid.Value, out p) || p.Target.Id != d.Id)))
            {
                ctx.Abort();
                return;
            }
            c = new Conn(ctx.ConnectionId, d.Id, d.Code, role, q["ver"].ToString(), db.UserByAccess(token), sid);
            deviceUp = role != Agent && !IsOnline(d.Id);
            userUp = role == Ui && c.User != null && UserDevice(c.User.Id) == null;
            _conns[c.Id] = c;
            // Onaylanmış (ön yetkili ya da devredilmiş) isteğin agent'ı hemen host olur; soran agent yanıtını bekler.
            if (p is { Accepted: true }) accepted = p;
            if (role != Agent)
            {
                d.LastSeenAt = DateTime.UtcNow;
                if (c.Ver.Length > 0) d.AppVersion = c.Ver;
                db.Save();
            }
        }
        if (c.Role == Ui) await hub.Groups.AddToGroupAsync(c.Id, UiGroup);
        if (deviceUp) await hub.Clients.Group(UiGroup).SendAsync(ClientMethods.DeviceStatusChanged, new DeviceStatusChanged(c.DeviceId, true));
        if (userUp) await hub.Clients.Group(UiGroup).SendAsync(ClientMethods.UserStatusChanged, new UserStatusChanged(c.User!.Id, true));
        if (accepted != null) await Accept(accepted, c);
    }

    public async Task Disconnected(string id)
    {
        Conn? c;
        List<Pending> cancel;
        List<Live> ended;
        bool deviceDown, userDown;
        lock (db)
        {
            if (!_conns.Remove(id, out c)) return;
            cancel = _pending.Values.Where(p => p.Viewer.Id == id).ToList();
            ended = _live.Values.Where(s => s.Viewer.Id == id || s.Host.Id == id).ToList();
            deviceDown = c.Role != Agent && !IsOnline(c.DeviceId);
            userDown = c.Role == Ui && c.User != null && UserDevice(c.User.Id) == null;
            if (deviceDown)
            {
                foreach (var (k, t) in _restarts.Where(t => t.Value.DeviceId == c.DeviceId).ToList()) _restarts[k] = t with { WentOffline = true };
                if (db.DeviceById(c.DeviceId) is { } d) { d.LastSeenAt = DateTime.UtcNow; db.Save(); }
            }
        }
        foreach (var p in cancel) await Fail(p, RejectReasons.Message(RejectReasons.Cancelled));
        foreach (var s in ended) await End(s, "Karşı tarafın sunucu bağlantısı koptu.");
        if (deviceDown) await hub.Clients.Group(UiGroup).SendAsync(ClientMethods.DeviceStatusChanged, new DeviceStatusChanged(c.DeviceId, false));
        if (userDown) await hub.Clients.Group(UiGroup).SendAsync(ClientMethods.UserStatusChanged, new UserStatusChanged(c.User!.Id, false));
    }

    // ---- bağlantı isteği ----

    public async Task<ConnectResult> RequestConnect(string connId, string code, string? password, bool forced = false)
    {
        password ??= "";
        Pending p;
        string to;
        lock (db)
        {
            if (Caller(connId) is not { } v) return No("Sunucu bağlantısı bulunamadı.");
            var t = db.DeviceByCode(code);
            if (t == null) return No("Bu ID ile kayıtlı bir bilgisayar yok.");
            if (t.Id == v.DeviceId) return No("Kendi bilgisayarınıza bağlanamazsınız.");
            var target = ConnOf(t.Id, Ui) ?? ConnOf(t.Id, Service);
            if (target == null) return No("Karşı bilgisayar şu anda çevrimiçi değil.");
            // Ön yetki: gözetimsiz erişim şifresi ya da cihazın güvendiği firmanın kullanıcısı.
            // Tek kullanımlık şifreyi sunucu değil, karşıdaki program denetler.
            var pre = forced || (password.Length > 0 && Store.VerifyPassword(password, t.UnattendedHash))
                || (t.TrustCompanyId != null && v.User?.CompanyId == t.TrustCompanyId);
            p = new Pending(Guid.NewGuid(), v, t, password, db.CompanyName(v.User?.CompanyId)) { PreAuth = pre, Accepted = pre };
            _pending[p.Sid] = p;
            to = target.Id;
        }
        await Send(to, ClientMethods.IncomingConnection, Incoming(p, p.PreAuth, null));
        await Send(connId, ClientMethods.ConnectProgress,
            new ConnectProgress(p.Target.Code, ConnectStages.Sent, "İstek iletildi, karşı tarafın onayı bekleniyor."));
        if (!p.PreAuth && password.Length == 0) _ = WatchAck(p);
        if (await Task.WhenAny(p.Done.Task, Task.Delay(AnswerTimeout)) != p.Done.Task)
            await Fail(p, "Karşı taraf 60 saniye içinde yanıt vermedi.");
        return await p.Done.Task;
    }

    private static IncomingConnection Incoming(Pending p, bool preAuth, int? winSession) =>
        new(p.Sid, p.Viewer.Code, p.Viewer.User?.DisplayName!, p.Password, preAuth, p.ViewerCompany, winSession);

    /// <summary>Onay isteğinden 10 sn sonra onay penceresi bildirilmediyse viewer'a NoAck.</summary>
    private async Task WatchAck(Pending p)
    {
        await Task.Delay(AckTimeout);
        lock (db) if (p.Shown || !_pending.ContainsKey(p.Sid)) return;
        await Send(p.Viewer.Id, ClientMethods.ConnectProgress, new ConnectProgress(p.Target.Code, ConnectStages.NoAck,
            "Karşı taraftan onay penceresinin açıldığı bildirilmedi; ekran kilitli ya da program yanıt vermiyor olabilir."));
    }

    /// <summary>Hedef cihazın bu isteğe ait bağlantısıysa isteği döndürür.</summary>
    private Pending? PendingFor(Conn? c, Guid sid) =>
        c != null && _pending.TryGetValue(sid, out var p) && p.Target.Id == c.DeviceId && (c.Role != Agent || c.Sid == sid) ? p : null;

    public async Task Respond(string connId, Guid sid, bool accept, string? reason)
    {
        Pending? p;
        Conn? host = null;
        var fail = false;
        lock (db)
        {
            var c = Caller(connId);
            if ((p = PendingFor(c, sid)) == null) return;
            if (c!.Role == Agent)
            {
                // ExpectAgents(n): ilk kabul kazanır, n ret reddeder.
                if (accept) host = c;
                else { p.Rejects++; p.LastReason = reason; fail = p.Rejects >= Math.Max(1, p.Expected); }
            }
            else if (!accept) fail = true;
            else if (c.Role == Ui) host = c;
            else
            {
                // Hizmet kabul etti: bundan sonra bağlanan agent hemen host olur.
                p.Accepted = true;
                host = _conns.Values.FirstOrDefault(a => a.Role == Agent && a.Sid == sid);
            }
        }
        if (host != null) await Accept(p, host);
        else if (fail) await Fail(p, RejectReasons.Message(reason));
    }

    public async Task<bool> Delegate(string connId, Guid sid, int winSession)
    {
        Pending? p;
        Conn? svc;
        lock (db)
        {
            if ((p = PendingFor(Caller(connId), sid)) == null || (svc = ConnOf(p.Target.Id, Service)) == null) return false;
            p.Accepted = true;
        }
        await Send(svc.Id, ClientMethods.IncomingConnection, Incoming(p, true, winSession));
        return true;
    }

    public async Task ApprovalShown(string connId, Guid sid)
    {
        Pending? p;
        lock (db)
        {
            if ((p = PendingFor(Caller(connId), sid)) == null || p.Shown) return;
            p.Shown = true;
        }
        await Send(p.Viewer.Id, ClientMethods.ConnectProgress,
            new ConnectProgress(p.Target.Code, ConnectStages.Shown, "Karşıda onay penceresi açıldı, yanıt bekleniyor."));
    }

    public async Task ExpectAgents(string connId, Guid sid, int count)
    {
        Pending? p;
        lock (db)
        {
            if ((p = PendingFor(Caller(connId), sid)) == null) return;
            p.Expected = count;
            if (count <= 0 || p.Rejects < count) return;
        }
        await Fail(p, RejectReasons.Message(p.LastReason));
    }

    public async Task<int> ChooseWinSession(string connId, Guid sid, List<WinSessionInfo> sessions)
    {
        var fallback = (sessions.FirstOrDefault(s => s.Console) ?? sessions.FirstOrDefault())?.Id ?? 0;
        Pending? p;
        lock (db) if ((p = PendingFor(Caller(connId), sid)) == null) return fallback;
        try
        {
            using var cts = new CancellationTokenSource(AnswerTimeout);
            return await hub.Clients.Client(p.Viewer.Id).InvokeAsync<int>(ClientMethods.ChooseWinSession,
                new ChooseWinSessionRequest(p.Target.Code, sessions), cts.Token);
        }
        catch (Exception) { return fallback; }
    }

    public async Task CancelConnect(string connId)
    {
        List<Pending> mine;
        lock (db) mine = _pending.Values.Where(p => p.Viewer.Id == connId).ToList();
        foreach (var p in mine) await Fail(p, RejectReasons.Message(RejectReasons.Cancelled));
    }

    /// <summary>Kabul: oturum başlar, kaybeden agent'ların onay pencereleri kapanır, viewer'ın isteği döner.</summary>
    private async Task Accept(Pending p, Conn host)
    {
        List<string> losers;
        lock (db)
        {
            if (!_pending.Remove(p.Sid)) return;
            var u = p.Viewer.User;
            var rec = new SessionRecord
            {
                Id = p.Sid, StartedAt = DateTime.UtcNow, UserId = u?.Id, UserName = u?.DisplayName, CompanyId = u?.CompanyId,
                CompanyName = p.ViewerCompany, ViewerCode = p.Viewer.Code, HostCode = p.Target.Code, HostMachine = p.Target.MachineName,
            };
            db.Data.Sessions.Add(rec);
            db.Save();
            _live[p.Sid] = new Live(p.Sid, p.Viewer, host, rec);
            losers = _conns.Values.Where(a => a.Role == Agent && a.Sid == p.Sid && a.Id != host.Id).Select(a => a.Id).ToList();
        }
        await Send(p.Viewer.Id, ClientMethods.SessionStarted, new SessionStarted(p.Sid, p.Target.Code, false));
        await Send(host.Id, ClientMethods.SessionStarted, new SessionStarted(p.Sid, p.Viewer.Code, true));
        if (losers.Count > 0) await hub.Clients.Clients(losers).SendAsync(ClientMethods.SessionEnded, new SessionEnded(p.Sid, RejectReasons.Cancelled));
        p.Done.TrySetResult(new ConnectResult(true, p.Sid, null));
    }

    /// <summary>Red, iptal ya da zaman aşımı: hedef taraf SessionEnded(Cancelled) alır, viewer'ın isteği hatayla döner.</summary>
    private async Task Fail(Pending p, string error)
    {
        List<string> targets;
        lock (db)
        {
            if (!_pending.Remove(p.Sid)) return;
            targets = _conns.Values.Where(c => c.DeviceId == p.Target.Id && (c.Role != Agent || c.Sid == p.Sid)).Select(c => c.Id).ToList();
        }
        await hub.Clients.Clients(targets).SendAsync(ClientMethods.SessionEnded, new SessionEnded(p.Sid, RejectReasons.Cancelled));
        p.Done.TrySetResult(No(error));
    }

    // ---- oturum ----

    public Task SendPacket(string connId, Guid sid, byte[]? packet)
    {
        string to;
        lock (db)
        {
            if (packet is not { Length: > 0 } || !_live.TryGetValue(sid, out var s)) return Task.CompletedTask;
            if (s.Host.Id == connId)
            {
                if (PacketRules.IsViewerOnly((PacketType)packet[0])) return Task.CompletedTask;
                to = s.Viewer.Id;
            }
            else if (s.Viewer.Id == connId) to = s.Host.Id;
            else return Task.CompletedTask;
            s.Bytes += packet.Length;
        }
        return hub.Clients.Client(to).SendAsync(ClientMethods.Packet, sid, packet);
    }

    public async Task EndSession(string connId, Guid sid)
    {
        Live? s;
        lock (db) if (!_live.TryGetValue(sid, out s) || (s.Viewer.Id != connId && s.Host.Id != connId)) return;
        await End(s, s.Viewer.Id == connId ? "Bağlantı sonlandırıldı." : "Karşı taraf bağlantıyı sonlandırdı.");
    }

    private async Task End(Live s, string reason)
    {
        lock (db)
        {
            if (!_live.Remove(s.Id)) return;
            s.Rec.EndedAt = DateTime.UtcNow;
            s.Rec.EndReason = reason;
            s.Rec.Bytes = s.Bytes;
            db.Save();
        }
        await hub.Clients.Clients([s.Viewer.Id, s.Host.Id]).SendAsync(ClientMethods.SessionEnded, new SessionEnded(s.Id, reason));
    }

    public void LogFile(string connId, Guid sid, string? name, long size)
    {
        lock (db)
        {
            var rec = _live.TryGetValue(sid, out var s) ? s.Rec : db.Data.Sessions.FindLast(r => r.Id == sid);
            if (Caller(connId) is not { } c || rec == null) return;
            // 1: dosya host'a geldi (host kaydetti), 2: viewer'a geldi.
            byte dir = c.Code == rec.HostCode ? (byte)1 : c.Code == rec.ViewerCode ? (byte)2 : (byte)0;
            if (dir == 0) return;
            db.Data.Files.Add(new FileRecord { SessionId = sid, At = DateTime.UtcNow, Direction = dir, FileName = name ?? "", Size = size });
            db.Save();
        }
    }

    // ---- yeniden başlatma, Ctrl+Alt+Del ----

    public async Task<RestartResult> RequestRestart(string connId, Guid sid, bool safe)
    {
        Conn? target;
        Guid device;
        lock (db)
        {
            if (!_live.TryGetValue(sid, out var s) || s.Viewer.Id != connId) return new(null, "Oturum bulunamadı.", false);
            device = s.Host.DeviceId;
            target = ConnOf(device, Service) ?? ConnOf(device, Ui);
        }
        if (target == null) return new(null, "Karşı bilgisayar uzaktan yeniden başlatmayı desteklemiyor.", false);
        var via = target.Role == Service;
        string? error;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            error = await hub.Clients.Client(target.Id).InvokeAsync<string?>(ClientMethods.Restart, safe, cts.Token);
        }
        catch (Exception) { return new(null, "Karşı bilgisayardan yanıt alınamadı.", via); }
        if (error != null) return new(null, error, via);
        var token = Store.Random(16);
        lock (db) _restarts[token] = (device, DateTime.UtcNow, false);
        return new(token, null, via);
    }

    public async Task<ConnectResult> ReconnectAfterRestart(string connId, string? token)
    {
        string code;
        lock (db)
        {
            foreach (var k in _restarts.Where(t => DateTime.UtcNow - t.Value.Issued > RestartWindow).Select(t => t.Key).ToList()) _restarts.Remove(k);
            if (token == null || !_restarts.TryGetValue(token, out var t)) return No(RestartCodes.Expired);
            // Cihaz "döndü" sayılması için belirteçten sonra çevrimdışı olup yeniden bağlanmış olmalı.
            if (!t.WentOffline || !IsOnline(t.DeviceId)) return No(RestartCodes.Wait);
            _restarts.Remove(token);
            code = db.DeviceById(t.DeviceId)!.Code;
        }
        return await RequestConnect(connId, code, "", forced: true);
    }

    public async Task<bool> SendCtrlAltDel(string connId, Guid sid)
    {
        Conn? svc;
        lock (db)
        {
            if (!_live.TryGetValue(sid, out var s) || s.Viewer.Id != connId) return false;
            svc = ConnOf(s.Host.DeviceId, Service);
        }
        if (svc == null) return false;
        await hub.Clients.Client(svc.Id).SendAsync(ClientMethods.SendSas, sid);
        return true;
    }

    // ---- güncelleme isteği, gözetimsiz erişim ----

    /// <summary>Cihazın sürümü en yeni paketten eski olan ui/service bağlantıları.</summary>
    private List<string> Outdated(Guid deviceId, Version latest) => _conns.Values
        .Where(c => c.DeviceId == deviceId && c.Role != Agent && Version.TryParse(c.Ver, out var v) && Updates.Norm(v) < latest)
        .Select(c => c.Id).ToList();

    public async Task<string> RequestDeviceUpdate(Guid deviceId)
    {
        if (updates.Latest() is not { } latest) return "Sunucuda güncelleme paketi yok.";
        List<string> to;
        lock (db)
        {
            if (db.DeviceById(deviceId) == null) return "Cihaz bulunamadı.";
            if (!IsOnline(deviceId)) return "Cihaz şu anda çevrimiçi değil.";
            to = Outdated(deviceId, latest.Version);
        }
        if (to.Count == 0) return $"Cihaz zaten güncel (sürüm {latest.VersionText}).";
        await hub.Clients.Clients(to).SendAsync(ClientMethods.CheckUpdate);
        return $"Güncelleme isteği gönderildi (sürüm {latest.VersionText}).";
    }

    public async Task<int> RequestUpdateAll(string connId)
    {
        if (updates.Latest() is not { } latest) return 0;
        List<string> to = [];
        var count = 0;
        lock (db)
        {
            if (Caller(connId)?.User is not { } u || !db.CanLogIn(u)) return 0;
            foreach (var id in db.SavedFor(u).Select(x => x.S.DeviceId).Distinct())
            {
                var o = Outdated(id, latest.Version);
                if (o.Count > 0) { count++; to.AddRange(o); }
            }
        }
        if (to.Count > 0) await hub.Clients.Clients(to).SendAsync(ClientMethods.CheckUpdate);
        return count;
    }

    public string? SetUnattended(string connId, UnattendedSettings s)
    {
        lock (db)
        {
            if (Caller(connId) is not { } c || db.DeviceById(c.DeviceId) is not { } d) return "Cihaz bulunamadı.";
            if (s.TrustMyCompany && c.User?.CompanyId == null) return "Firmanıza güvenmek için bir firmaya bağlı hesapla giriş yapın.";
            d.UnattendedHash = string.IsNullOrEmpty(s.Password) ? null : Store.HashPassword(s.Password);
            d.TrustCompanyId = s.TrustMyCompany ? c.User!.CompanyId : null;
            db.Save();
            return null;
        }
    }
}
