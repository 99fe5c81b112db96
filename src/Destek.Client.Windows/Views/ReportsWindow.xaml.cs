/*
 * Shows session and file-transfer reports for a date range and search text, fetched through
 * App.Api, and saves the visible list as a CSV file. LoadAsync checks the date pickers, asks the
 * API for the list that matches the selected tab, turns each row into a record of display strings
 * using the static formatters, and writes a summary to InfoText. The refresh button, Enter in the
 * search box and switching to the file tab all go through LoadAsync. Export_Click writes from the
 * records already held in _sessions or _files, so its output matches what was last loaded, not the
 * current filter fields.
 */
using System.Windows;
using System.Windows.Input;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// İşlem raporları: hangi teknisyen hangi kullanıcıya, ne kadar sürdü, ne aktarıldı.
/// Sekme iki listeden biridir — oturum kaydı hemen, dosya kaydı sekmesi ilk kez ya da oturum kaydı yenilendikten sonra açıldığında yüklenir.
/// Başlık kullanıcı düzeyine göre belirlenir.
/// </summary>
public partial class ReportsWindow : Window
{
    /// <summary>
    /// Kept so Export_Click can write the same formatted rows that the list shows, without another
    /// request.
    /// </summary>
    private List<SessionItem> _sessions = [];
    private List<FileItem> _files = [];
    /// <summary>
    /// Cleared whenever the session report reloads and set after a successful file load;
    /// Tabs_SelectionChanged uses it to decide whether to fetch again.
    /// </summary>
    private bool _filesLoaded;

    public ReportsWindow()
    {
        InitializeComponent();

        // The default range is the last 30 days up to today; LoadAsync uses the same values if a
        // picker is cleared.
        ToDate.SelectedDate = DateTime.Today;
        FromDate.SelectedDate = DateTime.Today.AddDays(-30);

        // A null session or any other role falls through to the last title.
        Title = App.Api.Session?.Role switch
        {
            UserRoles.SystemAdmin => "Raporlar - tüm kullanıcılar",
            UserRoles.CompanyAdmin => "Raporlar - şirketimin kullanıcıları",
            _ => "Raporlar - bağlantılarım",
        };

        // The first load runs once the window is shown, when the session tab is selected.
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool ShowingFiles => Tabs.SelectedIndex == 1;

    private async Task LoadAsync()
    {
        var from = FromDate.SelectedDate ?? DateTime.Today.AddDays(-30);
        var to = ToDate.SelectedDate ?? DateTime.Today;
        // An inverted range stops here without calling the API, and the lists keep their previous
        // contents.
        if (from > to)
        {
            InfoText.Text = "Başlangıç tarihi bitişten sonra olamaz.";
            return;
        }

        InfoText.Text = "Yükleniyor...";
        try
        {
            if (ShowingFiles)
            {
                var rows = await App.Api.GetFileReportAsync(from, to, SearchBox.Text);
                _files = rows.Select(r => new FileItem(
                    Local(r.StartedAt), r.UserName ?? "-", Code(r.HostCode), r.HostMachine,
                    r.Direction == 1 ? "Karşıya gönderildi" : "Karşıdan alındı",
                    r.FileName, Size(r.SizeBytes))).ToList();
                FileList.ItemsSource = _files;
                _filesLoaded = true;
                InfoText.Text = $"{rows.Count} dosya, toplam {Size(rows.Sum(r => r.SizeBytes))}{Limit(rows.Count)}";
                return;
            }

            _filesLoaded = false; // dosya listesi eski aralık/arama için: sekmesine dönülünce yeniden yüklenir
            var sessions = await App.Api.GetSessionReportAsync(from, to, SearchBox.Text);
            _sessions = sessions.Select(r => new SessionItem(
                Local(r.StartedAt),
                r.EndedAt is { } e ? Dur(e - r.StartedAt) : "sürüyor",
                r.UserName ?? "(oturum açmamış)", r.CompanyName ?? "-",
                Code(r.ViewerCode), Code(r.HostCode), r.HostMachine,
                Size(r.BytesRelayed), r.FileCount, r.EndReason ?? "")).ToList();
            SessionList.ItemsSource = _sessions;

            // Sessions still running have no EndedAt and are left out of the total, but they still
            // count toward the session and computer totals.
            var toplam = sessions.Where(r => r.EndedAt.HasValue)
                .Aggregate(TimeSpan.Zero, (a, r) => a + (r.EndedAt!.Value - r.StartedAt));
            InfoText.Text = $"{sessions.Count} oturum, toplam süre {Dur(toplam)}, " +
                $"{sessions.Select(r => r.HostCode).Distinct().Count()} farklı bilgisayar, " +
                $"aktarılan veri {Size(sessions.Sum(r => r.BytesRelayed))}{Limit(sessions.Count)}";
        }
        catch (Exception ex)
        {
            InfoText.Text = "Rapor alınamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// At 2000 or more rows a note asks the user to narrow the range; below that nothing is added.
    /// </summary>
    private static string Limit(int n) => n < 2000 ? "" : " (ilk 2000 kayıt; aralığı daraltın)";

    /// <summary>
    /// The API value is treated as UTC whatever its Kind, so it is shifted to local time exactly
    /// once.
    /// </summary>
    private static string Local(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Only nine-character codes are grouped, for example "123456789" becomes "123 456 789"; any
    /// other length is shown unchanged.
    /// </summary>
    private static string Code(string c) =>
        c.Length == 9 ? $"{c[..3]} {c[3..6]} {c[6..]}" : c;

    /// <summary>
    /// For example, 90 minutes gives "1 sa 30 dk", 5 minutes gives "5 dk", and a negative span
    /// gives "0 sn".
    /// </summary>
    private static string Dur(TimeSpan t)
    {
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} sa {t.Minutes} dk";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} dk";
        return $"{Math.Max(0, (int)t.TotalSeconds)} sn";
    }

    /// <summary>
    /// Whole kilobytes are truncated, so 1536 bytes gives "1 KB" and 500 bytes gives "0 KB";
    /// 1,572,864 bytes gives "1.5 MB" (with the decimal mark of the current culture).
    /// </summary>
    private static string Size(long b)
    {
        if (b >= 1073741824) return $"{b / 1073741824.0:0.0} GB";
        if (b >= 1048576) return $"{b / 1048576.0:0.0} MB";
        return $"{Math.Max(0, b / 1024)} KB";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; await LoadAsync(); }
    }

    private async void Tabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling event, so changes from controls inside the tabs are
        // ignored, and changes before Loaded are skipped because the Loaded handler does the first
        // load.
        if (e.Source != Tabs || !IsLoaded) return;
        if (ShowingFiles && !_filesLoaded) await LoadAsync();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV (Excel)|*.csv",
            FileName = $"dalnoRenPC-{(ShowingFiles ? "dosya-aktarimlari" : "oturumlar")}-{DateTime.Today:yyyyMMdd}.csv",
        };
        // A cancelled dialog returns false and nothing is written.
        if (dlg.ShowDialog(this) != true) return;

        var sb = new System.Text.StringBuilder();
        if (ShowingFiles)
        {
            sb.AppendLine("Zaman;Kullanıcı;Karşı ID;Bilgisayar;Yön;Dosya;Boyut");
            foreach (var i in _files)
                sb.AppendLine(Csv(i.Time, i.User, i.Host, i.Machine, i.Direction, i.FileName, i.Size));
        }
        else
        {
            sb.AppendLine("Başlangıç;Süre;Kullanıcı;Şirket;Bağlanan ID;Karşı ID;Bilgisayar;Veri;Dosya;Bitiş nedeni");
            foreach (var i in _sessions)
                sb.AppendLine(Csv(i.Started, i.Duration, i.User, i.Company, i.Viewer, i.Host, i.Machine, i.Data, i.Files.ToString(), i.Reason));
        }

        try
        {
            // The UTF-8 encoding writes a byte order mark, which lets spreadsheet programs detect
            // UTF-8 and show Turkish letters correctly.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            InfoText.Text = "Kaydedildi: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Kaydedilemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Formül gibi başlayan alanların önüne kesme işareti konur, ayırıcı içerenler tırnaklanır.</summary>
    private static string Csv(params string[] values)
    {
        static string Tidy(string v)
        {
            if (v.Length > 0 && "=+-@".Contains(v[0])) v = "'" + v;
            // For example, "=1+1" becomes "'=1+1", and a"b;c becomes "a""b;c" wrapped in quotes.
            return v.IndexOfAny([';', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        }
        // Null fields are written as empty fields, so the column count stays the same on every
        // line.
        return string.Join(';', values.Select(v => Tidy(v ?? "")));
    }

    private sealed record SessionItem(string Started, string Duration, string User, string Company,
        string Viewer, string Host, string Machine, string Data, int Files, string Reason);

    private sealed record FileItem(string Time, string User, string Host, string Machine,
        string Direction, string FileName, string Size);
}
