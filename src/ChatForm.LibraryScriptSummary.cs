using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace ValriVan.Components
{
    // Main chat form class - implements the chat interface
    public partial class ChatForm : Form
    {
        // Async method to analyze existing script data
        private async Task<string> AnalyzeExistingScriptAsync(dynamic scriptData)
        {
            try
            {
                // Start with a message letting the user know we found something
                string response = "Script Found in Your Library!\n\n";

                // Show the original description if available
                if (scriptData?.Description != null)
                {
                    // Original script description
                    string scriptDescription = scriptData.Description.ToString();

                    // Parse the structured description
                    ParsedDescription parsed = ParseStructuredDescription(scriptDescription);

                    if (parsed != null)
                    {
                        response += "What it does: " + parsed.WhatItDoes + "\n\n";
                        response += "Inputs: " + parsed.Inputs + "\n\n";
                        response += "Outputs: " + parsed.Outputs + "\n\n";
                    }
                    else
                    {
                        // If we couldn't parse the structured format, just show the original description
                        response += "Description: " + scriptDescription + "\n\n";
                    }
                }
                else
                {
                    response += "Description: No description available\n\n";
                }

                // Count how many components we have
                if (scriptData?.output?.components != null)
                {
                    object componentsData = scriptData.output.components;

                    // The components property can be a JObject, try multiple approaches to get the count
                    int componentCount = 0;

                    // First try: if it's a JArray, use Count property
                    if (componentsData is JArray jsonArray)
                    {
                        componentCount = jsonArray.Count;
                    }
                    // Second try: if it's a general collection, try to cast appropriately
                    else
                    {
                        var components = componentsData as System.Collections.ICollection;
                        if (components != null)
                        {
                            componentCount = components.Count;
                        }
                    }

                    // Add the component count if we found any
                    if (componentCount > 0)
                    {
                        response += $"Components: {componentCount} Grasshopper components\n\n";
                    }

                    // No need to list all the components, as that would be too verbose
                    // The user just needs a general idea of what's in the script
                }

                // Extract plugin information from component GUIDs
                try
                {
                    string pluginInfo = await GetPluginInfoFromScriptComponents(scriptData);
                    response += $"{pluginInfo}\n\n";
                }
                catch (Exception ex)
                {
                    // Log the error for debugging
                    Rhino.RhinoApp.WriteLine($"Error getting plugin info from components: {ex.Message}");
                }

                // Return the response with full details
                return response + "Creating script now...";
            }
            catch (Exception ex)
            {
                // Log the error
                Rhino.RhinoApp.WriteLine($"Error extracting script details: {ex.Message}");
                return $"Script Found in Your Library!\n\nCreating your script now...";
            }
        }
    }
}
