/*
 * Shows a debug view of where network traffic goes, split between a direct route and a route
 * through a server, by polling injected callbacks once per second. Each poll sends an action
 * string to the traffic callback and reads status. Both results go into TrafficMonitorModel, and
 * then the banner and the body for the current view (cards, columns or feed) are rebuilt from that
 * model. Polls are serialized by a busy flag, and a reset request sets a pending flag that the
 * next poll consumes. Closing the window stops the timer and sends "stop". The chosen view and the
 * expanded-details state are static, so they carry over to the next window opened in the same
 * process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TalriRia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Interactivity;

namespace TalriRia.Views
{
    public sealed class TrafficMonitorWindow : Window
    {
        /// <summary>
        /// Static, so the expanded or collapsed details state is shared by all instances and
        /// survives closing and reopening the window.
        /// </summary>
        private static bool s_detailsOpen;
        /// <summary>
        /// Static like s_detailsOpen, so a new window starts in the last chosen view.
        /// RebuildSwitcher and RenderBody both read it.
        /// </summary>
        private static View s_view = View.Cards;

        /// <summary>
        /// Called with "start", "get" or "reset" from PollAsync and with "stop" on close. The
        /// returned snapshot goes to the model, and when it is a JSON object it also goes to the
        /// copy button.
        /// </summary>
        private readonly Func<string, Task<JsonElement?>> _traffic;
        private readonly Func<Task<JsonElement?>> _status;
        /// <summary>
        /// Read again on every poll, failed ones included, so the model always receives the current
        /// connection state.
        /// </summary>
        private readonly Func<bool> _isConnected;
        private readonly TrafficMonitorModel _model = new TrafficMonitorModel();
        /// <summary>
        /// A dispatcher timer raises Tick on the UI thread, so the poll and render calls touch
        /// controls safely. It is started only after the first poll in Opened.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Guards PollAsync against overlap. A tick or click that arrives while an earlier poll is
        /// still awaiting is dropped, not queued.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Only suppresses timer-driven polls. The reset button still polls while paused.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// Set in Closed and checked by PollAsync and Opened, so no poll runs and the timer is not
        /// started after the window has closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Survives a skipped poll: if reset is clicked while a poll is busy, the flag stays set
        /// and the next tick sends "reset".
        /// </summary>
        private bool _pendingReset;
        /// <summary>
        /// Raw text of the last object snapshot. A failed poll empties it, and the copy button then
        /// does nothing.
        /// </summary>
        private string _lastJson = "";

        /// <summary>
        /// Kept as one control; RenderBanner replaces its colors and child on every render.
        /// </summary>
        private readonly Border _banner = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 14) };
        private readonly StackPanel _body = new StackPanel { Spacing = 10 };
        private readonly StackPanel _switcher = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        /// <summary>
        /// Held in a field so the click handler can swap its caption between the pause and resume
        /// texts.
        /// </summary>
        private readonly Button _pauseButton = FooterButton("Пауза");

        public TrafficMonitorWindow(
            Func<string, Task<JsonElement?>> traffic,
            Func<Task<JsonElement?>> status,
            Func<bool> isConnected)
        {
            _traffic = traffic;
            _status = status;
            _isConnected = isConnected;

            Title = "Откуда идёт трафик · DEBUG";
            Width = 600;
            Height = 780;
            MinWidth = 460;
            MinHeight = 420;
            Background = new SolidColorBrush(BgColor);
            RequestedThemeVariant = ThemeVariant.Dark;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The title takes the star column and the view switcher sits in the auto-sized right
            // column.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(Label("Откуда идёт трафик", 18, TextColor, FontWeight.SemiBold));

            var switcherHost = new Border
            {
                Background = new SolidColorBrush(CardColor),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(3),
                Child = _switcher,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(switcherHost, 1);
            header.Children.Add(switcherHost);
            // Fills the switcher now so the buttons exist before the first poll returns.
            RebuildSwitcher();

            var resetButton = FooterButton("Сброс");
            // The flag is set before polling so the poll computes "reset". If a poll is already in
            // flight, this call returns at once and the next tick consumes the flag.
            resetButton.Click += async (_, _) => { _pendingReset = true; await PollAsync(); };
            _pauseButton.Click += (_, _) =>
            {
                // The timer keeps running; its handler just skips PollAsync while paused.
                _paused = !_paused;
                _pauseButton.Content = _paused ? "Продолжить" : "Пауза";
            };
            var copyButton = FooterButton("Копировать JSON");
            copyButton.Click += async (_, _) =>
            {
                // The clipboard comes from the hosting TopLevel and may be null. Nothing is copied
                // until some poll has stored an object snapshot.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null && _lastJson.Length > 0)
                {
                    await clipboard.SetTextAsync(_lastJson);
                }
            };

            var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
            footer.Children.Add(_pauseButton);
            footer.Children.Add(resetButton);
            footer.Children.Add(copyButton);

            // Rows from top to bottom: header, banner, scrolling body that takes the remaining
            // height, footer.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(16, 14, 16, 8) };
            root.Children.Add(header);

            _banner.Margin = new Thickness(0, 14, 0, 12);
            Grid.SetRow(_banner, 1);
            root.Children.Add(_banner);

            // With horizontal scrolling disabled, the body is measured to the window width, so
            // trimmed and wrapped text in cards actually takes effect.
            var scroll = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);

            footer.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            Content = root;

            // Draws the banner from the model's initial state so the window is not blank before
            // the first poll returns.
            RenderBanner();

            // The busy check inside PollAsync stops a tick from starting a second poll if the
            // previous one outlasts the one-second interval.
            _timer.Tick += async (_, _) => { if (!_paused) await PollAsync(); };
            // The first poll runs right away on open. The timer starts only after it finishes, and
            // not at all if the window was closed while that poll was awaiting.
            Opened += async (_, _) => { await PollAsync(); if (!_closed) _timer.Start(); };
            Closed += (_, _) =>
            {
                _closed = true;
                _timer.Stop();
                // The task is discarded: the service is told to stop, but the result is neither
                // awaited nor observed.
                _ = _traffic("stop");
            };
        }

        /// <summary>
        /// Chooses the action, fetches the snapshot and then the status, updates the model and
        /// re-renders. Any exception from the callbacks is logged and turned into an empty model
        /// update, so it never reaches the timer or a click handler.
        /// </summary>
        private async Task PollAsync()
        {
            if (_busy || _closed) return;
            _busy = true;

            // Example: the first poll finds AccountingOn false and sends "start". Later polls send
            // "get" once the model reports accounting is on. A pending reset overrides both.
            var action = _pendingReset ? "reset" : (_model.AccountingOn ? "get" : "start");
            // For "start" and "reset", the local model is cleared before the new snapshot arrives,
            // so old totals are not mixed into fresh counters.
            if (action != "get") _model.Reset();
            _pendingReset = false;

            try
            {
                JsonElement? snap;
                try
                {
                    snap = await _traffic(action);
                    var status = await _status();
                    // The pattern only accepts an object. A null or non-object result leaves the
                    // previous _lastJson in place, although the model still receives that result.
                    if (snap is { ValueKind: JsonValueKind.Object } v)
                    {
                        _lastJson = v.GetRawText();
                    }
                    _model.Update(snap, status, _isConnected());
                }
                catch (Exception ex)
                {
                    // A failure still updates the model, with nulls, so the banner and body show
                    // the loss of data instead of stale numbers.
                    _model.Update(null, null, _isConnected());
                    _lastJson = "";
                    FileLogger.Instance.LogWarning("TrafficMonitor", "poll failed: " + ex.Message);
                }
            }
            finally
            {
                // Cleared in finally, so nothing thrown in the try block can leave _busy set and
                // block all later polls.
                _busy = false;
            }

            // Rendering follows every poll that got past the busy check, whether it succeeded or
            // failed.
            RenderBanner();
            RenderBody();
        }

        /// <summary>
        /// Recreates all three buttons instead of restyling them, so the selected styling always
        /// follows s_view. A click switches the view and re-renders from current model data without
        /// a new poll.
        /// </summary>
        private void RebuildSwitcher()
        {
            _switcher.Children.Clear();
            // The array order sets the button order from left to right.
            foreach (var (view, title) in new[] { (View.Cards, "Карточки"), (View.Columns, "Колонки"), (View.Feed, "Лента") })
            {
                var selected = view == s_view;
                var button = new Button
                {
                    Content = title,
                    FontSize = 12.5,
                    FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = new SolidColorBrush(selected ? TextColor : MutedColor),
                    Background = new SolidColorBrush(selected ? Color.Parse("#3A3A3C") : Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 5)
                };
                button.Click += (_, _) =>
                {
                    // The deconstructed view is a fresh variable in each foreach iteration, so
                    // each handler captures its own button's value.
                    s_view = view;
                    RebuildSwitcher();
                    RenderBody();
                };
                _switcher.Children.Add(button);
            }
        }

        private void RenderBanner()
        {
            var health = _model.Health;
            // Levels other than the three named ones fall through to red.
            var color = health.Level switch
            {
                MonitorHealthLevel.Ok => GreenColor,
                MonitorHealthLevel.Waiting => BlueColor,
                MonitorHealthLevel.Warning => OrangeColor,
                _ => RedColor
            };

            // Same hue at two alphas: a faint fill (36) and a stronger border (85); see Tint.
            _banner.Background = new SolidColorBrush(Tint(color, 36));
            _banner.BorderBrush = new SolidColorBrush(Tint(color, 85));
            _banner.BorderThickness = new Thickness(1);

            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            titleRow.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var title = Label(health.Title, 17, TextColor, FontWeight.SemiBold);
            Grid.SetColumn(title, 1);
            titleRow.Children.Add(title);

            // The list starts with the mode name, then adds the fallback mode and the duration
            // when present.
            var modeParts = new List<string> { _model.ModeName };
            if (_model.FallbackMode.Length > 0)
            {
                modeParts.Add("запасной: " + _model.FallbackMode);
            }
            modeParts.Add(_model.Duration);
            // Empty parts are dropped before joining, so no doubled separators appear. Example:
            // mode "A", no fallback and duration "B" give "A · B".
            var mode = Label(string.Join(" · ", modeParts.Where(x => x.Length > 0)), 12, MutedColor);
            mode.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mode, 2);
            titleRow.Children.Add(mode);

            var stack = new StackPanel { Spacing = 6 };
            stack.Children.Add(titleRow);
            if (health.Detail.Length > 0)
            {
                var detail = Label(health.Detail, 12.5, Color.Parse("#C7C7CC"));
                detail.TextWrapping = TextWrapping.Wrap;
                detail.Margin = new Thickness(20, 0, 0, 0);
                stack.Children.Add(detail);
            }
            // The per-route amounts and the share bar appear only once some downloaded bytes have
            // been counted.
            if (_model.DirectDown + _model.VpnDown > 0)
            {
                var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(20, 6, 0, 0) };
                dots.Children.Add(Dot("Напрямую " + TrafficMonitorModel.FormatAmount(_model.DirectDown, _model.DirectRate), GreenColor));
                dots.Children.Add(Dot("Через сервер " + TrafficMonitorModel.FormatAmount(_model.VpnDown, _model.VpnRate), OrangeColor));
                stack.Children.Add(dots);
                var bar = ShareBar(_model.DirectDown, _model.VpnDown, 4);
                bar.Margin = new Thickness(20, 2, 0, 0);
                stack.Children.Add(bar);
            }

            _banner.Child = stack;
        }

        /// <summary>
        /// Clears the body and rebuilds it for s_view. Feed is the default branch, so any value
        /// other than Cards or Columns renders the feed.
        /// </summary>
        private void RenderBody()
        {
            _body.Children.Clear();
            switch (s_view)
            {
                case View.Cards: RenderCards(); break;
                case View.Columns: RenderColumns(); break;
                default: RenderFeed(); break;
            }
        }

        /// <summary>
        /// One card per model service, in the model's order, with the details card appended last.
        /// </summary>
        private void RenderCards()
        {
            foreach (var svc in _model.Services)
            {
                // The catch-all "other" service is hidden while idle; other idle services still
                // get a card.
                if (svc.Key == "other" && svc.Path == ServicePath.Idle) continue;
                var color = PathColor(svc.Path);

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto") };
                grid.Children.Add(Label(svc.Name, 15, TextColor, FontWeight.SemiBold));

                var pill = Pill(TrafficMonitorModel.PathTitle(svc.Path), color);
                Grid.SetColumn(pill, 1);
                grid.Children.Add(pill);

                var sub = Label(ServiceSubline(svc), 12, MutedColor);
                sub.TextTrimming = TextTrimming.CharacterEllipsis;
                sub.Margin = new Thickness(0, 4, 8, 0);
                Grid.SetRow(sub, 1);
                grid.Children.Add(sub);

                // Idle services show no amount. The others show combined bytes and combined rate
                // across both routes.
                var total = Label(svc.Path == ServicePath.Idle ? "" : TrafficMonitorModel.FormatAmount(svc.DirectDown + svc.VpnDown, svc.DirectRate + svc.VpnRate), 12, MutedColor);
                total.Margin = new Thickness(0, 4, 2, 0);
                total.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetRow(total, 1);
                Grid.SetColumn(total, 1);
                grid.Children.Add(total);

                // The bar row is added only when there is something to split.
                if (svc.DirectDown + svc.VpnDown > 0)
                {
                    var bar = ShareBar(svc.DirectDown, svc.VpnDown, 3);
                    bar.Margin = new Thickness(0, 10, 0, 0);
                    Grid.SetRow(bar, 2);
                    Grid.SetColumnSpan(bar, 2);
                    grid.Children.Add(bar);
                }

                _body.Children.Add(Card(grid));
            }

            _body.Children.Add(Details());
        }

        private void RenderColumns()
        {
            // The middle column is a fixed 10-pixel gutter; the two route columns share the rest
            // equally.
            var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
            columns.Children.Add(Column("НАПРЯМУЮ", GreenColor, _model.DirectRate, _model.DirectDown, direct: true));
            var vpn = Column("ЧЕРЕЗ СЕРВЕР", OrangeColor, _model.VpnRate, _model.VpnDown, direct: false);
            Grid.SetColumn(vpn, 2);
            columns.Children.Add(vpn);
            _body.Children.Add(columns);
            _body.Children.Add(Details());
        }

        /// <summary>
        /// Builds one route column: the route total and current rate at the top, then one block for
        /// each service with nonzero bytes on this route. The direct flag selects which per-service
        /// byte, rate and reason fields are read.
        /// </summary>
        private Control Column(string title, Color color, double rate, ulong total, bool direct)
        {
            var stack = new StackPanel { Spacing = 10 };
            var header = Label(title, 11, color, FontWeight.Bold);
            header.LetterSpacing = 0.8;
            stack.Children.Add(header);
            stack.Children.Add(Label(TrafficMonitorModel.FormatBytes(total), 22, TextColor, FontWeight.SemiBold));
            stack.Children.Add(Label(rate > 0 ? "сейчас " + TrafficMonitorModel.FormatRate(rate) : "сейчас тихо", 12, MutedColor));

            var any = false;
            foreach (var svc in _model.Services)
            {
                var value = direct ? svc.DirectDown : svc.VpnDown;
                if (value == 0) continue;
                any = true;
                var block = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                row.Children.Add(Label(svc.Name, 14, TextColor, FontWeight.SemiBold));
                var amount = Label(TrafficMonitorModel.FormatAmount(value, direct ? svc.DirectRate : svc.VpnRate), 12, MutedColor);
                amount.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(amount, 1);
                row.Children.Add(amount);
                block.Children.Add(row);

                // The direct column describes bypass methods, while the server column shows the
                // service's reason in orange.
                var reason = direct ? DirectMethods(svc) : svc.Reason;
                if (reason.Length > 0)
                {
                    var line = Label(reason, 11.5, direct ? MutedColor : OrangeColor);
                    line.TextTrimming = TextTrimming.CharacterEllipsis;
                    block.Children.Add(line);
                }
                // Lists the top three hosts for this service on this route, excluding noise and
                // merging repeated entries for one host name. The 0UL seed is needed because LINQ
                // Sum has no ulong overload. Example: entries a 100, a 50 and b 120 give a 150,
                // then b 120.
                foreach (var host in _model.Hosts
                    .Where(h => h.Service == svc.Key && h.Direct == direct && !h.Noise)
                    .GroupBy(h => h.Host)
                    .Select(g => (Host: g.Key, Down: g.Aggregate(0UL, (a, h) => a + h.Down)))
                    .OrderByDescending(x => x.Down)
                    .Take(3))
                {
                    var hostLine = Label(host.Host + " · " + TrafficMonitorModel.FormatBytes(host.Down), 11, Color.Parse("#636366"));
                    hostLine.TextTrimming = TextTrimming.CharacterEllipsis;
                    block.Children.Add(hostLine);
                }
                stack.Children.Add(block);
            }
            // Placeholder when no service has bytes on this route.
            if (!any)
            {
                stack.Children.Add(Label("пока пусто", 12, MutedColor));
            }

            return Card(stack);
        }

        private void RenderFeed()
        {
            // Newest first: entries with negative AgoMs are left out, and the rest are sorted by
            // ascending AgoMs and capped at 40 rows.
            var hosts = _model.Hosts.Where(h => h.AgoMs >= 0 && !h.Noise).OrderBy(h => h.AgoMs).Take(40).ToList();
            var feed = new StackPanel { Spacing = 0 };
            if (hosts.Count == 0)
            {
                feed.Children.Add(Label("Соединений пока нет", 12.5, MutedColor));
            }
            for (var i = 0; i < hosts.Count; i++)
            {
                var h = hosts[i];
                // Color priority is dead (red), then plain direct (muted), then direct (green),
                // else orange. The same color is reused for the how-line below.
                var color = h.Dead ? RedColor : TrafficMonitorModel.IsPlainDirect(h) ? MutedColor : (h.Direct ? GreenColor : OrangeColor);
                // A fixed 92-pixel service-name column keeps host names aligned across rows.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,92,*,Auto"), Margin = new Thickness(0, 8) };
                grid.Children.Add(new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(color),
                    Margin = new Thickness(0, 6, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                });
                var name = Label(TrafficMonitorModel.ServiceTitle(h.Service), 13, TextColor, FontWeight.SemiBold);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(name, 1);
                grid.Children.Add(name);

                var host = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 8, 0) };
                var hostName = Label(h.Host, 13, Color.Parse("#D1D1D6"));
                hostName.TextTrimming = TextTrimming.CharacterEllipsis;
                host.Children.Add(hostName);
                var how = Label(HostHow(h), 11.5, color);
                how.TextTrimming = TextTrimming.CharacterEllipsis;
                host.Children.Add(how);
                Grid.SetColumn(host, 2);
                grid.Children.Add(host);

                var trail = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
                // Under one second reads as "now"; otherwise the formatted duration is followed by
                // "ago".
                var ago = Label(h.AgoMs < 1000 ? "сейчас" : TrafficMonitorModel.FormatDuration(h.AgoMs) + " назад", 11.5, MutedColor);
                ago.HorizontalAlignment = HorizontalAlignment.Right;
                trail.Children.Add(ago);
                var size = Label(TrafficMonitorModel.FormatBytes(h.Down), 11.5, MutedColor);
                size.HorizontalAlignment = HorizontalAlignment.Right;
                trail.Children.Add(size);
                Grid.SetColumn(trail, 3);
                grid.Children.Add(trail);

                feed.Children.Add(grid);
                // Separators go between rows only, never after the last one.
                if (i < hosts.Count - 1)
                {
                    feed.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#2C2C2E")) });
                }
            }
            _body.Children.Add(Card(feed));
        }

        /// <summary>
        /// Collapsible card. The details content is built on every render, but it is attached only
        /// when s_detailsOpen is true.
        /// </summary>
        private Control Details()
        {
            var details = new StackPanel { Spacing = 12, Margin = new Thickness(0, 8, 0, 0) };

            if (_model.EngineCounters.Count > 0)
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var row = 0;
                foreach (var (key, value) in _model.EngineCounters)
                {
                    // One auto-height row per counter keeps each key and its value on the same
                    // grid row.
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    var k = Label(key, 12.5, MutedColor);
                    k.Margin = new Thickness(0, 3);
                    Grid.SetRow(k, row);
                    grid.Children.Add(k);
                    // An empty counter value shows as a dash so its row is not blank.
                    var v = Label(value.Length > 0 ? value : "—", 12.5, TextColor);
                    v.Margin = new Thickness(0, 3);
                    v.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetRow(v, row);
                    Grid.SetColumn(v, 1);
                    grid.Children.Add(v);
                    row++;
                }
                details.Children.Add(grid);
            }
            else
            {
                details.Children.Add(Label("Счётчиков движка нет: служба не прислала блок desync.", 12.5, MutedColor));
            }

            // The fifteen largest non-noise hosts by downloaded bytes, across all services and
            // both routes.
            var hosts = _model.Hosts.Where(h => !h.Noise).OrderByDescending(h => h.Down).Take(15).ToList();
            if (hosts.Count > 0)
            {
                var header = Label("КРУПНЕЙШИЕ УЗЛЫ", 11, MutedColor, FontWeight.Bold);
                header.LetterSpacing = 0.8;
                details.Children.Add(header);
                foreach (var h in hosts)
                {
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    var left = Label(h.Host + "  " + h.Ip, 12, Color.Parse("#D1D1D6"));
                    left.TextTrimming = TextTrimming.CharacterEllipsis;
                    grid.Children.Add(left);
                    // Text priority is dead, QUIC, direct, server. The color only tells dead,
                    // direct and server apart, so a QUIC host takes green or orange from its
                    // Direct flag.
                    var right = Label((h.Dead ? "мёртвый" : h.Quic ? "QUIC" : h.Direct ? "напрямую" : "сервер") + " · " + TrafficMonitorModel.FormatBytes(h.Down), 12,
                        h.Dead ? RedColor : (h.Direct ? GreenColor : OrangeColor));
                    Grid.SetColumn(right, 1);
                    grid.Children.Add(right);
                    details.Children.Add(grid);
                }
            }

            var toggle = Label(s_detailsOpen ? "Скрыть" : "Показать", 12.5, BlueColor);
            var toggleBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            toggleBar.Children.Add(Label("Подробнее: счётчики движка и узлы", 13, MutedColor));
            Grid.SetColumn(toggle, 1);
            toggleBar.Children.Add(toggle);
            var button = new Button
            {
                Content = toggleBar,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            // Toggling re-renders only the body from current model data. The static flag keeps the
            // choice for later renders and later windows.
            button.Click += (_, _) => { s_detailsOpen = !s_detailsOpen; RenderBody(); };

            var wrap = new StackPanel();
            wrap.Children.Add(button);
            if (s_detailsOpen)
            {
                wrap.Children.Add(details);
            }
            return Card(wrap);
        }

        /// <summary>
        /// Idle and Server get fixed or reason text, and Mixed shows the direct percentage. Direct
        /// and any other path fall to the default, which lists bypass methods.
        /// </summary>
        private static string ServiceSubline(ServiceView svc)
        {
            switch (svc.Path)
            {
                case ServicePath.Idle:
                    return "нет трафика — откройте сервис";
                case ServicePath.Server:
                    return svc.Reason.Length > 0 ? svc.Reason : "причина не указана";
                case ServicePath.Mixed:
                    // The catch-all service gets a fixed sentence instead of a percentage.
                    if (svc.Key == "other")
                    {
                        return "российские сайты напрямую, зарубежные через сервер";
                    }
                    // Math.Round rounds halves to even: a DirectShare of 0.736 gives 74, while
                    // 0.625 gives 62.5, which rounds to 62.
                    return Math.Round(svc.DirectShare * 100).ToString() + "% напрямую" +
                           (svc.Reason.Length > 0 ? " · остальное: " + svc.Reason : "");
                default:
                    var methods = DirectMethods(svc);
                    return methods.Length > 0 ? methods : "обычный прямой маршрут, без обхода";
            }
        }

        /// <summary>
        /// Returns an empty string when the service has neither a strategy nor QUIC bytes; callers
        /// treat empty as nothing to show. When both are present, the two parts are joined with " +
        /// ".
        /// </summary>
        private static string DirectMethods(ServiceView svc)
        {
            var parts = new List<string>();
            if (svc.Strategy.Length > 0) parts.Add("обход " + svc.Strategy);
            if (svc.QuicDown > 0) parts.Add("QUIC " + TrafficMonitorModel.FormatBytes(svc.QuicDown));
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Builds the feed's how-line: a route tag in priority order dead, QUIC, direct, server,
        /// then the protocol unless it ends in "/443", then the rate when positive.
        /// </summary>
        private static string HostHow(HostView haddr)
        {
            string tag;
            if (haddr.Dead)
            {
                tag = "мёртвый узел";
            }
            else if (haddr.Quic)
            {
                tag = "напрямую · запасной путь QUIC";
            }
            else if (haddr.Direct)
            {
                tag = haddr.Strategy.Length > 0 ? "напрямую · обход " + haddr.Strategy : "напрямую · обычный маршрут";
            }
            else
            {
                tag = "через сервер" + (haddr.Reason.Length > 0 ? " · " + haddr.Reason : "");
            }

            // Ordinal suffix check: a Proto ending in "/443" is left out, while one ending in
            // "/80" is appended.
            if (!haddr.Proto.EndsWith("/443", StringComparison.Ordinal))
            {
                tag += " · " + haddr.Proto;
            }
            if (haddr.Rate > 0)
            {
                tag += " · " + TrafficMonitorModel.FormatRate(haddr.Rate);
            }
            return tag;
        }

        /// <summary>
        /// Idle and any unlisted path map to the muted color.
        /// </summary>
        private static Color PathColor(ServicePath path)
        {
            switch (path)
            {
                case ServicePath.Direct: return GreenColor;
                case ServicePath.Server: return OrangeColor;
                case ServicePath.Mixed: return TealColor;
                default: return MutedColor;
            }
        }

        /// <summary>
        /// Palette shared by all render methods; Tint derives the translucent variants.
        /// </summary>
        private static readonly Color BgColor = Color.Parse("#0E0E10");
        private static readonly Color CardColor = Color.Parse("#1C1C1E");
        private static readonly Color TextColor = Color.Parse("#F2F2F7");
        private static readonly Color MutedColor = Color.Parse("#8E8E93");
        private static readonly Color GreenColor = Color.Parse("#30D158");
        private static readonly Color OrangeColor = Color.Parse("#FF9F0A");
        private static readonly Color RedColor = Color.Parse("#FF453A");
        private static readonly Color BlueColor = Color.Parse("#0A84FF");
        private static readonly Color TealColor = Color.Parse("#64D2FF");

        private static Border Card(Control child)
        {
            return new Border
            {
                Background = new SolidColorBrush(CardColor),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 12),
                Child = child
            };
        }

        private static Border Pill(string text, Color color)
        {
            return new Border
            {
                Background = new SolidColorBrush(Tint(color, 46)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Label(text, 12, color, FontWeight.SemiBold)
            };
        }

        private static Control Dot(string text, Color color)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            stack.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(Label(text, 12.5, Color.Parse("#D1D1D6")));
            return stack;
        }

        /// <summary>
        /// A two-column star grid splits the width in proportion to the byte counts. Example:
        /// direct 300 and vpn 100 give weights 0.75 and 0.25. When both counts are zero, it returns
        /// an empty grid of the same height.
        /// </summary>
        private static Control ShareBar(ulong direct, ulong vpn, double height)
        {
            var grid = new Grid { Height = height };
            // The sum is converted to double so the divisions below give fractions instead of
            // integer results.
            var total = (double)(direct + vpn);
            if (total <= 0)
            {
                return grid;
            }
            // The 0.0001 floor keeps each star weight positive when one side is zero, so that side
            // collapses to a near-zero width.
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(direct / total, 0.0001), GridUnitType.Star)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(vpn / total, 0.0001), GridUnitType.Star)));
            // A radius of half the height rounds the outer ends into caps, and the inner corners
            // stay square where the halves meet.
            var left = new Border { Background = new SolidColorBrush(GreenColor), CornerRadius = new CornerRadius(height / 2, 0, 0, height / 2) };
            var right = new Border { Background = new SolidColorBrush(OrangeColor), CornerRadius = new CornerRadius(0, height / 2, height / 2, 0) };
            Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            return grid;
        }

        private static Button FooterButton(string text)
        {
            return new Button
            {
                Content = text,
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4)
            };
        }

        /// <summary>
        /// Every text in the window goes through this helper; when weight is omitted, the font
        /// weight is Normal.
        /// </summary>
        private static TextBlock Label(string text, double size, Color color, FontWeight? weight = null)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = new SolidColorBrush(color),
                FontWeight = weight ?? FontWeight.Normal
            };
        }

        /// <summary>
        /// Keeps the RGB values and replaces the alpha. Example: alpha 36 out of 255 gives about 14
        /// percent opacity.
        /// </summary>
        private static Color Tint(Color c, byte alpha)
        {
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>
        /// Values for s_view. RenderBody maps Cards and Columns explicitly and sends everything
        /// else to the feed.
        /// </summary>
        private enum View
        {
            Cards,
            Columns,
            Feed
        }
    }
}
