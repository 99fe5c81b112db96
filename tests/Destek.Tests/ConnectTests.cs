using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Tests;

/// <summary>Hub üzerinden işler: kayıtlı cihazlar SignalClient ile sunucu üzerinden buluşur.</summary>
[Collection("sunucu")]
public sealed class ConnectTests(ServerFixture server) : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private const string Otp = "482913";
    private readonly List<SignalClient> _clients = [];

    // Kayıt olur (ya da verilen kimlikle) bağlanır; otp verilirse MainWindow.OnIncoming gibi ön yetkiliyi ve şifreyi kabul eder.
    private async Task<(SignalClient C, DeviceIdentity Id)> Online(string? otp = null, string role = ConnectionRoles.Ui,
        DeviceIdentity? id = null, Guid? sessionId = null)
    {
        if (id == null)
        {
            var r = await new ApiClient(server.Url).RegisterDeviceAsync();
            id = new DeviceIdentity(r.DeviceId, r.DeviceCode, r.DeviceSecret);
        }
        var c = new SignalClient(server.Url);
        if (otp != null)
            c.IncomingConnection += m => _ = m.PreAuthorized || m.Password == otp
                ? c.RespondAsync(m.SessionId, true)
                : c.RespondAsync(m.SessionId, false, RejectReasons.BadPassword);
        lock (_clients) _clients.Add(c);
        await c.ConnectAsync(id, () => null!, role, sessionId);
        return (c, id);
    }

    private static TaskCompletionSource<T> Tcs<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task DogruSifre_OturumBaslar_PaketlerGider_Biter()
    {
        var (target, tid) = await Online(Otp);
        var (viewer, vid) = await Online();
        var hostStarted = Tcs<SessionStarted>();
        var viewerStarted = Tcs<SessionStarted>();
        var atHost = Tcs<(Guid, byte[])>();
        var atViewer = Tcs<(Guid, byte[])>();
        var ended = Tcs<SessionEnded>();
        target.SessionStarted += m => hostStarted.TrySetResult(m);
        viewer.SessionStarted += m => viewerStarted.TrySetResult(m);
        target.PacketReceived += (s, p) => atHost.TrySetResult((s, p));
        viewer.PacketReceived += (s, p) => atViewer.TrySetResult((s, p));
        target.SessionEnded += m => ended.TrySetResult(m);

        var res = await viewer.RequestConnectAsync(tid.DeviceCode, Otp).WaitAsync(Wait);
        Assert.True(res.Success, res.Error);
        var sid = res.SessionId!.Value;
        Assert.Equal(new SessionStarted(sid, vid.DeviceCode, true), await hostStarted.Task.WaitAsync(Wait));
        Assert.Equal(new SessionStarted(sid, tid.DeviceCode, false), await viewerStarted.Task.WaitAsync(Wait));

        await viewer.SendPacketAsync(sid, Packets.Json(PacketType.Chat, new ChatMessage("merhaba")));
        var (s1, p1) = await atHost.Task.WaitAsync(Wait);
        Assert.Equal(sid, s1);
        Assert.Equal("merhaba", Packets.ReadJson<ChatMessage>(p1).Text);
        byte[] frame = [(byte)PacketType.VideoFrame, 0xFF, 0xD8];
        await target.SendPacketAsync(sid, frame);
        var (s2, p2) = await atViewer.Task.WaitAsync(Wait);
        Assert.Equal(sid, s2);
        Assert.Equal(frame, p2);

        await viewer.EndSessionAsync(sid);
        Assert.Equal(sid, (await ended.Task.WaitAsync(Wait)).SessionId);
    }

    [Fact]
    public async Task YanlisSifre_Reddedilir()
    {
        var (_, tid) = await Online(Otp);
        var (viewer, _) = await Online();
        var res = await viewer.RequestConnectAsync(tid.DeviceCode, "000000").WaitAsync(Wait);
        Assert.Equal(new ConnectResult(false, null, RejectReasons.Message(RejectReasons.BadPassword)), res);
    }

    [Fact]
    public async Task Onay_GonderildiGosterildiKabul_IkinciIstekIptalEdilir()
    {
        var (target, tid) = await Online();
        var (viewer, _) = await Online();
        var stages = new ConcurrentQueue<string>();
        viewer.ConnectProgress += p => stages.Enqueue(p.Stage);
        var waiting = Tcs<Guid>();
        var ended = Tcs<SessionEnded>();
        var asked = 0;
        async Task Ask(IncomingConnection m) // MainWindow.OnIncoming: şifresiz istek onay penceresi açar
        {
            await target.ApprovalShownAsync(m.SessionId);
            if (Interlocked.Increment(ref asked) == 1) await target.RespondAsync(m.SessionId, true);
            else waiting.TrySetResult(m.SessionId);
        }
        target.IncomingConnection += m => _ = Ask(m);
        target.SessionEnded += m => ended.TrySetResult(m);

        var res = await viewer.RequestConnectAsync(tid.DeviceCode, "").WaitAsync(Wait);
        Assert.True(res.Success, res.Error);
        Assert.Equal([ConnectStages.Sent, ConnectStages.Shown], stages);

        var second = viewer.RequestConnectAsync(tid.DeviceCode, "");
        var sid = await waiting.Task.WaitAsync(Wait);
        await viewer.CancelConnectAsync(); // ConnectDialog'un "İptal"i
        Assert.Equal(new ConnectResult(false, null, RejectReasons.Message(RejectReasons.Cancelled)), await second.WaitAsync(Wait));
        Assert.Equal(new SessionEnded(sid, RejectReasons.Cancelled), await ended.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Gozetimsiz_SifreOnYetkiliGelir_FirmasizGuvenilmez()
    {
        var (target, tid) = await Online(Otp);
        var (viewer, _) = await Online();
        var incoming = Tcs<IncomingConnection>();
        target.IncomingConnection += m => incoming.TrySetResult(m);
        Assert.Null(await target.SetUnattendedAsync("sabit-sifre-1", false));

        var res = await viewer.RequestConnectAsync(tid.DeviceCode, "sabit-sifre-1").WaitAsync(Wait);
        Assert.True(res.Success, res.Error);
        Assert.True((await incoming.Task.WaitAsync(Wait)).PreAuthorized);
        Assert.Equal("Firmanıza güvenmek için bir firmaya bağlı hesapla giriş yapın.",
            await target.SetUnattendedAsync("sabit-sifre-1", true));
    }

    [Fact]
    public async Task CtrlAltDel_YenidenBaslat_CihazDonunceYeniOturum()
    {
        var (host, tid) = await Online(Otp);
        var (service, _) = await Online(role: ConnectionRoles.Service, id: tid);
        var (viewer, _) = await Online();
        var sas = Tcs<Guid>();
        var safe = Tcs<bool>();
        var offline = Tcs<bool>();
        service.SendSasRequested += s => sas.TrySetResult(s);
        service.RestartHandler = s => { safe.TrySetResult(s); return Task.FromResult<string>(null!); }; // null: başladı
        viewer.DeviceStatusChanged += m => { if (m.DeviceId == tid.DeviceId && !m.IsOnline) offline.TrySetResult(true); };
        var sid = (await viewer.RequestConnectAsync(tid.DeviceCode, Otp).WaitAsync(Wait)).SessionId!.Value;

        Assert.True(await viewer.SendCtrlAltDelAsync(sid));
        Assert.Equal(sid, await sas.Task.WaitAsync(Wait));
        var r = await viewer.RequestRestartAsync(sid, true).WaitAsync(Wait);
        Assert.True(await safe.Task.WaitAsync(Wait));
        Assert.True(r is { Token: not null, Error: null, ViaService: true });
        Assert.Equal(RestartCodes.Wait, (await viewer.ReconnectAfterRestartAsync(r.Token!)).Error); // henüz kapanmadı

        await host.DisconnectAsync();
        await service.DisconnectAsync();
        await offline.Task.WaitAsync(Wait);
        Assert.Equal(RestartCodes.Wait, (await viewer.ReconnectAfterRestartAsync(r.Token!)).Error); // henüz dönmedi
        await Online(Otp, id: tid);
        var again = await viewer.ReconnectAfterRestartAsync(r.Token!).WaitAsync(Wait);
        Assert.True(again.Success, again.Error);
        Assert.NotEqual(sid, again.SessionId);
        Assert.Equal(RestartCodes.Expired, (await viewer.ReconnectAfterRestartAsync("bilinmeyen")).Error);
    }

    [Fact]
    public async Task Hizmet_WindowsOturumunuBaglananaSorar_AgentHostOlur()
    {
        var (service, tid) = await Online(role: ConnectionRoles.Service);
        var (viewer, _) = await Online();
        List<WinSessionInfo> sessions = [new(1, "ali", true), new(2, "veli", false)];
        viewer.ChooseWinSessionHandler = r => Task.FromResult(r.Sessions.Single(s => s.User == "veli").Id);
        var chosen = Tcs<int>();
        async Task Launch(IncomingConnection m) // ServiceRunner.OnIncomingAsync, ardından agent (AgentMode)
        {
            chosen.TrySetResult(await service.ChooseWinSessionAsync(m.SessionId, sessions));
            await Online(role: ConnectionRoles.Agent, id: tid, sessionId: m.SessionId);
        }
        service.IncomingConnection += m => _ = m.PreAuthorized ? Launch(m) : Task.CompletedTask;
        Assert.Null(await service.SetUnattendedAsync("sabit-sifre-2", false));

        var res = await viewer.RequestConnectAsync(tid.DeviceCode, "sabit-sifre-2").WaitAsync(Wait);
        Assert.True(res.Success, res.Error);
        Assert.Equal(2, await chosen.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Guncelleme_IstekHedefeGider_PaketIndirilir_YanlisOzetDosyaBirakmaz()
    {
        byte[] package = RandomNumberGenerator.GetBytes(4096);
        var file = Path.Combine(server.UpdatesDir, "eltaZa-99.0.0.exe");
        Directory.CreateDirectory(server.UpdatesDir);
        File.WriteAllBytes(file, package);
        var dir = Directory.CreateTempSubdirectory("destek-indir-").FullName;
        try
        {
            var (target, tid) = await Online();
            var (admin, _) = await Online();
            var check = Tcs<bool>();
            target.CheckUpdateRequested += () => check.TrySetResult(true);
            await admin.RequestDeviceUpdateAsync(tid.DeviceId);
            Assert.True(await check.Task.WaitAsync(Wait));

            using var http = new HttpClient();
            var info = (await http.GetFromJsonAsync<UpdateInfo>(server.Url + "/api/updates/latest?platform=Windows"))!;
            var got = await UpdateService.DownloadAsync(info, dir, null);
            Assert.Equal(package, File.ReadAllBytes(got));
            File.Delete(got);
            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(info with { Sha256 = new string('0', 64) }, dir, null));
            Assert.Empty(Directory.GetFiles(dir));
        }
        finally
        {
            File.Delete(file);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Rapor_OturumVeIkiYondenDosyalar_EslesmeyenAramaBos()
    {
        var (target, tid) = await Online(Otp);
        var (viewer, _) = await Online();
        var sid = (await viewer.RequestConnectAsync(tid.DeviceCode, Otp).WaitAsync(Wait)).SessionId!.Value;
        await target.LogFileAsync(sid, "gelen.txt", 10);  // HostSession: dosya host'a geldi
        await viewer.LogFileAsync(sid, "alinan.txt", 20); // RemoteFileClient: dosya viewer'a geldi
        await viewer.EndSessionAsync(sid);

        var api = new ApiClient(server.Url);
        Assert.True(await api.LoginAsync("admin@destek.local", "Destek12345", false));
        var today = DateTime.Today;
        List<FileReportRow> files;
        var until = DateTime.UtcNow + Wait; // LogFileTransfer yanıtsız gönderilir
        while ((files = await api.GetFileReportAsync(today, today, tid.DeviceCode)).Count < 2 && DateTime.UtcNow < until)
            await Task.Delay(50);
        Assert.Equal([("alinan.txt", (byte)2, 20L), ("gelen.txt", (byte)1, 10L)], files.Select(f => (f.FileName, f.Direction, f.SizeBytes)).Order());
        var row = Assert.Single(await api.GetSessionReportAsync(today, today, tid.DeviceCode));
        Assert.Equal((sid, 2), (row.Id, row.FileCount));
        Assert.Empty(await api.GetSessionReportAsync(today, today, "eslesmeyen-" + Guid.NewGuid()));
    }

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() { foreach (var c in _clients) await c.DisconnectAsync(); }
}
