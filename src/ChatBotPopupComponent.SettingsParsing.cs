/*
 * Turns three parts of a JSON component description (component state, additional settings and
 * persistent data) into plain .NET values, logging progress to the Rhino command line. Each parser
 * takes a dynamic value. When the value is a JObject it walks the properties; otherwise it
 * re-serializes the value with ToString and deserializes that text into a dictionary. Failures are
 * caught and logged, and the parser then returns null or an empty dictionary instead of passing
 * the exception on. ParseComponentState goes further and drops only the property that failed,
 * keeping the rest.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using ValriVan.Prompts;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValriVan.Components
{
    /// <summary>
    /// ChatBot component
    /// </summary>
    public partial class ChatBotPopupComponent : GH_Component
    {
        /// <summary>
        /// Parses componentState object with proper type handling and debugging
        /// </summary>
        /// <param name="componentStateJson">componentState object from JSON</param>
        /// <returns>Dictionary of parsed properties or null if none</returns>
        private Dictionary<string, object> ParseComponentState(dynamic componentStateJson)
        {
            // The outer try covers the non-JObject branch's dynamic calls and anything else
            // unexpected; any failure there returns null.
            try
            {
                if (componentStateJson == null) return null;

                // Stays empty when nothing converts, which the return below turns into null.
                var componentState = new Dictionary<string, object>();
                
                // Handle JObject case (most common)
                if (componentStateJson is JObject jObject)
                {
                    foreach (var property in jObject.Properties())
                    {
                        // Each property has its own try, so one bad value is logged and skipped
                        // without losing the properties already parsed or those after it.
                        try
                        {
                            var value = property.Value;
                            
                            // Convert based on token type
                            object convertedValue = null;
                            // Maps each JSON token type to a concrete CLR type so callers can test
                            // with "is int", "is string" and so on, instead of receiving JToken
                            // wrappers.
                            switch (value.Type)
                            {
                                case JTokenType.String:
                                    convertedValue = value.ToObject<string>();
                                    break;
                                // Integers become int, not long, so a value beyond the int range
                                // throws here and that property is logged and left out.
                                case JTokenType.Integer:
                                    convertedValue = value.ToObject<int>();
                                    break;
                                case JTokenType.Float:
                                    convertedValue = value.ToObject<double>();
                                    break;
                                case JTokenType.Boolean:
                                    convertedValue = value.ToObject<bool>();
                                    break;
                                // Nested objects and arrays become a dictionary or a list; their
                                // inner values are converted by Json.NET's default rules, not by
                                // this switch.
                                case JTokenType.Object:
                                    convertedValue = value.ToObject<Dictionary<string, object>>();
                                    break;
                                case JTokenType.Array:
                                    convertedValue = value.ToObject<List<object>>();
                                    break;
                                default:
                                    // Catches the remaining token types, such as null; a JSON null
                                    // converts to null and is dropped by the check below.
                                    convertedValue = value.ToObject<object>();
                                    break;
                            }
                            
                            // Keys whose value converts to null are not stored, so callers cannot
                            // tell an explicit null from an absent key.
                            if (convertedValue != null)
                            {
                                componentState[property.Name] = convertedValue;
                                RhinoApp.WriteLine($"     Parsed {property.Name}: {convertedValue} (Type: {value.Type})");
                            }
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"     Error parsing componentState property {property.Name}: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Try to handle as dictionary or other types
                    try
                    {
                        // Fallback for inputs that are not JObjects, such as a raw JSON string or
                        // another dynamic object whose ToString yields JSON; text that is not a
                        // JSON object throws and is logged below.
                        var converted = JsonConvert.DeserializeObject<Dictionary<string, object>>(componentStateJson.ToString());
                        if (converted != null)
                        {
                            componentState = converted;
                            RhinoApp.WriteLine($"    Parsed componentState as dictionary with {componentState.Count} properties");
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"     Could not parse componentState as dictionary: {ex.Message}");
                    }
                }
                
                // An empty object, or one whose properties all failed, gives the same null as a
                // null input.
                return componentState.Count > 0 ? componentState : null;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"ChatBot: Error parsing componentState: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Parses additionalSettings object
        /// </summary>
        /// <param name="additionalSettingsJson">additionalSettings object from JSON</param>
        /// <returns>Dictionary of additional settings</returns>
        private Dictionary<string, object> ParseAdditionalSettings(dynamic additionalSettingsJson)
        {
            // Created before the try, so the method returns a dictionary (never null), holding
            // whatever was added before any failure.
            var additionalSettings = new Dictionary<string, object>();
            
            try
            {
                if (additionalSettingsJson != null)
                {
                    // Convert JObject to dictionary
                    if (additionalSettingsJson is JObject jObject)
                    {
                        foreach (var property in jObject.Properties())
                        {
                            // Values are converted with ToObject<object>, so unlike
                            // ParseComponentState there is no per-type switch and no per-property
                            // catch; one bad property ends the loop, and the entries added before
                            // it are kept.
                            additionalSettings[property.Name] = property.Value.ToObject<object>();
                        }
                        RhinoApp.WriteLine($"ChatBot: Parsed {additionalSettings.Count} additional settings from JObject");
                    }
                    else
                    {
                        // Fallback to string parsing
                        var converted = JsonConvert.DeserializeObject<Dictionary<string, object>>(additionalSettingsJson.ToString());
                        // A JSON "null" text deserializes to null, leaving the empty dictionary in
                        // place.
                        if (converted != null)
                        {
                            additionalSettings = converted;
                            RhinoApp.WriteLine($"ChatBot: Parsed {additionalSettings.Count} additional settings from dictionary");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for unparsable text as well as conversion errors, so the caller sees an
                // empty or partial dictionary and no exception.
                RhinoApp.WriteLine($"ChatBot: Warning - Could not parse additional settings: {ex.Message}");
            }
            
            return additionalSettings;
        }

        /// <summary>
        /// Parses persistentData object into PersistentDataInfo
        /// </summary>
        /// <param name="persistentDataJson">persistentData object from JSON</param>
        /// <returns>PersistentDataInfo</returns>
        private PersistentDataInfo ParsePersistentData(dynamic persistentDataJson)
        {
            try
            {
                // A null input means no persistent data, which the caller receives as null rather
                // than an empty info object.
                if (persistentDataJson == null) return null;

                // Read through dynamic member access; a value that cannot be cast to string throws
                // and lands in the catch, giving null.
                string dataType = (string)persistentDataJson.dataType;
                dynamic value = persistentDataJson.value;

                // Check if dataType or value is missing
                if (string.IsNullOrEmpty(dataType) || value == null)
                {
                    return null; // Return null if dataType or value is missing
                }

                // The cast to object is needed because a dynamic argument would make string.Format
                // bind at runtime.
                RhinoApp.WriteLine(string.Format("ChatBot: Found {0} with value: {1}", dataType, (object)value));

                // The value is stored as the raw dynamic object, unconverted, so its
                // interpretation is left to whoever reads dataType.
                return new PersistentDataInfo
                {
                    dataType = dataType,
                    value = value
                };
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"ChatBot: Error parsing data: {ex.Message}");
                return null;
            }
        }
    }
}
