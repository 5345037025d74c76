// Stands in for the Revit API's Autodesk.Revit.UI and Autodesk.Revit.UI.Events types that the
// add-in uses; Revit itself can't be had here. The program that plays Revit builds a
// UIApplication, sets ExternalEvent.Session and raises Idling; the rest holds what it is given.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIApplication
    {
        public UIApplication(Application application) => Application = application;
        public Application Application { get; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _session;
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public UIControlledApplication(UIApplication session)
        {
            _session = session;
            ControlledApplication = new ControlledApplication(session.Application.VersionNumber);
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<IdlingEventArgs>? Idling;

        /// <summary>Revit raises Idling with the session's UIApplication as the sender.</summary>
        public void RaiseIdling() => Idling?.Invoke(_session, new IdlingEventArgs());

        public void CreateRibbonTab(string tabName) { }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(tabName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _panels.FindAll(p => p.TabName == tabName);
    }

    public class RibbonPanel
    {
        private readonly List<PushButtonData> _items = new List<PushButtonData>();

        internal RibbonPanel(string tabName) => TabName = tabName;
        internal string TabName { get; }

        public void AddItem(PushButtonData item) => _items.Add(item);
        public void AddSeparator() { }
        public IList<PushButtonData> GetItems() => _items;
    }

    public class PushButtonData
    {
        private ContextualHelp? _help;

        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string? ToolTip { get; set; }
        public ImageSource? LargeImage { get; set; }
        public ImageSource? Image { get; set; }

        public void SetContextualHelp(ContextualHelp help) => _help = help;
        public ContextualHelp? GetContextualHelp() => _help;
    }

    public enum ContextualHelpType { Url }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) => HelpPath = helpPath;
        public string HelpPath { get; }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction) =>
            Console.WriteLine("[" + title + "] " + mainInstruction);
    }

    /// <summary>
    /// Raise runs the handler's Execute with the session's UIApplication, as Revit does on its
    /// own thread; a disposed event runs nothing.
    /// </summary>
    public sealed class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        /// <summary>The running Revit session, set by the program that plays Revit.</summary>
        public static UIApplication? Session { get; set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public void Raise()
        {
            if (!_disposed)
                _handler.Execute(Session ?? throw new InvalidOperationException("no Revit session"));
        }

        public void Dispose() => _disposed = true;
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        /// <summary>The stand-in raises Idling only when asked, so there is no delay to drop.</summary>
        public void SetRaiseWithoutDelay() { }
    }
}
