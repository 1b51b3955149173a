/*
 * Code-behind for the settings page that links view-model requests to visual effects. When the
 * DataContext changes, it moves its focus-request subscription to the new MainViewModel. Each
 * request posts a scroll to the widget row and then a pulse on the UI dispatcher. Pulse drives a
 * scale transform and opacity through Animate, a stopwatch-timed frame loop.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TalriRia.Converters;
using TalriRia.ViewModels;

namespace TalriRia.Views
{
    public partial class SettingsPage : UserControl
    {
        private MainViewModel? _vm;
        public SettingsPage()
        {
            InitializeComponent();

            if (AppleSfIcons.IsActive) Classes.Add("sfIcons");

            // Tunnel routing runs this handler before the switch's own press handling, so marking
            // the event handled stops it from toggling itself.
            SmartModeToggle.AddHandler(PointerPressedEvent,
                OnSmartModeTogglePressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);

            DataContextChanged += (_, _) =>
            {
                // Detaching from the previous view model first means an old view model can no
                // longer trigger pulses on this page.
                if (_vm != null) _vm.DesktopWidgetRowFocusRequested -= FocusDesktopWidgetRow;
                _vm = DataContext as MainViewModel;
                if (_vm != null) _vm.DesktopWidgetRowFocusRequested += FocusDesktopWidgetRow;
            };
        }

        private void FocusDesktopWidgetRow()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    RowDesktopWidget.BringIntoView();
                    // Waits briefly after scrolling before the pulse starts.
                    await Task.Delay(250);
                    await Pulse(1);
                }
                catch { }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Cubic ease-out, for example p = 0.5 gives 1 - 0.125 = 0.875.
        /// </summary>
        private static double EaseOut(double p) => 1 - Math.Pow(1 - p, 3);

        private async Task Pulse(int waves)
        {
            var st = new ScaleTransform();
            WidgetPulse.RenderTransform = st;
            for (var i = 0; i < waves; i++)
            {
                await Animate(900, p =>
                {
                    var e = EaseOut(p);
                    // At p = 1 the scale reaches 1.55 horizontally and 1.75 vertically, while
                    // opacity falls linearly from 0.9 to 0.
                    st.ScaleX = 1 + 0.55 * e;
                    st.ScaleY = 1 + 0.75 * e;
                    WidgetPulse.Opacity = 0.9 * (1 - p);
                });
                await Task.Delay(150);
            }
            WidgetPulse.Opacity = 0;
        }

        private static async Task Animate(int ms, Action<double> frame)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Clamping guarantees the last frame gets exactly p = 1. At 450 ms of 900, p is
                // 0.5.
                var p = Math.Min(1, sw.Elapsed.TotalMilliseconds / ms);
                frame(p);
                if (p >= 1) break;
                await Task.Delay(16);
            }
        }

        private void OnSmartModeTogglePressed(object? sender, PointerPressedEventArgs e)
        {
            // The press is consumed even when no MainViewModel is attached, so the switch never
            // changes on its own.
            e.Handled = true;
            if (DataContext is MainViewModel vm)
                vm.RequestSmartModeToggle(!vm.IsSmartModeEnabled);
        }
    }
}
