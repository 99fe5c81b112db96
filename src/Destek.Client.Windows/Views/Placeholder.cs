/*
 * Shows grey italic hint text over a TextBox, PasswordBox or ComboBox while its content is empty,
 * driven by the attached Text property. Setting that property wires load, visibility and
 * content-change events to one Update routine. Update finds the control's adorner layer and adds
 * or removes a single PlaceholderAdorner. The adorner draws the hint itself and ignores mouse
 * input, so clicks and typing still reach the control underneath.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Destek.Client.Windows.Views;

/// <summary>
/// WinForms <c>TextBox.PlaceholderText</c> davranışı (WPF'te yerleşik yer tutucu yok):
/// içerik boşken ghost metin gösterir. TextBox / PasswordBox / ComboBox(Text) destekler.
/// </summary>
public static class Placeholder
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Placeholder),
            new PropertyMetadata(null, OnTextChanged));

    public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string v) => o.SetValue(TextProperty, v);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control c) return;
        // Removing each handler before adding it keeps a single subscription when the property is
        // set again.
        c.Loaded -= Refresh; c.Loaded += Refresh;
        c.IsVisibleChanged -= VisibleChanged; c.IsVisibleChanged += VisibleChanged;
        switch (d)
        {
            case TextBox tb: tb.TextChanged -= Refresh; tb.TextChanged += Refresh; break;
            case PasswordBox pb: pb.PasswordChanged -= Refresh; pb.PasswordChanged += Refresh; break;
            case ComboBox cb:
                // An editable ComboBox's text edits arrive as the routed TextChanged event of its
                // inner TextBox, so the handler is attached on the ComboBox itself.
                cb.AddHandler(TextBox.TextChangedEvent, (TextChangedEventHandler)Refresh);
                cb.SelectionChanged -= Refresh; cb.SelectionChanged += Refresh; break;
        }
        // A control that is not loaded yet is handled later by its Loaded event.
        if (c.IsLoaded) Update(c);
    }

    private static void Refresh(object sender, RoutedEventArgs e) => Update((Control)sender);
    private static void VisibleChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        Update((Control)sender);

    /// <summary>
    /// Any control type other than the three supported ones counts as non-empty, so it never shows
    /// a hint.
    /// </summary>
    private static bool IsEmpty(Control c) => c switch
    {
        TextBox tb => tb.Text.Length == 0,
        PasswordBox pb => pb.SecurePassword.Length == 0,
        ComboBox cb => string.IsNullOrEmpty(cb.Text),
        _ => false
    };

    private static void Update(Control c)
    {
        var layer = AdornerLayer.GetAdornerLayer(c);
        // Without an adorner layer nothing is shown; a later Loaded or visibility change tries
        // again.
        if (layer is null) return;
        var existing = layer.GetAdorners(c)?.OfType<PlaceholderAdorner>().FirstOrDefault();
        var text = GetText(c);
        if (c.IsVisible && IsEmpty(c) && !string.IsNullOrEmpty(text))
        {
            // An adorner is added only when none exists, so each control has at most one.
            if (existing is null) layer.Add(new PlaceholderAdorner(c, text));
        }
        else if (existing is not null) layer.Remove(existing);
    }

    /// <summary>WinForms PlaceholderText: içerik boşken ghost (gri) metin.</summary>
    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly string _text;
        public PlaceholderAdorner(UIElement el, string text) : base(el)
        {
            _text = text;
            // Hit testing is off so the hint never blocks clicks meant for the control.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var c = (Control)AdornedElement;
            // The hint is limited to one line, the control width minus 8 (at least 1), and trimmed
            // with an ellipsis.
            var ft = new FormattedText(_text, System.Globalization.CultureInfo.CurrentUICulture,
                c.FlowDirection, new Typeface(c.FontFamily, FontStyles.Italic, FontWeights.Normal, c.FontStretch),
                c.FontSize, new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)), VisualTreeHelper.GetDpi(c).PixelsPerDip)
            { MaxTextWidth = Math.Max(1, c.ActualWidth - 8), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            // Centers the text vertically; for example, a height of 30 and a text height of 16
            // give y = 7, and Math.Max keeps y at 0 when the text is taller than the control.
            double y = (c.ActualHeight - ft.Height) / 2;
            dc.DrawText(ft, new Point(c.Padding.Left + c.BorderThickness.Left + 3, Math.Max(0, y)));
        }
    }
}
