/*
 * Matches a free-text prompt against scripts read from a compiled JSON file and returns the chosen
 * script's stored output as {"output": ...}, or "{}" when nothing qualifies or anything throws.
 * SearchScripts parses the prompt into a main query and an optional author filter, gets entries
 * from LoadScriptsWithCache, narrows them by author and hands them to FindBestMatch. Each entry is
 * scored by comparing prompt keywords with keywords taken from its description, both produced by
 * ExtractKeywords. The parsed list sits in static fields and is reused until the file's last write
 * time is later than the recorded load time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;
using Rhino;
using ValriVan.Utils;

namespace ValriVan.Components.Search
{
    public static class ScriptSearchEngine
    {
        /// <summary>
        /// The threshold is compared against a score that CalculateSimilarity keeps between 0 and
        /// 1.
        /// </summary>
        public static string SearchScripts(string userPrompt, double threshold = 0.25)
        {
            try
            {
                // Parse advanced search query (supports "by author" syntax)
                var searchQuery = SearchQuery.Parse(userPrompt);

                RhinoApp.WriteLine($"Wolf Keyword Search: '{searchQuery.MainQuery}'{(searchQuery.HasAuthorFilter ? $" by {searchQuery.AuthorFilter}" : "")} (Precision: {threshold:P0})");

                var scripts = LoadScriptsWithCache();
                if (!scripts.Any())
                {
                    RhinoApp.WriteLine("Wolf Keyword Search: No scripts found");
                    // An empty library, no author match, no score above threshold and any
                    // exception all return "{}", so a caller cannot tell these cases apart.
                    return "{}";
                }

                // Apply author filter if specified
                if (searchQuery.HasAuthorFilter)
                {
                    // Where plus ToList builds a new list, so the cached list is left unfiltered
                    // for later calls.
                    scripts = scripts.Where(s => searchQuery.IsAuthorMatch(s.AuthorName)).ToList();
                    RhinoApp.WriteLine($"Wolf Keyword Search: Filtered to {scripts.Count} scripts by {searchQuery.AuthorFilter}");

                    if (!scripts.Any())
                    {
                        RhinoApp.WriteLine($"Wolf Keyword Search: No scripts found by author '{searchQuery.AuthorFilter}'");
                        return "{}";
                    }
                }

                // Use main query for keyword extraction and matching
                var bestMatch = FindBestMatch(scripts, searchQuery.MainQuery, threshold);

                if (bestMatch != null)
                {
                    // Wrap the output to match Python's format: {"output": actual_output}
                    var wrappedOutput = new { output = bestMatch.Output };

                    // Debug logging to track which script was matched
                    RhinoApp.WriteLine($"Wolf Keyword Search: Found match from {bestMatch.SourceFile} by {bestMatch.AuthorName}");

                    // Return immediately - DO NOT execute the found script
                    return JsonConvert.SerializeObject(wrappedOutput);
                }

                return "{}";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Wolf Keyword Search error: {ex.Message}");
                return "{}";
            }
        }

        // Overload for backwards compatibility (uses default threshold)
        public static string SearchScripts(string userPrompt)
        {
            // Passes the same value as the optional parameter's default.
            return SearchScripts(userPrompt, 0.25);
        }

        /// <summary>
        /// Picks the highest-scoring entry; because bestScore starts at 0 and the test is strict, a
        /// script scoring 0 is never chosen even with threshold 0, and on ties the earlier entry in
        /// file order wins.
        /// </summary>
        private static ScriptEntry FindBestMatch(List<ScriptEntry> scripts, string userPrompt, double threshold)
        {
            var userKeywords = ExtractKeywords(userPrompt);
            ScriptEntry bestMatch = null;
            double bestScore = 0.0;

            foreach (var script in scripts)
            {
                double score = CalculateSimilarity(userKeywords, script.Keywords, script.Description, userPrompt);

                // A score exactly equal to the threshold qualifies.
                if (score > bestScore && score >= threshold)
                {
                    bestScore = score;
                    bestMatch = script;
                }
            }

            if (bestMatch != null)
            {
                RhinoApp.WriteLine($"Wolf Keyword Search: Best match score {bestScore:F3} (Required: {threshold:F3})");
            }
            else
            {
                RhinoApp.WriteLine($"Wolf Keyword Search: No match above threshold {threshold:F3}");
            }

            return bestMatch;
        }

        private static double CalculateSimilarity(List<string> userKeywords, List<string> scriptKeywords,
            string scriptDescription, string userPrompt)
        {
            // Also guards the divisions below against a zero count.
            if (!userKeywords.Any()) return 0.0;

            // 1. Keyword intersection score (60% weight)
            var intersection = userKeywords.Intersect(scriptKeywords, StringComparer.OrdinalIgnoreCase).Count();
            // Example: prompt keywords [loft, curve] and description "Loft between curves"
            // (keywords [loft, between, curves]) give 1/2 = 0.5 here.
            var keywordScore = (double)intersection / userKeywords.Count;

            // 2. Description contains score (40% weight)
            var matches = 0;
            foreach (var keyword in userKeywords)
            {
                if (CompatibilityHelper.ContainsIgnoreCase(scriptDescription, keyword))
                    matches++;
            }
            // Same example: "curve" is found inside "curves", so this is 2/2 = 1.0, and the total
            // is 0.5*0.6 + 1.0*0.4 = 0.7.
            var descriptionScore = (double)matches / userKeywords.Count;

            // Weighted final score
            return keywordScore * 0.6 + descriptionScore * 0.4;
        }

        /// <summary>
        /// Example: "Create a loft from the curves!" becomes [create, loft, from, curves]; "a" and
        /// "the" are dropped, and "from" is kept since it is longer than two letters and not
        /// listed.
        /// </summary>
        private static List<string> ExtractKeywords(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();

            // Stop words of two letters or fewer would already be removed by the length check
            // below.
            var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "the", "and", "or", "but", "in", "on", "at", "to", "for", "of", "with", "by",
                "a", "an", "is", "are", "was", "were", "be", "been", "have", "has", "had",
                "do", "does", "did", "will", "would", "could", "should", "may", "might",
                "this", "that", "these", "those", "i", "you", "he", "she", "it", "we", "they"
            };

            // Tabs, newlines and hyphens are not separators, so words joined by them stay one
            // token.
            return text.ToLower()
                .Split(new char[] { ' ', ',', '.', ';', ':', '!', '?', '(', ')', '[', ']' },
                       StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.Trim())
                .Where(word => word.Length > 2 && !stopWords.Contains(word))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Shared by every call; null means nothing has loaded yet.
        /// </summary>
        private static List<ScriptEntry> _cachedScripts = null;
        private static DateTime _lastCacheUpdate = DateTime.MinValue;

        private static List<ScriptEntry> LoadScriptsWithCache()
        {
            var compiledPath = GetCompiledScriptsPath();
            if (!File.Exists(compiledPath))
                return new List<ScriptEntry>();

            var fileInfo = new FileInfo(compiledPath);
            // The cached list is reused only while the file has not been written since the last
            // successful load.
            if (_cachedScripts != null && fileInfo.LastWriteTime <= _lastCacheUpdate)
                return _cachedScripts;

            try
            {
                var jsonContent = File.ReadAllText(compiledPath);
                // Entries are read dynamically, so a missing field becomes null rather than an
                // error; a missing Description yields no keywords and therefore a score of 0.
                var jsonData = JsonConvert.DeserializeObject<List<dynamic>>(jsonContent);

                _cachedScripts = jsonData.Select(item => new ScriptEntry
                {
                    Description = (string)item.Description,
                    Output = item.output,
                    SourceFile = item.source_file != null ? (string)item.source_file : "unknown",
                    Keywords = ExtractKeywords((string)item.Description),
                    AuthorName = item.User?.FullName != null ? (string)item.User.FullName : "Anonymous",
                    AuthorCountry = item.User?.Country != null ? (string)item.User.Country : ""
                }).ToList();
                // The timestamp is recorded only after parsing succeeds, so a failed load is
                // retried on the next call.
                _lastCacheUpdate = fileInfo.LastWriteTime;

                return _cachedScripts;
            }
            catch (Exception ex)
            {
                // Returns an empty list but keeps any earlier cache in the field.
                RhinoApp.WriteLine($"Wolf Keyword Search: Load error - {ex.Message}");
                return new List<ScriptEntry>();
            }
        }

        private static string GetCompiledScriptsPath()
        {
            // Use CompatibilityHelper to get correct path for current environment
            var jsonLibPath = CompatibilityHelper.GetJsonLibraryPath();

            // Join with compiled_scripts.json filename
            var compiledPath = System.IO.Path.Combine(jsonLibPath, "compiled_scripts.json");

            // Logged on every search, including cache hits.
            WolfLogger.Search($"Looking for compiled scripts at: {compiledPath}");

            return compiledPath;
        }

        public class ScriptEntry
        {
            public string Description { get; set; }
            /// <summary>
            /// Holds whatever the deserializer produced and is serialized back unchanged inside the
            /// wrapper.
            /// </summary>
            public object Output { get; set; }
            public string SourceFile { get; set; }
            public List<string> Keywords { get; set; }
            public string AuthorName { get; set; }
            public string AuthorCountry { get; set; }
        }
    }
}
