using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TalriRia.Services;

namespace TalriRia.Controls
{
    /// <summary>
    /// Windows Forms форма для встроенного браузера с WebView2
    /// </summary>
    public class WebViewWindow : Form
    {
        private WebView2 _webView;
        private Panel _headerPanel;
        private Button _closeButton;
        private Label _titleLabel;
        /// <summary>
        /// Last requested address. InitializeWebView reads it after the browser is ready, so a
        /// NavigateToUrl call made during setup is not lost.
        /// </summary>
        private string _currentUrl;
        private Action _onCloseCallback;
        /// <summary>
        /// Set by the first RaiseClosed call. CloseWindow calls RaiseClosed and then Close, which
        /// runs OnFormClosing and calls RaiseClosed again, so without this flag Closed would fire
        /// twice.
        /// </summary>
        private bool _closedRaised;

        public event EventHandler? Closed;
        public event EventHandler? PaymentCompleted;

        public WebViewWindow()
        {
            InitializeWindow();
            InitializeControls();
            // InitializeWebView is async void, so the constructor returns before the browser
            // exists. It needs the header panel to exist already, because it brings that panel to
            // the front.
            InitializeWebView();
        }

        /// <summary>
        /// Chaining to this() builds the whole window first. The callback is stored afterwards and
        /// only runs from CloseWindow.
        /// </summary>
        public WebViewWindow(Action onCloseCallback) : this()
        {
            _onCloseCallback = onCloseCallback;
        }

        private void InitializeWindow()
        {
            // Настройки окна
            Text = "Оплата подписки";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = System.Drawing.Color.White;
        }

        private void InitializeControls()
        {
            // Создаем панель заголовка
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = System.Drawing.ColorTranslator.FromHtml("#F5F5F5"),
                Padding = new Padding(20, 10, 20, 10)
            };

            // Заголовок
            _titleLabel = new Label
            {
                Text = "Оплата подписки",
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = System.Drawing.Color.Black,
                AutoSize = true,
                Location = new Point(20, 18)
            };

            // Кнопка закрытия
            _closeButton = new Button
            {
                Text = "Готово",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.Black,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(120, 40),
                Cursor = Cursors.Hand
            };
            _closeButton.FlatAppearance.BorderSize = 0;
            // The position is computed from the panel's width before it is docked. The Right
            // anchor then keeps this gap to the right edge as the docked panel stretches to the
            // form's width.
            _closeButton.Location = new Point(_headerPanel.Width - _closeButton.Width - 20, 10);
            _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _closeButton.Click += (s, e) => CloseWindow();

            // Добавляем элементы на панель
            _headerPanel.Controls.Add(_titleLabel);
            _headerPanel.Controls.Add(_closeButton);

            // Добавляем панель в форму
            Controls.Add(_headerPanel);
        }

        private async void InitializeWebView()
        {
            try
            {
                _webView = new WebView2
                {
                    Dock = DockStyle.Fill
                };

                Controls.Add(_webView);
                _webView.BringToFront();
                // The header is brought to the front last, so the full-size browser does not cover
                // it.
                _headerPanel.BringToFront();

                // Инициализируем WebView2 с правильной папкой данных
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalriRia",
                    "WebView2");
                
                // Keeps WebView2 profile data in a per-user folder under local application data.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                // Until this await completes, CoreWebView2 is null. NavigateToUrl relies on that
                // null check.
                await _webView.EnsureCoreWebView2Async(environment);

                // Настройки WebView2
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;

                // Обработчики событий
                _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _webView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                };
                _webView.CoreWebView2.ContentLoading += (s, e) =>
                {
                };

                // Если есть URL для загрузки, загружаем его
                if (!string.IsNullOrEmpty(_currentUrl))
                {
                    _webView.CoreWebView2.Navigate(_currentUrl);
                }
            }
            catch (Exception ex)
            {
                // Any setup failure shows the message and then closes the window. That close still
                // runs the close callback and raises Closed.
                MessageBox.Show($"Не удалось инициализировать браузер: {ex.Message}", "Ошибка", 
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
                CloseWindow();
            }
        }

        public void NavigateToUrl(string url)
        {
            _currentUrl = url;
            // If the browser is not ready yet, only _currentUrl is kept, and InitializeWebView
            // navigates to it later.
            if (_webView?.CoreWebView2 != null)
            {
                _webView.CoreWebView2.Navigate(url);
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // The URL is lowercased, so the prefix and keyword checks below ignore case.
                var url = e.Uri.ToLowerInvariant();

                // Проверяем специальный префикс закрытия
                if (url.StartsWith("dismiss://"))
                {
                    e.Cancel = true;
                    PaymentCompleted?.Invoke(this, EventArgs.Empty);
                    
                    // Закрываем окно через маленькую задержку
                    var timer = new System.Windows.Forms.Timer { Interval = 300 };
                    // The WinForms timer ticks on the UI thread about 300 ms later. It stops and
                    // disposes itself on the first tick, so it fires only once.
                    timer.Tick += (s, args) =>
                    {
                        timer.Stop();
                        timer.Dispose();
                        CloseWindow();
                    };
                    timer.Start();
                    return;
                }

                // This is a plain substring test on the whole URL, so a path such as /pay/success
                // matches. Every matching navigation raises PaymentCompleted again, and the window
                // stays open.
                if (url.Contains("success") || url.Contains("payment_success") || url.Contains("payment-success"))
                {
                    PaymentCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("WebViewWindow", "Error handling navigation", ex);
            }
        }

        /// <summary>
        /// The order is: close callback, then Closed, then Close (whose OnFormClosing finds Closed
        /// already raised), then Dispose.
        /// </summary>
        private void CloseWindow()
        {
            _onCloseCallback?.Invoke();
            RaiseClosed();
            Close();
            Dispose();
        }

        private void RaiseClosed()
        {
            if (_closedRaised) return;
            _closedRaised = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            RaiseClosed();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _webView?.Dispose();
                _closeButton?.Dispose();
                _titleLabel?.Dispose();
                _headerPanel?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
