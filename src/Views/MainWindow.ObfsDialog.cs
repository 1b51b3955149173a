using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the backdrop Border, not the card, so a single visibility binding on the backdrop
    /// shows or hides the whole dialog.
    /// </summary>
    private Control BuildObfsControls()
    {
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#B0000000")),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
        };
        // The backdrop stretches over its host and is hidden while ObfsDialogOpen is false, so the
        // dialog exists in the tree at all times and only toggles visibility.
        overlay.Bind(Border.IsVisibleProperty, new Binding("ObfsDialogOpen"));

        var card = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Avalonia.Thickness(20),
            MaxWidth = 440,
            MaxHeight = CanvasH,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BgCard"));
        overlay.Child = card;

        // Hiding the scrollbar keeps vertical scrolling by wheel or touch while leaving no visible
        // bar inside the rounded card.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        card.Child = scroll;

        var sp = new StackPanel { Spacing = 12 };
        scroll.Content = sp;

        // Falls back to the default font when the AppFont resource is missing or is not a
        // FontFamily, so a theme without it still renders.
        var title = new TextBlock { Text = "Профиль транспорта (obfs)", FontSize = 18, FontWeight = FontWeight.Bold, FontFamily = this.FindResource("AppFont") as FontFamily ?? FontFamily.Default };
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        sp.Children.Add(title);

        var intro = new TextBlock { Text = "UAPI-ключи движка. Backend перекрывает локальные; порт-детект сейчас форсит режим по порту эндпоинта.", FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        intro.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        sp.Children.Add(intro);

        // Read-only brief-params view: "Мне прислано"
        var briefLabel = new TextBlock { Text = "Прислано бэком (read-only):", FontSize = 12, FontWeight = FontWeight.SemiBold };
        briefLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        sp.Children.Add(briefLabel);
        var briefBox = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Avalonia.Thickness(10)
        };
        briefBox.Bind(Border.BackgroundProperty, new DynamicResourceExtension("DialogChipBg"));
        var briefView = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        // One-way display of ObfsBriefText in a fixed-width font so key=value lines stay aligned;
        // there is no editor for it.
        briefView.Bind(TextBlock.TextProperty, new Binding("ObfsBriefText"));
        briefView.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        briefBox.Child = briefView;
        sp.Children.Add(briefBox);

        var warnText = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#FF34C759")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        warnText.Bind(TextBlock.TextProperty, new Binding("ObfsWarnText"));
        // The visibility converter hides the line when the text is null or empty, so no blank gap
        // is left in the stack; the hint below works the same way.
        warnText.Bind(Border.IsVisibleProperty, new Binding("ObfsWarnText") { Converter = StringConverters.IsNotNullOrEmpty });
        sp.Children.Add(warnText);

        var hintText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#FFE0A030")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        hintText.Bind(TextBlock.TextProperty, new Binding("ObfsHintText"));
        hintText.Bind(Border.IsVisibleProperty, new Binding("ObfsHintText") { Converter = StringConverters.IsNotNullOrEmpty });
        sp.Children.Add(hintText);

        // Editable raw device-UAPI
        var rawLabel = new TextBlock { Text = "Локальный device-UAPI (по строке key=val):", FontSize = 12, FontWeight = FontWeight.SemiBold };
        rawLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        sp.Children.Add(rawLabel);
        var rawBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 92,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Watermark = "obfuscation_mode=0\nkeyed_prf=on\nemit_pad_transport=0-200\ntiming_keepalive_jitter=3000"
        };
        // TextBox.Text binds two-way by default, so each edit is written straight back to
        // ObfsDeviceUapi; the watermark only shows while the text is empty and is never submitted.
        rawBox.Bind(TextBox.TextProperty, new Binding("ObfsDeviceUapi"));
        sp.Children.Add(rawBox);

        // Editable raw peer-UAPI
        var peerLabel = new TextBlock { Text = "Локальный peer-UAPI (hop/port_pool):", FontSize = 12, FontWeight = FontWeight.SemiBold };
        peerLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        sp.Children.Add(peerLabel);
        var peerRawBox = new TextBox
        {
            AcceptsReturn = true,
            MinHeight = 60,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Watermark = "port_pool=443-668\nhop_enabled=on"
        };
        // Same two-way pattern as the device editor, feeding ObfsPeerUapi.
        peerRawBox.Bind(TextBox.TextProperty, new Binding("ObfsPeerUapi"));
        sp.Children.Add(peerRawBox);

        var autoLabel = new TextBlock { Text = "Автовыбор (R3.5 «Лоцман»)", FontSize = 12, FontWeight = FontWeight.SemiBold };
        autoLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        sp.Children.Add(autoLabel);

        var autoselectCheck = new CheckBox();
        // IsChecked binds two-way by default, so toggling writes ObfsAutoselect back and also
        // drives the idle row's visibility below.
        autoselectCheck.Bind(CheckBox.IsCheckedProperty, new Binding("ObfsAutoselect"));
        // The leading "!" is the binding negation operator, so the box is enabled only while
        // ObfsAutoselectLocked is false; while locked the value still shows but cannot be changed.
        autoselectCheck.Bind(CheckBox.IsEnabledProperty, new Binding("!ObfsAutoselectLocked"));
        autoselectCheck.Bind(CheckBox.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        ToolTip.SetTip(autoselectCheck, "Сам находит рабочую пару (порт, режим) и держится за неё");
        var autoselectText = new TextBlock { Text = "Автовыбор порта и режима — сам находит рабочую пару и держится за неё", FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        autoselectText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        autoselectCheck.Content = autoselectText;
        sp.Children.Add(autoselectCheck);

        var lockedText = new TextBlock { Text = "Заперто бэком: autoselect приходит из net_profile", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#FFE0A030")) };
        // Shown exactly when the checkbox above is disabled, telling the user why it cannot be
        // changed.
        lockedText.Bind(Border.IsVisibleProperty, new Binding("ObfsAutoselectLocked"));
        sp.Children.Add(lockedText);

        var idleRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // The idle-timeout row appears only while auto-select is on; when it is off the stored
        // value stays but is hidden.
        idleRow.Bind(Border.IsVisibleProperty, new Binding("ObfsAutoselect"));
        var idleLabel = new TextBlock { Text = "Тишина до переезда, сек (0 — не переезжать):", FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        idleLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        idleRow.Children.Add(idleLabel);
        var autoselectIdleBox = new TextBox { Width = 64, FontFamily = new FontFamily("Consolas"), FontSize = 12 };
        // Typed text goes back to ObfsAutoselectIdleSeconds; per the label text, 0 means never
        // switch.
        autoselectIdleBox.Bind(TextBox.TextProperty, new Binding("ObfsAutoselectIdleSeconds"));
        // Shares the lock condition with the checkbox, so both auto-select controls freeze
        // together.
        autoselectIdleBox.Bind(TextBox.IsEnabledProperty, new Binding("!ObfsAutoselectLocked"));
        idleRow.Children.Add(autoselectIdleBox);
        sp.Children.Add(idleRow);

        var btnRow = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        var reset = new Button { Content = "Сброс" };
        // Buttons only bind commands, so what reset, close and apply do, and whether they are
        // enabled, is decided by the view-model commands.
        reset.Bind(Button.CommandProperty, new Binding("ObfsResetCommand"));
        btnRow.Children.Add(reset);
        var close = new Button { Content = "Закрыть" };
        close.Bind(Button.CommandProperty, new Binding("ObfsCloseCommand"));
        btnRow.Children.Add(close);
        var apply = new Button { Content = "Применить" };
        apply.Bind(Button.CommandProperty, new Binding("ObfsApplyCommand"));
        // Apply alone takes the primary-button brushes to mark it as the main action.
        apply.Bind(Button.BackgroundProperty, new DynamicResourceExtension("BtnPrimaryBg"));
        apply.Bind(Button.ForegroundProperty, new DynamicResourceExtension("BtnPrimaryFg"));
        btnRow.Children.Add(apply);
        sp.Children.Add(btnRow);

        return overlay;
    }
}
