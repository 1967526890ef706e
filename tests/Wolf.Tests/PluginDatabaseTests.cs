/*
 * Checks the plug-in database manager against two files: the dataset file kept under the stub
 * server's data folder, and the local cache file under Host's application-data folder. The
 * constructor clears the manager's static map, load time and initialized flag, and deletes both
 * files. Each test therefore starts unloaded and writes only the entries it needs through Write.
 * Read turns a file back into sorted "guid=name" strings, so assertions ignore entry order. Tests
 * in this assembly run one at a time, which the shared static state and the swapped WOLF_HF_URL
 * depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using ValriVan.Components;
using WolfServices;
using Xunit;

namespace Wolf.Tests
{
    public class PluginDatabaseTests
    {
        /// <summary>
        /// Submitting is expected to rewrite this dataset file, and lookups made while online read
        /// it.
        /// </summary>
        private static readonly string DatasetFile = Path.Combine(Host.Services.DataFolder, "VelbeFen", "wolf-community-scripts", "Plugin-Database.json");
        private static readonly string CacheFile = Path.Combine(Host.AppData, "Grasshopper", "Libraries", "Wolf", "Cache", "plugin_database.json");

        public PluginDatabaseTests()
        {
            // The manager keeps its map in static fields: start every test from an unloaded one
            ((IDictionary<string, string>)Field("_pluginDatabase").GetValue(null)).Clear();
            Field("_lastSuccessfulLoad").SetValue(null, DateTime.MinValue);
            PluginDatabaseManager._isInitialized = false;
            File.Delete(DatasetFile);
            File.Delete(CacheFile);
        }

        [Fact]
        public void SubmitAddsThirdPartyComponentsAndUploadsTheWholeMap()
        {
            // Expected result: the seeded entry is kept and the test component's GUID is added
            // once, even though two instances are submitted. The slider, the panel and the Wolf
            // component add nothing to the map.
            Write(DatasetFile, ("seed-guid", "Seeded Tools"));
            // AddNumbers comes from the test plug-in; the others from the host and from Wolf
            var component = new AddNumbers();

            Host.Wait(PluginDatabaseManager.SubmitPluginDataAsync(new List<IGH_DocumentObject>
            {
                component, new AddNumbers(), new GH_NumberSlider(), new GH_Panel(), new UserInfoComponent()
            }));

            // The same sorted pairs must be in both the dataset and the cache, so the whole map is
            // written to each file, not just the new entry.
            var expected = new[] { "seed-guid=Seeded Tools", component.ComponentGuid + "=ThirdPartyTests" }.OrderBy(s => s);
            Assert.Equal(expected, Read(DatasetFile));
            Assert.Equal(expected, Read(CacheFile));
        }

        [Fact]
        public void PluginsByGuidsAreSortedThirdPartyNames()
        {
            // Of these entries, only the two third-party names come back. The Params and Wolf
            // entries are dropped, Alpha Kit appears once although two GUIDs map to it, and the
            // unknown GUID yields nothing. The result is sorted by name.
            Write(DatasetFile, ("g-zebra", "Zebra Tools"), ("g-alpha", "Alpha Kit"), ("g-alpha-2", "Alpha Kit"),
                ("g-params", "Grasshopper Params"), ("g-wolf", "Wolf"));

            var names = Host.Wait(PluginDatabaseManager.GetPluginsByGuidsAsync(new List<string> { "g-zebra", "g-alpha", "g-alpha-2", "g-params", "g-wolf", "g-unknown" }));

            Assert.Equal(new[] { "Alpha Kit", "Zebra Tools" }, names);
        }

        [Fact]
        public void PluginsByGuidsComeFromTheLocalCacheWhenOffline()
        {
            // Confirms that the manager's cache path resolves under Host's application-data
            // folder, so the cache file written below is the one it reads.
            Assert.Equal(CacheFile, Field("_cacheFilePath").GetValue(null));
            Write(DatasetFile, ("g-online", "Online Kit"));
            Write(CacheFile, ("g-cached", "Cached Kit"));

            var url = Environment.GetEnvironmentVariable("WOLF_HF_URL");
            // A free local port sends the lookup nowhere. The online dataset is then unreachable
            // and only the cache answers, and the finally restores the URL for later tests.
            Environment.SetEnvironmentVariable("WOLF_HF_URL", "http://127.0.0.1:" + StubServer.FreePort());
            try
            {
                Assert.Equal(new[] { "Cached Kit" }, Host.Wait(PluginDatabaseManager.GetPluginsByGuidsAsync(new List<string> { "g-online", "g-cached" })));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WOLF_HF_URL", url);
            }
        }

        private static FieldInfo Field(string name) => typeof(PluginDatabaseManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        private static void Write(string path, params (string Guid, string PluginName)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(entries.Select(e => new PluginDatabaseEntry { Guid = e.Guid, PluginName = e.PluginName })));
        }

        private static IEnumerable<string> Read(string path) =>
            JsonConvert.DeserializeObject<List<PluginDatabaseEntry>>(File.ReadAllText(path)).Select(e => e.Guid + "=" + e.PluginName).OrderBy(s => s);
    }
}
