/*
 * Turns an event name and payload into a JavaScript call on a named window global and runs it in
 * the WebView2. Push builds the script and, when called off the WebView's thread, queues the run
 * on that thread's dispatcher; Fire then executes it and ignores synchronous failures.
 */
using System;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Molding.Revit.Shared
{
    public interface IBridge
    {
        void Push(string eventName, object data);
    }

    /// <summary>
    /// One-directional channel out of a plugin: C# -&gt; JS. Inbound messages are
    /// unwrapped by the window and handed to the plugin.
    /// </summary>
    public sealed class BridgeChannel : IBridge
    {
        /// <summary>
        /// Camel-casing makes a C# property such as DialogWidth arrive in JS as dialogWidth.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly WebView2 _webView;
        private readonly Dispatcher _dispatcher;
        private readonly string _jsGlobal;

        public BridgeChannel(WebView2 webView, string jsGlobal)
        {
            _webView = webView;
            _dispatcher = webView.Dispatcher;
            // A null or empty global falls back to MoldingApp, so the script always names some
            // global.
            _jsGlobal = string.IsNullOrEmpty(jsGlobal) ? "MoldingApp" : jsGlobal;
        }

        public void Push(string eventName, object data)
        {
            var payload = data == null
                ? "null"
                : JsonConvert.SerializeObject(data, JsonSettings);

            // The guard turns the call into a no-op while the page has not defined the global yet;
            // the event name is JSON-encoded so quotes inside it stay escaped.
            var script =
                $"window.{_jsGlobal} && window.{_jsGlobal}.receive(" +
                $"{JsonConvert.SerializeObject(eventName)}, {payload})";

            if (_dispatcher.CheckAccess())
            {
                Fire(script);
            }
            else
            {
                // BeginInvoke does not wait, so Push returns before the script has run.
                _dispatcher.BeginInvoke(new Action(() => Fire(script)));
            }
        }

        private void Fire(string script)
        {
            try
            {
                // Until the WebView has been created CoreWebView2 is null and the push is dropped;
                // the script's result is never awaited.
                _webView.CoreWebView2?.ExecuteScriptAsync(script);
            }
            catch
            {
                // WebView may have been disposed during shutdown — swallow.
            }
        }
    }
}
