using System.Windows;
using System.Windows.Controls;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Yönetim: firmalar — listele, ekle, düzenle, pasifleştir.</summary>
public partial class CompaniesWindow : Window
{
    public CompaniesWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private CompanyRowVm? Selected => CompanyList.SelectedItem as CompanyRowVm;

    private async Task LoadAsync()
    {
        try
        {
            var items = await App.Api.GetCompanySummariesAsync();
            CompanyList.ItemsSource = items.Select(c => new CompanyRowVm(c)).ToList();
            InfoText.Text = $"{items.Count} firma ({items.Count(c => c.IsActive)} aktif). Kullanıcı: aktif / toplam. " +
                            "Cihaz ve müşteri sayısı firmanın ortak listesindekilerdir (kişisel listeler hariç).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Liste alınamadı: " + ex.Message, "Firmalar");
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void CompanyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ToggleActiveButton.Content = Selected?.Dto.IsActive == false ? "Aktifleştir" : "Pasifleştir";

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CompanyEditWindow(null) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        if (dlg.CreatedLoginInfo is { } info)
        {
            try { Clipboard.SetText(info); } catch { /* pano meşgul olabilir */ }
            MessageBox.Show(this, info + "\n\n(Bilgiler panoya kopyalandı.)", "Firma oluşturuldu");
        }

        await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        var c = Selected;
        if (c == null) return;
        var dlg = new CompanyEditWindow(c.Dto) { Owner = this };
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    private async void ToggleActive_Click(object sender, RoutedEventArgs e)
    {
        var c = Selected;
        if (c == null) return;
        var d = c.Dto;
        var msg = d.IsActive
            ? $"{d.Name} pasifleştirilsin mi?\n\nFirmanın {d.ActiveUserCount} aktif kullanıcısı giriş yapamaz; " +
              "\"beni hatırla\" oturumları kapanır. Cihazlar ve kayıtlar silinmez."
            : $"{d.Name} aktifleştirilsin mi?";
        if (MessageBox.Show(this, msg, "Onay", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

        string? result;
        try { result = await App.Api.UpdateCompanyAsync(d.Id, new UpdateCompanyRequest(d.Name, !d.IsActive)); }
        catch (Exception ex) { result = "Sunucuya ulaşılamadı: " + ex.Message; }
        if (result != null)
        {
            MessageBox.Show(this, result, "İşlem yapılamadı");
            return;
        }

        await LoadAsync();
    }
}
