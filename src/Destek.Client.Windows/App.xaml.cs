using System.Windows;
using Destek.Client.Windows.Services;
using Destek.Client.Windows.Services.Unattended;
using Destek.Client.Windows.Views;

namespace Destek.Client.Windows;

public partial class App : Application
{
    public static ClientConfig Config { get; private set; } = null!;
    public static ApiClient Api { get; private set; } = null!;
    public static SignalClient Signal { get; private set; } = null!;
    /// <summary>Bu makinenin kimliği; girişten sonra atanır.</summary>
    public static DeviceIdentity Identity { get; set; } = null!;

    // Otomatik başlatmayla açılıyorsa pencere gösterilmez; bildirim alanına düşer.
    public static bool StartInTray { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Config = ClientConfig.Load();
        Api = new ApiClient(Config.ServerUrl);
        Signal = new SignalClient(Config.ServerUrl);

        var args = e.Args;
        var mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        DispatcherUnhandledException += (_, ex) =>
        {
            AppLog.Error("Beklenmeyen hata", ex.Exception);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            AppLog.Error("Gözlenmeyen görev hatası", ex.Exception);
            ex.SetObserved();
        };

        // Arayüzsüz modlar görünür pencere açmaz.
        switch (mode)
        {
            case "--service":
                System.ServiceProcess.ServiceBase.Run(new DestekWindowsService());
                Shutdown();
                return;
            case "--service-console":
                new ServiceRunner().Start();
                return;
            case "--agent":
                AgentMode.Start(args);
                return;
            case "--install-service":
            {
                int i = Array.FindIndex(args, a => a.Equals("--server", StringComparison.OrdinalIgnoreCase));
                Shutdown(ServiceInstaller.Install(i >= 0 && i + 1 < args.Length ? args[i + 1] : null));
                return;
            }
            case "--uninstall-service":
                Shutdown(ServiceInstaller.Uninstall());
                return;
            default:
                if (!AcquireSingleInstance())
                {
                    AppLog.Info("Arayüz zaten açık; açık olan pencere öne getirildi");
                    Shutdown();
                    return;
                }
                break;
        }

        AppLog.Info($"Arayüz başladı, sürüm {typeof(App).Assembly.GetName().Version}, " +
                    $"sunucu {Config.ServerUrl} ({Config.Source}), {Environment.ProcessPath}");
        StartInTray = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
        var updateWindow = new UpdateWindow(StartInTray);
        if (!StartInTray)
        {
            updateWindow.Show();
        }
    }

    /// <summary>Aynı anda yalnızca bir arayüz açık kalır; ikinci başlatma açık olanı öne getirir.</summary>
    private bool AcquireSingleInstance()
    {
        // Anahtar veri klasöründen türetilir: farklı veri klasörleriyle çalışan örnekler birbirini engellemez.
        var path = ClientConfig.DataDir.ToLowerInvariant();
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256
                         .HashData(System.Text.Encoding.UTF8.GetBytes(path))).Substring(0, 16);
        string name = @"Local\eltaZa-Arayuz-" + key;
        _instanceMutex = new System.Threading.Mutex(false, name);
        bool first;
        try { first = _instanceMutex.WaitOne(TimeSpan.FromSeconds(8)); }
        catch (System.Threading.AbandonedMutexException) { first = true; }

        var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
            name + "-goster");
        if (!first)
        {
            show.Set(); // açık olan örneğe "kendini öne getir" sinyali; bu başlatma sessizce biter
            return false;
        }

        var listener = new Thread(() =>
        {
            while (show.WaitOne())
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (MainWindow is MainWindow mw) mw.ShowFromOtherInstance();
                    else MainWindow?.Activate();
                });
            }
        })
        { IsBackground = true, Name = "Tek örnek" };
        listener.Start();
        return true; // mutex süreç ömrünce elde tutulur
    }

    private static System.Threading.Mutex _instanceMutex = null!;
}
