using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using Avalonia;
#pragma warning disable CA1416 // Проверка на совместимость платформы

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task<CloseDialogResult> ShowMinimizeOrCloseDialog()
        {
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

            CloseDialogResult? result = null;

            var mainGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            // Верхняя панель с заголовком и крестиком
            var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(20, 15, 15, 0) };

            var titleText = new TextBlock
            {
                Text = "TalriRia",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(titleText, 0);
            topGrid.Children.Add(titleText);

            var closeButton = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                FontSize = 24,
                FontWeight = FontWeight.Light,
                Padding = new Avalonia.Thickness(8),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            closeButton.Click += (s, e) =>
            {
                result = null;
                dialog.Close();
            };
            Grid.SetColumn(closeButton, 1);
            topGrid.Children.Add(closeButton);

            Grid.SetRow(topGrid, 0);
            mainGrid.Children.Add(topGrid);

            // Содержимое
            var stackPanel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 25
            };

            var textBlock = new TextBlock
            {
                Text = "Хотите закрыть приложение или свернуть в трей?",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                Margin = new Avalonia.Thickness(0, 10, 0, 0)
            };
            stackPanel.Children.Add(textBlock);

            var buttonPanel = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 15
            };

            var minimizeButton = new Button
            {
                Content = "Свернуть в трей",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FADC51")),
                Foreground = Brushes.Black,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Avalonia.Thickness(0),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            minimizeButton.Click += (s, e) =>
            {
                result = CloseDialogResult.Minimize;
                dialog.Close();
            };
            buttonPanel.Children.Add(minimizeButton);

            var closeAppButton = new Button
            {
                Content = "Закрыть",
                Width = 170,
                Height = 45,
                Background = Brushes.Black,
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Avalonia.Thickness(0),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            closeAppButton.Click += (s, e) =>
            {
                result = CloseDialogResult.Close;
                dialog.Close();
            };
            buttonPanel.Children.Add(closeAppButton);

            stackPanel.Children.Add(buttonPanel);
            Grid.SetRow(stackPanel, 1);
            mainGrid.Children.Add(stackPanel);

            dialog.Content = mainGrid;
            await dialog.ShowDialog(this);

            return result ?? default;
        }

        // Диалог подтверждения выхода при подключённом VPN.
        private async System.Threading.Tasks.Task<bool> ConfirmExitWithActiveVpn()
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

            bool? result = null;

            var mainGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

            // Верхняя панель с заголовком и крестиком
            var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(20, 15, 15, 0) };

            var titleText = new TextBlock
            {
                Text = "Предупреждение",
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.Parse("#FF5500"))
            };
            Grid.SetColumn(titleText, 0);
            topGrid.Children.Add(titleText);

            var closeButton = new Button
            {
                Content = "✕",
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                FontSize = 24,
                FontWeight = FontWeight.Light,
                Padding = new Avalonia.Thickness(8),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            closeButton.Click += (s, e) =>
            {
                result = false;
                dialog.Close();
            };
            Grid.SetColumn(closeButton, 1);
            topGrid.Children.Add(closeButton);

            Grid.SetRow(topGrid, 0);
            mainGrid.Children.Add(topGrid);

            // Содержимое
            var stackPanel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 25
            };

            var textBlock = new TextBlock
            {
                Text = "VPN сейчас подключен и будет отключен при выходе.\nВы уверены, что хотите выйти?",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                Margin = new Avalonia.Thickness(0, 10, 0, 0)
            };
            stackPanel.Children.Add(textBlock);

            var buttonPanel = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 15
            };

            var cancelButton = new Button
            {
                Content = "Отмена",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FADC51")),
                Foreground = Brushes.Black,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Avalonia.Thickness(0),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            cancelButton.Click += (s, e) =>
            {
                result = false;
                dialog.Close();
            };
            buttonPanel.Children.Add(cancelButton);

            var confirmButton = new Button
            {
                Content = "Выйти",
                Width = 170,
                Height = 45,
                Background = new SolidColorBrush(Color.Parse("#FF5500")),
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Avalonia.Thickness(0),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
            };
            confirmButton.Click += (s, e) =>
            {
                result = true;
                dialog.Close();
            };
            buttonPanel.Children.Add(confirmButton);

            stackPanel.Children.Add(buttonPanel);
            Grid.SetRow(stackPanel, 1);
            mainGrid.Children.Add(stackPanel);

            dialog.Content = mainGrid;
            await dialog.ShowDialog(this);

            return result ?? false;
        }

        // Ресурсы окна, создаваемые по первому обращению.
        private static class DeferredResources
        {
            public static object TranslucentWhiteBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(3959422975) };
            }
            public static object LightGrayBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4293585642) };
            }
            public static object NearBlackBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4279900698) };
            }
            public static object SoftGrayBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4293190884) };
            }
            public static object MutedGrayBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4287532691) };
            }
            public static object TranslucentDarkBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4145288214) };
            }
            public static object CharcoalBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4282006074) };
            }
            public static object AccentYellowBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4294630481) };
            }
            public static object DimGrayBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(4282729797) };
            }
            public static object FaintWhiteBrush(global::System.IServiceProvider sp)
            {
                return new SolidColorBrush() { Color = Color.FromUInt32(2583691263) };
            }
            public static object AlertPage(global::System.IServiceProvider sp)
            {
                var page = new global::TalriRia.Views.AlertUpdatePage();
                page.BeginInit();
                page.Bind(StyledElement.DataContextProperty, new Binding());
                page.EndInit();
                return page;
            }
        }
    }
}
