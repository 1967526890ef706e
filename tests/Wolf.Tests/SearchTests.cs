/*
 * Checks keyword search and embedding search over a three-script library that the constructor
 * writes into Host's library folder. Each entry's output is a one-component graph named after its
 * script, so Found can map a returned {"output": ...} back to a script name, or "{}" to "none".
 * SearchScriptsAsync takes the AI precision and then the keyword precision. Offline points the
 * inference URL at a free port, which shows which finds need the service and which come from
 * cached embeddings or the keyword fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValriVan.Components.Search;
using WolfServices;
using Xunit;

namespace Wolf.Tests
{
    public class SearchTests
    {
        /// <summary>
        /// Two scripts share the spiral-staircase wording and two share the author Bruno Costa, so
        /// results can tell a match by topic from a match by author.
        /// </summary>
        private static readonly (string Name, string Author, string Description)[] Scripts =
        {
            ("alice-stair", "Alice Martin", "What the script does: builds a spiral staircase around a column; inputs: height, steps; outputs: stair geometry"),
            ("bruno-stair", "Bruno Costa", "What the script does: builds a spiral staircase with landings; inputs: radius; outputs: stair geometry"),
            ("bruno-circles", "Bruno Costa", "What the script does: divides a curve into equal segments and places circles; inputs: curve, count; outputs: circles"),
        };

        public SearchTests()
        {
            // The file is written for every test instance. CreateDirectory recreates the folder in
            // case Host.ClearLibrary, run by another test class, deleted it.
            var path = Path.Combine(Host.LibraryFolder, "compiled_scripts.json");
            Directory.CreateDirectory(Host.LibraryFolder);
            File.WriteAllText(path, new JArray(Scripts.Select(s => new JObject
            {
                ["Description"] = s.Description,
                ["output"] = Output(s.Name),
                ["source_file"] = s.Name + ".json",
                ["User"] = new JObject { ["FullName"] = s.Author, ["Country"] = "Portugal", ["Email"] = null, ["LinkedInId"] = null }
            })).ToString());
            // The engines cache by the file's write time: a fresh one makes them read this file
            File.SetLastWriteTime(path, DateTime.Now);
            // Drops embeddings cached by earlier tests, so each test starts with an empty cache.
            HuggingFaceSearchEngine.ClearCache();
        }

        [Fact]
        public void KeywordSearchFindsTheBestScriptAboveTheThreshold()
        {
            // Every word of "curve segments circles" appears in the bruno-circles description. The
            // teapot prompt matches nothing at the same threshold.
            Assert.Equal("bruno-circles", Found(ScriptSearchEngine.SearchScripts("curve segments circles", 0.25)));
            Assert.Equal("none", Found(ScriptSearchEngine.SearchScripts("render a photorealistic teapot", 0.25)));

            // Half of the words match: enough at a low precision, not at a high one
            Assert.Equal("alice-stair", Found(ScriptSearchEngine.SearchScripts("spiral staircase glass railing", 0.3)));
            // Only spiral and staircase match of the four words: 2 of 4 = 0.5, which passes 0.3
            // but not 0.8.
            Assert.Equal("none", Found(ScriptSearchEngine.SearchScripts("spiral staircase glass railing", 0.8)));
        }

        [Fact]
        public void KeywordSearchByAuthorKeepsThatAuthorsScripts()
        {
            // The misspelt Alise still selects Alice Martin's script, so author matching is loose.
            // Naming Bruno picks his staircase over Alice's, and an unknown author yields nothing
            // even though the topic matches.
            Assert.Equal("alice-stair", Found(ScriptSearchEngine.SearchScripts("spiral staircase by Alise Martin", 0.25)));
            Assert.Equal("bruno-stair", Found(ScriptSearchEngine.SearchScripts("spiral staircase by Bruno Costa", 0.25)));
            Assert.Equal("none", Found(ScriptSearchEngine.SearchScripts("spiral staircase by Carla Nunes", 0.25)));
        }

        // A keyword precision above 1 never matches, so a find there comes from the embeddings;
        // an AI precision of 0.99 never matches, so a find there comes from the keyword search.

        [Fact]
        public void SemanticSearchMatchesByEmbeddingsAndFallsBackToKeywords()
        {
            // With keyword precision 1.01, this find can only come from the embeddings served by
            // the stub server. The teapot prompt finds nothing at AI precision 0.4.
            Assert.Equal("alice-stair", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync("spiral staircase around a column", 0.4, 1.01))));
            Assert.Equal("none", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync("render a photorealistic teapot", 0.4, 0.25))));

            HuggingFaceSearchEngine.ClearCache();
            // The cache is cleared and the service is unreachable, yet the search still returns a
            // script instead of failing.
            Assert.Equal("alice-stair", Found(Offline(() => HuggingFaceSearchEngine.SearchScriptsAsync("spiral staircase around a column", 0.99, 0.25))));
        }

        [Fact]
        public void SemanticSearchCachesEmbeddingsUntilCleared()
        {
            const string prompt = "spiral staircase around a column";
            Assert.Equal("alice-stair", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync(prompt, 0.4, 1.01))));
            // The second call runs offline and still finds the script, so the embeddings fetched
            // by the first call were kept.
            Assert.Equal("alice-stair", Found(Offline(() => HuggingFaceSearchEngine.SearchScriptsAsync(prompt, 0.4, 1.01))));

            HuggingFaceSearchEngine.ClearCache();
            // After clearing, with the service unreachable and keywords ruled out by 1.01, nothing
            // is found.
            Assert.Equal("none", Found(Offline(() => HuggingFaceSearchEngine.SearchScriptsAsync(prompt, 0.4, 1.01))));

            // A new prompt the service cannot embed still falls back to keywords with a warm cache
            Assert.Equal("alice-stair", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync(prompt, 0.4, 1.01))));
            // The cache is warm again from the online call, but this new prompt cannot be embedded
            // offline. Keywords at 0.25 still find bruno-circles.
            Assert.Equal("bruno-circles", Found(Offline(() => HuggingFaceSearchEngine.SearchScriptsAsync("curve segments circles", 0.99, 0.25))));
        }

        [Fact]
        public void SemanticSearchByAuthorLeavesOtherAuthorsSearchable()
        {
            Assert.Equal("alice-stair", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync("spiral staircase around a column by Alise Martin", 0.4, 1.01))));
            Assert.Equal("none", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync("spiral staircase around a column by Carla Nunes", 0.4, 1.01))));
            // An author filter does not stick to later searches: a prompt without an author still
            // reaches Bruno's script.
            Assert.Equal("bruno-circles", Found(Host.Wait(HuggingFaceSearchEngine.SearchScriptsAsync("divides a curve into equal segments", 0.4, 1.01))));
        }

        private static JObject Output(string name) => new JObject
        {
            ["components"] = new JArray(new JObject { ["id"] = 1, ["type"] = name, ["position"] = new JObject { ["x"] = 10, ["y"] = 20 } }),
            ["connections"] = new JArray()
        };

        /// <summary>The script whose {"output": ...} the result is, "none" for "{}", else the result itself.</summary>
        private static string Found(string result)
        {
            if (result == "{}") return "none";
            // Compares parsed JSON, so whitespace and key order in the result don't matter. A
            // result that matches no script is returned as it is, so a failed assertion shows it.
            return Scripts.Select(s => s.Name).FirstOrDefault(name => JToken.DeepEquals(JObject.Parse(result), new JObject { ["output"] = Output(name) })) ?? result;
        }

        /// <summary>Runs the search with the inference service unreachable.</summary>
        private static string Offline(Func<Task<string>> search)
        {
            var url = Environment.GetEnvironmentVariable("WOLF_HF_URL");
            // A free local port makes the inference service unreachable. The finally restores the
            // URL even if the search throws.
            Environment.SetEnvironmentVariable("WOLF_HF_URL", "http://127.0.0.1:" + StubServer.FreePort());
            try
            {
                return Host.Wait(search());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WOLF_HF_URL", url);
            }
        }
    }
}
