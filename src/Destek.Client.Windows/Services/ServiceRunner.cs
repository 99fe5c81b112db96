using System.Security.AccessControl;
using System.Security.Principal;
using Destek.Client.Windows.Services.Native;
using Destek.Client.Windows.Services.Unattended;
using Destek.Client.Windows.Views;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Hizmetin işi (Windows hizmeti ve --service-console): makine kimliğiyle "service" rolünde sunucuya
/// bağlı kalır, gelen bağlantılar için kullanıcı oturumlarında agent başlatır; Ctrl+Alt+Del, uzaktan
/// yeniden başlatma ve güncelleme isteklerini karşılar. Hiçbir iş WPF dağıtıcısında yapılmaz:
/// --service modunda arayüz iş parçacığı ServiceBase.Run içinde bekler.
/// </summary>
public sealed class ServiceRunner
{
    /// <summary>Kullanıcı arayüzünün (UpdateService) hizmetten güncelleme istediği olay.</summary>
    private const string UpdateEventName = @"Global\eltaZa-HizmetGuncelle";

    private static readonly int[] RetryDelays = [5, 10, 30, 60]; // bağlanamayınca sonraki deneme (sn)
    private static readonly TimeSpan UpdateRecheck = TimeSpan.FromSeconds(30);

    private readonly CancellationTokenSource _cts = new();
    private DeviceIdentity? _id;
    private int _connecting; // 1: bağlanma döngüsü çalışıyor
    private int _updating;   // 1: güncelleme bekliyor/sürüyor
    private EventWaitHandle? _updateEvent;
    private RegisteredWaitHandle? _updateWait;

    public void Start()
    {
        AppLog.Init(DeviceIdentity.MachineDir, "service.log");
        AppLog.Info($"Hizmet başladı, sürüm {UpdateService.Current.ToString(3)}, sunucu {App.Config.ServerUrl} ({App.Config.Source}), " +
                    $"{Environment.ProcessPath}, SYSTEM={WindowsIdentity.GetCurrent().IsSystem}");
        RemoteRestart.CleanupOnServiceStart();

        var signal = App.Signal;
        signal.IncomingConnection += m => _ = OnIncomingAsync(m);
        signal.SendSasRequested += OnSendSas;
        // null: yeniden başlatma başladı; metin: hata.
        signal.RestartHandler = safe => Task.FromResult(RemoteRestart.Execute(safe)!);
        signal.CheckUpdateRequested += () => RequestUpdate("sunucu güncelleme bildirdi");
        signal.Disconnected += ex =>
        {
            if (_cts.IsCancellationRequested) return;
            AppLog.Info("Sunucu bağlantısı koptu (" + ex?.Message + "); yeniden bağlanılacak");
            _ = Task.Run(ConnectLoopAsync);
        };

        OpenUpdateEvent();
        _ = Task.Run(ConnectLoopAsync);
    }

    public void Stop()
    {
        if (_cts.IsCancellationRequested) return;
        AppLog.Info("Hizmet duruyor");
        _cts.Cancel();
        try
        {
            _updateWait?.Unregister(null);
            _updateEvent?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Güncelleme olayı kapatılamadı: " + ex.Message);
        }
        try
        {
            if (!App.Signal.DisconnectAsync().Wait(TimeSpan.FromSeconds(5)))
                AppLog.Warn("Sunucu bağlantısı 5 sn içinde kapanmadı");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Sunucu bağlantısı kapatılamadı: " + ex.Message);
        }
    }

    // ---- Sunucu bağlantısı ----

    /// <summary>Bağlanana (veya hizmet durana) kadar artan aralıklarla dener; aynı anda tek döngü çalışır.</summary>
    private async Task ConnectLoopAsync()
    {
        if (Interlocked.Exchange(ref _connecting, 1) == 1) return;
        var ct = _cts.Token;
        try
        {
            for (int attempt = 0; !ct.IsCancellationRequested; attempt++)
            {
                try
                {
                    _id ??= await LoadOrRegisterAsync();
                    await App.Signal.ConnectAsync(_id, () => null!, ConnectionRoles.Service);
                    if (ct.IsCancellationRequested)
                    {
                        await App.Signal.DisconnectAsync(); // bağlanırken hizmet durduruldu
                        return;
                    }
                    AppLog.Info($"Hizmet sunucuya bağlandı (ID {_id.FormattedCode})");
                    return;
                }
                catch (Exception ex)
                {
                    if (ct.IsCancellationRequested) return;
                    int delay = RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)];
                    AppLog.Warn($"Sunucuya bağlanılamadı ({attempt + 1}. deneme): {ConnectionErrors.Detail(ex)}; {delay} sn sonra yeniden denenecek");
                    try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            Volatile.Write(ref _connecting, 0);
        }
    }

    /// <summary>Makine kimliği; yoksa sunucuya yeni cihaz kaydı yapılıp makine kimliği olarak saklanır.</summary>
    private static async Task<DeviceIdentity> LoadOrRegisterAsync()
    {
        var id = DeviceIdentity.LoadMachine();
        if (id != null) return id;
        AppLog.Info("Makine kimliği yok; sunucuya yeni cihaz kaydı yapılıyor");
        var reg = await new ApiClient(App.Config.ServerUrl).RegisterDeviceAsync();
        id = new DeviceIdentity(reg.DeviceId, reg.DeviceCode, reg.DeviceSecret);
        try
        {
            id.SaveMachine();
            AppLog.Info("Yeni makine kimliği kaydedildi: " + reg.DeviceCode);
        }
        catch (Exception ex)
        {
            // Kayıt tekrarlanmasın: bu çalışma boyunca bellekteki kimlik kullanılır.
            AppLog.Error("Makine kimliği kaydedilemedi (ID " + reg.DeviceCode + " bu çalışma boyunca kullanılacak)", ex);
        }
        return id;
    }

    // ---- Gelen bağlantı ----

    private async Task OnIncomingAsync(IncomingConnection m)
    {
        var sid = m.SessionId;
        var label = MainWindow.ViewerLabel(m);
        try
        {
            if (m.PreAuthorized)
            {
                // Ön yetkili (sabit şifre, şirket erişimi ya da arayüzden devredilmiş): sorulmadan bağlanır.
                uint? winSession = m.WindowsSession is int w ? (uint)w : null;
                if (winSession == null)
                {
                    var sessions = AgentLauncher.UserSessions();
                    if (sessions.Count > 1)
                    {
                        int chosen = await App.Signal.ChooseWinSessionAsync(sid, sessions);
                        AppLog.Info($"Bağlanan taraf Windows oturumu {chosen} seçti ({sessions.Count} oturum)");
                        winSession = (uint)chosen;
                    }
                }
                AppLog.Info($"Gelen bağlantı {label}: ön yetkili, agent başlatılıyor (Windows oturumu {winSession?.ToString() ?? "otomatik"})");
                if (!AgentLauncher.Launch(sid, label, ask: false, winSession))
                    AppLog.Warn($"Oturum {sid}: agent başlatılamadı");
                return;
            }

            if (!string.IsNullOrEmpty(m.Password))
            {
                AppLog.Info($"Gelen bağlantı {label}: şifre hatalı, reddedildi");
                await App.Signal.RespondAsync(sid, false, RejectReasons.BadPassword);
                return;
            }

            // Şifresiz: her etkin kullanıcı oturumunda onay soran bir agent; ilk kabul kazanır.
            var active = AgentLauncher.HasUserSession() ? AgentLauncher.ActiveUserSessions() : [];
            if (active.Count == 0)
            {
                AppLog.Info($"Gelen bağlantı {label}: etkin kullanıcı oturumu yok, onay istenemedi");
                await App.Signal.RespondAsync(sid, false, RejectReasons.NoUser);
                return;
            }
            AppLog.Info($"Gelen bağlantı {label}: {active.Count} oturumda onay soruluyor");
            await App.Signal.ExpectAgentsAsync(sid, active.Count);
            foreach (var s in active)
            {
                if (!AgentLauncher.Launch(sid, label, ask: true, s))
                    AppLog.Warn($"Oturum {sid}: Windows oturumu {s} için agent başlatılamadı");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"Gelen bağlantı işlenemedi (oturum {sid})", ex);
        }
    }

    private static void OnSendSas(Guid sessionId)
    {
        try
        {
            Win32.SendSAS(false);
            AppLog.Info($"Ctrl+Alt+Del gönderildi (oturum {sessionId})");
        }
        catch (Exception ex)
        {
            AppLog.Error("Ctrl+Alt+Del gönderilemedi", ex);
        }
    }

    // ---- Güncelleme ----

    /// <summary>Arayüzün (düz kullanıcı) tetikleyebildiği otomatik sıfırlanan olay; bekleme iş parçacığı havuzunda.</summary>
    private void OpenUpdateEvent()
    {
        try
        {
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
            _updateEvent = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, UpdateEventName, out _, security);
            _updateWait = ThreadPool.RegisterWaitForSingleObject(_updateEvent,
                (_, _) => RequestUpdate("arayüz hizmetten güncelleme istedi"), null, Timeout.Infinite, executeOnlyOnce: false);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Güncelleme olayı oluşturulamadı (" + UpdateEventName + "): " + ex.Message);
        }
    }

    /// <summary>Güncellemeyi başlatır; açık destek oturumu (agent) varken ~30 sn'de bir yeniden bakarak erteler.</summary>
    private void RequestUpdate(string why)
    {
        if (_cts.IsCancellationRequested) return;
        if (Interlocked.Exchange(ref _updating, 1) == 1)
        {
            AppLog.Info("Güncelleme isteği (" + why + "): zaten bekleyen bir güncelleme var");
            return;
        }
        AppLog.Info("Güncelleme isteği: " + why);
        _ = Task.Run(UpdateLoopAsync);
    }

    private async Task UpdateLoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            bool told = false;
            while (AgentLauncher.RunningAgents() is var n and > 0)
            {
                if (!told) AppLog.Info($"Açık destek oturumu var ({n} agent); güncelleme oturumlar bitince yapılacak");
                told = true;
                await Task.Delay(UpdateRecheck, ct);
            }
            bool started = await UpdateService.ServiceUpdateAsync(ct);
            AppLog.Info(started ? "Hizmet güncellemesi başlatıldı" : "Hizmet için kurulacak güncelleme yok");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AppLog.Error("Hizmet güncellenemedi", ex);
        }
        finally
        {
            Volatile.Write(ref _updating, 0);
        }
    }
}
