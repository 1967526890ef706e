/*
 * Finds the script in a local JSON library whose description is closest in meaning to a user's
 * query, by turning texts into vectors through a hosted feature-extraction endpoint and ranking
 * them by cosine similarity. SearchScriptsAsync parses the query, loads the scripts, optionally
 * narrows them by author, gets embeddings and returns JSON holding the best match's output, or
 * "{}" when nothing clears the threshold. If embeddings can't be obtained or anything throws, it
 * hands the raw prompt to ScriptSearchEngine keyword search instead. Three static fields hold the
 * script list, a text-to-vector map and one shared timestamp that both caches are checked against;
 * ClearCache resets all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Rhino;
using Newtonsoft.Json;
using ValriVan.Utils;

namespace ValriVan.Components.Search
{
    public static class HuggingFaceSearchEngine
    {
        private static List<ScriptEntry> _cachedScripts = null;
        /// <summary>
        /// Keyed by the text itself (descriptions and prompts), so identical descriptions share one
        /// vector and a repeated prompt is never re-sent.
        /// </summary>
        private static Dictionary<string, float[]> _cachedEmbeddings = null;
        /// <summary>
        /// Only advanced by a fresh batch embedding fetch, so a change to the library file
        /// invalidates the script list and the embeddings together.
        /// </summary>
        private static DateTime _lastCacheUpdate = DateTime.MinValue;
        /// <summary>
        /// Passed through CompatibilityHelper.GetHuggingFaceUrl before each request, so the request
        /// may go to a different URL than this literal.
        /// </summary>
        private const string HUGGING_FACE_API_URL = "https://api-inference.huggingface.co/pipeline/feature-extraction/sentence-transformers/all-MiniLM-L6-v2";

        /// <summary>
        /// One library item; Output keeps whatever JSON value the file held under "output" and is
        /// returned unchanged to the caller.
        /// </summary>
        public class ScriptEntry
        {
            public string Description { get; set; }
            public object Output { get; set; }
            public string SourceFile { get; set; }
            public string AuthorName { get; set; }
            public string AuthorCountry { get; set; }
        }

        /// <summary>
        /// aiThreshold is the minimum cosine similarity a script needs; keywordThreshold is only
        /// used by the keyword fallback.
        /// </summary>
        public static async Task<string> SearchScriptsAsync(string userPrompt, double aiThreshold = 0.65, double keywordThreshold = 0.25)
        {
            try
            {
                // Parse the search query first
                SearchQuery searchQuery = SearchQuery.Parse(userPrompt);

                // P0 prints the fraction as a whole percentage, so 0.65 appears as 65 percent.
                RhinoApp.WriteLine($"Wolf Search: Searching for '{searchQuery.MainQuery}'" +
                    (searchQuery.HasAuthorFilter ? $" by {searchQuery.AuthorFilter}" : "") +
                    $" (AI Precision: {aiThreshold:P0})");

                // An empty list comes back both when the file is missing and when it fails to
                // parse.
                var scripts = LoadScriptsWithCache();
                if (!scripts.Any())
                {
                    RhinoApp.WriteLine("Wolf Search: No scripts found in compiled_scripts.json");
                    return "{}";
                }

                // Apply author filter to scripts if specified
                if (searchQuery.HasAuthorFilter)
                {
                    // ToList builds a new list, so filtering never shrinks the cached script list
                    // itself.
                    scripts = scripts.Where(s => searchQuery.IsAuthorMatch(s.AuthorName)).ToList();
                    RhinoApp.WriteLine($"Wolf Search: Filtered to {scripts.Count} scripts by {searchQuery.AuthorFilter}");

                    if (!scripts.Any())
                    {
                        RhinoApp.WriteLine($"Wolf Search: No scripts found by author '{searchQuery.AuthorFilter}'");
                        return "{}";
                    }
                }

                RhinoApp.WriteLine($"Wolf Search: Loaded {scripts.Count} scripts from library");

                // Only MainQuery is embedded, so author-filter words in the prompt play no part in
                // the similarity score.
                var embeddings = await GetEmbeddingsWithCache(scripts, searchQuery.MainQuery);
                // Null means the request failed or returned an error status.
                if (embeddings == null)
                {
                    RhinoApp.WriteLine("Wolf Search: API failed, using keyword fallback");
                    // Use the full search query for keyword search too
                    return ScriptSearchEngine.SearchScripts(userPrompt, keywordThreshold);
                }

                // Use main query for AI matching
                var bestMatch = FindBestMatchWithEmbeddings(scripts, embeddings, searchQuery.MainQuery, aiThreshold);

                if (bestMatch != null)
                {
                    // Wraps the stored output under the key "output", e.g. {"output": ...}.
                    var result = new { output = bestMatch.Output };

                    RhinoApp.WriteLine($"Wolf Search: Found AI match from {bestMatch.SourceFile} by {bestMatch.AuthorName}");
                    return JsonConvert.SerializeObject(result);
                }
                else
                {
                    RhinoApp.WriteLine("Wolf Search: No suitable AI match found");
                    return "{}";
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Wolf Search error: {ex.Message}");
                // Use the original userPrompt for fallback
                return ScriptSearchEngine.SearchScripts(userPrompt, keywordThreshold);
            }
        }

        /// <summary>
        /// Same as calling the three-argument overload with its default thresholds.
        /// </summary>
        public static async Task<string> SearchScriptsAsync(string userPrompt)
        {
            return await SearchScriptsAsync(userPrompt, 0.65, 0.25);
        }

        private static async Task<Dictionary<string, float[]>> GetEmbeddingsWithCache(List<ScriptEntry> scripts, string userPrompt)
        {
            try
            {
                // The cache is reused only while the file's last write time is not later than the
                // last fresh fetch; otherwise the whole map is rebuilt from the current scripts.
                string compiledPath = GetCompiledScriptsPath();
                var fileInfo = new FileInfo(compiledPath);

                // Only use cache if file hasn't changed
                if (_cachedEmbeddings != null && fileInfo.LastWriteTime <= _lastCacheUpdate)
                {
                    // Add what the cache lacks: the user prompt, and scripts an earlier author filter left out;
                    // when the API fails, null sends the caller to keyword search
                    foreach (var text in scripts.Select(s => s.Description).Append(userPrompt).Where(t => !_cachedEmbeddings.ContainsKey(t)).ToList())
                    {
                        var embedding = await GetSingleEmbedding(text);
                        if (embedding == null) return null;
                        _cachedEmbeddings[text] = embedding;
                    }
                    return _cachedEmbeddings;
                }

                RhinoApp.WriteLine("Wolf Search: Getting fresh embeddings from API...");

                // Get ALL embeddings in one batch (descriptions + prompt)
                var allTexts = scripts.Select(s => s.Description).ToList();
                allTexts.Add(userPrompt); // Add user prompt to the same batch

                // One request for all texts: with 3 scripts, allTexts has 4 entries and vectors 0
                // to 2 belong to descriptions, vector 3 to the prompt.
                var embeddings = await GetBatchEmbeddings(allTexts);

                if (embeddings == null) return null;

                _cachedEmbeddings = new Dictionary<string, float[]>();
                for (int i = 0; i < allTexts.Count; i++)
                {
                    // If the service returns fewer vectors than texts, the trailing texts get no
                    // entry; later matching skips those scripts, or returns null if the prompt is
                    // the one missing.
                    if (i < embeddings.Count)
                    {
                        _cachedEmbeddings[allTexts[i]] = embeddings[i];
                    }
                }
                // DateTime.Now and FileInfo.LastWriteTime are both local times, so the comparisons
                // above use one clock.
                _lastCacheUpdate = DateTime.Now;

                RhinoApp.WriteLine($"Wolf Search: Cached {_cachedEmbeddings.Count} embeddings");
                return _cachedEmbeddings;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Wolf Search: Embedding error - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Posts {"inputs":[...],"options":{"wait_for_model":true}} and expects a list of float
        /// lists back, one per input in the same order; any non-success status or exception yields
        /// null.
        /// </summary>
        private static async Task<List<float[]>> GetBatchEmbeddings(List<string> texts)
        {
            try
            {
                var requestData = new { inputs = texts, options = new { wait_for_model = true } };

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A new client is created and disposed for every request.
                using (var client = CompatibilityHelper.CreateHttpClient())
                {
                    var response = await client.PostAsync(CompatibilityHelper.GetHuggingFaceUrl(HUGGING_FACE_API_URL), content);

                    if (!response.IsSuccessStatusCode)
                    {
                        var errorContent = await response.Content.ReadAsStringAsync();
                        RhinoApp.WriteLine($"Wolf Search: API error {response.StatusCode}: {errorContent}");
                        return null;
                    }

                    var responseJson = await response.Content.ReadAsStringAsync();
                    var embeddings = JsonConvert.DeserializeObject<List<List<float>>>(responseJson);
                    // Null if the body deserializes to null.
                    return embeddings?.Select(e => e.ToArray()).ToList();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Wolf Search: API error - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends a one-element batch and returns its only vector, or null on failure.
        /// </summary>
        private static async Task<float[]> GetSingleEmbedding(string text)
        {
            var embeddings = await GetBatchEmbeddings(new List<string> { text });
            return embeddings?.FirstOrDefault();
        }

        /// <summary>
        /// Ties keep the earlier script because the comparison is strict; e.g. scores 0.58, 0.71,
        /// 0.71 with threshold 0.65 pick the second script. Since bestScore starts at 0, a score of
        /// 0 or below is never chosen even with a lower threshold.
        /// </summary>
        private static ScriptEntry FindBestMatchWithEmbeddings(List<ScriptEntry> scripts, Dictionary<string, float[]> embeddings, string userPrompt, double threshold = 0.65)
        {
            if (!embeddings.ContainsKey(userPrompt)) return null;

            var promptEmbedding = embeddings[userPrompt];
            ScriptEntry bestMatch = null;
            double bestScore = 0;

            foreach (var script in scripts)
            {
                if (!embeddings.ContainsKey(script.Description))
                    continue;

                var scriptEmbedding = embeddings[script.Description];
                var score = CosineSimilarity(promptEmbedding, scriptEmbedding);

                if (score > bestScore && score >= threshold)
                {
                    bestScore = score;
                    bestMatch = script;
                }
            }

            if (bestMatch != null)
            {
                RhinoApp.WriteLine($"Wolf Search: AI match score {bestScore:F3} (Required: {threshold:F3})");
            }
            else
            {
                RhinoApp.WriteLine($"Wolf Search: No AI match above threshold {threshold:F3}");
            }

            return bestMatch;
        }

        /// <summary>
        /// Returns a value in [-1, 1]; e.g. [1,0] and [1,1] give 1 / (1 × 1.414) ≈ 0.707. Vectors
        /// of different length or with zero magnitude score 0.
        /// </summary>
        private static double CosineSimilarity(float[] vectorA, float[] vectorB)
        {
            if (vectorA.Length != vectorB.Length) return 0;

            double dotProduct = 0;
            double magnitudeA = 0;
            double magnitudeB = 0;

            for (int i = 0; i < vectorA.Length; i++)
            {
                // Each product is computed in float before being added to the double sums.
                dotProduct += vectorA[i] * vectorB[i];
                magnitudeA += vectorA[i] * vectorA[i];
                magnitudeB += vectorB[i] * vectorB[i];
            }

            if (magnitudeA == 0 || magnitudeB == 0) return 0;

            return dotProduct / (Math.Sqrt(magnitudeA) * Math.Sqrt(magnitudeB));
        }

        /// <summary>
        /// Returns the cached list when the file has not been written since the last fresh
        /// embedding fetch; otherwise rereads and replaces it.
        /// </summary>
        private static List<ScriptEntry> LoadScriptsWithCache()
        {
            string compiledPath = GetCompiledScriptsPath();

            if (!File.Exists(compiledPath))
            {
                RhinoApp.WriteLine("Wolf Search: Compiled file not found at " + compiledPath);
                return new List<ScriptEntry>();
            }

            var fileInfo = new FileInfo(compiledPath);
            if (_cachedScripts != null && fileInfo.LastWriteTime <= _lastCacheUpdate)
                return _cachedScripts;

            try
            {
                string jsonContent = File.ReadAllText(compiledPath);
                // Items are read dynamically by the names Description, output, source_file and
                // User.FullName/User.Country; a malformed file or a top-level JSON null ends in
                // the catch and gives an empty list.
                var allScripts = JsonConvert.DeserializeObject<List<dynamic>>(jsonContent);

                _cachedScripts = allScripts.Select(item => new ScriptEntry
                {
                    Description = (string)item.Description,
                    Output = item.output,
                    SourceFile = item.source_file != null ? (string)item.source_file : "unknown",
                    AuthorName = item.User?.FullName != null ? (string)item.User.FullName : "Anonymous",
                    AuthorCountry = item.User?.Country != null ? (string)item.User.Country : ""
                }).ToList();

                RhinoApp.WriteLine($"Wolf Search: Loaded {_cachedScripts.Count} scripts from {compiledPath}");
                return _cachedScripts;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Wolf Search: Load error - {ex.Message}");
                return new List<ScriptEntry>();
            }
        }

        /// <summary>
        /// Builds the path under the roaming application data folder and logs it on every call.
        /// </summary>
        private static string GetCompiledScriptsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string compiledPath = Path.Combine(appData, "Grasshopper", "Libraries", "Wolf", "JsonLibrary", "compiled_scripts.json");

            RhinoApp.WriteLine($"Wolf Search: Looking for compiled scripts at: {compiledPath}");
            return compiledPath;
        }

        /// <summary>
        /// After this, the next search rereads the library file and requests every embedding again
        /// in one batch.
        /// </summary>
        public static void ClearCache()
        {
            _cachedScripts = null;
            _cachedEmbeddings = null;
            _lastCacheUpdate = DateTime.MinValue;
            RhinoApp.WriteLine("Wolf Search: Cache cleared");
        }
    }
}
