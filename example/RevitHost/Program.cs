// Plays Revit's part for the add-in, over the Revit stand-in in stubs/: starts the add-in, prints
// its ribbon buttons, clicks the first plugin button, keeps WPF running while its window is open,
// raises Idling once and shuts the add-in down.
using System;
using System.Reflection;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var session = new UIApplication(new RevitApplication("2025"));
        ExternalEvent.Session = session;
        var revit = new UIControlledApplication(session);
        var addin = new Molding.Revit.Bootstrap.Application();
        Console.WriteLine("OnStartup: " + addin.OnStartup(revit));

        PushButtonData? first = null;
        foreach (var panel in revit.GetRibbonPanels("Molding"))
            foreach (var button in panel.GetItems())
            {
                Console.WriteLine($"button {button.Name} \"{button.Text.Replace('\n', ' ')}\" -> {button.ClassName}"
                    + $" tooltip: {button.ToolTip} help: {button.GetContextualHelp()?.HelpPath}");
                if (first == null && button.Name.StartsWith("OpenSlot")) first = button;
            }

        if (first != null) Click(first, session);

        revit.RaiseIdling();
        Console.WriteLine("OnShutdown: " + addin.OnShutdown(revit));
    }

    private static void Click(PushButtonData button, UIApplication session)
    {
        // Revit makes the command named on the button, from the assembly named on it.
        var wpf = new System.Windows.Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName)!;
        var message = "";
        Console.WriteLine(button.Name + ": " + command.Execute(new ExternalCommandData(session), ref message, new ElementSet()));
        if (wpf.Windows.Count > 0) wpf.Run();
    }
}
