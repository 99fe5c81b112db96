using System.Diagnostics;
using System.IO;
using System.Windows;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Açılış penceresi: sunucuda yeni sürüm varsa sormadan indirip kurar (program yeniden açılır),
/// yoksa ana pencereye geçer. Aynı sürüm iki kez kurulamadıysa ya da indirme başarısızsa nedeni,
/// elle indirme bağlantısını ve "Devam"ı gösterir. Tepside açılışta hiç gösterilmez; işini yine yapar,
/// hata olursa yalnızca günlüğe yazıp ana pencereye geçer.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly bool _startInTray;
    private readonly CancellationTokenSource _cts = new();
    private bool _handedOver; // ana pencere açıldı; bu pencerenin işi bitti
    private bool _installing; // kurulum uygulamayı kapatıyor; kapanırken ana pencere açılmaz

    public UpdateWindow(bool startInTray)
    {
        InitializeComponent();
        _startInTray = startInTray;
        ManualLinkText.Text = UpdateService.ManualDownloadUrl;
        // Kullanıcı pencereyi kapatırsa indirme bırakılır, program güncellenmeden açılır.
        Closing += (_, _) =>
        {
            if (_handedOver || _installing) return;
            AppLog.Info("Güncelleme penceresi kapatıldı; güncellemeden devam ediliyor");
            _cts.Cancel();
            OpenMain(closeSelf: false);
        };
        // Tepside açılışta pencere gösterilmez (Loaded gelmez); iş burada başlar. Kuyruğa alınır: denetim
        // hemen biterse pencere, App onu göstermeden kapanmış olmasın.
        Dispatcher.BeginInvoke(new Action(async () => await RunAsync()));
    }

    private async Task RunAsync()
    {
        UpdateInfo? info;
        try
        {
            info = await UpdateService.FetchAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Güncelleme denetlenemedi", ex);
            info = null;
        }
        if (_handedOver) return;
        if (info == null)
        {
            OpenMain();
            return;
        }

        var (count, reason) = UpdateService.Failures(info.Version);
        if (count >= 2)
        {
            ShowFailure(info.Version, reason ?? $"Bu sürüm {count} kez kurulamadı.");
            return;
        }

        HeaderText.Text = $"Yeni sürüm indiriliyor ({info.Version})";
        DetailText.Text = "İndirme bitince program kapanıp yeni sürümle yeniden açılacak.";
        string file;
        try
        {
            var progress = new Progress<double>(p =>
            {
                DownloadBar.IsIndeterminate = false;
                DownloadBar.Value = p * 100;
            });
            file = await UpdateService.DownloadAsync(info, Path.Combine(ClientConfig.DataDir, "guncelleme"), progress, _cts.Token);
        }
        catch (Exception ex)
        {
            if (_handedOver) return; // pencere kapatıldı, indirme bırakıldı
            AppLog.Error("Güncelleme indirilemedi", ex);
            ShowFailure(info.Version, ex.Message);
            return;
        }
        if (_handedOver) return;

        HeaderText.Text = $"Yeni sürüm kuruluyor ({info.Version})";
        DetailText.Text = "Program birazdan yeniden açılacak.";
        DownloadBar.IsIndeterminate = true;
        _installing = true;
        try
        {
            UpdateService.Install(this, info, file); // uygulamayı kapatır
        }
        catch (Exception ex)
        {
            _installing = false;
            AppLog.Error("Güncelleme kurulamadı", ex);
            ShowFailure(info.Version, ex.Message);
        }
    }

    /// <summary>Güncelleme yapılamadı: neden ve elle indirme bağlantısı. Tepside açılışta doğrudan devam edilir.</summary>
    private void ShowFailure(string version, string reason)
    {
        AppLog.Warn($"Güncelleme {version} yapılamadı: {reason}");
        if (_startInTray)
        {
            OpenMain();
            return;
        }
        HeaderText.Text = $"Yeni sürüm ({version}) kurulamadı";
        DownloadBar.Visibility = Visibility.Collapsed;
        DetailText.Visibility = Visibility.Collapsed;
        ReasonText.Text = reason;
        FailurePanel.Visibility = Visibility.Visible;
        ContinueButton.Focus();
    }

    private void ManualLink_Click(object sender, RoutedEventArgs e)
    {
        string url = UpdateService.ManualDownloadUrl;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("İndirme bağlantısı açılamadı: " + ex.Message);
            MessageBox.Show(this, "Bağlantı açılamadı. Adresi tarayıcınıza yazın:\n" + url, "quaroRo Destek");
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs e) => OpenMain();

    /// <summary>Ana pencereyi açar (tek örnek dinleyicisi onu Application.MainWindow olarak arar) ve bu pencereyi kapatır.
    /// Ana pencere bu pencere kapanmadan açılır; yoksa son pencere kapanınca uygulama kapanırdı.</summary>
    private void OpenMain(bool closeSelf = true)
    {
        if (_handedOver) return;
        _handedOver = true;
        var mw = new MainWindow(_startInTray);
        Application.Current.MainWindow = mw;
        mw.Show();
        if (closeSelf) Close();
    }
}
