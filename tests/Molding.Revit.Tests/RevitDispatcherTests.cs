using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Molding.Revit.Shared;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Molding.Revit.Tests
{
    public class RevitDispatcherTests
    {
        private sealed class RecordingBridge : IBridge
        {
            public readonly List<(string EventName, object Data)> Pushes = new List<(string, object)>();
            public void Push(string eventName, object data) => Pushes.Add((eventName, data));
        }

        [Fact]
        public void RunInRevitRunsWorkWithTheSessionAndPushesFailuresAsErrors()
        {
            var session = new UIApplication(new RevitApplication("2025"));
            // The stub ExternalEvent throws without a Session, so it is set before any work is
            // run.
            ExternalEvent.Session = session;
            var bridge = new RecordingBridge();
            using var context = new PluginContext(session, bridge, "plugin");

            UIApplication? seen = null;
            // The failing work must not stop the next call, and its message is pushed as an
            // "error" event.
            context.RunInRevit(_ => throw new InvalidOperationException("wall not found"));
            context.RunInRevit(app => seen = app);

            Assert.Same(session, seen);
            // Single: the successful work pushes nothing, only the failure does.
            var push = Assert.Single(bridge.Pushes);
            Assert.Equal("error", push.EventName);
            Assert.Equal("wall not found", push.Data.GetType().GetProperty("message")!.GetValue(push.Data));
        }
    }
}
