/*
 * Derives the tray menu's display values from a MainViewModel's connection flags: the on state,
 * whether toggling is allowed, the state word and status line, the state brush and the hint text.
 * The constructor subscribes to the view model's PropertyChanged. OnVmChanged passes on only four
 * flags and moves the work to the UI thread, where RaiseAll tells bindings that every property
 * changed. After Dispose the reference is null, so every property reports off and not toggleable.
 */
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.ViewModels;
using System;
using System.ComponentModel;

namespace TalriRia.Views
{
    /// <summary>
    /// View+ViewModel состояния для окна треев.
    ///
    /// Получает ссылку на MainViewModel; подписывается на его PropertyChanged
    /// (на какие именно свойства — конечно, фильтруем).
    /// </summary>
    public sealed class TrayMenuModel : ObservableObject, IDisposable
    {
        private MainViewModel? _vm;

        public TrayMenuModel(MainViewModel vm)
        {
            _vm = vm;
            // This subscription keeps the model reachable from vm until Dispose removes it.
            vm.PropertyChanged += OnVmChanged;
        }

        public bool IsOn => _vm?.IsConnected == true && _vm?.IsDisconnecting != true;
        public bool CanToggle => _vm?.IsMainBtnEnabled == true;

        private bool IsDisconnecting => _vm?.IsDisconnecting == true;
        /// <summary>
        /// Disconnecting outranks connecting, so when both flags are set the menu shows the
        /// disconnecting state.
        /// </summary>
        private bool IsConnecting => _vm?.IsConnecting == true && !IsDisconnecting;

        /// <summary>
        /// The order of checks decides overlaps: IsConnected and IsDisconnecting both true yields
        /// "отключается…", not "включён".
        /// </summary>
        public string StateWord => IsDisconnecting ? "отключается…"
                                 : IsConnecting    ? "подключается…"
                                 : IsOn            ? "включён"
                                                   : "выключен";

        public string StatusLine => "VPN " + StateWord;

        private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#34C759"));
        private static readonly IBrush Grey  = new SolidColorBrush(Color.Parse("#AEAEB2"));

        public IBrush StateBrush => IsOn ? Green : Grey;

        private static readonly IBrush GreyBanner = new SolidColorBrush(Color.Parse("#1A8E8E93"));

        /// <summary>
        /// Фон подключения-баннера (полупрозрачный fill, без яркого stroke).
        /// </summary>
        public IBrush BannerBrush => GreyBanner;

        public string  HeroSub     => IsDisconnecting ? "Подождите пару секунд"
                                    : IsConnecting    ? "Подождите пару секунд"
                                    : !IsOn          ? "Нажмите, чтобы включить"
                                    : "";
        /// <summary>
        /// HeroSub is empty only when the connection is on and idle, so this is false only then.
        /// </summary>
        public bool HasHeroSub => HeroSub.Length > 0;

        /// <summary>
        /// Реэмит PropertyChanged(всё) на свойства, зависящие от входных флагов
        /// MainViewModel.
        /// </summary>
        private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is not nameof(MainViewModel.IsConnected)
                                  and not nameof(MainViewModel.IsConnecting)
                                  and not nameof(MainViewModel.IsDisconnecting)
                                  and not nameof(MainViewModel.IsMainBtnEnabled))
                return;

            // Changes raised on another thread are posted to the UI thread, because bindings must
            // be notified there.
            if (Dispatcher.UIThread.CheckAccess()) RaiseAll();
            else Dispatcher.UIThread.Post(RaiseAll);
        }

        private void RaiseAll()
        {
            // A refresh posted before Dispose can run after it, and this check drops it.
            if (_vm == null) return;
            // An empty property name tells bindings that every property changed.
            OnPropertyChanged(string.Empty);
        }

        public void Dispose()
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = null;
        }
    }
}
