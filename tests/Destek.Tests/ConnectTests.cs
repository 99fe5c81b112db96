using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Tests;

/// <summary>Bağlanma: kayıtlı iki cihaz SignalClient ile sunucu üzerinden buluşur.</summary>
[Collection("sunucu")]
public sealed class ConnectTests(ServerFixture server) : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private const string Otp = "482913";
    private readonly List<SignalClient> _clients = [];

    // Kayıt olur, "ui" olarak bağlanır; otp verilirse MainWindow.OnIncoming gibi şifreyi denetler.
    private async Task<(SignalClient C, DeviceIdentity Id)> Online(string? otp = null)
    {
        var r = await new ApiClient(server.Url).RegisterDeviceAsync();
        var id = new DeviceIdentity(r.DeviceId, r.DeviceCode, r.DeviceSecret);
        var c = new SignalClient(server.Url);
        if (otp != null)
            c.IncomingConnection += m => _ = m.Password == otp
                ? c.RespondAsync(m.SessionId, true)
                : c.RespondAsync(m.SessionId, false, RejectReasons.BadPassword);
        _clients.Add(c);
        await c.ConnectAsync(id, () => null!, "ui");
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

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() { foreach (var c in _clients) await c.DisconnectAsync(); }
}
