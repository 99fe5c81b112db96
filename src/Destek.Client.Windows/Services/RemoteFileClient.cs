using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Destek.Client.Windows.Views;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Viewer tarafında dosya yöneticisinin karşı ucu: karşıdaki <see cref="HostFileSystem"/> ile
/// hub paketleri üzerinden konuşur (liste/sürücüler/klasör işlemleri, gönderme, indirme).
/// Paketler SignalR iş parçacığında gelir; bekleyen istekler ve aktarımlar eşzamanlı sözlüklerde tutulur.
/// </summary>
public sealed class RemoteFileClient : IDisposable
{
    private const int ChunkSize = 64 * 1024;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

    private readonly Guid _sessionId;
    private int _nextId;
    private volatile bool _disposed;
    private readonly ConcurrentDictionary<int, TaskCompletionSource<FsResponse>> _requests = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<TransferAck>> _acks = new();
    // İndirilen dosyaların dilim/bitiş paketleri; geliş sırasıyla tek okuyucu tarafından yazılır.
    private readonly ConcurrentDictionary<Guid, Channel<byte[]>> _downloads = new();

    public RemoteFileClient(Guid sessionId)
    {
        _sessionId = sessionId;
        App.Signal.PacketReceived += OnPacket;
    }

    private void OnPacket(Guid sessionId, byte[] p)
    {
        if (sessionId != _sessionId || p.Length == 0 || _disposed) return;
        try
        {
            switch ((PacketType)p[0])
            {
                case PacketType.FsResponse:
                {
                    var r = Packets.ReadJson<FsResponse>(p);
                    if (_requests.TryRemove(r.Id, out var tcs)) tcs.TrySetResult(r);
                    break;
                }
                case PacketType.TransferAck:
                {
                    var a = Packets.ReadJson<TransferAck>(p);
                    if (_acks.TryRemove(a.TransferId, out var tcs)) tcs.TrySetResult(a);
                    break;
                }
                case PacketType.FileChunk:
                case PacketType.FileComplete:
                case PacketType.FileCancel:
                {
                    if (p.Length < 17) return;
                    var id = new Guid(p.AsSpan(1, 16));
                    if (_downloads.TryGetValue(id, out var ch)) ch.Writer.TryWrite(p);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Dosya paketi okunamadı: " + ex.Message);
        }
    }

    /// <summary>Karşıdaki sürücüler ve kullanıcı klasörleri (Masaüstü, Belgeler, İndirilenler).</summary>
    public async Task<List<FsEntry>> DrivesAsync()
        => (await RequestAsync("drives")).Entries ?? [];

    /// <summary>Karşıdaki bir klasörün içeriği.</summary>
    public async Task<List<FsEntry>> ListAsync(string path)
        => (await RequestAsync("list", path)).Entries ?? [];

    /// <summary>
    /// Karşıya bir dosya işlemi gönderir (drives, list, mkdir, rename, delete) ve yanıtını bekler.
    /// Karşıdan hata gelirse <see cref="RemoteFsException"/> fırlatır.
    /// </summary>
    public async Task<FsResponse> RequestAsync(string op, string? path = null, string? path2 = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<FsResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[id] = tcs;
        try
        {
            await SendAsync(Packets.Json(PacketType.FsRequest, new FsRequest(id, op, path, path2)));
            var resp = await tcs.Task.WaitAsync(ReplyTimeout);
            if (resp.Error is not null) throw new RemoteFsException(resp.Error);
            return resp;
        }
        catch (TimeoutException)
        {
            throw new RemoteFsException("Karşı bilgisayar yanıt vermedi (zaman aşımı).");
        }
        finally
        {
            _requests.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Yerel dosyayı karşıya gönderir. Karşı taraf reddederse (aynı adlı dosya varsa "exists" dahil)
    /// yanıt olduğu gibi döner; karar çağıranındır. İptalde karşıya FileCancel gider (eksik dosya silinir).
    /// </summary>
    public async Task<TransferAck> UploadAsync(string local, string remote, byte mode, Action<long> progress, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = Guid.NewGuid();
        await using var fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 0, useAsync: true);
        try
        {
            var ack = await BeginTransferAsync(id, Packets.Json(PacketType.UploadBegin, new UploadBegin(id, remote, fs.Length, mode)), ct);
            if (ack.Error is not null) return ack;

            var buf = new byte[ChunkSize];
            long offset = 0;
            int read;
            while ((read = await fs.ReadAsync(buf, ct)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                await SendAsync(Packets.FileChunk(id, offset, buf.AsSpan(0, read)));
                offset += read;
                progress(read);
            }
            ct.ThrowIfCancellationRequested();
            await SendAsync(Packets.FileDone(id, PacketType.FileComplete));
            AppLog.Info($"Dosya gönderildi: {local} → {ack.Path ?? remote} ({offset} bayt)");
            return ack;
        }
        catch (Exception ex)
        {
            // İptal ya da hata: karşı taraf açık dosyayı kapatıp eksik dosyayı silsin.
            await TrySendAsync(Packets.FileDone(id, PacketType.FileCancel));
            if (ex is not OperationCanceledException) AppLog.Warn($"Dosya gönderilemedi ({local}): {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Karşıdaki dosyayı yerel yola indirir (varsa üzerine yazar). Dilimler geliş sırasıyla
    /// kendi konumlarına yazılır. İptal ya da hata olursa eksik dosya silinir.
    /// </summary>
    public async Task DownloadAsync(string remote, string local, Action<long> progress, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var id = Guid.NewGuid();
        var ch = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        // Onay ve ilk dilimler kaçmasın diye istekten önce kaydedilir.
        _downloads[id] = ch;
        FileStream? fs = null;
        var completed = false;
        long size = 0;
        try
        {
            var ack = await BeginTransferAsync(id, Packets.Json(PacketType.DownloadRequest, new DownloadRequest(id, remote)), ct);
            if (ack.Error is not null) throw new RemoteFsException(ack.Error);

            fs = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 0, useAsync: true);
            await foreach (var p in ch.Reader.ReadAllAsync(ct))
            {
                var type = (PacketType)p[0];
                if (type == PacketType.FileChunk)
                {
                    var offset = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(17, 8));
                    var data = p.AsMemory(25);
                    fs.Position = offset;
                    await fs.WriteAsync(data, ct);
                    size = Math.Max(size, offset + data.Length);
                    progress(data.Length);
                }
                else if (type == PacketType.FileComplete)
                {
                    completed = true;
                    break;
                }
                else if (type == PacketType.FileCancel)
                {
                    throw new RemoteFsException("Karşı bilgisayar dosyayı gönderemedi; aktarım yarıda kaldı.");
                }
            }
            if (!completed) throw new RemoteFsException("Dosya yöneticisi kapatıldı; aktarım yarıda kaldı.");

            await fs.DisposeAsync();
            fs = null;
            AppLog.Info($"Dosya indirildi: {remote} → {local} ({size} bayt)");
            try { await App.Signal.LogFileAsync(_sessionId, Path.GetFileName(local), size); }
            catch (Exception ex) { AppLog.Warn("Dosya aktarımı kaydedilemedi: " + ex.Message); }
        }
        catch (Exception ex)
        {
            // İptal ya da hata: karşı taraf göndermeyi bıraksın.
            await TrySendAsync(Packets.FileDone(id, PacketType.FileCancel));
            if (ex is not OperationCanceledException) AppLog.Warn($"Dosya indirilemedi ({remote}): {ex.Message}");
            throw;
        }
        finally
        {
            _downloads.TryRemove(id, out _);
            if (fs is not null)
            {
                // Tamamlanmayan indirme: eksik dosyayı bırakma.
                try { await fs.DisposeAsync(); } catch { }
                try { File.Delete(local); } catch (Exception ex) { AppLog.Warn($"Eksik dosya silinemedi ({local}): {ex.Message}"); }
            }
        }
    }

    /// <summary>Aktarımı başlatan paketi gönderir ve karşının TransferAck yanıtını bekler.</summary>
    private async Task<TransferAck> BeginTransferAsync(Guid id, byte[] packet, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<TransferAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        _acks[id] = tcs;
        try
        {
            await SendAsync(packet);
            return await tcs.Task.WaitAsync(ReplyTimeout, ct);
        }
        catch (TimeoutException)
        {
            throw new RemoteFsException("Karşı bilgisayar yanıt vermedi (zaman aşımı).");
        }
        finally
        {
            _acks.TryRemove(id, out _);
        }
    }

    private async Task SendAsync(byte[] packet)
    {
        try
        {
            await App.Signal.SendPacketAsync(_sessionId, packet);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new RemoteFsException("Karşı bilgisayara ulaşılamadı: " + ex.Message);
        }
    }

    private async Task TrySendAsync(byte[] packet)
    {
        try { await App.Signal.SendPacketAsync(_sessionId, packet); }
        catch (Exception ex) { AppLog.Warn("İptal bildirilemedi: " + ex.Message); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        App.Signal.PacketReceived -= OnPacket;
        foreach (var id in _requests.Keys)
            if (_requests.TryRemove(id, out var tcs)) tcs.TrySetException(new RemoteFsException("Dosya yöneticisi kapatıldı."));
        foreach (var id in _acks.Keys)
            if (_acks.TryRemove(id, out var tcs)) tcs.TrySetException(new RemoteFsException("Dosya yöneticisi kapatıldı."));
        // Okuyucu döngüsü biter; tamamlanmamış indirme hata verir ve eksik dosyayı siler.
        foreach (var ch in _downloads.Values) ch.Writer.TryComplete();
    }
}
