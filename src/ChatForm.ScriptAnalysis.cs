/*
 * Matches chat search results against a local script library and turns them into text about the
 * plugins a script needs. It also holds word-overlap scoring and a parser for structured script
 * descriptions. Two methods read the same compiled_scripts.json from the roaming AppData
 * Grasshopper/Libraries/Wolf/JsonLibrary folder and pick the first stored script whose
 * output.components array has the same length and the same first "type" as the search data.
 * ExtractWolfCommunityScriptDetailsAsync drives the plugin lookup: it swaps in such a full script,
 * then tries component GUIDs, then the package plugin list, then plugin-like objects, and last a
 * local GUID filter plus a plugin-search POST. The lookup methods catch their own failures, write
 * them to the Rhino command line and return null, which callers cannot tell apart from "nothing
 * found".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValriVan.Components
{
    public partial class ChatForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Scores how well a prompt matches a description on a 0 to 1 scale, from three weighted
        /// counts of prompt keywords found in the description.
        /// </summary>
        private double CalculateEnhancedScore(string prompt, string description)
        {
            // A null or empty prompt or description scores 0 before any splitting happens.
            if (string.IsNullOrEmpty(prompt) || string.IsNullOrEmpty(description))
                return 0;
                
            // Advanced scoring with multiple factors
            var stopWords = new HashSet<string> { "the", "and", "or", "but", "in", "on", "at", "to", "for", "of", "with", "by", "a", "an", "is", "are", "was", "were" };
            // Splits on single spaces only, so punctuation stays attached ("grid," is not "grid").
            // Words of two letters or fewer and the listed stop words are dropped, and the
            // stop-word check, like the Contains calls below, is case-sensitive.
            var keywords = prompt.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                               .Where(w => w.Length > 2 && !stopWords.Contains(w))
                               .ToList();
                               
            // Keeps the divisions by keywords.Count below from dividing by zero, for example for a
            // prompt like "a to in" where every word is filtered out.
            if (!keywords.Any()) return 0;
            
            // Exact and partial counts exclude each other for one keyword, but the contextual
            // count is taken independently, so a single keyword can add to both exact and
            // contextual.
            int exactMatches = 0;
            int partialMatches = 0;
            int contextualMatches = 0;
            
            // The partial test uses the keyword's first four characters, or all three for a
            // three-letter word, so "dividing" also matches a description containing only
            // "divi...".
            foreach (var keyword in keywords)
            {
                // Exact match scoring
                if (description.Contains(keyword))
                    exactMatches++;
                    
                // Partial match scoring (for compound words)
                else if (description.Contains(keyword.Substring(0, Math.Min(keyword.Length, 4))))
                    partialMatches++;
                    
                // Contextual match (synonyms and related terms)
                if (CheckContextualMatch(keyword, description))
                    contextualMatches++;
            }
            
            // Each count becomes a fraction of all keywords, weighted 0.6, 0.25 and 0.15; the
            // three weights add up to 1.
            double exactScore = (double)exactMatches / keywords.Count * 0.6;
            double partialScore = (double)partialMatches / keywords.Count * 0.25;
            double contextualScore = (double)contextualMatches / keywords.Count * 0.15;
            
            // Worked example: prompt "divide circle grid" against "split a circular curve".
            // "divide" has no exact or "divi" match, but its related term "split" appears.
            // "circle" fails exactly, but "circ" and the related term "circular" both appear.
            // "grid" matches nothing. That gives 0 exact, 1 partial and 2 contextual over 3
            // keywords: 0 + 0.0833 + 0.1 = 0.1833, with no boost because the description is under
            // 100 characters.
            double finalScore = exactScore + partialScore + contextualScore;
            
            // Boost score for longer descriptions (more comprehensive)
            if (description.Length > 100)
                finalScore *= 1.1;
                
            // The 10% boost for descriptions longer than 100 characters is applied before this
            // cap, which keeps the returned score at 1.0 or below.
            return Math.Min(finalScore, 1.0);
        }
        
        /// <summary>
        /// Returns true when the word is one of the ten map keys and any of its related terms
        /// occurs in the description. The lookup runs one way only, so "helix" in a prompt finds
        /// nothing even though it is listed under "spiral".
        /// </summary>
        private bool CheckContextualMatch(string word, string description)
        {
            // Common Grasshopper/CAD synonyms and related terms
            var synonymMap = new Dictionary<string, string[]>
            {
                ["circle"] = new[] { "round", "circular", "ring", "sphere" },
                ["square"] = new[] { "rectangle", "box", "cube", "rectangular" },
                ["spiral"] = new[] { "helix", "twist", "coil", "curve" },
                ["divide"] = new[] { "split", "separate", "partition", "segment" },
                ["grid"] = new[] { "array", "matrix", "pattern", "layout" },
                ["random"] = new[] { "scatter", "distribute", "vary", "chaos" },
                ["color"] = new[] { "colour", "hue", "shade", "tint" },
                ["move"] = new[] { "translate", "shift", "offset", "relocate" },
                ["rotate"] = new[] { "spin", "turn", "revolve", "twist" },
                ["scale"] = new[] { "resize", "size", "grow", "shrink" }
            };
            
            // Only the key lookup is lowercased. The description is searched case-sensitively, so
            // "Round" in a description does not count for "circle". The map is rebuilt on every
            // call.
            if (synonymMap.ContainsKey(word.ToLower()))
            {
                // This is a substring test, so "turn" under "rotate" also hits words such as
                // "return".
                return synonymMap[word.ToLower()].Any(synonym => description.Contains(synonym));
            }
            
            // Words outside the map never add to the contextual count.
            return false;
        }
        /// <summary>
        /// Finds, in the compiled library file, the full stored script that matches a search
        /// result's output.components and returns it re-serialized as JSON, or null. The send
        /// handler uses it to replace a "My Library" result that has an output but no Description,
        /// and ExtractWolfCommunityScriptDetailsAsync uses it before reading component GUIDs.
        /// </summary>
        private async System.Threading.Tasks.Task<string> FindFullScriptFromOutput(dynamic outputData)
        { 

            try
            {
                // Look in CompiledScripts folder for the full script
                string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                // ExtractLocalScriptDetailsAsync builds this same path, so moving or renaming the
                // library file means changing both places.
                string compiledPath = System.IO.Path.Combine(appDataFolder, "Grasshopper", "Libraries", "Wolf", "JsonLibrary", "compiled_scripts.json");

                // A missing file is an ordinary outcome; null tells callers to keep the data they
                // already have.
                if (!System.IO.File.Exists(compiledPath))
                {
                    return null;
                }

                // Read and search through compiled scripts
                string jsonContent = await System.Threading.Tasks.Task.Run(() => System.IO.File.ReadAllText(compiledPath));
                // The read above runs on a thread-pool task so the form stays responsive. The file
                // must hold a top-level JSON array; each element is then reached through dynamic
                // member lookups on Json.NET tokens.
                var allScripts = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<dynamic>>(jsonContent);

                // An empty array and a literal null in the file both end here.
                if (allScripts == null || allScripts.Count == 0)
                {
                    return null;
                }

                // Compare component counts and types to find matching full script
                if (outputData?.output?.components != null)
                {
                    // If components is not an array or is empty, the count stays 0 and the type
                    // stays "". Candidates below must have more than zero components, so such
                    // input never matches.
                    var searchComponents = outputData.output.components;
                    int searchComponentCount = 0;
                    string firstComponentType = "";
                    
                    // Get component count and first component type for comparison
                    if (searchComponents is Newtonsoft.Json.Linq.JArray componentArray && componentArray.Count > 0)
                    {
                        searchComponentCount = componentArray.Count;
                        var firstComp = componentArray[0];
                        // A first component without a "type" value compares as "", so it can still
                        // match a stored script whose first component also lacks one.
                        firstComponentType = firstComp?["type"]?.ToString() ?? "";
                    }
                    
                    // Scripts are scanned in file order, and the first one with the same component
                    // count and the same first type is returned, even if later scripts would also
                    // match.
                    foreach (var script in allScripts)
                    {
                        if (script?.output?.components != null)
                        {
                            var scriptComponents = script.output.components;
                            // Example: a result with 5 components whose first type is "Panel"
                            // matches the first stored script whose output.components has exactly
                            // 5 entries starting with type "Panel". Later components, their types
                            // and their connections are not compared.
                            if (scriptComponents is Newtonsoft.Json.Linq.JArray scriptArray &&
                                scriptArray.Count == searchComponentCount && scriptArray.Count > 0)
                            {
                                // Check if first component type matches
                                var scriptFirstComp = scriptArray[0];
                                string scriptFirstType = scriptFirstComp?["type"]?.ToString() ?? "";
                                
                                if (scriptFirstType == firstComponentType)
                                {
                                    // Found matching full script - return it as JSON string
                                    return Newtonsoft.Json.JsonConvert.SerializeObject(script);
                                }
                            }
                        }
                    }
                }

                // Reached when no candidate passes or when the search data has no
                // output.components.
                return null;
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged and reported to the caller as "no match" rather
                // than rethrown.
                Rhino.RhinoApp.WriteLine("Error finding full script: " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Builds a comma-separated list of "PluginName — Version: vX" entries for the components
        /// in scriptData.output.components, or null. GUIDs are first narrowed by
        /// IdentifyValidPluginGuids, and only those for which ChatUtils.FindPluginFromGuid returns
        /// a plugin are listed.
        /// </summary>
        private async System.Threading.Tasks.Task<string> GetPluginInfoFromScriptComponents(dynamic scriptData)
        { 
            try
            {
                // Extract component GUIDs from the script output.components array
                var componentGuids = ExtractComponentGuidsFromScript(scriptData);
                // With no GUIDs in output.components, null makes
                // ExtractWolfCommunityScriptDetailsAsync fall back to package data.
                if (componentGuids.Count == 0)
                {
                    Rhino.RhinoApp.WriteLine("No component GUIDs found in script output");
                    return null;
                }
                
                Rhino.RhinoApp.WriteLine("Found " + componentGuids.Count + " components in script to analyze");
                
                // Get valid plugin GUIDs
                var validPluginGuids = await IdentifyValidPluginGuids(componentGuids);
                
                // Collect plugin info for ALL valid component GUIDs that can be mapped to plugins
                var collectedPlugins = new List<string>();
                
                // Each GUID is resolved on its own; one that throws is logged and skipped while
                // the rest continue.
                foreach (var guid in validPluginGuids)
                {
                    try
                    {
                        var plugin = ChatUtils.FindPluginFromGuid(guid);
                        if (plugin != null)
                        {
                            // The resolved component name is used only in the log line below; the
                            // returned entry holds only plugin name and version.
                            var resolvedComponent = Wolf.ResolveAlias(guid);
                            string componentName = "";
                            
                            if (resolvedComponent.ContainsKey("name") && resolvedComponent["name"] != null)
                            {
                                componentName = resolvedComponent["name"].ToString();
                            }
                            
                            // Add plugin info: Component name — Plugin: PluginName — Version: vX.X
                            var pluginInfo = plugin.Name + " — Version: v" + plugin.Version;
                            // The entry omits the component, so several components from one plugin
                            // produce identical strings.
                            collectedPlugins.Add(pluginInfo);
                            
                            Rhino.RhinoApp.WriteLine("Found plugin for component: " + componentName + " - Plugin: " + pluginInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        Rhino.RhinoApp.WriteLine("Error processing component GUID " + guid + ": " + ex.Message);
                    }
                }
                
                // Distinct below collapses those duplicates while keeping first-seen order, so
                // three components from one plugin version give a single entry.
                if (collectedPlugins.Count > 0)
                {
                    // Combine all plugins into one comma-separated string
                    var result = string.Join(", ", collectedPlugins.Distinct());
                    Rhino.RhinoApp.WriteLine("Collected plugins from script components: " + result);
                    return result;
                }
                
                // The same null is returned here and on failure, so the caller moves to its next
                // source either way.
                Rhino.RhinoApp.WriteLine("No valid plugins found in script components");
                return null;
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Error extracting plugin info from script components: " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Extracts component GUIDs from the script output.components array
        /// </summary>
        private List<string> ExtractComponentGuidsFromScript(dynamic scriptData)
        {
            // GUIDs come back in first-seen order, with duplicates and empty values dropped.
            var guids = new List<string>();
            
            try
            {
                // Only output.components is read; data that keeps its components anywhere else
                // yields an empty list.
                if (scriptData?.output?.components != null)
                {
                    var components = scriptData.output.components;
                    
                    // A components value that is not a JSON array yields nothing.
                    if (components is Newtonsoft.Json.Linq.JArray componentArray)
                    {
                        foreach (var componentToken in componentArray)
                        {
                            try
                            {
                                // Entries that are not JSON objects, such as bare strings or
                                // numbers, fail this cast and are skipped.
                                var componentObj = componentToken as Newtonsoft.Json.Linq.JObject;
                                if (componentObj != null)
                                {
                                    var guidToken = componentObj["guid"];
                                    if (guidToken != null)
                                    {
                                        // The GUID is kept as text exactly as stored, with no
                                        // format check.
                                        string guid = guidToken.ToString();
                                        // List.Contains is a linear scan per entry; it keeps the
                                        // order of first appearance.
                                        if (!string.IsNullOrEmpty(guid) && !guids.Contains(guid))
                                        {
                                            guids.Add(guid);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // The result is empty, never null, even when a step throws, so callers can test Count
            // directly.
            return guids;
        }
        
        /// <summary>
        /// Produces the text the chat shows for a community result: a comma-separated list of
        /// required plugins, or null. Sources are tried in a fixed order and the first that yields
        /// anything wins. The order is component GUIDs (after swapping in the matching full library
        /// script), then package.plugins, then objects found by SearchForPluginStructures, then
        /// GUIDs from ExtractGuidsFromScriptDirectly, filtered locally and sent to the
        /// plugin-search endpoint.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExtractWolfCommunityScriptDetailsAsync(dynamic scriptData)
        { 
            try
            {
                // First, try to find the full script with output.components from CompiledScripts
                string fullScriptData = await FindFullScriptFromOutput(scriptData);
                // When a full script is found, scriptData is replaced, so every later step,
                // including the result and package lookups, reads the library copy instead of the
                // search response.
                if (fullScriptData != null)
                {
                    // Use the full script data for GUID extraction
                    scriptData = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(fullScriptData);
                    Rhino.RhinoApp.WriteLine("Using full script data for plugin detection");
                }
                else
                {
                    Rhino.RhinoApp.WriteLine("Using original search result data for plugin detection");
                }
                
                // First try to get plugins from script components (preferred method)
                string pluginsFromComponents = await GetPluginInfoFromScriptComponents(scriptData);
                // Returns early with the "Name — Version: vX" format, which differs from the "— by
                // author" format of the package path.
                if (!string.IsNullOrEmpty(pluginsFromComponents))
                {
                    return pluginsFromComponents;
                }
                
                Rhino.RhinoApp.WriteLine("No plugins found from script components, falling back to packages...");
                
                // Extract the actual script object from the API response structure
                dynamic actualScript = null;
                
                // Check if scriptData has a 'result' property (API search response structure)
                if (scriptData.result != null)
                {
                    // Check if result has a 'script' property
                    if (scriptData.result.script != null)
                    {
                        // result.script may hold JSON text or an already-nested object; ToString
                        // yields parseable JSON text in either case.
                        string scriptJsonString = scriptData.result.script.ToString();
                        actualScript = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(scriptJsonString);
                    }
                    else
                    {
                        // Fallback: use the entire result as the script
                        actualScript = scriptData.result;
                    }
                }
                else
                {
                    // Fallback: use scriptData directly
                    actualScript = scriptData;
                }

                // Extract packages directly from the script object structure
                System.Collections.Generic.List<dynamic> pluginPackages = new System.Collections.Generic.List<dynamic>();

                // Check if script has plugins directly at package level (preferred for search results)
                if (actualScript.package != null && actualScript.package.plugins != null)
                {
                    System.Collections.IEnumerable pluginsOuterList = actualScript.package.plugins as System.Collections.IEnumerable;
                    if (pluginsOuterList != null)
                    {
                        // Flattens one level: entries that are arrays contribute their elements,
                        // and any other entry counts as one plugin, so [[a, b], c] gives a, b, c.
                        foreach (var pluginsItem in pluginsOuterList)
                        {
                            // Only a nested array is a list of plugins; a plugin object is one plugin
                            System.Collections.IEnumerable innerPluginsList = pluginsItem as Newtonsoft.Json.Linq.JArray;
                            if (innerPluginsList != null)
                            {
                                foreach (var innerPlugin in innerPluginsList)
                                {
                                    pluginPackages.Add(innerPlugin);
                                }
                            }
                            else
                            {
                                pluginPackages.Add(pluginsItem);
                            }
                        }
                    }
                }

                // Once this list is non-empty the later fallbacks are skipped, even if every entry
                // is then filtered out; in that case the method ends with null.
                if (pluginPackages.Count > 0)
                {
                    System.Collections.Generic.List<string> requiredLibs = new System.Collections.Generic.List<string>();

                    foreach (var package in pluginPackages)
                    {
                        // Entries without a name are ignored.
                        if (package?.name == null) continue;

                        var pluginInfo = new
                        {
                            name = package.name?.ToString(),
                            author = package.author?.ToString(),
                            version = package.version?.ToString(),
                            description = package.description?.ToString()
                        };

                        // Skip section and panel plugins
                        if (pluginInfo.name != "section" && pluginInfo.name != "panel")
                        {
                            // Names "section" and "panel" are excluded by exact, case-sensitive
                            // comparison above. A missing author shows "Unknown" and a missing
                            // version "1.0.0", giving for example "Foo — by Unknown — v1.0.0".
                            string pluginInfoString = pluginInfo.name + " — by " + (pluginInfo.author ?? "Unknown") + " — v" + (pluginInfo.version ?? "1.0.0");
                            requiredLibs.Add(pluginInfoString);
                        }
                    }

                    if (requiredLibs.Count > 0)
                    {
                        return string.Join(", ", requiredLibs);
                    }
                }
                else
                {
                    // Fallback: search for plugin-like objects in the script (but exclude components)
                    System.Collections.Generic.List<dynamic> potentialPlugins = new System.Collections.Generic.List<dynamic>();
                    // Reached only when package.plugins yielded no entries at all.
                    SearchForPluginStructures(actualScript, potentialPlugins);
                    
                    if (potentialPlugins.Count > 0)
                    {
                        System.Collections.Generic.List<string> pluginInfo = new System.Collections.Generic.List<string>();
                        foreach (var plugin in potentialPlugins)
                        {
                            // Applies the same section and panel exclusion and the same defaults
                            // as the package path.
                            if (plugin?.name != null && plugin.name != "section" && plugin.name != "panel")
                            {
                                string pluginInfoString = plugin.name + " — by " + (plugin.author ?? "Unknown") + " — v" + (plugin.version ?? "1.0.0");
                                pluginInfo.Add(pluginInfoString);
                            }
                        }
                        
                        if (pluginInfo.Count > 0)
                        {
                            return string.Join(", ", pluginInfo);
                        }
                    }
                    
                    // Additional fallback: try to extract GUIDs from script and sanitize them
                    System.Collections.Generic.List<string> extractedGuids = await ExtractGuidsFromScriptDirectly(actualScript);
                    // Last source, reached when the plugin-like objects produced nothing usable.
                    if (extractedGuids.Count > 0)
                    {
                        // Use the same GUID sanitization logic as the API path
                        var validPluginGuids = new List<string>();
                        
                        // A GUID survives only if it looks plugin-owned. The single hard-coded
                        // GUID below is always kept; any other needs a local plugin match plus
                        // plugin info from Wolf.ResolveAlias.
                        foreach (var guid in extractedGuids)
                        {
                            try
                            {
                                // Quick validation for known core components before API calls
                                if (guid == "162c7936-b2c3-40db-b1fa-c48b4e07074d") // +(Plus) component
                                {
                                    // Kept without local checks, so the plugin-search response
                                    // decides what it contributes.
                                    validPluginGuids.Add(guid); // Keep for plugin search but we'll filter later
                                    Rhino.RhinoApp.WriteLine("Found +(Plus) component GUID: " + guid);
                                    continue;
                                }
                                
                                // Check if GUID exists in local components
                                if (ChatUtils.FindPluginFromGuid(guid) != null)
                                {
                                    // Check if it's a core component by trying to resolve and get plugin info
                                    var resolvedComponent = Wolf.ResolveAlias(guid);
                                    // If this lookup throws, the catch below logs it and the GUID
                                    // is dropped.
                                    var plugin = resolvedComponent["plugin"];
                                    
                                    // A plain string is enough to keep the GUID. A dictionary must
                                    // carry a name other than Rhino, Grasshopper, Components or
                                    // GH_Plugin. Any other value skips it.
                                    if (plugin is string pluginStr)
                                    {
                                        // Plugin exists and is a proper plugin (not core Rhino/GH)
                                        validPluginGuids.Add(guid);
                                        Rhino.RhinoApp.WriteLine("Found plugin component GUID: " + guid + " from plugin: " + pluginStr);
                                    }
                                    else if (plugin is Dictionary<string, object> pluginDict)
                                    {
                                        string pluginName = pluginDict.ContainsKey("name") ? pluginDict["name"]?.ToString() : "";
                                        if (!string.IsNullOrEmpty(pluginName) && 
                                            pluginName != "Rhino" && pluginName != "Grasshopper" && 
                                            pluginName != "Components" && pluginName != "GH_Plugin")
                                        {
                                            validPluginGuids.Add(guid);
                                            Rhino.RhinoApp.WriteLine("Found plugin component GUID: " + guid + " from plugin: " + pluginName);
                                        }
                                    }
                                    else
                                    {
                                        // No plugin information means it's likely a core component
                                        Rhino.RhinoApp.WriteLine("Skipping core component GUID (no plugin info): " + guid);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Rhino.RhinoApp.WriteLine("Error checking GUID " + guid + ": " + ex.Message);
                            }
                        }
                        
                        // Nothing is posted when no GUID survives, and the method then ends with
                        // null.
                        if (validPluginGuids.Count > 0)
                        {
                            // Get plugin info using the same API logic
                            var requestData = new
                            {
                                components = validPluginGuids
                            };
                            
                            // The body is {"components": [guid, ...]}, and the reply is used only
                            // when it is a JSON array.
                            var pluginSearchResults = await ApiCommunicator.PostJsonRequestWithFeedbackAsync(Urls.PluginSearchUrl, requestData);
                            var searchArray = pluginSearchResults as Newtonsoft.Json.Linq.JArray;
                            
                            if (searchArray != null && searchArray.Count > 0)
                            {
                                var collectedPlugins = new List<string>();
                                var seenPluginGuids = new HashSet<string>();
                                
                                // Entries whose "result" is an array are skipped, as are entries
                                // with no guid or an already seen guid, so each plugin guid is
                                // expanded at most once.
                                foreach (var item in searchArray)
                                {
                                        if (item is Newtonsoft.Json.Linq.JObject itemObj)
                                        {
                                            // Skip component-level entries from enrichment
                                            if (itemObj["result"] is Newtonsoft.Json.Linq.JArray) { continue; }
                                            var pluginGuid = itemObj["guid"]?.ToString();
                                            if (string.IsNullOrEmpty(pluginGuid) || seenPluginGuids.Contains(pluginGuid)) { continue; }
                                            seenPluginGuids.Add(pluginGuid);
                                            // Every named entry in that entry's compatible_plugins
                                            // array adds one line.
                                            if (itemObj["compatible_plugins"] != null && itemObj["compatible_plugins"] is Newtonsoft.Json.Linq.JArray compatiblePlugins)
                                        {
                                            foreach (var compatiblePlugin in compatiblePlugins)
                                            {
                                                string pluginName = compatiblePlugin["name"]?.ToString();
                                                if (!string.IsNullOrEmpty(pluginName))
                                                {
                                                    // The local lookup uses the outer entry's guid, not
                                                    // the compatible plugin's. Its version is preferred,
                                                    // then the version in the response, then "Unknown".
                                                    var matched = ChatUtils.FindPluginFromGuid(pluginGuid);
                                                        string pluginVersion = matched?.Version ?? compatiblePlugin["version"]?.ToString() ?? "Unknown";
                                                    collectedPlugins.Add(pluginName + " — Version: v" + pluginVersion);
                                                }
                                            }
                                        }
                                    }
                                }
                                
                                // Duplicate lines are not removed on this path.
                                if (collectedPlugins.Count > 0)
                                {
                                    return string.Join(", ", collectedPlugins);
                                }
                            }
                            
                            // Single components: try resolving plugin via local JSON directly
                            if (validPluginGuids.Count == 1)
                            {
                                // Used when the endpoint gave nothing usable. Exactly one
                                // surviving GUID is reported from its local plugin; two or more
                                // fall through to null.
                                var singlePluginGuid = validPluginGuids[0];
                                if (!string.IsNullOrEmpty(singlePluginGuid))
                                {
                                    var plugin = ChatUtils.FindPluginFromGuid(singlePluginGuid);
                                    if (plugin != null)
                                    {
                                        return plugin.Name + " — Version: v" + plugin.Version;
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Null when every source came up empty.
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions from any stage, including the network call, are logged and turned
                // into null.
                Rhino.RhinoApp.WriteLine("Error extracting Wolf Community script details: " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Returns the matching full library script serialized as JSON, not a summary. It matches
        /// like FindFullScriptFromOutput but reads the search data's result.components and compares
        /// it with each stored script's output.components. It contains no await, so it runs
        /// synchronously on the caller's thread, including the file read.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExtractLocalScriptDetailsAsync(dynamic scriptData)
        { 
            try
            {
                // Get full script from CompiledScripts
                string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string compiledPath = System.IO.Path.Combine(appDataFolder, "Grasshopper", "Libraries", "Wolf", "JsonLibrary", "compiled_scripts.json");

                // A missing library file gives null.
                if (!System.IO.File.Exists(compiledPath))
                {
                    return null;
                }

                // Read synchronously, unlike the Task.Run read in FindFullScriptFromOutput.
                string jsonContent = System.IO.File.ReadAllText(compiledPath);
                var allScripts = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<dynamic>>(jsonContent);

                if (allScripts == null || allScripts.Count == 0)
                {
                    return null;
                }

                // Match script using component count and types with full scripts
                if (scriptData.result?.components != null)
                {
                    // Unlike FindFullScriptFromOutput, the search side reads result.components,
                    // while stored scripts are still compared through output.components.
                    var searchComponents = scriptData.result.components;
                    int searchComponentCount = 0;
                    string firstComponentType = "";
                    
                    // Get component count and first component type for comparison
                    if (searchComponents is Newtonsoft.Json.Linq.JArray componentArray && componentArray.Count > 0)
                    {
                        // An empty or non-array components value keeps the count at 0, which no
                        // candidate can match.
                        searchComponentCount = componentArray.Count;
                        var firstComp = componentArray[0];
                        firstComponentType = firstComp?["type"]?.ToString() ?? "";
                    }
                    
                    // The first stored script in file order with the same count and first type
                    // wins.
                    foreach (var script in allScripts)
                    {
                        if (script.output != null && script.output.components != null)
                        {
                            var scriptComponents = script.output.components;
                            if (scriptComponents is Newtonsoft.Json.Linq.JArray scriptArray &&
                                scriptArray.Count == searchComponentCount && scriptArray.Count > 0)
                            {
                                // Check if first component type matches
                                var scriptFirstComp = scriptArray[0];
                                string scriptFirstType = scriptFirstComp?["type"]?.ToString() ?? "";
                                
                                if (scriptFirstType == firstComponentType)
                                {
                                    // Found matching full script
                                    return Newtonsoft.Json.JsonConvert.SerializeObject(script);
                                }
                            }
                        }
                    }
                }

                // Null when nothing matched or the search data has no result.components.
                return null;
            }
            catch (Exception ex)
            {
                // File and parse errors are logged and returned as null.
                Rhino.RhinoApp.WriteLine("Error extracting local script details: " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Splits a description of the form "What the script does: ...; inputs: ...; outputs: ..."
        /// into three fields, or returns null when it does not fit.
        /// </summary>
        private ParsedDescription ParseStructuredDescription(string description)
        {
            try
            {
                // Check if description matches the new structured format
                if (description.Contains("What the script does:") && description.Contains("inputs:") && description.Contains("outputs:"))
                {
                    // The marker check above is case-sensitive and needs all three labels. Parts
                    // are separated at every ';', so a semicolon inside a section cuts it short,
                    // and the text after it is dropped unless it starts with a label.
                    var parts = description.Split(';');
                    string whatItDoes = "";
                    string inputs = "";
                    string outputs = "";
                    
                    foreach (var part in parts)
                    {
                        var trimmedPart = part.Trim();
                        // Label tests here ignore case, and a later part with the same label
                        // overwrites an earlier one.
                        if (trimmedPart.StartsWith("What the script does:", StringComparison.OrdinalIgnoreCase))
                        {
                            whatItDoes = trimmedPart.Substring("What the script does:".Length).Trim();
                        }
                        else if (trimmedPart.StartsWith("inputs:", StringComparison.OrdinalIgnoreCase))
                        {
                            inputs = trimmedPart.Substring("inputs:".Length).Trim();
                        }
                        else if (trimmedPart.StartsWith("outputs:", StringComparison.OrdinalIgnoreCase))
                        {
                            outputs = trimmedPart.Substring("outputs:".Length).Trim();
                        }
                    }
                    
                    // Example: "What the script does: makes a grid; inputs: size; outputs: points"
                    // gives WhatItDoes "makes a grid", Inputs "size" and Outputs "points". If any
                    // of the three ends up empty, the result is null.
                    if (!string.IsNullOrEmpty(whatItDoes) && !string.IsNullOrEmpty(inputs) && !string.IsNullOrEmpty(outputs))
                    {
                        return new ParsedDescription
                        {
                            WhatItDoes = whatItDoes,
                            Inputs = inputs,
                            Outputs = outputs
                        };
                    }
                }
                
                return null;
            }
            catch
            {
                // Any exception, including one from a null description, gives null.
                return null;
            }
        }
    }
}
