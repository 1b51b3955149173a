/*
 * Builds the whole visual tree of the desktop card in code and returns its root StackPanel.
 * Build_2 creates each section from top to bottom and adds it to the root as soon as it exists, so
 * the order of the root's Add calls is the on-screen order. Data-driven parts use plain Bindings
 * against the inherited DataContext, which must expose the named properties and commands. Theme
 * colors use dynamic resource lookups that follow resource changes, while icon geometries and the
 * font are read once through FindStatic. Elements bound to a flag and to its negation share one
 * Panel cell, so only one of each pair shows.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using TalriRia.Controls;
using TalriRia.Converters;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;

namespace TalriRia.Views;

public partial class DesktopWidgetWindow : Window
{
    private partial class XamlClosure_10
    {
        /// <summary>
        /// Each call creates and returns a new tree with its own bindings; nothing is cached
        /// between calls.
        /// </summary>
        public static object Build_2(IServiceProvider param)
        {
            // One brush instance is shared by the on-track, the check icon and the check label, so
            // those three always render the same color.
            var accent = new ImmutableSolidColorBrush(0xFF34C759);

            // Width 236 fixes the card's content width, and narrower children (the 208-wide
            // picture, the 200-wide headline, the 150-wide server name) sit inside it. CardInset
            // sets the side and bottom margins.
            var root = new StackPanel
            {
                Width = 236,
                Margin = new Thickness(CardInset, 10, CardInset, CardInset),
                Spacing = 10
            };

            // header: title and icon buttons
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Height = 34
            };
            root.Children.Add(header);

            // The title is given no column, so it lands in the star-sized column 0 and takes
            // whatever width the Auto button column leaves.
            var title = new TextBlock
            {
                Text = "Дед VPN",
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Runs after the initializer so a found AppFont replaces the default family; if the
            // resource is missing, the default stays.
            SetAppFont(title);
            // A dynamic resource re-resolves when the resource changes, so the title color follows
            // theme switches without rebuilding the tree.
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            header.Children.Add(title);

            var headerHost = new ContentControl();
            Grid.SetColumn(headerHost, 1);
            header.Children.Add(headerHost);

            var headerButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerHost.Content = headerButtons;

            var openAppIcon = new Path
            {
                Width = 18,
                Height = 18,
                Data = Geometry.Parse("M13,2.5 H15.5 V5 M15.5,2.5 L9,9 M7.5,3.5 H4.5 A2,2 0 0 0 2.5,5.5 V13.5 A2,2 0 0 0 4.5,15.5 H12.5 A2,2 0 0 0 14.5,13.5 V10.5")
            };
            // The Path sets no Stroke or Fill itself, so how it is drawn comes from styles that
            // match the wStroke class.
            openAppIcon.Classes.Add("wStroke");
            var openAppButton = new Button { Content = openAppIcon };
            openAppButton.Classes.Add("wIcon");
            openAppButton.Bind(Button.CommandProperty, new Binding("OpenAppCommand"));
            ToolTip.SetTip(openAppButton, "Открыть приложение");
            // Icon-only buttons have no text content, so this automation name, which repeats the
            // tooltip, is the label assistive tools read.
            AutomationProperties.SetName(openAppButton, "Открыть приложение");
            headerButtons.Children.Add(openAppButton);

            var closeIcon = new Path
            {
                Width = 16,
                Height = 16,
                Data = Geometry.Parse("M3,3 L13,13 M13,3 L3,13")
            };
            closeIcon.Classes.Add("wStroke");
            var closeButton = new Button { Content = closeIcon };
            closeButton.Classes.Add("wIcon");
            closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
            ToolTip.SetTip(closeButton, "Убрать виджет");
            AutomationProperties.SetName(closeButton, "Убрать виджет");
            headerButtons.Children.Add(closeButton);

            // status picture
            var sceneBorder = new Border
            {
                Width = 208,
                Height = 124,
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true
            };
            // CornerRadius together with ClipToBounds crops the picture to the rounded 208 by 124
            // frame.
            root.Children.Add(sceneBorder);

            // UniformToFill scales the image to cover the frame, and center alignment makes any
            // overflow crop evenly from opposite edges.
            var sceneImage = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The converter receives IsRunning and the image's own Bounds, so it runs again both
            // when the running state flips and when the image is resized.
            sceneImage.Bind(Image.SourceProperty, new MultiBinding
            {
                Converter = WidgetSceneConverter.Instance,
                Bindings =
                {
                    new Binding("IsRunning"),
                    new Binding("Bounds") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }
                }
            });
            sceneBorder.Child = sceneImage;

            // headline
            var headline = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(headline);

            // Top alignment keeps the bullet beside the first line when the headline wraps to two
            // lines, instead of centering it between them.
            var bullet = new Ellipse
            {
                Width = 9,
                Height = 9,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5.5, 7, 0)
            };
            bullet.Bind(Shape.FillProperty, new Binding("BulletBrush"));
            headline.Children.Add(bullet);

            // Wrapping is capped at two lines, and longer text ends in a character ellipsis within
            // 200 units.
            var headlineText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(headlineText, 1);
            headlineText.Bind(TextBlock.TextProperty, new Binding("HeadlineText"));
            SetAppFont(headlineText);
            // Uses the same BulletBrush as the dot, so the dot and the headline text always share
            // one color.
            headlineText.Bind(TextBlock.ForegroundProperty, new Binding("BulletBrush"));
            headline.Children.Add(headlineText);

            // on/off switch
            var toggleButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            toggleButton.Classes.Add("wSwitch");
            toggleButton.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
            // IsEnabled is bound separately from the command, so CanToggle can grey out the switch
            // on its own.
            toggleButton.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
            AutomationProperties.SetName(toggleButton, "Включить или выключить VPN");
            root.Children.Add(toggleButton);

            // The 72 by 32 panel stacks its children in one cell; later children draw on top, so
            // the order is off-track, on-track, then knob.
            var switchPanel = new Panel { Width = 72, Height = 32 };
            toggleButton.Content = switchPanel;

            var trackOff = new Border { CornerRadius = new CornerRadius(16) };
            trackOff.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SwitchTrackOff"));
            switchPanel.Children.Add(trackOff);

            var trackOn = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = accent
            };
            trackOn.Classes.Add("wTrackOn");
            // Adds the class "on" while IsRunning is true and removes it otherwise, so style
            // selectors for wTrackOn.on can react to the state.
            trackOn.BindClass("on", new Binding("IsRunning"), null);
            switchPanel.Children.Add(trackOn);

            // The knob is 41.5 + 2 × 2.75 = 47 wide and 26.5 + 2 × 2.75 = 32 tall, which fills the
            // panel height exactly. A radius of 13.25 is half of 26.5, and the track's 16 is half
            // of 32, so both ends are fully rounded.
            var knob = new Border
            {
                Width = 41.5,
                Height = 26.5,
                CornerRadius = new CornerRadius(13.25),
                Margin = new Thickness(2.75),
                HorizontalAlignment = HorizontalAlignment.Left,
                BoxShadow = BoxShadows.Parse("0 2 6 0 #47000000")
            };
            knob.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SwitchKnob"));
            knob.Classes.Add("wKnob");
            // Same class toggle as the track, so styles for wKnob.on can change the knob when
            // IsRunning is true.
            knob.BindClass("on", new Binding("IsRunning"), null);
            switchPanel.Children.Add(knob);

            // traffic rates
            var trafficBox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            root.Children.Add(trafficBox);

            var trafficPill = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 4, 10, 4)
            };
            trafficPill.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BytesPillBg"));
            trafficBox.Child = trafficPill;

            var trafficRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3
            };
            trafficPill.Child = trafficRow;

            var downArrow = new TextBlock
            {
                Text = "↓",
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            downArrow.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TrafficDown"));
            trafficRow.Children.Add(downArrow);

            // The right margin of 8, on top of the row's spacing of 3, separates the download
            // value from the upload arrow.
            var downloadRate = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            downloadRate.Bind(TextBlock.TextProperty, new Binding("DownloadRate"));
            SetAppFont(downloadRate);
            downloadRate.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            trafficRow.Children.Add(downloadRate);

            var upArrow = new TextBlock
            {
                Text = "↑",
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            upArrow.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TrafficUp"));
            trafficRow.Children.Add(upArrow);

            var uploadRate = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            uploadRate.Bind(TextBlock.TextProperty, new Binding("UploadRate"));
            SetAppFont(uploadRate);
            uploadRate.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            trafficRow.Children.Add(uploadRate);

            // server chip
            var serverButton = new Button
            {
                Padding = new Thickness(16, 7, 16, 7),
                CornerRadius = new CornerRadius(16),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            serverButton.Classes.Add("wChip");
            serverButton.Bind(Button.CommandProperty, new Binding("OpenServerCommand"));
            // The chip is removed from layout when HasServer is false, and is disabled but still
            // shown when IsInteractive is false.
            serverButton.Bind(Visual.IsVisibleProperty, new Binding("HasServer"));
            serverButton.Bind(InputElement.IsEnabledProperty, new Binding("IsInteractive"));
            AutomationProperties.SetName(serverButton, "Сменить сервер");
            root.Children.Add(serverButton);

            // A single-cell Panel overlays the server row and the check row; their bindings to
            // ShowServerCheck and to its negation keep only one visible.
            var serverPanel = new Panel();
            serverButton.Content = serverPanel;

            var serverRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The leading "!" is Avalonia's binding negation, so this row shows exactly when the
            // check row is hidden.
            serverRow.Bind(Visual.IsVisibleProperty, new Binding("!ShowServerCheck"));
            serverPanel.Children.Add(serverRow);

            // The icon and the spinner share this fixed square, so switching between them on
            // IsBusy does not shift the server name.
            var serverIconPanel = new Panel
            {
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            serverRow.Children.Add(serverIconPanel);

            var changeServerIcon = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            // If the geometry resource is missing or is not a Geometry, the icon keeps no Data and
            // draws nothing, while the rest of the chip still builds.
            if (FindStatic("ChangeServerIconGeometry") is Geometry changeServerGeometry)
                changeServerIcon.Data = changeServerGeometry;
            changeServerIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            changeServerIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsBusy"));
            serverIconPanel.Children.Add(changeServerIcon);

            var spinner = new MacSpinner
            {
                Width = 14,
                Height = 14
            };
            // Spinning and visibility follow the same flag, so the spinner only animates while it
            // is shown.
            spinner.Bind(MacSpinner.IsSpinningProperty, new Binding("IsBusy"));
            spinner.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
            spinner.Bind(MacSpinner.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            serverIconPanel.Children.Add(spinner);

            // Long server names are cut with an ellipsis at 150 units, which keeps the chip
            // narrower than the card.
            var serverName = new TextBlock
            {
                MaxWidth = 150,
                FontSize = 13,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            serverName.Bind(TextBlock.TextProperty, new Binding("HeadlineServer"));
            SetAppFont(serverName);
            serverName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            serverRow.Children.Add(serverName);

            var checkRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            checkRow.Bind(Visual.IsVisibleProperty, new Binding("ShowServerCheck"));
            serverPanel.Children.Add(checkRow);

            var checkIcon = new PathIcon
            {
                Width = 14,
                Height = 14,
                Foreground = accent
            };
            // The lookup happens once at build time, so a later change to this resource does not
            // update the icon.
            if (FindStatic("ServerChangeCheckGeometry") is Geometry checkGeometry)
                checkIcon.Data = checkGeometry;
            checkRow.Children.Add(checkIcon);

            var checkLabel = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                Foreground = accent,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label uses the shared accent brush set in the initializer, so it matches the
            // check icon rather than the theme text color.
            checkLabel.Bind(TextBlock.TextProperty, new Binding("LabelCheck"));
            SetAppFont(checkLabel);
            checkRow.Children.Add(checkLabel);

            return root;
        }

        /// <summary>
        /// Returns null when there is no running Application. Callers pattern-match the result, so
        /// null or a value of the wrong type is simply treated as absent.
        /// </summary>
        private static object? FindStatic(string key) => Application.Current?.FindResource(key);

        /// <summary>
        /// Reads the font once per call; text blocks created before a change to the AppFont
        /// resource keep the family they got.
        /// </summary>
        private static void SetAppFont(TextBlock textBlock)
        {
            if (FindStatic("AppFont") is FontFamily font)
                textBlock.FontFamily = font;
        }
    }
}
