using System.Windows;
using System.Windows.Controls;

namespace Destek.Client.Windows.Views;

/// <summary>Tek satırlık metin soran küçük pencere (klasör adı, yeni ad, geçici şifre...).</summary>
public static class InputDialog
{
    /// <summary>Metni sorar; kutu verilen metinle dolu ve seçili gelir. İptal edilirse null.</summary>
    public static string? Ask(Window owner, string title, string prompt, string text)
    {
        var box = new TextBox { Text = text, Margin = new Thickness(0, 4, 0, 12) };
        var ok = new Button { Content = "Tamam", Padding = new Thickness(12, 3, 12, 3), MinWidth = 80, IsDefault = true };
        var cancel = new Button
        {
            Content = "İptal", Padding = new Thickness(12, 3, 12, 3), MinWidth = 80, IsCancel = true,
            Margin = new Thickness(6, 0, 0, 0),
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(buttons);

        var w = new Window
        {
            Title = title,
            Content = panel,
            Owner = owner,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        ok.Click += (_, _) => w.DialogResult = true;
        w.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        return w.ShowDialog() == true ? box.Text : null;
    }
}
