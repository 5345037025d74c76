using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace Molding.Revit.Shared
{
    /// <summary>
    /// Wraps Revit's ExternalEvent so any plugin can defer work to Revit's main
    /// thread (the only thread allowed to touch the Document). The shell creates
    /// one instance per plugin, then the plugin code calls Enqueue.
    /// </summary>
    internal sealed class RevitDispatcher : IExternalEventHandler, IDisposable
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue
            = new ConcurrentQueue<Action<UIApplication>>();
        private readonly ExternalEvent _event;
        private readonly IBridge _bridge;

        public RevitDispatcher(IBridge bridge = null)
        {
            _bridge = bridge;
            _event = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Work may be enqueued from any thread. Several Raise calls before Revit handles the event
        /// collapse into one Execute call, which drains the whole queue.
        /// </summary>
        public void Enqueue(Action<UIApplication> work)
        {
            _queue.Enqueue(work);
            _event.Raise();
        }

        public void Execute(UIApplication app)
        {
            // The queue is drained until empty, including items added while draining, so no item
            // waits for another Raise.
            while (_queue.TryDequeue(out var work))
            {
                try { work(app); }
                catch (Exception ex)
                {
                    // Errors go to the page as an object carrying a message field. A failed push
                    // is ignored so the loop continues.
                    try { _bridge?.Push("error", new { message = ex.Message }); }
                    catch { }
                }
            }
        }

        public string GetName() => "MoldingDispatcher";

        public void Dispose() => _event.Dispose();
    }
}
