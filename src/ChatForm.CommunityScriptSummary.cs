/*
 * Builds a plain-text summary of a found community script from loosely typed script data and
 * returns it for display. Sections are appended in a fixed order: the parsed description, creator
 * details (from a user object or, failing that, a contributor string), the Grasshopper component
 * count and plugin information. The text always ends with a "creating" notice. Any failure outside
 * the plugin lookup is logged to the Rhino command line and replaced by a short fixed message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace ValriVan.Components
{
    public partial class ChatForm : Form
    {
        private async Task<string> GetAIScriptDescriptionAsync(string cleanPrompt, dynamic scriptData)
        {
            // The outer try covers every dynamic member access, so a failing lookup on the script
            // data ends here rather than in the caller.
            try
            {
                // The summary grows by concatenation, and each section ends with a blank line to
                // separate it from the next.
                string response = "Script Found in Wolf Community!\n\n";

                // Check if there's a description
                if (scriptData.Description != null)
                {
                    string description = scriptData.Description.ToString();
                    // A null parse result drops the whole description section; the raw description
                    // text is never shown instead.
                    var parsed = ParseStructuredDescription(description);
                    if (parsed != null)
                    {
                        response += $"What it does: {parsed.WhatItDoes}\n\n";
                        response += $"Inputs: {parsed.Inputs}\n\n";
                        response += $"Outputs: {parsed.Outputs}\n\n";
                    }
                }

                // Add script details
                if (scriptData.User != null)
                {
                    response += "Created by:\n";

                    // Extract username with better error handling
                    string contributor = scriptData.User.FullName?.ToString();
                    // Each user field is optional, so the "Created by:" header can appear with no
                    // bullets under it when every field is empty.
                    if (!string.IsNullOrEmpty(contributor))
                    {
                        response += $"   • Name: {contributor}\n";
                    }

                    // Extract Country with null checking
                    string country = scriptData.User.Country?.ToString();
                    if (!string.IsNullOrEmpty(country))
                    {
                        response += $"   • Country: {country}\n";
                    }

                    // Extract email with null checking
                    string email = scriptData.User.Email?.ToString();
                    if (!string.IsNullOrEmpty(email))
                    {
                        response += $"   • Email: {email}\n";
                    }

                    // Extract LinkedIn with null checking
                    string linkedin = scriptData.User.LinkedInId?.ToString();
                    if (!string.IsNullOrEmpty(linkedin))
                    {
                        response += $"   • LinkedIn: {linkedin}\n";
                    }
                    response += "\n";
                }
                // Add a contributor if exist
                else if (scriptData.contributor != null)
                {
                    // This branch is reached only when User is null.
                    string contributor = scriptData.contributor.ToString();
                    // The literal "Anonymous" counts as no contributor, so nothing is appended for
                    // it.
                    if (!string.IsNullOrEmpty(contributor) && contributor != "Anonymous")
                    {
                        response += $" Created by: {contributor}\n\n";
                    }
                }

                // Add component count
                if (scriptData.output?.components != null)
                {
                    var components = scriptData.output.components;
                    int componentCount = 0;
                    // A JArray and any other ICollection give their Count; any other type leaves
                    // the count at 0.
                    var componentArray = components as JArray;
                    if (componentArray != null)
                    {
                        componentCount = componentArray.Count;
                    }
                    else
                    {
                        var componentCollection = components as ICollection;
                        if (componentCollection != null)
                        {
                            componentCount = componentCollection.Count;
                        }
                    }

                    // A zero count omits the components line rather than printing "0".
                    if (componentCount > 0)
                    {
                        response += $"Components: {componentCount} Grasshopper components\n\n";
                    }
                }

                // Try to get plugin information from the script components
                try
                {
                    // The inner try means a failed plugin lookup is only logged, and the summary
                    // continues without that section.
                    string pluginInfo = await GetPluginInfoFromScriptComponents(scriptData);
                    response += pluginInfo + "\n\n";
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Error getting plugin info from components: {ex.Message}");
                }

                response += "Creating script now...";

                return response;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error extracting Wolf Community script details: {ex.Message}");
                // The fallback still returns a usable message, so callers always receive a string.
                return " Script Found in Wolf Community!\n\n Creating your script now...";
            }
        }
    }
}
