// Stands in for the Revit API's Autodesk.Revit.ApplicationServices, DB and Attributes types
// that the add-in uses; Revit itself can't be had here. It holds what it is given.
namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber) => VersionNumber = versionNumber;
        public string VersionNumber { get; }
    }

    public class Application
    {
        public Application(string versionNumber) => VersionNumber = versionNumber;
        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}
