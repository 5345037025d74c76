using System;
using System.IO;
using Autodesk.Revit.UI;
using Molding.Revit.Bootstrap;
using Molding.Revit.Shared;
using Newtonsoft.Json.Linq;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Molding.Revit.Tests
{
    /// <summary>The plugin that the tests load: this test assembly itself is the plugin DLL.</summary>
    public sealed class SamplePlugin : IRevitPlugin
    {
        public void Initialize(IPluginContext ctx) { }
        public void OnMessage(string action, JToken data) { }
        public void Dispose() { }

        /// <summary>
        /// Joins every argument with "|" so one string shows each reached the method in order, e.g.
        /// "2025|{"a":1}|{}|out/part".
        /// </summary>
        public static string GenerateRfaHeadless(UIApplication app, string graph, string paramValues, string output) =>
            app.Application.VersionNumber + "|" + graph + "|" + paramValues + "|" + output;
    }

    public class LoadedPluginTests
    {
        /// <summary>
        /// The test assembly is itself the plugin, so its folder is the plugin folder.
        /// </summary>
        private static readonly string TestDir = Path.GetDirectoryName(typeof(SamplePlugin).Assembly.Location)!;
        private const string TestDll = "Molding.Revit.Tests.dll";

        private static LoadedPlugin Plugin(string dir, string assembly = TestDll, string entryPoint = "Molding.Revit.Tests.SamplePlugin") =>
            new LoadedPlugin(new PluginManifest { Id = "molding", Assembly = assembly, EntryPoint = entryPoint }, dir);

        [Fact]
        public void LoadsTheEntryPointAndRunsItsStaticMethods()
        {
            var plugin = Plugin(TestDir);

            // Compares names rather than Type objects, so the check holds whether or not the
            // loaded type is the one this assembly already holds.
            Assert.Equal(typeof(SamplePlugin).FullName, plugin.CreateInstance().GetType().FullName);
            var uiapp = new UIApplication(new RevitApplication("2025"));
            Assert.Equal("2025|{\"a\":1}|{}|out/part",
                plugin.InvokeStatic("GenerateRfaHeadless", uiapp, "{\"a\":1}", "{}", "out/part"));
        }

        [Fact]
        public void MissingAssemblyEntryPointOrStaticMethodThrowsWithItsName()
        {
            var missingDll = Assert.Throws<FileNotFoundException>(() => Plugin(TestDir, "Missing.dll").CreateInstance());
            Assert.Equal("plugin assembly missing: " + Path.Combine(TestDir, "Missing.dll"), missingDll.Message);

            var unknownType = Assert.Throws<InvalidOperationException>(() => Plugin(TestDir, entryPoint: "Nope.Plugin").CreateInstance());
            Assert.Equal("entryPoint type 'Nope.Plugin' not found in " + TestDll, unknownType.Message);

            // SamplePlugin defines no such method, so the lookup must fail with the method and
            // type named.
            var noMethod = Assert.Throws<InvalidOperationException>(() => Plugin(TestDir).InvokeStatic("ProbeFormulasHeadless"));
            Assert.Equal("static method 'ProbeFormulasHeadless' not found on Molding.Revit.Tests.SamplePlugin", noMethod.Message);
        }

        [Fact]
        public void DropCacheMakesTheNextUseReadTheDllAgain()
        {
            // A fresh folder per run lets the DLL copy be deleted without touching the build
            // output or another run.
            var dir = Path.Combine(Path.GetTempPath(), "molding-plugin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.Copy(Path.Combine(TestDir, TestDll), Path.Combine(dir, TestDll));
                var plugin = Plugin(dir);
                plugin.CreateInstance();

                // The file is gone, yet the next call still succeeds from the cached load; only
                // after DropCache does a use read the file again and throw.
                File.Delete(Path.Combine(dir, TestDll));
                plugin.CreateInstance();
                plugin.DropCache();
                Assert.Throws<FileNotFoundException>(() => plugin.CreateInstance());
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
