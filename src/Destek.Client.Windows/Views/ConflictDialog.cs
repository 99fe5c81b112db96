using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Destek.Client.Windows.Views;

public enum ConflictChoice
{
    Overwrite,
    Rename,
    Skip
}

/// <summary>Aktarımda hedefte aynı adlı dosya varsa ne yapılacağını sorar. Pencere kapatılırsa atlanır.</summary>
public static class ConflictDialog
{
    public static ConflictChoice Ask(Window owner, string fileName, out bool applyAll)
    {
        var choice = ConflictChoice.Skip;
        bool answered = false;

        var allCheck = new CheckBox { Content = "Tümüne uygula", Margin = new Thickness(0, 0, 0, 12) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = $"\"{fileName}\" zaten var. Ne yapılsın?",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(allCheck);
        panel.Children.Add(buttons);

        var w = new Window
        {
            Title = "Dosya zaten var",
            Content = panel,
            Owner = owner,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        void Add(string text, ConflictChoice c)
        {
            var b = new Button
            {
                Content = text, Padding = new Thickness(10, 3, 10, 3), MinWidth = 80,
                Margin = new Thickness(buttons.Children.Count == 0 ? 0 : 6, 0, 0, 0),
            };
            b.Click += (_, _) =>
            {
                choice = c;
                answered = true;
                w.DialogResult = true;
            };
            buttons.Children.Add(b);
        }
        Add("Üzerine yaz", ConflictChoice.Overwrite);
        Add("Yeniden adlandır", ConflictChoice.Rename);
        Add("Atla", ConflictChoice.Skip);
        // Esc pencereyi kapatır: kapatmak atlamaktır.
        w.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) w.Close();
        };

        w.ShowDialog();
        applyAll = answered && allCheck.IsChecked == true;
        return answered ? choice : ConflictChoice.Skip;
    }
}
