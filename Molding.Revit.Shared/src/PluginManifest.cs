using System.IO;
using Newtonsoft.Json;

namespace Molding.Revit.Shared
{
    /// <summary>
    /// In-memory representation of the manifest.json shipped alongside each
    /// plugin DLL. The host can read this without ever loading the plugin's
    /// assembly, which lets us discover + render the feature list eagerly.
    /// </summary>
    public sealed class PluginManifest
    {
        /// <summary>
        /// Id names the per-plugin WebView data folder and is the fallback window title when Name
        /// is empty.
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";

        /// <summary>File name of the .NET DLL relative to the plugin folder.</summary>
        [JsonProperty("assembly")] public string Assembly { get; set; } = "";

        /// <summary>Fully qualified type name that implements <see cref="IRevitPlugin"/>.</summary>
        [JsonProperty("entryPoint")] public string EntryPoint { get; set; } = "";

        /// <summary>
        /// Name of the JS global the React bundle reads from. Lets us swap apps
        /// without recompiling the C# side.
        /// </summary>
        [JsonProperty("jsGlobal")] public string JsGlobal { get; set; } = "";

        /// <summary>Dialog dimensions used when the WebView opens.</summary>
        [JsonProperty("dialogWidth")] public int DialogWidth { get; set; } = 1000;
        [JsonProperty("dialogHeight")] public int DialogHeight { get; set; } = 700;

        /// <summary>URL of the web app loaded into the dialog.</summary>
        [JsonProperty("prodUrl")] public string ProdUrl { get; set; } = "";

        /// <summary>32x32 PNG next to the manifest used for the ribbon button icon.</summary>
        [JsonProperty("largeIcon")] public string LargeIcon { get; set; } = "";
        /// <summary>16x16 PNG used in dropdowns.</summary>
        [JsonProperty("smallIcon")] public string SmallIcon { get; set; } = "";

        /// <summary>Help URL for the ribbon button.</summary>
        [JsonProperty("helpUrl")] public string HelpUrl { get; set; } = "";
    }
}
