using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Karşı bilgisayarda birden fazla Windows oturumu açıksa hangisine bağlanılacağını sorar.
/// Varsayılan konsol oturumudur (yoksa ilki); süre dolunca seçili oturum alınır.
/// </summary>
public partial class SessionPickerDialog : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;

    /// <summary>Seçilen Windows oturumunun kimliği. Pencere seçim yapılmadan kapatılırsa varsayılan kalır.</summary>
    public int Choice { get; private set; }

    public SessionPickerDialog(ChooseWinSessionRequest req, int seconds)
    {
        InitializeComponent();
        HeaderText.Text = $"{req.DeviceCode} bilgisayarında birden fazla Windows oturumu açık.";

        var preferred = req.Sessions.FirstOrDefault(s => s.Console) ?? req.Sessions.FirstOrDefault();
        Choice = preferred?.Id ?? 0;
        foreach (var s in req.Sessions)
        {
            string user = string.IsNullOrWhiteSpace(s.User) ? "(oturum açılmamış)" : s.User;
            var item = new ListBoxItem
            {
                Content = $"{user}  —  oturum {s.Id}" + (s.Console ? "  (konsol)" : ""),
                Tag = s.Id,
            };
            SessionList.Items.Add(item);
            if (ReferenceEquals(s, preferred)) SessionList.SelectedItem = item;
        }

        _left = seconds;
        UpdateCountdown();
        _timer.Tick += (_, _) =>
        {
            _left--;
            UpdateCountdown();
            if (_left <= 0) Take();
        };
        Loaded += (_, _) =>
        {
            _timer.Start();
            (SessionList.SelectedItem as ListBoxItem)?.Focus();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private void UpdateCountdown()
        => CountdownText.Text = $"Seçim yapılmazsa {Math.Max(0, _left)} sn sonra seçili oturuma bağlanılacak.";

    /// <summary>Seçili oturumu alır ve pencereyi kapatır.</summary>
    private void Take()
    {
        _timer.Stop();
        if (SessionList.SelectedItem is ListBoxItem { Tag: int id }) Choice = id;
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Take();

    private void SessionList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SessionList.SelectedItem != null) Take();
    }
}
