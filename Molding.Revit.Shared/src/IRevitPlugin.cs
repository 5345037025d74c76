using System;
using Newtonsoft.Json.Linq;

namespace Molding.Revit.Shared
{
    /// <summary>
    /// Implemented by each plugin's entry-point class. The host loads the plugin
    /// assembly, locates this implementation via the manifest, and then wires up
    /// the dialog and the JS&lt;-&gt;C# bridge.
    /// </summary>
    public interface IRevitPlugin : IDisposable
    {
        /// <summary>
        /// Called once after the WebView has been created. Use it to attach to the
        /// bridge channel and register for incoming UI messages.
        /// </summary>
        void Initialize(IPluginContext ctx);

        /// <summary>
        /// Called for every message the React UI sends to C#. The message is already
        /// unwrapped: action name + a single data payload.
        /// </summary>
        void OnMessage(string action, JToken data);
    }
}
