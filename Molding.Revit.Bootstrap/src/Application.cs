using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Molding.Revit.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Molding.Revit.Bootstrap
{
    /// <summary>
    /// IExternalApplication entry point. Creates the ribbon tab + panel + one
    /// pushbutton per plugin slot, each bound to its corresponding
    /// <c>OpenSlotNCommand</c> shim. In dev mode (bootstrap folder sits under
    /// a Molding repo) it also adds a Reload button.
    /// </summary>
    public sealed class Application : IExternalApplication
    {
        private const string TabName = "Molding";
        private const string PanelName = "Molding";

        // Dev mode = bootstrap is running from inside a Molding repo checkout.
        private bool _devRepo;
        // Single-flight guard: the idle handler fires for modal alerts too.
        private bool _generating;
        // Harness mode (dev repo + marker file) dispatches the idle handler
        // without delay, so headless gen runs don't wait for an idle-event
        // cycle to drain.
        private bool _harnessMode;

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                var bootstrapDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

                // Dev repo detection: the bootstrap sits under a Molding
                // checkout iff a Molding/revit/Directory.Build.props is an
                // ancestor. One rule for both cases: <repoRoot>/revit/plugins.
                _devRepo = IsDevRepo();
                // The marker name carries the host version number, so harness mode is per
                // installed version; outside a dev repo it is never checked.
                _harnessMode = _devRepo && File.Exists(
                    GetHarnessMarkerPath(app.ControlledApplication.VersionNumber));

                PluginRegistry.Initialize(bootstrapDir);

                CreateRibbon(app, bootstrapDir, _devRepo);

                if (_devRepo)
                {
                    // The idle handler is attached only in dev mode, and OnShutdown detaches it
                    // under the same flag.
                    app.Idling += OnIdling;
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any startup failure is shown and reported as Failed instead of letting the
                // exception reach the host.
                TaskDialog.Show("Molding", "Bootstrap failed:\n\n" + ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            if (_devRepo)
                app.Idling -= OnIdling;

            return Result.Succeeded;
        }

        private void OnIdling(object? sender, IdlingEventArgs e)
        {
            var uiapp = (UIApplication)sender!;

            // Harness mode: dispatch the handler at the FIRST opportunity
            // rather than waiting for the next idle event. UI events fire
            // with no human input in headless runs, so the default
            // idle-event cadence can starve gen for seconds.
            if (_harnessMode)
                e.SetRaiseWithoutDelay();

            var trigger = GetGenTriggerPath(uiapp.Application.VersionNumber);
            // The check runs before the read so a second idle pass during a modal alert never
            // starts a second run; the trigger's existence is the only queue, one command per
            // file.
            if (_generating || !File.Exists(trigger))
                return;

            _generating = true;
            var output = "";
            try
            {
                // Race the MCP side writing the trigger file: if it's still
                // mid-write, give up this cycle and let the heartbeat retry.
                string triggerText;
                // On an IO failure the flag is reset and the file left in place, so the next idle
                // pass retries the same trigger.
                try { triggerText = File.ReadAllText(trigger); }
                catch (IOException) { _generating = false; return; }

                // Deleting right after a successful read keeps the same command from running again
                // on the next idle pass, even if generation below throws.
                try { File.Delete(trigger); } catch { }

                var cmd = JObject.Parse(triggerText);
                output = (string?)cmd["output"] ?? "";

                // A previous failed attempt's .error / .result would
                // otherwise be read as the verdict for this new command.
                if (output != "")
                {
                    // Cleanup runs only when an output path was given; with an empty output the
                    // verdict files land on paths built from an empty prefix.
                    foreach (var stale in new[] { output + ".result.json", output + ".done", output + ".error", trigger + ".error" })
                    {
                        if (File.Exists(stale)) { try { File.Delete(stale); } catch { } }
                    }
                }

                // Absent graph or paramValues are sent as an empty JSON object rather than null.
                var graph = cmd["graph"]?.ToString(Formatting.None) ?? "{}";
                var paramValues = cmd["paramValues"]?.ToString(Formatting.None) ?? "{}";

                // Headless gen runs on the Molding plugin instance, by id.
                // Harness mode only ever drives the molding plugin.
                var mode = (string?)cmd["mode"] == "formula-probe" ? "ProbeFormulasHeadless" : "GenerateRfaHeadless";
                // Slots may hold null entries, so the lookup tolerates them; a missing plugin
                // still yields a JSON verdict instead of an .error file.
                var loaded = PluginRegistry.Slots.FirstOrDefault(s => s?.Manifest.Id == "molding");
                // InvokeStatic passes these four arguments in order, so both static methods must
                // take (UIApplication, string, string, string) and return a string; anything else
                // becomes "null result".
                string result = loaded == null
                    ? "{\"ok\":false,\"error\":\"molding plugin not loaded\"}"
                    : loaded.InvokeStatic(mode, uiapp, graph, paramValues, output) as string
                      ?? "{\"ok\":false,\"error\":\"null result\"}";

                // The result file is written before the .done marker, so a reader that waits for
                // .done always finds the result already present.
                File.WriteAllText(output + ".result.json", result);
                File.WriteAllText(output + ".done", "ok");
            }
            catch (Exception ex)
            {
                // Errors go beside the output when one was parsed, otherwise beside the trigger,
                // which is why trigger + ".error" is also cleared as stale above.
                try { File.WriteAllText((output != "" ? output : trigger) + ".error", ex.ToString()); } catch { }
            }
            finally
            {
                _generating = false;
            }
        }

        // ---------- dev-mode helpers ----------

        private static string GetRepoRoot()
        {
            // Bootstrap.dll lives at <repoRoot>/revit/bootstrap/bin/<cfg>/.
            // 5 ancestor hops reach <repoRoot>.
            var cfg     = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!; // bin/<cfg>
            // Each call goes up exactly one level, so this holds only for that fixed layout; a
            // shallower install path can run out of parents and throw, which IsDevRepo turns into
            // false.
            var binDir  = Path.GetDirectoryName(cfg)!;          // bin
            var bootstr = Path.GetDirectoryName(binDir)!;       // bootstrap
            var revitDir = Path.GetDirectoryName(bootstr)!;     // revit
            return Path.GetDirectoryName(revitDir)!;            // repo root
        }

        private static bool IsDevRepo()
        {
            // Any exception while resolving the repo root counts as not being a dev repo.
            try { return File.Exists(Path.Combine(GetRepoRoot(), "revit", "Directory.Build.props")); }
            catch { return false; }
        }
        private static string GetHarnessMarkerPath(string versionNumber) =>
            Path.Combine(GetRepoRoot(), "revit", "test", "runtime", $"molding-harness-{versionNumber}.active");
        private static string GetGenTriggerPath(string versionNumber) =>
            Path.Combine(GetRepoRoot(), "revit", "test", "runtime", $"molding-gen-{versionNumber}.trigger");

        // ---------- ribbon ----------

        private static void CreateRibbon(UIControlledApplication app, string bootstrapDir, bool devRepo)
        {
            // Creating a tab that already exists throws, so the failure is ignored and the
            // existing tab is reused.
            try { app.CreateRibbonTab(TabName); } catch { /* already exists */ }

            var panel = app.CreateRibbonPanel(TabName, PanelName);

            // Per-slot shim types live in Bootstrap.dll itself (one per slot).
            var bootstrapAssemblyPath = Path.Combine(bootstrapDir, "Molding.Revit.Bootstrap.dll");
            // One class name per slot index; its length must match MaxSlots or the lookup below
            // goes out of range for a filled slot.
            var commandClassByIndex = new[]
            {
                "Molding.Revit.Bootstrap.OpenSlot0Command",
            };

            for (var slot = 0; slot < PluginRegistry.MaxSlots; slot++)
            {
                var loaded = PluginRegistry.Slots[slot];
                if (loaded == null) continue;

                try
                {
                    var data = new PushButtonData(
                        name: $"OpenSlot{slot}",
                        text: loaded.Manifest.Name.Replace(" ", "\n"),
                        assemblyName: bootstrapAssemblyPath,
                        className: commandClassByIndex[slot]);

                    if (!string.IsNullOrEmpty(loaded.Manifest.Description))
                        data.ToolTip = loaded.Manifest.Description;
                    if (!string.IsNullOrEmpty(loaded.Manifest.HelpUrl))
                        data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, loaded.Manifest.HelpUrl));

                    // A null icon is allowed; the button then shows text only.
                    data.LargeImage = LoadIcon(loaded.PluginDir, loaded.Manifest.LargeIcon);
                    data.Image      = LoadIcon(loaded.PluginDir, loaded.Manifest.SmallIcon);

                    panel.AddItem(data);
                }
                catch (Exception ex)
                {
                    // A failure for one slot is reported and the loop moves on to the remaining
                    // slots.
                    TaskDialog.Show("Molding",
                        $"Could not add the {loaded.Manifest.Name} ribbon button:\n\n{ex.Message}");
                }
            }

            // Dev repo only: Reload button. Scanning the repo's plugins
            // folder is wrong outside a dev checkout — end users get the
            // plugin buttons and nothing else.
            if (!devRepo) return;

            panel.AddSeparator();

            var reloadData = new PushButtonData(
                name: "ReloadAll",
                text: "Reload\nPlugins",
                assemblyName: bootstrapAssemblyPath,
                className: "Molding.Revit.Bootstrap.ReloadAllCommand");
            reloadData.ToolTip = "Drop every plugin's cached assembly and re-read from disk. Use after dotnet build.";

            panel.AddItem(reloadData);
        }

        /// <summary>
        /// Load a 16x16 or 32x32 PNG icon from the plugin folder as a WPF
        /// BitmapImage. Returns null if the file doesn't exist or fails to
        /// decode — Revit then falls back to text-only buttons.
        ///
        /// BitmapCacheOption.OnLoad + Freeze lets Revit hold the image past
        /// the stream-close call; skipping it produces a broken button image.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage? LoadIcon(string pluginDir, string? iconFile)
        {
            if (string.IsNullOrEmpty(iconFile)) return null;
            var path = Path.Combine(pluginDir, iconFile);
            if (!File.Exists(path)) return null;

            var bi = new System.Windows.Media.Imaging.BitmapImage();
            try
            {
                bi.BeginInit();
                // OnLoad reads the file fully during EndInit, so the file is not held open
                // afterwards.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch (Exception)
            {
                // Swallow - icons are decorative.
                return null;
            }
        }
    }

    // ===================================================================
    // PluginRegistry + helpers
    // ===================================================================

    /// <summary>
    /// Tracks which plugins live in which slot, plus lazy assembly loads with
    /// <see cref="Assembly.Load(byte[])"/> so reloads show fresh code.
    /// </summary>
    internal sealed class LoadedPlugin
    {
        public PluginManifest Manifest { get; }
        public string PluginDir { get; }
        private Type? _entryType;

        public LoadedPlugin(PluginManifest manifest, string pluginDir)
        {
            Manifest = manifest;
            PluginDir = pluginDir;
        }

        public IRevitPlugin CreateInstance()
        {
            EnsureLoaded();
            // The entry type needs a public parameterless constructor and must implement
            // IRevitPlugin, or this cast throws.
            return (IRevitPlugin)(Activator.CreateInstance(_entryType!)
                ?? throw new InvalidOperationException("Activator returned null for " + Manifest.EntryPoint));
        }

        public void DropCache()
        {
            // Clearing the type makes the next use re-read the DLL from disk; the old assembly
            // stays loaded in the process.
            _entryType = null;
        }

        /// <summary>
        /// Invoke a public static method by name on the plugin's entry-point
        /// type. Used by the headless gen path. <paramref name="args"/> are
        /// passed straight through to <see cref="MethodBase.Invoke(object, object[])"/>.
        /// </summary>
        public object? InvokeStatic(string methodName, params object?[] args)
        {
            EnsureLoaded();
            var method = _entryType!.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException($"static method '{methodName}' not found on {Manifest.EntryPoint}");
            return method.Invoke(null, args);
        }

        // Read-then-Assembly.Load gives a fresh assembly per call,
        // bypassing the runtime's load cache. Cost: the assembly can't be
        // unloaded - fine for the bootstrap's dev loop.
        private void EnsureLoaded()
        {
            if (_entryType != null) return;

            var dll = Path.Combine(PluginDir, Manifest.Assembly);
            if (!File.Exists(dll))
                throw new FileNotFoundException("plugin assembly missing: " + dll);

            var bytes = File.ReadAllBytes(dll);
            // Loading from bytes leaves the DLL file unlocked, so it can be rebuilt while the host
            // is running.
            var asm = Assembly.Load(bytes);

            _entryType = asm.GetType(Manifest.EntryPoint)
                ?? throw new InvalidOperationException(
                    "entryPoint type '" + Manifest.EntryPoint + "' not found in " + Manifest.Assembly);
        }
    }

    internal static class PluginRegistry
    {
        public const int MaxSlots = 1;

        private static readonly LoadedPlugin?[] _slots = new LoadedPlugin?[MaxSlots];
        public static IReadOnlyList<LoadedPlugin?> Slots => _slots;

        private static string _pluginsRoot = "";

        // Windows currently open per manifest Id.
        private static readonly Dictionary<string, BridgeWindow> _openWindows = new Dictionary<string, BridgeWindow>();

        public static void Initialize(string bootstrapDir)
        {
            // Plugins are looked up in a "plugins" folder beside the bootstrap's parent directory.
            _pluginsRoot = Path.GetFullPath(Path.Combine(bootstrapDir, "..", "plugins"));
            Discover();
        }

        private static void Discover()
        {
            // Slots are cleared first so a reload never keeps a plugin whose folder has gone.
            for (int i = 0; i < _slots.Length; i++) _slots[i] = null;
            if (!Directory.Exists(_pluginsRoot)) return;
            int slot = 0;
            // Folders are taken in sorted path order, so slot assignment is stable across runs;
            // with one slot only the first valid folder is used.
            foreach (var dir in Directory.EnumerateDirectories(_pluginsRoot).OrderBy(d => d))
            {
                if (slot >= MaxSlots) break;
                var manifestPath = Path.Combine(dir, "manifest.json");
                if (!File.Exists(manifestPath)) continue;
                try
                {
                    var json = File.ReadAllText(manifestPath);
                    var manifest = JsonConvert.DeserializeObject<PluginManifest>(json);
                    // A manifest without an Id is skipped without a message and does not take up a
                    // slot, since Id keys the open-window table.
                    if (manifest == null || string.IsNullOrEmpty(manifest.Id)) continue;
                    _slots[slot++] = new LoadedPlugin(manifest, dir);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Molding",
                        "Could not read the plugin manifest " + manifestPath + ":\n\n" + ex.Message);
                }
            }
        }

        public static Result OpenSlot(int slot, ExternalCommandData commandData)
        {
            if (slot < 0 || slot >= MaxSlots) return Result.Cancelled;
            var loaded = _slots[slot];
            if (loaded == null)
            {
                TaskDialog.Show("Molding", "No plugin in slot " + slot + ". Try Reload Plugins.");
                return Result.Cancelled;
            }
            return OpenInternal(loaded, commandData);
        }

        private static Result OpenInternal(LoadedPlugin loaded, ExternalCommandData commandData)
        {
            // Per-plugin singleton: re-clicking the button focuses the
            // existing window instead of opening a duplicate.
            if (_openWindows.TryGetValue(loaded.Manifest.Id, out var existing))
            {
                // If activating the stored window throws, its entry is dropped and a fresh window
                // is created below.
                try { existing.Activate(); return Result.Succeeded; }
                catch { _openWindows.Remove(loaded.Manifest.Id); }
            }

            try
            {
                var instance = loaded.CreateInstance();
                var win = new BridgeWindow(commandData.Application, instance, loaded.Manifest, loaded.PluginDir);

                var icon = Application.LoadIcon(loaded.PluginDir, loaded.Manifest.LargeIcon);
                if (icon != null)
                    win.Icon = icon;

                // Parent the window to Revit's main window.
                new System.Windows.Interop.WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
                // The entry is removed on close so the next click opens a new window instead of
                // activating a closed one.
                win.Closed += (_, __) =>
                {
                    _openWindows.Remove(loaded.Manifest.Id);
                };
                // Registered before Show so a click during display finds the existing window.
                _openWindows[loaded.Manifest.Id] = win;
                win.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Molding", "Failed to open '" + loaded.Manifest.Name + "':\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        public static void ReloadAll()
        {
            // The windows are copied and the table cleared before closing, since each Closed
            // handler removes its own entry and would otherwise change the dictionary during
            // iteration.
            var open = _openWindows.Values.ToArray();
            _openWindows.Clear();

            foreach (var win in open)
            {
                try { win.Close(); } catch { /* ignore */ }
            }

            foreach (var slot in _slots)
            {
                try { slot?.DropCache(); } catch { /* ignore */ }
            }
            // Discover rebuilds the slot array with new LoadedPlugin objects, but the ribbon
            // buttons made at startup stay as they were.
            Discover();
        }
    }
}
