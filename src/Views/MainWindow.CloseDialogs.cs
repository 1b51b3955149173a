/*
 * Builds two modal prompts in code for this window, plus static factories for brushes and an alert
 * page. Each prompt creates a borderless, fixed-size Window and draws its own title row with a ✕
 * button. Every button writes a captured local result and then closes the dialog. The method
 * awaits ShowDialog with this window as owner, so it resumes only after the dialog closes, then
 * maps the captured value to its return type. Nothing is shared between calls; each call builds a
 * fresh dialog and fresh controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using System.Threading.Tasks;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the user's choice between minimizing and quitting. A ✕ press leaves the choice
        /// unset, and the method then returns the enum's zero value rather than null, so callers
        /// cannot tell a dismissal from whichever member has that value.
        /// </summary>
        private async Task<CloseDialogResult> ShowCloseDialogAsync()
        {
            // SystemDecorations.None removes the native title bar and its close control, which is
            // why the title text and ✕ button are built by hand below.
            var dialog = new Window
            {
                Title = "TalriRia",
                Width = 450,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                ShowInTaskbar = false,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12)
            };

            // Captured by the click handlers. It stays null until a button sets it, and it is read
            // only after the await on ShowDialog completes.
            CloseDialogResult? result = null;

            // Auto sizes the first row to the title bar; * gives the content panel all remaining
            // height.
            var mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };

            // The * column stretches the title to fill the width, while the Auto column keeps the
            // ✕ button at its natural size against the right edge.
            var titleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(20, 15, 15, 0)
            };

            var titleBlock = new TextBlock
            {
                Text = "TalriRia",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleBlock, 0);
            titleGrid.Children.Add(titleBlock);

            var closeBtn = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 24,
                FontWeight = FontWeight.Light,
                Padding = new Thickness(8),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Sets result explicitly to null before closing, so a dismissal is always reported as
            // no choice.
            closeBtn.Click += delegate
            {
                result = null;
                dialog.Close();
            };
            Grid.SetColumn(closeBtn, 1);
            titleGrid.Children.Add(closeBtn);

            Grid.SetRow(titleGrid, 0);
            mainGrid.Children.Add(titleGrid);

            var contentPanel = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 25
            };

            var messageText = new TextBlock
            {
                Text = "Хотите закрыть приложение или свернуть в трей?",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            contentPanel.Children.Add(messageText);

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 15
            };

            // Two 170-wide buttons plus 15 spacing take 355 units. The 450-wide dialog less 20
            // margin on each side leaves 410, so both fit on one row without clipping.
            var minimizeBtn = new Button
            {
                Content = "Свернуть в трей",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FADC51")),
                Foreground = Brushes.Black,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Each handler assigns result before calling Close. The awaiting code resumes once the
            // dialog has closed, so the value is already in place when it is read.
            minimizeBtn.Click += delegate
            {
                result = CloseDialogResult.Minimize;
                dialog.Close();
            };
            buttonsPanel.Children.Add(minimizeBtn);

            var closeAppBtn = new Button
            {
                Content = "Закрыть",
                Width = 170,
                Height = 45,
                Background = Brushes.Black,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            closeAppBtn.Click += delegate
            {
                result = CloseDialogResult.Close;
                dialog.Close();
            };
            buttonsPanel.Children.Add(closeAppBtn);

            contentPanel.Children.Add(buttonsPanel);

            Grid.SetRow(contentPanel, 1);
            mainGrid.Children.Add(contentPanel);

            dialog.Content = mainGrid;

            // Modal to this window: input to the owner is blocked, and the method suspends here
            // until one of the handlers closes the dialog.
            await dialog.ShowDialog(this);
            // GetValueOrDefault turns null into default(CloseDialogResult), the enum's zero value.
            return result.GetValueOrDefault();
        }

        /// <summary>
        /// Returns true only when the user confirms leaving. The ✕ button, Отмена and any close
        /// that sets nothing all yield false.
        /// </summary>
        private async Task<bool> ShowLogoutWarningDialogAsync()
        {
            var dialog = new Window
            {
                Title = "Предупреждение",
                Width = 450,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                ShowInTaskbar = false,
                SystemDecorations = SystemDecorations.None,
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12)
            };

            // Three states are kept here, but the return collapses null and false into the same
            // answer.
            bool? result = null;

            var mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };

            var titleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(20, 15, 15, 0)
            };

            var titleBlock = new TextBlock
            {
                Text = "Предупреждение",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#FF5500"))
            };
            Grid.SetColumn(titleBlock, 0);
            titleGrid.Children.Add(titleBlock);

            var closeBtn = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 24,
                FontWeight = FontWeight.Light,
                Padding = new Thickness(8),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Treated exactly like the cancel button, so dismissing the prompt never confirms the
            // logout.
            closeBtn.Click += delegate
            {
                result = false;
                dialog.Close();
            };
            Grid.SetColumn(closeBtn, 1);
            titleGrid.Children.Add(closeBtn);

            Grid.SetRow(titleGrid, 0);
            mainGrid.Children.Add(titleGrid);

            var contentPanel = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 25
            };

            var messageText = new TextBlock
            {
                Text = "VPN сейчас подключен и будет отключен при выходе.\nВы уверены, что хотите выйти?",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            contentPanel.Children.Add(messageText);

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 15
            };

            var cancelBtn = new Button
            {
                Content = "Отмена",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FADC51")),
                Foreground = Brushes.Black,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            cancelBtn.Click += delegate
            {
                result = false;
                dialog.Close();
            };
            buttonsPanel.Children.Add(cancelBtn);

            var exitBtn = new Button
            {
                Content = "Выйти",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FF5500")),
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // The only path that sets true. It is the accent-coloured button, matching the title
            // colour above.
            exitBtn.Click += delegate
            {
                result = true;
                dialog.Close();
            };
            buttonsPanel.Children.Add(exitBtn);

            contentPanel.Children.Add(buttonsPanel);

            Grid.SetRow(contentPanel, 1);
            mainGrid.Children.Add(contentPanel);

            dialog.Content = mainGrid;

            await dialog.ShowDialog(this);
            // Comparing with true maps both null and false to false without needing
            // GetValueOrDefault.
            return result == true;
        }

        /// <summary>
        /// Static factories for objects that are created on demand rather than declared in markup.
        /// Each call returns new instances; nothing is cached.
        /// </summary>
        private static class DeferredXamlContent
        {
            /// <summary>
            /// Entries are told apart only by position, so reordering the array changes which brush
            /// a caller gets at a given index. Eight-digit codes are parsed as alpha then red,
            /// green and blue, so entries whose first pair is below FF are partly transparent.
            /// </summary>
            public static IBrush[] CreateResourceBrushes() => new IBrush[]
            {
                new SolidColorBrush(Color.Parse("#EBFFFFFF")),
                new SolidColorBrush(Color.Parse("#FFEAEAEA")),
                new SolidColorBrush(Color.Parse("#FF1A1A1A")),
                new SolidColorBrush(Color.Parse("#FFE4E4E4")),
                new SolidColorBrush(Color.Parse("#FF8E8E93")),
                new SolidColorBrush(Color.Parse("#F7141416")),
                new SolidColorBrush(Color.Parse("#FF3A3A3A")),
                new SolidColorBrush(Color.Parse("#FFFADC51")),
                new SolidColorBrush(Color.Parse("#FF454545")),
                new SolidColorBrush(Color.Parse("#99FFFFFF"))
            };

            /// <summary>
            /// Returns a page whose data context follows whatever element it is placed under,
            /// instead of one fixed at creation.
            /// </summary>
            public static AlertUpdatePage CreateAlertUpdatePage()
            {
                var page = new AlertUpdatePage();
                // A Binding with no path yields its source object itself. For DataContextProperty,
                // Avalonia takes that source from the parent's data context, so the page mirrors
                // its parent's data and picks up later changes to it.
                page.Bind(StyledElement.DataContextProperty, new Binding());
                return page;
            }
        }
    }
}
