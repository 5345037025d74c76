/*
 * Gives a plugin the Revit UIApplication, its outbound bridge, its folder, and a way to run work
 * on Revit's main thread. RunInRevit queues work into a RevitDispatcher, whose ExternalEvent runs
 * the queue in order and pushes each exception as an error event over the same bridge.
 */
using System;
using Autodesk.Revit.UI;

namespace Molding.Revit.Shared
{
    public interface IPluginContext
    {
        UIApplication UIApp { get; }
        IBridge Bridge { get; }
        string PluginDir { get; }

        /// <summary>
        /// Schedule work on Revit's main thread (required for any document
        /// modification). Implemented internally over an ExternalEvent.
        /// </summary>
        void RunInRevit(Action<UIApplication> work);
    }

    public sealed class PluginContext : IPluginContext, IDisposable
    {
        private readonly RevitDispatcher _dispatcher;

        public PluginContext(UIApplication uiApp, IBridge bridge, string pluginDir)
        {
            UIApp = uiApp;
            Bridge = bridge;
            PluginDir = pluginDir;
            _dispatcher = new RevitDispatcher(bridge);
        }

        public UIApplication UIApp { get; }
        public IBridge Bridge { get; }
        public string PluginDir { get; }

        /// <summary>
        /// The work runs later, when Revit handles the raised event, not before this returns.
        /// </summary>
        public void RunInRevit(Action<UIApplication> work) => _dispatcher.Enqueue(work);

        public void Dispose() => _dispatcher.Dispose();
    }
}
