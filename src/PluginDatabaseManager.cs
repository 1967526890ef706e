/*
 * Keeps an in-memory map from component GUID strings to plugin names, filled from a JSON list
 * downloaded from a Hugging Face dataset and mirrored to a local cache file. Initialize starts a
 * background download that falls back to the cache. Later lookups and submissions go through
 * EnsureDatabaseLoaded, which reloads when the map is empty or the last successful download is
 * more than an hour old. GetPluginsByGuidsAsync turns GUIDs into a sorted, de-duplicated list of
 * non-built-in plugin names. SubmitPluginDataAsync derives entries from canvas objects by their
 * defining assembly, adds only unseen GUIDs, uploads the whole map as one commit and rewrites the
 * cache.
 */
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ValriVan.Utils;

namespace ValriVan.Components
{
    /// <summary>
    /// Manages the crowd-sourced plugin database for mapping component GUIDs to plugin names
    /// </summary>
    public static class PluginDatabaseManager
    {
        #region Configuration
        /// <summary>
        /// Path of the file inside the commit payload; it is the same file name the download URL
        /// reads, so an upload replaces what LoadFromHuggingFaceAsync fetches.
        /// </summary>
        private const string PLUGIN_DATABASE_FILE = "Plugin-Database.json";
        private const string REPO_OWNER = "VelbeFen";
        private const string REPO_NAME = "wolf-community-scripts";
        /// <summary>
        /// Sent as a Bearer token in the Authorization header of both the download and the commit
        /// request; the user's own token, from the WOLF_HF_TOKEN setting.
        /// </summary>
        private static readonly string HF_TOKEN = Environment.GetEnvironmentVariable("WOLF_HF_TOKEN");
        #endregion

        #region Private Fields
        /// <summary>
        /// Shared map keyed by GUID string, so each component maps to one plugin name; both loaders
        /// clear it and refill it, while SubmitPluginDataAsync only adds keys. Concurrent, since the
        /// background load that Initialize starts may still be filling it during a lookup.
        /// </summary>
        private static ConcurrentDictionary<string, string> _pluginDatabase = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Set as soon as Initialize has queued the background load, not when the load finishes, so
        /// repeat calls return early even while the first download is still running.
        /// </summary>
        public static bool _isInitialized = false;
        /// <summary>
        /// Assigned only in the static constructor, which also creates the folder, so SaveToCache
        /// can write without creating directories.
        /// </summary>
        private static readonly string _cacheFilePath;
        /// <summary>
        /// Time of the last successful download; MinValue means never, which makes the one-hour
        /// staleness test in EnsureDatabaseLoaded true until a download succeeds.
        /// </summary>
        private static DateTime _lastSuccessfulLoad = DateTime.MinValue;
        #endregion

        #region Static Constructor
        /// <summary>
        /// Runs once, before the class is first used, and builds a path under the roaming
        /// application data folder ending in Grasshopper\Libraries\Wolf\Cache\plugin_database.json;
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        static PluginDatabaseManager()
        {
            // Setup cache directory
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var cacheDirectory = Path.Combine(appDataFolder, "Grasshopper", "Libraries", "Wolf", "Cache");
            Directory.CreateDirectory(cacheDirectory);
            _cacheFilePath = Path.Combine(cacheDirectory, "plugin_database.json");
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initialize the plugin database manager
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized) return;

            try
            {
                // The task is discarded, so Initialize returns at once and nobody can await the
                // first load; a failed download is answered inside the task by reading the cache.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await LoadFromHuggingFaceAsync();
                    }
                    catch (Exception)
                    {
                        // Silent fallback to cache
                        LoadFromCache();
                    }
                });

                // A lookup made before the background task finishes may still see an empty map,
                // and it then starts its own load through EnsureDatabaseLoaded.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                // Reached only if queuing the task throws; errors inside the task are handled
                // there and never arrive here.
                RhinoApp.WriteLine("Plugin Database initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Get plugin names for given component GUIDs
        /// </summary>
        public static async Task<List<string>> GetPluginsByGuidsAsync(List<string> componentGuids)
        {
            try
            {
                // Null or empty input returns an empty list without loading anything.
                if (componentGuids == null || componentGuids.Count() == 0)
                {
                    return new List<string>();
                }

                // May download or read the cache; failures are absorbed inside, leaving the map as
                // it was.
                await EnsureDatabaseLoaded();

                // An empty map here means neither source produced any data.
                if (_pluginDatabase.Count == 0)
                {
                    return new List<string>(); // Silent return - don't spam logs
                }

                // The set collapses duplicates, so three GUIDs that all map to the same plugin
                // give that name once.
                var pluginNames = new HashSet<string>();

                foreach (var guid in componentGuids)
                {
                    // An exact, case-sensitive string match, so a GUID must be in the same text
                    // form as the stored key; unknown GUIDs are skipped.
                    if (_pluginDatabase.TryGetValue(guid, out string pluginName))
                    {
                        pluginNames.Add(pluginName);
                    }
                }

                // Filter out built-in Grasshopper plugins. Names are dropped by substring, so
                // "GhPython Extras" is filtered out, and the rest are sorted with the default string comparer.
                return pluginNames
                    .Where(name => !IsBuiltInPluginName(name))
                    .OrderBy(name => name)
                    .ToList();
            }
            catch (Exception)
            {
                // Silent failure
                return new List<string>();
            }
        }

        /// <summary>
        /// Submit plugin data from user's canvas (async, non-blocking)
        /// </summary>
        public static async Task SubmitPluginDataAsync(List<IGH_DocumentObject> selectedComponents)
        {
            try
            {
                // At most one entry per GUID, and only for components whose assembly is not on the
                // built-in list.
                var newEntries = ExtractPluginDataFromComponents(selectedComponents);

                // With nothing to submit, neither the load nor the upload happens.
                if (newEntries.Count == 0)
                {
                    return;
                }

                // Ensure database is loaded
                await EnsureDatabaseLoaded();

                // Merge new data
                bool hasNewData = false;
                foreach (var entry in newEntries)
                {
                    // Existing keys are never overwritten, so a submission can add mappings but
                    // cannot change one that is already stored.
                    if (!_pluginDatabase.ContainsKey(entry.Guid))
                    {
                        _pluginDatabase[entry.Guid] = entry.PluginName;
                        hasNewData = true;
                    }
                }

                // Upload if we have new data
                if (hasNewData)
                {
                    // The whole merged map is uploaded, not just the new entries, because the
                    // commit replaces the file; the cache is rewritten afterwards so the local
                    // copy matches what was sent.
                    await UploadToHuggingFaceAsync();
                    SaveToCache();
                }
            }
            catch (Exception)
            {
                // Silent failure
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Ensure database is loaded (with refresh if needed)
        /// </summary>
        private static async Task EnsureDatabaseLoaded()
        {
            // Refresh if not loaded or stale
            if (_pluginDatabase.Count == 0 ||
                DateTime.Now - _lastSuccessfulLoad > TimeSpan.FromHours(1))
            {
                // The cache is read only when the map is still empty after a failed download;
                // otherwise the older in-memory data is kept.
                try
                {
                    await LoadFromHuggingFaceAsync();
                }
                catch (Exception)
                {
                    // Fallback to cache if online fails
                    if (_pluginDatabase.Count == 0)
                    {
                        LoadFromCache();
                    }
                }
            }
        }

        /// <summary>
        /// Load plugin database from Hugging Face dataset
        /// </summary>
        private static async Task LoadFromHuggingFaceAsync()
        {
            try
            {
                string url = CompatibilityHelper.GetHuggingFaceUrl("https://huggingface.co/datasets/VelbeFen/wolf-community-scripts/raw/main/Plugin-Database.json");

                // One client per call, disposed at the end of the using block.
                using (var client = CompatibilityHelper.CreateHttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {HF_TOKEN}");
                    client.DefaultRequestHeaders.Add("User-Agent", "WOLF-Grasshopper-Plugin/1.0");

                    // A 404 clears the map without throwing and leaves _lastSuccessfulLoad
                    // unchanged, so every later EnsureDatabaseLoaded tries the download again.
                    var response = await client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // Expects a JSON array of objects with Guid and PluginName fields; a JSON
                        // null gives a null list, which leaves the map empty.
                        var entries = JsonConvert.DeserializeObject<List<PluginDatabaseEntry>>(json);

                        // The downloaded list replaces the local map entirely, including entries
                        // added locally that were never uploaded.
                        _pluginDatabase.Clear();
                        if (entries != null)
                        {
                            foreach (var entry in entries)
                            {
                                // Entries missing either field are dropped; if a GUID appears
                                // twice, the later entry wins.
                                if (!string.IsNullOrEmpty(entry.Guid) && !string.IsNullOrEmpty(entry.PluginName))
                                {
                                    _pluginDatabase[entry.Guid] = entry.PluginName;
                                }
                            }
                        }

                        // The timestamp is set only after a successful download, which starts the
                        // one-hour freshness window.
                        _lastSuccessfulLoad = DateTime.Now;

                        // Save successful load to cache
                        SaveToCache();
                    }
                    else if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // File doesn't exist yet - silent, this is normal for first use
                        _pluginDatabase.Clear();
                    }
                    else
                    {
                        // Any other status throws, so the callers fall back to the cache; the
                        // catch below rethrows it unchanged.
                        throw new Exception($"HTTP {response.StatusCode}: {response.ReasonPhrase}");
                    }
                }
            }
            catch (Exception)
            {
                // Silent failure - will fallback to cache
                throw;
            }
        }

        /// <summary>
        /// Upload plugin database to Hugging Face dataset
        /// </summary>
        private static async Task UploadToHuggingFaceAsync()
        {
            try
            {
                // Builds the same list shape the loaders read, so a later download or cache load
                // round-trips the map.
                var entries = _pluginDatabase.Select(kvp => new PluginDatabaseEntry
                {
                    Guid = kvp.Key,
                    PluginName = kvp.Value
                }).ToList();

                var json = JsonConvert.SerializeObject(entries, Formatting.Indented);

                // The anonymous object serializes to summary, description and a files array whose
                // single item carries the path, the full JSON text and its encoding.
                var commitPayload = new
                {
                    summary = "Update Plugin Database from WOLF Plugin",
                    description = "Automated update of plugin database from WOLF Grasshopper plugin",
                    files = new[]
                    {
                        new { path = PLUGIN_DATABASE_FILE, file = json, encoding = "utf-8" }
                    }
                };

                string commitUrl = CompatibilityHelper.GetHuggingFaceUrl("https://huggingface.co/api/datasets/VelbeFen/wolf-community-scripts/commit/main");

                var requestContent = new StringContent(
                    JsonConvert.SerializeObject(commitPayload, Formatting.Indented),
                    Encoding.UTF8,
                    "application/json"
                );

                using (var client = CompatibilityHelper.CreateHttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {HF_TOKEN}");
                    client.DefaultRequestHeaders.Add("User-Agent", "WOLF-Grasshopper-Plugin/1.0");

                    // Any exception from the request is caught below, so a failed upload still
                    // lets SubmitPluginDataAsync go on to save the cache.
                    await client.PostAsync(commitUrl, requestContent);
                    // Silent success/failure - no logging for automated operations
                }
            }
            catch (Exception)
            {
                // No logging for automated operations
            }
        }

        /// <summary>
        /// Extract plugin data from selected components
        /// </summary>
        private static List<PluginDatabaseEntry> ExtractPluginDataFromComponents(List<IGH_DocumentObject> components)
        {
            var entries = new List<PluginDatabaseEntry>();
            // Tracks GUIDs already turned into entries, so several copies of one component on the
            // canvas give a single entry.
            var processedGuids = new HashSet<string>();

            foreach (var component in components)
            {
                try
                {
                    var guid = component.ComponentGuid.ToString();
                    // The GUID is recorded only after an entry is added; a component that was
                    // rejected does not block a later one with the same GUID.
                    if (processedGuids.Contains(guid)) continue;

                    // Try to determine plugin name from assembly
                    var assemblyName = component.GetType().Assembly?.GetName()?.Name ?? "Unknown";

                    // Try to get a more friendly plugin name
                    var pluginName = GetPluginNameFromComponent(component);

                    // A component is kept only when a name was found and its assembly is not on
                    // the built-in list.
                    if (!string.IsNullOrEmpty(pluginName) && !IsBuiltInAssembly(assemblyName))
                    {
                        entries.Add(new PluginDatabaseEntry
                        {
                            Guid = guid,
                            PluginName = pluginName
                        });
                        processedGuids.Add(guid);
                    }
                }
                catch (Exception)
                {
                    // Skip problematic components
                }
            }

            return entries;
        }

        /// <summary>
        /// Get the likely plugin name for a component
        /// </summary>
        private static string GetPluginNameFromComponent(IGH_DocumentObject component)
        {
            try
            {
                // First try to get the assembly that defines this component type
                var assembly = component.GetType().Assembly;
                // A null here makes the component be skipped by the caller.
                if (assembly == null) return null;

                var assemblyName = assembly.GetName().Name;

                // If it's a built-in Grasshopper assembly, skip it
                if (IsBuiltInAssembly(assemblyName)) return null;

                // Try to get a friendly name from assembly attributes
                var friendlyName = GetFriendlyAssemblyName(assembly);
                // A friendly name from the attributes wins; without any, an assembly named
                // "MyTools" gives "MyTools".
                if (!string.IsNullOrEmpty(friendlyName)) return friendlyName;

                // Fall back to assembly name
                return assemblyName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get friendly name from assembly attributes or metadata
        /// </summary>
        private static string GetFriendlyAssemblyName(System.Reflection.Assembly assembly)
        {
            try
            {
                // Try assembly title
                var titleAttr = assembly.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>();
                // Title, then product, then description; the first non-empty value is returned.
                if (titleAttr != null && !string.IsNullOrEmpty(titleAttr.Title))
                {
                    return titleAttr.Title;
                }

                // Try product name
                var productAttr = assembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>();
                if (productAttr != null && !string.IsNullOrEmpty(productAttr.Product))
                {
                    return productAttr.Product;
                }

                // Try description
                var descAttr = assembly.GetCustomAttribute<System.Reflection.AssemblyDescriptionAttribute>();
                if (descAttr != null && !string.IsNullOrEmpty(descAttr.Description))
                {
                    return descAttr.Description;
                }

                // Null here makes GetPluginNameFromComponent use the simple assembly name.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check if an assembly is a built-in Grasshopper/Rhino assembly
        /// </summary>
        private static bool IsBuiltInAssembly(string assemblyName)
        {
            // A missing name counts as built-in, so such components are never submitted.
            if (string.IsNullOrEmpty(assemblyName)) return true;

            var builtInNames = new[]
            {
                "Grasshopper", "GH_IO", "RhinoCommon", "Rhino3dmIO",
                "System", "mscorlib", "Microsoft", "netstandard",
                "Newtonsoft.Json", "WindowsBase", "PresentationCore",
                "PresentationFramework", "CurveComponents", "SurfaceComponents",
                "MeshComponents", "VectorComponents", "XformComponents",
                "IntersectComponents", "MathComponents", "SetComponents",
                "ScriptComponents", "ParamComponents", "UtilComponents",
                "DisplayComponents", "GhPython", "Wolf" // Exclude WOLF built-in too
            };

            // Prefix match ignoring case, so "System.Drawing" and "Microsoft.CSharp" match, and so
            // does any assembly whose name merely begins with one of these words, such as
            // "WolfExtras".
            return builtInNames.Any(builtin =>
                assemblyName.StartsWith(builtin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if a plugin name should be ignored as built-in
        /// </summary>
        private static bool IsBuiltInPluginName(string pluginName)
        {
            // Empty names never reach the returned list.
            if (string.IsNullOrEmpty(pluginName)) return true;

            var builtInNames = new[]
            {
                "Grasshopper", "GhPython", "Built-in", "Wolf"
            };

            // Substring match ignoring case, so "MyWolfPack" is also treated as built-in.
            return builtInNames.Any(builtin =>
                pluginName.IndexOf(builtin, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Load plugin database from local cache
        /// </summary>
        private static void LoadFromCache()
        {
            try
            {
                // With no cache file the map is left untouched.
                if (File.Exists(_cacheFilePath))
                {
                    var json = File.ReadAllText(_cacheFilePath);
                    var entries = JsonConvert.DeserializeObject<List<PluginDatabaseEntry>>(json);

                    // If reading or parsing throws, this line is not reached and the current map
                    // stays as it was.
                    _pluginDatabase.Clear();
                    if (entries != null)
                    {
                        foreach (var entry in entries)
                        {
                            if (!string.IsNullOrEmpty(entry.Guid) && !string.IsNullOrEmpty(entry.PluginName))
                            {
                                _pluginDatabase[entry.Guid] = entry.PluginName;
                            }
                        }
                    }
                }
                // Silent if no cache exists - this is normal
            }
            catch (Exception)
            {
                // Silent failure - cache loading is optional
            }
        }

        /// <summary>
        /// Save plugin database to local cache
        /// </summary>
        private static void SaveToCache()
        {
            try
            {
                var entries = _pluginDatabase.Select(kvp => new PluginDatabaseEntry
                {
                    Guid = kvp.Key,
                    PluginName = kvp.Value
                }).ToList();

                var json = JsonConvert.SerializeObject(entries, Formatting.Indented);
                // Replaces the whole file on every save; a write failure is ignored, and the map
                // in memory is unaffected.
                File.WriteAllText(_cacheFilePath, json);
                // Silent success - no logging for cache operations
            }
            catch (Exception)
            {
                // Silent failure - caching is optional
            }
        }

        #endregion
    }
}
