/*
 * Builds the overlay dialog as a control tree and returns its root; nothing here shows or hides it
 * directly. Visibility, the card's "shown" class and the OK command all come from bindings on the
 * inherited DataContext, so the view model's IsConfigurationChangedDialogVisible flag controls it from
 * outside. Colors come from resource observables, so they update when the resources change. A
 * fixed-size surface inside a uniform Viewbox scales the whole layout with the window.
 */
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;
using Microsoft.Win32;
using QRCoder;
using Avalonia.Controls.Documents;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    private Control BuildServerUpdatedDialog()
    {
        // Null when the resource is missing or is not a FontFamily; the texts below then keep
        // their inherited font.
        var appFont = this.FindResource("AppFont") as Avalonia.Media.FontFamily;
        var accent = new ImmutableSolidColorBrush(0xFF0A84FFu);

        var overlay = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The binding resolves against the inherited DataContext, so the overlay shows and hides
        // with the view model flag and blocks input behind it only while visible.
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsConfigurationChangedDialogVisible"));
        overlay.Bind(Panel.BackgroundProperty, overlay.GetResourceObservable("BgOverlay"));

        // Uniform stretch scales the fixed surface below to fit the window without distortion.
        var scaler = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both
        };
        overlay.Children.Add(scaler);

        // Layout numbers below are in this surface's fixed units, not window pixels.
        var surface = new Grid
        {
            Width = CanvasW,
            Height = 732
        };
        scaler.Child = surface;

        var card = new Border
        {
            BoxShadow = BoxShadows.Parse("0 12 24 0 #40000000"),
            CornerRadius = new CornerRadius(28),
            Padding = new Thickness(26),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 306
        };
        card.Classes.Add("dlgCard");
        // Toggles the "shown" class together with visibility, so styles targeting dlgCard.shown
        // can react when the dialog opens.
        card.BindClass("shown", new Binding("IsConfigurationChangedDialogVisible"), null);
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("DialogBg"));
        surface.Children.Add(card);

        var cardContent = new Grid();
        card.Child = cardContent;

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        cardContent.Children.Add(stack);

        // Info icon
        var iconHolder = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24)
        };
        // The holder's brush has a zero alpha byte, so only the drawn icon is visible.
        stack.Children.Add(iconHolder);

        var iconBox = new Viewbox
        {
            Width = 46,
            Height = 46
        };
        iconHolder.Child = iconBox;

        var icon = new Canvas
        {
            Width = 24,
            Height = 24
        };
        // The Viewbox scales the 24-unit canvas up to 46 units.
        iconBox.Child = icon;

        var ring = new Ellipse
        {
            Width = 18.4,
            Height = 18.4,
            Stroke = accent,
            StrokeThickness = 1.8
        };
        // Centers the ring: 2.8 + 18.4 + 2.8 = 24, so its center sits at (12, 12).
        Canvas.SetLeft(ring, 2.8);
        Canvas.SetTop(ring, 2.8);
        icon.Children.Add(ring);

        var stem = new Avalonia.Controls.Shapes.Path
        {
            Stroke = accent,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M12 11v5.5")
        };
        // A vertical line at x = 12 from y = 11 to 16.5, on the ring's center axis.
        icon.Children.Add(stem);

        var dot = new Ellipse
        {
            Width = 2.3,
            Height = 2.3,
            Fill = accent
        };
        // Also centered on x = 12 (10.85 + 2.3 / 2), with its center at y = 7.6, above the stem.
        Canvas.SetLeft(dot, 10.85);
        Canvas.SetTop(dot, 6.45);
        icon.Children.Add(dot);

        // Title
        var title = new TextBlock
        {
            Text = "Сервер обновлен",
            FontSize = 21,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        if (appFont != null)
            title.FontFamily = appFont;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        stack.Children.Add(title);

        // Message
        var message = new TextBlock
        {
            Text = "Конфигурация VPN была обновлена на сервере для повышения производительности и безопасности.\n\nДля продолжения работы необходимо заново активировать VPN подключение.",
            FontSize = 16.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 254,
            LineHeight = 21,
            Margin = new Thickness(0, 0, 0, 25)
        };
        if (appFont != null)
            message.FontFamily = appFont;
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextSecondary"));
        // MaxWidth 254 is the card's 306 width minus 26 padding on each side, so wrapped lines
        // fill the card's inner width exactly.
        stack.Children.Add(message);

        // OK button
        var okButton = new Button
        {
            FontSize = 16.5,
            FontWeight = FontWeight.SemiBold,
            CornerRadius = new CornerRadius(24),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 48,
            Content = new TextBlock
            {
                Text = "ОК",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Resource observables keep the button colors current if the resources change at runtime.
        okButton.Bind(Button.BackgroundProperty, okButton.GetResourceObservable("BtnPrimaryBg"));
        okButton.Bind(Button.ForegroundProperty, okButton.GetResourceObservable("BtnPrimaryFg"));
        if (appFont != null)
            okButton.FontFamily = appFont;
        // Clicking runs the view model command; closing relies on that command clearing
        // IsConfigurationChangedDialogVisible.
        okButton.Bind(Button.CommandProperty, new Binding("CloseConfigurationChangedDialogCommand"));
        stack.Children.Add(okButton);

        // Returns a new tree on every call; the caller must place it in the window.
        return overlay;
    }
}
