/*
 * Turns a chatbot's JSON reply into components, parameter settings and wires on the canvas.
 * ProcessJson accepts the data either at the root or under an 'output' property and converts each
 * JSON component into an Addition with its input and output settings and state. It places them
 * through this class's placement methods, adds Principal panels and records the Additions in
 * lastPromptData. Wiring and the final canvas refresh are left to later scheduled solutions. The
 * fields executionCount, hasPromptData, lastPromptData and latestJsonOutput carry state from one
 * call to the next, and ResetChat clears them.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using ValriVan.Prompts;
using ValriVan.Utils;
using Grasshopper.Kernel.Special;
using Rhino;
using System.Text.Json;
using Newtonsoft.Json;
using System.Linq;
using Grasshopper;
using GH_IO.Serialization;
using System.Windows.Forms;
using Panel = Grasshopper.Kernel.Special.GH_Panel;
using Control = System.Windows.Forms.Control;
using Grasshopper.Kernel.Attributes;

namespace ValriVan.Components
{
    public partial class ChatBotPopupComponent : GH_Component
    {
        /// <summary>
        /// Each successful call is one execution: executionCount rises by one and sets an ID offset
        /// of count times 1000, which every Addition and connection endpoint receives. The first
        /// reply's component id 3 becomes 1003 and the second reply's becomes 2003, so runs don't
        /// collide in GraphUtil's tracking and ResetChat can rebuild each run's IDs. Errors inside
        /// the main block are logged rather than thrown.
        /// </summary>
        public void ProcessJson(string json)
        {
            // Null or empty input returns before any state changes, so executionCount and the
            // stored data keep their values.
            if (string.IsNullOrEmpty(json))
            {
                RhinoApp.WriteLine("ProcessJson: Empty JSON received");
                return;
            }

            // Validate canvas state before processing
            if (executionCount == 0) // Only check on first execution
            {
                // This check runs only before the first execution; the one inside the try below
                // runs on every call.
                ValidateCanvasState();
            }

            try
            {
                // Math.Min keeps Substring in range for replies shorter than 200 characters.
                RhinoApp.WriteLine($"ProcessJson: Received JSON (first 200 chars): {json.Substring(0, Math.Min(200, json.Length))}...");
                
                // Extract the actual prompt data from the Output wrapper
                dynamic jsonObj = JsonConvert.DeserializeObject(json);
                dynamic promptData;
                
                // Newtonsoft's dynamic access yields null for a missing property, so a reply
                // without 'output' falls through to the root object.
                if (jsonObj.output != null)
                {
                    // Already wrapped with Output
                    promptData = jsonObj.output;
                    RhinoApp.WriteLine("ProcessJson: Found 'output' property");
                }
                else
                {
                    // Try to use the JSON directly
                    promptData = jsonObj;
                    RhinoApp.WriteLine("ProcessJson: Using root level JSON object");
                }
                
                // A missing or empty components list ends the call before latestJsonOutput or
                // executionCount change.
                if (promptData.components == null)
                {
                    RhinoApp.WriteLine("ProcessJson: No 'components' property found");
                    return;
                }
                
                if (promptData.components.Count == 0)
                {
                    RhinoApp.WriteLine("ProcessJson: Components array is empty");
                    return;
                }
                
                // From here on the call counts as an execution: the JSON is kept and
                // executionCount is raised, even if every component later fails to convert.
                RhinoApp.WriteLine($"ProcessJson: Found {promptData.components.Count} components to process");
                
                // Store the JSON output to ensure it's preserved
                latestJsonOutput = json;
                // Status reads "Created" from the solution ProcessJson schedules below
                ExpireSolution(false);
                
                // Access the active document
                var doc = OnPingDocument();
                
                // Validate canvas state again before execution
                ValidateCanvasState();
                
                // Check if components were manually deleted and reset execution count
                if (hasPromptData && lastPromptData.Additions != null)
                {
                    // If GraphUtil tracks none of the last run's IDs, the earlier components are
                    // treated as deleted and the count restarts. This call then becomes execution
                    // 1 with offset 1000 and clears tracking below.
                    bool anyComponentsFound = false;
                    foreach (var addition in lastPromptData.Additions)
                    {
                        IGH_DocumentObject foundObject;
                        // One tracked ID is enough to keep the count, so a partial deletion still
                        // advances the offset.
                        if (GraphUtil.TryGetCreatedComponent(addition.Id, out foundObject))
                        {
                            anyComponentsFound = true;
                            break;
                        }
                    }
                    
                    // If no components were found but we have prompt data, reset execution count
                    if (!anyComponentsFound && executionCount > 0)
                    {
                        executionCount = 0;
                        RhinoApp.WriteLine("ProcessJson: Detected manual deletion, reset executionCount to 0");
                    }
                }
                
                // Increment execution count
                executionCount++;
                
                // Calculate ID offset for this execution (each execution gets a range of 1000 IDs)
                int idOffset = executionCount * 1000;
                
                // On first execution, clear all GraphUtil tracking to ensure fresh start
                // This prevents conflicts with components that may exist in GraphUtil but not on canvas
                if (executionCount == 1)
                {
                    // The offset set just above gives run 1 the value 1000 and run 3 the value
                    // 3000. Only run 1 wipes GraphUtil's tracking, so later runs keep earlier
                    // runs' entries for ResetChat to remove.
                    GraphUtil.ClearAllTracking();
                    RhinoApp.WriteLine("DEBUG: Cleared GraphUtil tracking for fresh start");
                }
                
                // Parse the prompt data and process all components
                // Create a list to store component info
                var componentsToProcess = new List<ComponentWithPosition>();
                
                // Convert JSON to typed objects for processing
                foreach (var newComponent in promptData.components)
                {
                    // Each JSON component is converted on its own; a bad one, such as one whose id
                    // can't be cast to int, is logged and skipped without stopping the others.
                    try
                    {
                        // Store parameter settings that this component will need
                        var inputParameterSettings = new List<ParameterDataSettings>();
                        
                        // Collect input settings if they exist
                        if (newComponent.inputSettings != null)
                        {
                            RhinoApp.WriteLine($"ChatBot: Processing {newComponent.inputSettings.Count} input settings for {newComponent.type}");
                            
                            foreach (var inputSetting in newComponent.inputSettings)
                            {
                                // Missing fields get defaults: an empty name, a 'None' data
                                // mapping, both flags false and empty expression text. Persistent
                                // data and additional settings go through their parsers.
                                var paramSettings = new ParameterDataSettings
                                {
                                    parameterName = (string)(inputSetting.parameterName ?? ""),
                                    dataMapping = (string)(inputSetting.dataMapping ?? "None"),
                                    isReparameterized = (bool)(inputSetting.isReparameterized ?? false),
                                    hasExpression = (bool)(inputSetting.hasExpression ?? false),
                                    expressionContent = (string)(inputSetting.expressionContent ?? ""),
                                    persistentData = ParsePersistentData(inputSetting.persistentData),
                                    additionalSettings = ParseAdditionalSettings(inputSetting.additionalSettings)
                                };
                                
                                inputParameterSettings.Add(paramSettings);
                                
                                // Log what settings we found per input parameters
                                string persistentInfo = paramSettings.persistentData != null ? 
                                    $"HasPersistent({paramSettings.persistentData.dataType})" : "NoPersistent";
                                string additionalInfo = paramSettings.additionalSettings.Count > 0 ? 
                                    $"Additional({paramSettings.additionalSettings.Count})" : "NoAdditional";
                                    
                                RhinoApp.WriteLine($"  ✓ Input '{paramSettings.parameterName}': {persistentInfo}, {additionalInfo}");
                            }
                        }
                        
                        // Store output parameter settings that this component will need
                        var outputParameterSettings = new List<ParameterDataSettings>();
                        
                        // Collect output settings if they exist
                        if (newComponent.outputSettings != null)
                        {
                            RhinoApp.WriteLine($"ChatBot: Processing {newComponent.outputSettings.Count} output settings for {newComponent.type}");
                            
                            foreach (var outputSetting in newComponent.outputSettings)
                            {
                                // Output settings use the same defaults and parsers as the inputs.
                                var paramSettings = new ParameterDataSettings
                                {
                                    parameterName = (string)(outputSetting.parameterName ?? ""),
                                    dataMapping = (string)(outputSetting.dataMapping ?? "None"),
                                    isReparameterized = (bool)(outputSetting.isReparameterized ?? false),
                                    hasExpression = (bool)(outputSetting.hasExpression ?? false),
                                    expressionContent = (string)(outputSetting.expressionContent ?? ""),
                                    persistentData = ParsePersistentData(outputSetting.persistentData),
                                    additionalSettings = ParseAdditionalSettings(outputSetting.additionalSettings)
                                };
                                
                                outputParameterSettings.Add(paramSettings);
                                
                                // Log what settings we found per output parameters
                                string persistentInfo = paramSettings.persistentData != null ? 
                                    $"HasPersistent({paramSettings.persistentData.dataType})" : "NoPersistent";
                                string additionalInfo = paramSettings.additionalSettings.Count > 0 ? 
                                    $"Additional({paramSettings.additionalSettings.Count})" : "NoAdditional";
                                    
                                RhinoApp.WriteLine($"  ✓ Output '{paramSettings.parameterName}': {persistentInfo}, {additionalInfo}");
                            }
                        }
                        
                        // Parse componentState if it exists
                        Dictionary<string, object> componentState = null;
                        if (newComponent.componentState != null)
                        {
                            // componentState stays null when the JSON has none, and the Addition
                            // then carries null rather than an empty dictionary.
                            componentState = ParseComponentState(newComponent.componentState);
                            if (componentState != null && componentState.Count > 0)
                            {
                                RhinoApp.WriteLine($"ChatBot: Parsed componentState for {newComponent.type} with {componentState.Count} properties:");
                                foreach (var kvp in componentState)
                                {
                                    RhinoApp.WriteLine($"   {kvp.Key}: {kvp.Value}");
                                }
                            }
                        }
                        
                        // Convert to our component with position info
                        var addition = new Addition
                        {
                            Name = (string)newComponent.type,
                            Id = ((int)newComponent.id) + idOffset, // Use 'type' as 'Name' and ensure 'Id' is distinct across executions
                            Value = newComponent.@params != null && newComponent.@params.Value != null ? (string)newComponent.@params.Value : null,
                            ObjectType = (string)newComponent.objectType,
                            Guid = (string)newComponent.guid,
                            InputSettings = inputParameterSettings,
                            OutputSettings = outputParameterSettings,
                            ComponentState = componentState
                        };
                        
                        // Extract position if available for better structured placement
                        float relativeX = 0, relativeY = 0;
                        // The Addition above has the JSON type as Name, the offset id, and a Value
                        // only when params has a Value. A missing x or y counts as 0, so a
                        // component without a position sits at (0, 0) relative to the placement
                        // origin.
                        if (newComponent.position != null)
                        {
                            relativeX = (float)(newComponent.position.x ?? 0);
                            relativeY = (float)(newComponent.position.y ?? 0);
                            RhinoApp.WriteLine($"ProcessJson: Component {addition.Name} has stored position ({relativeX}, {relativeY})");
                        }
                        else
                        {
                            RhinoApp.WriteLine($"ProcessJson: Component {addition.Name} has no stored position, will use default layout");
                        }
                        
                        // Store component with position
                        componentsToProcess.Add(new ComponentWithPosition
                        {
                            Addition = addition,
                            RelativeX = relativeX,
                            RelativeY = relativeY
                        });
                        
                        string stateInfo = componentState != null ? $"with {componentState.Count} state properties" : "no special state";
                        
                        RhinoApp.WriteLine($"ProcessJson: Prepared component {addition.Id}: {addition.Name} " +
                            $"(GUID: {addition.Guid}) {stateInfo}, {inputParameterSettings.Count} input settings, {outputParameterSettings.Count} output settings");
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"ProcessJson: Error processing component: {ex.Message}");
                    }
                }
                
                // Reaching here empty means every component failed to convert; executionCount and
                // latestJsonOutput have already changed, but nothing is placed or recorded.
                if (componentsToProcess.Count == 0)
                {
                    RhinoApp.WriteLine("ProcessJson: No valid components to process");
                    return;
                }
                
                RhinoApp.WriteLine($"ProcessJson: Starting placement of {componentsToProcess.Count} components with parameter settings and component states");
                
                // Determine if we have position data - if so, use it, otherwise use structured layout
                bool hasPositionData = componentsToProcess.Any(c => c.RelativeX != 0 || c.RelativeY != 0);
                
                // Stored positions are used if any single component lies away from (0, 0). With
                // (0, 0) and (200, 0), both are placed by their stored offsets from the pivot plus
                // 100, and the first lands at the start point. Only when every offset is zero does
                // the two-row structured layout apply, and it ignores the JSON positions.
                if (hasPositionData)
                {
                    PlaceComponentsWithStoredPositions(doc, componentsToProcess);
                }
                else
                {
                    PlaceComponentsStructured(doc, componentsToProcess.Select(c => c.Addition).ToList());
                }
                
                // Create principal indicators with the current execution ID offset
                CreatePrincipalIndicatorsSimple(promptData, idOffset);
                
                // Create a compatible PromptData object for connections
                lastPromptData = new PromptData
                {
                    Additions = componentsToProcess.Select(c => c.Addition).ToList(),
                    Connections = new List<ConnectionPairing>()
                };
                // The record replaces the previous run's, so ResetChat and the deletion check
                // above see only this run's Additions. Principal panels were created just before
                // from the raw JSON with the same offset, for both layouts. Connections stay empty
                // unless the reply lists some.
                hasPromptData = true;
                
                // Process connections after all components are placed
                if (promptData.connections != null && promptData.connections.Count > 0)
                {
                    // Connections are converted only when the reply lists at least one; otherwise
                    // the else branch just schedules the refresh.
                    RhinoApp.WriteLine($"ProcessJson: Processing {promptData.connections.Count} connections");
                    
                    // Convert connections to typed objects
                    var connectionsToProcess = new List<ConnectionPairing>();
                    foreach (var conn in promptData.connections)
                    {
                        try
                        {
                            // Both ends get this run's offset, so they name the same IDs as the
                            // placed Additions: a from id 2 and to id 5 in run 1 become 1002 and
                            // 1005. The source names an output, the target an input.
                            var connection = new ConnectionPairing
                            {
                                From = new Connection
                                {
                                    Id = (int)conn.from.id + idOffset, // Apply the ID offset to connection sources
                                    ParameterName = (string)conn.from.output
                                },
                                To = new Connection
                                {
                                    Id = (int)conn.to.id + idOffset, // Apply the ID offset to connection targets
                                    InputParameterName = (string)conn.to.input
                                }
                            };
                            
                            connectionsToProcess.Add(connection);
                            
                            RhinoApp.WriteLine($"ProcessJson: Prepared connection from {connection.From.Id}({connection.From.ParameterName}) to {connection.To.Id}({connection.To.InputParameterName})");
                        }
                        catch (Exception ex)
                        {
                            // A connection with a missing or non-numeric id throws during
                            // conversion and is logged and dropped, and the remaining connections
                            // still run.
                            RhinoApp.WriteLine($"ProcessJson: Error processing connection: {ex.Message}");
                        }
                    }
                    
                    // Sequence: Components → Parameters → Connections → Refresh
                    lastPromptData.Connections = connectionsToProcess;
                    
                    // Schedule the connection process with a delay to ensure components are fully placed
                    Instances.ActiveCanvas.Document.ScheduleSolution(200, d => {
                        // This runs in a solution scheduled 200 ms later, after the current call
                        // has returned, so wiring happens after placement; doc is the document
                        // captured during processing.
                        RhinoApp.WriteLine("ProcessJson: Starting connection process after parameter settings");
                        GraphUtil.ProcessConnections(doc, connectionsToProcess);
                        
                        // ✅ CRITICAL: Final refresh after ALL processing is complete
                        Instances.ActiveCanvas.Document.ScheduleSolution(100, finalDoc => {
                            // A second solution 100 ms after wiring redraws the canvas and starts
                            // a new solution without expiring every object, so the new wires are
                            // drawn and computed.
                            Instances.ActiveCanvas.Refresh();
                            Instances.ActiveCanvas.Document.NewSolution(false);
                            RhinoApp.WriteLine("🔄 Final canvas refresh completed after connections");
                        });
                    });
                }
                else
                {
                    RhinoApp.WriteLine("ProcessJson: No connections to process");
                    
                    // ✅ CRITICAL: Refresh even when no connections to process
                    Instances.ActiveCanvas.Document.ScheduleSolution(200, d => {
                        // Without connections, the refresh still runs in a solution scheduled 200
                        // ms after this call.
                        Instances.ActiveCanvas.Refresh();
                        Instances.ActiveCanvas.Document.NewSolution(false);
                        RhinoApp.WriteLine("🔄 Final canvas refresh completed (no connections)");
                    });
                }
            }
            catch (Exception ex)
            {
                // Any error that escapes the per-item catches, such as one from dynamic JSON
                // access or placement, ends the call here and is written to the Rhino command line
                // and the debug output.
                RhinoApp.WriteLine($"ProcessJson error: {ex.Message}");
                RhinoApp.WriteLine($"ProcessJson stack trace: {ex.StackTrace}");
                System.Diagnostics.Debug.WriteLine($"ProcessJson error: {ex.Message}");
            }
        }
    }
}
