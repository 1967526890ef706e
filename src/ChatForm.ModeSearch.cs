using Grasshopper;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.Json;
using System.Media;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.GUI;
using ValriVan.Components.Search;
using ValriVan.Components;

namespace ValriVan.Components
{
    public partial class ChatForm : Form
    {
        private async void SendButton_Click(object sender, EventArgs e)
        {
            string prompt = inputBox.Text.Trim();
            if (string.IsNullOrEmpty(prompt)) return;

            // Transition from welcome message to normal conversation on first user message
            if (hasWelcomeMessage && persistentConversation.Count == 1)
            {
                // Clear the welcome message and switch to normal conversation mode
                messagesPanel.Controls.Clear();
                persistentConversation.Clear();
                nextMessageY = 10;
                hasWelcomeMessage = false; // Allow normal conversation recording
                
                // Welcome message will be completely dropped from memory
            }

            AddChatMessage(userName, prompt, false);
            inputBox.Text = "";

            try
            {
                string descriptionOutput = "";
                
                switch (selectedModel)
                {
                    case "Wolf Community":
                        // Search the global Wolf Community library
                        AddChatMessage("System", "Accessing Wolf Community Global Library...", true);
                        try
                        {
                            descriptionOutput = await SearchWolfCommunityGlobal(prompt, searchPrecision);
                        }
                        catch (NetworkConnectivityException netEx)
                        {
                            // Handle network errors gracefully without trying local search
                            string networkError = NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(netEx);
                            AddChatMessage("Wolf", networkError, true);
                            return; // Don't try local search, just show network error
                        }
                        break;
                        
                    case "Alpha Wolf":
                        // Future premium option
                        AddChatMessage("System", "Alpha Wolf features coming soon!\nUsing My Library search for now...", true);
                        descriptionOutput = await HuggingFaceSearchEngine.SearchScriptsAsync(prompt, searchPrecision, keywordPrecision);
                        break;
                        
                    case "My Library":
                        // Search local library (original behavior)
                        AddChatMessage("System", $"Searching your local library with AI (Precision: {searchPrecision:P0})...", true);
                        descriptionOutput = await HuggingFaceSearchEngine.SearchScriptsAsync(prompt, searchPrecision, keywordPrecision);
                        if (descriptionOutput != "{}")
                        {
                            // A result holding only an output without a description is replaced by its full script
                            try
                            {
                                dynamic parsedResult = JsonConvert.DeserializeObject<object>(descriptionOutput);
                                if (parsedResult?.output != null && parsedResult?.Description == null)
                                {
                                    string fullScript = await FindFullScriptFromOutput(parsedResult);
                                    if (!string.IsNullOrEmpty(fullScript))
                                    {
                                        descriptionOutput = fullScript;
                                    }
                                }
                            }
                            catch (Exception workaroundEx)
                            {
                                Rhino.RhinoApp.WriteLine($"Workaround error: {workaroundEx.Message}");
                            }
                        }
                        break;

                    default:
                        descriptionOutput = await HuggingFaceSearchEngine.SearchScriptsAsync(prompt, searchPrecision, keywordPrecision);
                        break;
                }

                if (descriptionOutput != "{}")
                {
                    // Try to parse the Wolf Community JSON and extract just the script details
                    try
                    {
                        // Parse Wolf Community JSON (could be array or single object)
                        dynamic json = JsonConvert.DeserializeObject<object>(descriptionOutput);
                        
                        // Handle array responses from Wolf Community backend
                        if (json is JArray jsonArray && jsonArray.Count > 0)
                        {
                            json = jsonArray[0];  // Take first element from array
                        }
                        
                        // Try to extract detailed script information from export commands
                        string scriptDetails = "";
                        if (selectedModel == "Wolf Community")
                        {
                            scriptDetails = await ExtractWolfCommunityScriptDetailsAsync(json);
                        }
                        else
                        {
                            // Extract local script details from export commands
                            scriptDetails = await ExtractLocalScriptDetailsAsync(json);
                        }
                        
                        // Show the extracted script details instead of raw JSON
                        AddChatMessage("Wolf", scriptDetails, true);
                        
                        // Use the full original JSON for script creation (preserves whole script)
                        string jsonForScriptCreation = descriptionOutput;
                        
                        // For Wolf Community responses, use the original showcase JSON (includes export commands)
                        if (json is JToken)
                        {
                            // Always preserve the complete original JSON structure for proper script creation
                            jsonForScriptCreation = JsonConvert.SerializeObject(json);
                        }
                        
                        // Create the script using the full original JSON structure
                        parentComponent.ProcessJson(jsonForScriptCreation);
                        
                        await Task.Delay(1000);
                        AddChatMessage("Wolf", "✅ Script created successfully! Check your Grasshopper canvas.", true);
                    }
                    catch (Exception jsonEx)
                    {
                        // Fallback: use original JSON if parsing fails
                        Rhino.RhinoApp.WriteLine($"Parsing error: {jsonEx.Message}");
                        
                        // Since we have a working script from backend search, just use it directly
                        string successMessage = selectedModel == "Wolf Community" 
                            ? "Found a match in the global community! Creating your script now..." 
                            : "Perfect match found! Creating your script now...";
                        AddChatMessage("Wolf", successMessage, true);
                        
                        // Use the original JSON directly (fallback only)
                        parentComponent.ProcessJson(descriptionOutput);
                        
                        await Task.Delay(1000);
                        AddChatMessage("Wolf", "✅ Script created successfully! Check your Grasshopper canvas.", true);
                    }
                }
                else
                {
                    // No match found
                    string noResultsMessage = selectedModel == "Wolf Community" 
                        ? $"❌ No matching scripts found in the Wolf Community library.\n\n Try these solutions:\n• Click the ⚙ settings button to lower search precision\n• Try different keywords or descriptions\n• Current AI precision: {searchPrecision:P0} (try 20-30% for more results)\n• Current Keyword precision: {keywordPrecision:P0} (try 60-70% for more results)\n• Check 'My Library' for local scripts\n• Create and contribute your own scripts!\n\n Every contribution makes our community stronger!"
                        : $"  No matching script found in your library.\n\n  Try these solutions:\n• Click the ⚙ settings button to lower search precision\n• Current AI precision: {searchPrecision:P0} (try 20-30% for more results)\n• Current Keyword precision: {keywordPrecision:P0} (try 70-80% for more results)\n• Try different keywords or be more specific\n• Create more scripts using Wolf Creator\n• Check Wolf Community for global scripts";
                    
                    AddChatMessage("Wolf", noResultsMessage, true);
                }
                
            }
            catch (NetworkConnectivityException netEx)
            {
                // Handle network errors with friendly messages
                string networkError = NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(netEx);
                AddChatMessage("Wolf", networkError, true);
                // Don't fall back to local search for Wolf Community network errors
            }
            catch (Exception ex)
            {
                // If Wolf Community search fails, check if it's a network error first
                if (selectedModel == "Wolf Community")
                {
                    if (NetworkErrorDetector.IsNetworkError(ex) || NetworkErrorDetector.IsFirewallError(ex))
                    {
                        string networkError = NetworkErrorDetector.GetUserFriendlyNetworkErrorMessage(ex);
                        AddChatMessage("Wolf", networkError, true);
                    }
                    else
                    {
                        // For Wolf Community, don't fall back to local search unless it's specifically a network issue
                        AddChatMessage("Wolf", $" Wolf Community search encountered an issue: {ex.Message}\n\nPlease try again or switch to 'My Library' for local scripts.", true);
                    }
                }
                else
                {
                    // For local search, fall back to keyword search only as last resort
                    AddChatMessage("Wolf", $" Search encountered an issue: {ex.Message}\n\nTrying backup search...", true);
                    
                    // Try keyword search as last resort
                    try
                    {
                        string fallbackResult = ScriptSearchEngine.SearchScripts(prompt, keywordPrecision);
                        if (fallbackResult != "{}")
                        {
                            AddChatMessage("Wolf", " Found a match with keyword search! Creating script...", true);
                            parentComponent.ProcessJson(fallbackResult);
                        }
                        else
                        {
                            AddChatMessage("Wolf", $"❌ No matches found in any search method.\n\n  Try these solutions:\n• Click the ⚙ settings button to lower search precision\n• Current AI precision: {searchPrecision:P0} (try 20-25% for more results)\n• Current Keyword precision: {keywordPrecision:P0} (try 70-80% for more results)\n• Create some scripts first using Wolf Creator\n• Try simpler or more common keywords", true);
                        }
                    }
                    catch (Exception fallbackEx)
                    {
                        AddChatMessage("Wolf", $"❌ All search methods failed: {fallbackEx.Message}", true);
                    }
                }
            }
        }
    }
}
