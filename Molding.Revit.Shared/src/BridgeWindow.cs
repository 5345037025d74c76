/*
 * Hosts one plugin's web UI in a WPF window, with a WebView2 and an offline panel sharing one grid
 * cell. When the window loads, it creates a WebView2 profile for the plugin, hooks up inbound
 * messages and initializes the plugin with a PluginContext built around a BridgeChannel. It then
 * navigates to the manifest's production URL. A setup exception or a failed navigation shows the
 * offline panel, and its Retry button either runs the whole setup again or only navigates again.
 * Inbound JSON envelopes carrying action and data go to the plugin's OnMessage. Closing the window
 * disposes the plugin, then the context, then the WebView.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;

namespace Molding.Revit.Shared
{
    /// <summary>
    /// The single non-modal WPF window that every plugin paints into. The host
    /// shell uses one per plugin so multiple plugins can stack side-by-side.
    /// </summary>
    public sealed class BridgeWindow : Window
    {
        private readonly WebView2 _webView;
        private readonly PluginManifest _manifest;
        private readonly IRevitPlugin _plugin;
        private readonly PluginContext _context;
        private readonly BridgeChannel _bridge;

        private readonly Border _offlinePanel;
        private readonly TextBlock _offlineDetail;

        public BridgeWindow(UIApplication uiApp, IRevitPlugin plugin, PluginManifest manifest,
                            string pluginDir)
        {
            _plugin = plugin;
            _manifest = manifest;

            // The title falls back to the manifest Id when Name is empty.
            Title = string.IsNullOrEmpty(manifest.Name) ? manifest.Id : manifest.Name;
            Width = manifest.DialogWidth;
            Height = manifest.DialogHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;

            _webView = new WebView2();
            _offlineDetail = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 12, 0, 20),
                Foreground = Brushes.DimGray
            };
            var retry = new Button
            {
                Content = "Retry",
                Padding = new Thickness(24, 6, 24, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            retry.Click += OnRetryClick;

            _offlinePanel = new Border
            {
                Background = Brushes.White,
                Visibility = Visibility.Collapsed,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 460,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Can't reach the Molding editor",
                            FontSize = 18,
                            FontWeight = FontWeights.SemiBold,
                            TextAlignment = TextAlignment.Center
                        },
                        _offlineDetail,
                        retry
                    }
                }
            };
            // The offline panel comes second, so it draws above the WebView when it is made
            // visible.
            Content = new Grid { Children = { _webView, _offlinePanel } };

            // The bridge exists before the WebView core does, so anything pushed this early is
            // dropped by Fire's null check.
            _bridge = new BridgeChannel(_webView, manifest.JsGlobal);
            _context = new PluginContext(uiApp, _bridge, pluginDir);

            Loaded += OnLoaded;
            Closed += OnClosed;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Because this is async void, every failure has to be caught here, since no caller awaits
        /// it.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each manifest Id gets its own data folder under local app data, so plugins with
                // different Ids keep separate browser profiles.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Molding", "WebViewData", _manifest.Id);
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webView.EnsureCoreWebView2Async(env);

                var wc = _webView.CoreWebView2;
                wc.Settings.AreDevToolsEnabled = false;
                // The message handler is attached before Initialize and Navigate, so no message
                // from the page can arrive unhandled.
                wc.WebMessageReceived += OnMessage;

                // The plugin is initialized once the core exists but before the page loads. Pushes
                // made here run, but the global guard in the script makes them no-ops.
                _plugin.Initialize(_context);

                // Navigation result decides online vs offline.
                _webView.NavigationCompleted += OnNavigationCompleted;
                // NavigationCompleted is subscribed before Navigate so that the first result is
                // not missed.
                wc.Navigate(StartupUrl());
            }
            catch (Exception ex)
            {
                ShowOffline(ex.Message);
            }
        }

        /// <summary>
        /// This fires for every navigation, including F5 reloads, so a failed reload also shows the
        /// panel and a successful one hides it again.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // The detail shows the production URL followed by the WebErrorStatus name, for
                // example HostNameNotResolved.
                ShowOffline(_manifest.ProdUrl + "\n\n" +
                            e.WebErrorStatus + " — check your internet connection, then click Retry.");
            }
            else
            {
                _offlinePanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowOffline(string detail)
        {
            _offlineDetail.Text = detail;
            _offlinePanel.Visibility = Visibility.Visible;
        }

        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            // The panel is hidden first and comes back only if the new attempt fails.
            _offlinePanel.Visibility = Visibility.Collapsed;
            // When the first load failed before the WebView existed, the whole setup runs again,
            // so the per-plugin data folder, the message handler and the plugin's Initialize apply.
            if (_webView.CoreWebView2 == null)
            {
                // OnLoaded is async void, so this returns at its first await without waiting for
                // setup to finish.
                OnLoaded(sender, e);
                return;
            }
            try
            {
                // The WebView exists here, so with no environment argument this completes at once.
                await _webView.EnsureCoreWebView2Async();
                // A fresh StartupUrl gives a new t value, so the retry does not hit a cached page.
                _webView.CoreWebView2.Navigate(StartupUrl());
            }
            catch (Exception ex)
            {
                ShowOffline(ex.Message);
            }
        }

        /// <summary>
        /// Cache-busting startup URL carrying the Revit UI language, so prod can
        /// default to the same culture as the Revit process.
        /// </summary>
        private string StartupUrl()
        {
            // A culture of de-DE yields "?lang=de-DE&t=" followed by the current UTC ticks.
            // Trailing slashes are trimmed off ProdUrl before the query is appended.
            var lang = CultureInfo.CurrentUICulture.Name;
            return _manifest.ProdUrl.TrimEnd('/')
                 + "?lang=" + Uri.EscapeDataString(lang)
                 + "&t=" + DateTime.UtcNow.Ticks;
        }

        private static JObject ParseWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A posted string is parsed as JSON text; anything else falls back
            // to the message's JSON form.
            string raw;
            // TryGetWebMessageAsString throws when the page posted a non-string value, and raw is
            // left null for that case.
            try { raw = e.TryGetWebMessageAsString(); } catch { raw = null; }
            // Both postMessage of a JSON string and postMessage of an object end up here. A
            // top-level array or scalar makes JObject.Parse throw, and OnMessage reports that.
            return JObject.Parse(string.IsNullOrEmpty(raw) ? e.WebMessageAsJson : raw);
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var envelope = ParseWebMessage(e);

                var action = (string)envelope["action"];
                // A missing or empty action is ignored silently rather than reported.
                if (string.IsNullOrEmpty(action)) return;

                // A missing data field becomes a JSON null token, so the plugin never receives a
                // C# null.
                var data = envelope["data"] ?? JValue.CreateNull();
                // Exceptions thrown inside the plugin's OnMessage are caught below too and are
                // reported under the same parse-error text.
                _plugin.OnMessage(action, data);
            }
            catch (Exception ex)
            {
                _bridge.Push("error", $"bridge parse error: {ex.Message}");
            }
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F5 reload shortcut for plugin development; harmless in production.
            if (e.Key == System.Windows.Input.Key.F5)
            {
                // Reload reloads the current page, so its URL keeps the old t value, and
                // NavigationCompleted fires again.
                _webView.CoreWebView2?.Reload();
                e.Handled = true;
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Each dispose is isolated so that one throwing does not skip the rest. The plugin
            // goes first, while its context and the WebView are still alive.
            try { _plugin.Dispose(); } catch { }
            try { _context.Dispose(); } catch { }
            try { _webView.Dispose(); } catch { }
        }
    }
}
