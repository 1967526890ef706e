/*
 * Ties a Grasshopper component into its canvas in two ways: it adds a context-menu command that
 * clears the cached selection and description, and when the component is dropped into a document
 * it creates Boolean Toggle objects to its left and wires them to its first two inputs if those
 * inputs have no sources. Created objects live in two static collections shared by every instance
 * of the class: _createdComponents maps an integer id to the object, and _initializedComponents
 * records ids already created so a second creation for the same id is skipped. Ids come from the
 * absolute hash of the component's InstanceGuid, plus 1 and plus 2 for the two toggles. An object
 * must be registered under its id before any connection step looks up both ends by id. Value
 * setting from text, parameter lookup by name and extraction of saved settings for a set of named
 * components complete the file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Newtonsoft.Json;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System.Linq;
using System.Net.Http;
using System.Drawing;
using System.Net.Http.Headers;
using System.Xml.Linq;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        /// <summary>
        /// Add custom menu items to process cached data
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            try
            {
                // The separator keeps the cache command apart from the entries already in the
                // menu; the base entries are appended after it and the base result is returned.
                GH_DocumentObject.Menu_AppendSeparator(menu);
                
                
                // The item stays clickable even with nothing cached; clicking then only resets
                // already empty state and re-solves the component.
                GH_DocumentObject.Menu_AppendItem(menu, "Clear Cached Selection & Description", 
                    Menu_ClearCache, 
                    true, // enabled
                    _hasCachedSelection || _hasCachedDescription); // checked if we have cached data
                
                return base.AppendMenuItems(menu);
            }
            catch (Exception ex)
            {
                // Menu errors are only logged, and the base menu is still built so the component
                // keeps its standard entries.
                Rhino.RhinoApp.WriteLine($"Warning: Error appending menu items: {ex.Message}");
                return base.AppendMenuItems(menu);
            }
        }
        
        /// <summary>
        /// Clear cached selection and description
        /// </summary>
        private void Menu_ClearCache(object sender, EventArgs e)
        {
            try
            {
                // The null-conditional call lets clearing run even if no selection list was ever
                // created. Both flags are reset together with the data so the menu item loses its
                // check mark.
                _cachedSelectedObjects?.Clear();
                _cachedDescription = "";
                _hasCachedSelection = false;
                _hasCachedDescription = false;
                
                // Expiring with recompute set to true starts a new solution, so outputs are
                // rebuilt without the cleared cache.
                ExpireSolution(true);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Warning: Error clearing cache: {ex.Message}");
            }
        }
        /// <summary>
        /// Stores an object under an id and replaces any earlier entry; removing first avoids the
        /// exception Dictionary.Add throws on a duplicate key. For example, registering id 12345
        /// twice leaves only the newer object, so later lookups and connections reach it.
        /// </summary>
        private static void RegisterComponent(int id, IGH_DocumentObject component)
        {
            if (_createdComponents.ContainsKey(id))
                _createdComponents.Remove(id);
            _createdComponents.Add(id, component);
        }
        
        public override void AddedToDocument(GH_Document document)
        {
            try
            {
                // The base call runs first so the component is part of the document before toggles
                // are placed relative to its Attributes.Pivot.
                base.AddedToDocument(document);
                
                if (document == null)
                {
                    return;
                }
                
                // CRITICAL: Validate Grasshopper instances before using Instances.ActiveCanvas
                if (!ValidateGrasshopperInstances())
                {
                    // Schedule auto input creation for later with longer delay
                    document.ScheduleSolution(500, delegate (GH_Document d)
                    {
                        // The deferred attempt checks readiness once more and gives up silently if
                        // the editor or canvas is still unavailable; there is no further retry.
                        if (ValidateGrasshopperInstances())
                        {
                            SafeAddAutoInputs(d);
                        }
                    });
                    // Returning here keeps the immediate path from running while the editor isn't
                    // ready; the 500 ms callback takes over.
                    return;
                }
                
                // Safe to proceed with auto input creation
                SafeAddAutoInputs(document);
            }
            catch (Exception ex)
            {
                // Errors go to the Rhino command line rather than propagating, so a failure here
                // never stops the component from being added.
                Rhino.RhinoApp.WriteLine($"Warning: Error in Wolf Pack AddedToDocument: {ex.Message}");
            }
        }

        /// <summary>
        /// Enhanced safe method with Grasshopper ActiveCanvas validation
        /// </summary>
        private void SafeAddAutoInputs(GH_Document document)
        {
            try
            {
                // Generate consistent IDs like GraphUtil does
                int baseID = Math.Abs(InstanceGuid.GetHashCode());
                // Registering this component under baseID lets SafeConnectComponent find the
                // target end of each connection by id. Example: a hash of -12345 gives baseID
                // 12345, so the first toggle gets id 12346 and the second 12347.
                RegisterComponent(baseID, this);
                float canvasOffsetX = 200f;
                // Toggles sit 200 units left of the pivot and 20 units above or below it: a pivot
                // of (500, 300) places them at (300, 280) and (300, 320).
                float toggleX = Attributes.Pivot.X - canvasOffsetX;
                float componentY = Attributes.Pivot.Y;
            
                // SAFE APPROACH: Use proper Grasshopper component creation and connection
                
                // Toggle for "My Library" input (parameter 0 of this component)
                if (Params?.Input != null && Params.Input.Count > 0 && Params.Input[0].Sources.Count == 0)
                {
                    // Input 0 gets a toggle only when it exists and has no wires, so a connection
                    // the user made is never replaced. The Addition carries the object name to
                    // look up, the id to register under and the text that SetValue parses.
                    var myLibraryToggle = new Addition
                    {
                        Name = "Boolean Toggle",
                        Id = baseID + 1,
                        Value = "false"
                    };
                    var myLibraryPoint = new PointF(toggleX, componentY - 20f);
                
                    // Create component
                    SafeInstantiateComponent(document, myLibraryToggle, myLibraryPoint);
                    
                    // Create connection
                    var myLibraryConnection = new ConnectionPairing
                    {
                        From = new() { Id = baseID + 1, ParameterName = "Boolean" },
                        To = new Connection { Id = baseID, ParameterName = Params.Input[0].Name }
                    };
                    // The connection resolves only if SafeInstantiateComponent registered id
                    // baseID+1; if creation failed, SafeConnectComponent finds no entry and
                    // returns.
                    SafeConnectComponent(document, myLibraryConnection);
                }
                
                if (Params?.Input != null && Params.Input.Count > 1 && Params.Input[1].Sources.Count == 0) // Input parameter 1 exists and has no sources
                {
                    // This toggle is created as false, and the callback scheduled below switches
                    // it to true 50 ms later, so it ends up on.
                    var contributeToggle = new Addition
                    {
                        Name = "Boolean Toggle",
                        Id = baseID + 2,
                        Value = "false" // Set to true to contribute to My Library
                    };
                    var contributePoint = new PointF(toggleX, componentY + 20f);
                    
                    // Create component
                    SafeInstantiateComponent(document, contributeToggle, contributePoint);
                    
                    // Schedule safe toggle setup
                    if (Grasshopper.Instances.ActiveCanvas?.Document != null)
                    {
                        // Scheduling before the connection is made is harmless because the
                        // callback runs after this method returns. It looks the toggle up by id at
                        // run time and does nothing if the entry is not a Boolean Toggle;
                        // exceptions inside are swallowed.
                        Grasshopper.Instances.ActiveCanvas.Document.ScheduleSolution(50, delegate (GH_Document d)
                        {
                            try
                            {
                                if (_createdComponents.TryGetValue(baseID + 2, out IGH_DocumentObject obj) &&
                                    obj is GH_BooleanToggle toggle)
                                {
                                    toggle.Value = true;
                                    toggle.ExpireSolution(true);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    
                    // Create connection
                    var contributeConnection = new ConnectionPairing
                    {
                        From = new() { Id = baseID + 2, ParameterName = "Boolean" },
                        To = new Connection { Id = baseID, ParameterName = Params.Input[1].Name }
                    };
                    SafeConnectComponent(document, contributeConnection);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Warning: Error creating auto inputs: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Builds one Boolean Toggle directly through the component server instead of through an
        /// Addition, sets it to defaultValue, places it at (x, y) and wires it to input inputIndex.
        /// It returns early with no message when the input is missing, already has a source, or
        /// toggleId was already created.
        /// </summary>
        private void SafeCreateAutoInputToggle(GH_Document document, int inputIndex, int toggleId, string toggleName, float x, float y, bool defaultValue)
        {
            try
            {
                // Validation
                if (Params?.Input == null || inputIndex >= Params.Input.Count)
                {
                    return;
                }
                
                // Check sources safely
                if (Params.Input[inputIndex].Sources.Count > 0)
                {
                    return;
                }
                
                // CRITICAL: Check if already initialized to prevent duplicates
                if (_initializedComponents.Contains(toggleId))
                {
                    return;
                }
                
                // SAFE APPROACH: Use Grasshopper API to create component programmatically
                var toggleComponentProxy = Grasshopper.Instances.ComponentServer.FindObjectByName("Boolean Toggle", true, true);
                // FindObjectByName gives null when no object of that name is available, and the
                // method then ends with nothing added.
                if (toggleComponentProxy == null) 
                {
                    return;
                }
                
                // The cast yields null when the emitted object is not a Boolean Toggle, so the
                // Value assignment below only ever runs on a toggle.
                var toggle = Grasshopper.Instances.ComponentServer.EmitObject(toggleComponentProxy.Guid) as GH_BooleanToggle;
                if (toggle == null) 
                {
                    return;
                }
                
                // Set value and position
                toggle.Value = defaultValue;
                if (toggle.Attributes != null)
                {
                    toggle.Attributes.Pivot = new PointF(x, y);
                }
                
                // Add to document
                document.AddObject(toggle, false, Int32.MaxValue);
                
                // Register and track
                _createdComponents[toggleId] = toggle;
                // Recording the id makes repeat calls stop at the duplicate check. The indexer
                // assignment just above overwrites any older object held under the same id.
                _initializedComponents.Add(toggleId);
                
                // Connect to input parameter using safe method
                if (Params.Input[inputIndex] != null)
                {
                    // AddSource wires the toggle. CollectData and ComputeData then pull its value
                    // into the input at once rather than at the next solution.
                    Params.Input[inputIndex].AddSource(toggle);
                    Params.Input[inputIndex].CollectData();
                    Params.Input[inputIndex].ComputeData();
                }
                
                // Schedule update without recursion
                document.ScheduleSolution(50, delegate (GH_Document d)
                {
                    // The 50 ms delay moves the expiry out of the current call, so the new
                    // solution starts after this setup has finished. A null toggle or a failing
                    // expiry is ignored.
                    try
                    {
                        toggle?.ExpireSolution(true);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Warning: Error creating {toggleName} toggle: {ex.Message}");
            }
        }

        /// <summary>
        /// AddedToDocument variant that does not expire the solution
        /// </summary>
        private void AddedToDocumentSafe(GH_Document document)
        {
            // Follows the same steps as SafeAddAutoInputs but goes through InstantiateComponent
            // and ConnectComponent, which return no result. Any exception here is swallowed
            // without a message.
            try
            {
                // Generate consistent IDs like GraphUtil does
                int baseID = Math.Abs(InstanceGuid.GetHashCode());
                // Uses the same id scheme: this component is registered under baseID so
                // ConnectComponent can resolve the target end of each connection.
                RegisterComponent(baseID, this);
                float canvasOffsetX = 200f;
                float toggleX = Attributes.Pivot.X - canvasOffsetX;
                float componentY = Attributes.Pivot.Y;
            
                // SAFE APPROACH: Use proper Grasshopper component creation and connection
            
                // Toggle for "My Library" input (parameter 0 of this component)
                if (Params?.Input != null && Params.Input.Count > 0 && Params.Input[0].Sources.Count == 0)
                {
                    // Input 0 is skipped when it already has a source, which matches the check in
                    // SafeAddAutoInputs.
                    var myLibraryToggle = new Addition
                    {
                        Name = "Boolean Toggle",
                        Id = baseID + 1,
                        Value = "false"
                    };
                    var myLibraryPoint = new PointF(toggleX, componentY - 20f);
                
                    // Create component
                    InstantiateComponent(document, myLibraryToggle, myLibraryPoint);
                    
                    // Create connection
                    var myLibraryConnection = new ConnectionPairing
                    {
                        From = new Connection { Id = baseID + 1, ParameterName = "Boolean" },
                        To = new Connection { Id = baseID, ParameterName = Params.Input[0].Name }
                    };
                    ConnectComponent(document, myLibraryConnection);
                }
                
                if (Params?.Input != null && Params.Input.Count > 1 && Params.Input[1].Sources.Count == 0) // Input parameter 1 exists and has no sources
                {
                    // This toggle is created as false and then switched to true by the callback
                    // scheduled below.
                    var contributeToggle = new Addition
                    {
                        Name = "Boolean Toggle",
                        Id = baseID + 2,
                        Value = "false" // Set to true to contribute to My Library
                    };
                    var contributePoint = new PointF(toggleX, componentY + 20f);
                    
                    // Create component
                    InstantiateComponent(document, contributeToggle, contributePoint);
                    
                    // Set toggle to true and schedule it to get properly executed
                    if (Grasshopper.Instances.ActiveCanvas?.Document != null)
                    {
                        // The toggle is resolved by id when the callback runs; a missing or
                        // non-toggle entry is left alone.
                        Grasshopper.Instances.ActiveCanvas.Document.ScheduleSolution(50, delegate (GH_Document d)
                        {
                            try
                            {
                                if (_createdComponents.TryGetValue(baseID + 2, out IGH_DocumentObject obj) &&
                                    obj is GH_BooleanToggle toggle)
                                {
                                    toggle.Value = true;
                                    toggle.ExpireSolution(true);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    
                    // Create connection
                    var contributeConnection = new ConnectionPairing
                    {
                        From = new Connection { Id = baseID + 2, ParameterName = "Boolean" },
                        To = new Connection { Id = baseID, ParameterName = Params.Input[1].Name }
                    };
                    // Connecting comes after instantiation so both ids are in _createdComponents;
                    // ConnectComponent returns quietly if either is missing.
                    ConnectComponent(document, contributeConnection);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Create auto input toggles based on empty input parameters
        /// </summary>
        private void InitializeAutoInputs(GH_Document document)
        {
            try
            {
                // Generate consistent IDs like GraphUtil does
                int baseID = Math.Abs(InstanceGuid.GetHashCode());
                // This component is registered under the hashed id before any toggle is created,
                // because CreateAutoInputToggle connects to the same absolute hash of
                // InstanceGuid.
                RegisterComponent(baseID, this);
                float canvasOffsetX = 200f;
                float toggleX = Attributes.Pivot.X - canvasOffsetX;
                // The two CreateAutoInputToggle calls differ in input index, id offset, side and
                // default text. Input 0 gets "false" above the pivot line, input 1 gets "true"
                // below it, and only the "Contribute" and "true" pair also triggers the scheduled
                // switch to true.
                float componentY = Attributes.Pivot.Y;
            
                // Toggle for "My Library" input (parameter 0 of this component)
                CreateAutoInputToggle(document, 0, baseID + 1, "My Library", toggleX, componentY - 20f, "false");
                
                // Toggle for "Contribute" input (parameter 1 of this component)  
                CreateAutoInputToggle(document, 1, baseID + 2, "Contribute", toggleX, componentY + 20f, "true");
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"❌ Error initializing auto inputs: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Create a single auto input toggle
        /// </summary>
        private void CreateAutoInputToggle(GH_Document document, int inputIndex, int toggleId, string toggleName, float x, float y, string defaultValue)
        {
            try
            {
                // A missing input is reported on the Rhino command line before returning.
                if (Params?.Input == null || inputIndex >= Params.Input.Count)
                {
                    Rhino.RhinoApp.WriteLine($"⚠️ Input parameter {inputIndex} not found for {toggleName}");
                    return;
                }
                
                // Only unwired inputs get a toggle; an input that already has a source is left
                // alone with no message.
                if (Params.Input[inputIndex].Sources.Count == 0)
                {
                    // Add a toggle for this input parameter
                    var toggleAddition = new Addition
                    {
                        Name = "Boolean Toggle",
                        Id = toggleId,
                        Value = defaultValue
                    };
                    
                    // Create the component
                    var toggleLocation = new PointF(x, y);
                    // SafeInstantiateComponent also returns true when the id was already created,
                    // so a repeat call still goes on to connect. The target id is recomputed from
                    // InstanceGuid and equals the baseID that InitializeAutoInputs registered.
                    if (SafeInstantiateComponent(document, toggleAddition, toggleLocation))
                    {
                        // Connect the created toggle to the input parameter
                        var connectionPairing = new ConnectionPairing
                        {
                            From = new Connection { Id = toggleId, ParameterName = "Boolean" },
                            To = new Connection { Id = Math.Abs(this.InstanceGuid.GetHashCode()), ParameterName = Params.Input[inputIndex].Name }
                        };
                        
                        // Connect toggle to input parameter first
                        SafeConnectComponent(document, connectionPairing);
                        
                        // For "Contribute" toggle, set it to true and schedule it to get properly executed
                        if (toggleName == "Contribute" && defaultValue == "true")
                        {
                            // SetValue has already applied "true"; the scheduled setup sets true
                            // again 50 ms later and expires the toggle so the new value flows into
                            // the solution.
                            ScheduleToggleSetup(toggleId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"❌ Error creating {toggleName} toggle: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Enhanced safe method to create components and connections with proper timing
        /// </summary>
        private static bool SafeInstantiateComponent(GH_Document doc, Addition addition, PointF pivot)
        {
            // Creates the named object through the component server, registers it under
            // addition.Id, adds it to the document, places it and applies addition.Value. It
            // returns true on creation and also when the id was already created, and false when
            // the name is not found, emission fails or anything throws.
            try
            {
                // CRITICAL: Check if already initialized to prevent duplicates
                if (_initializedComponents.Contains(addition.Id))
                {
                    // Returning true for an existing id lets callers carry on to connect as if the
                    // object had just been made.
                    return true;
                }
                
                // Use the exact method that GraphUtil uses for consistency
                IGH_ObjectProxy objProxy = Instances.ComponentServer?.FindObjectByName(addition.Name, true, true);
                if (objProxy == null)
                {
                    return false;
                }
                
                // EmitObject builds a new instance from the proxy's Guid; null means the server
                // could not create one.
                var component = Instances.ComponentServer.EmitObject(objProxy.Guid);
                if (component == null)
                {
                    return false;
                }
                
                // Register the component
                if (_createdComponents.ContainsKey(addition.Id))
                    _createdComponents.Remove(addition.Id);
                // Registration comes before AddObject, so the id can be resolved even if a later
                // step throws. The Remove keeps Add from failing when an id is reused.
                _createdComponents.Add(addition.Id, component);
                
                // Add to document using the same parameters as GraphUtil
                doc.AddObject(component, false, Int32.MaxValue);
                
                // Set position
                if (component.Attributes != null)
                {
                    // The pivot is set only when attributes exist.
                    component.Attributes.Pivot = pivot;
                }
                
                // Mark as initialized BEFORE setting value to prevent callbacks
                _initializedComponents.Add(addition.Id);
                
                // Schedule safe expiration
                if (Grasshopper.Instances.ActiveCanvas?.Document != null)
                {
                    // The 5 ms callback expires the object only if it is a full component.
                    // Parameter objects such as toggles are not expired here; SetValue expires
                    // toggles and panels itself.
                    Grasshopper.Instances.ActiveCanvas.Document.ScheduleSolution(5, delegate (GH_Document d)
                    {
                        try
                        {
                            if (component is IGH_Component c)
                            {
                                c.ExpireSolution(false);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
                
                // Set value if there is one - with protection
                SetValue(addition, component);
                
                return true;
            }
            catch (Exception)
            {
                // Any failure reports false, so CreateAutoInputToggle skips the connection step.
                return false;
            }
        }
        
        /// <summary>
        /// Enhanced safe connection method with proper validation and error handling
        /// </summary>
        private static void SafeConnectComponent(GH_Document doc, ConnectionPairing pairing)
        {
            // Both ends must already be registered; a missing id ends the call silently with no
            // connection made.
            try
            {
                // Get components safely
                if (!_createdComponents.TryGetValue(pairing.From.Id, out var fromComponent))
                {
                    return;
                }
                
                if (!_createdComponents.TryGetValue(pairing.To.Id, out var toComponent))
                {
                    return;
                }
                
                // Apply same type-based logic as GraphUtil
                if (fromComponent is IGH_Param fromParam && toComponent is IGH_Param toParam)
                {
                    // Use the same approach as GraphUtil: direct type checking
                    toParam.AddSource(fromParam);
                    // Parameter to parameter: the target collects and computes data right away so
                    // it holds the source's value before the next solution.
                    toParam.CollectData();
                    toParam.ComputeData();
                    return;
                }

                // Handle parameter connections (toggle -> input parameter) - same as GraphUtil
                var toggleOutput = GetParam(fromComponent, pairing.From, false);
                // For a Boolean Toggle source GetParam returns the toggle itself. For this
                // component as target it returns the input whose name matches pairing.To.
                var componentInput = GetParam(toComponent, pairing.To, true);
                
                // Nothing is wired unless both ends resolve, and errors in this method are
                // swallowed without logging.
                if (toggleOutput != null && componentInput != null)
                {
                    // Use the same method as GraphUtil: AddSource instead of PersistentSources
                    componentInput.AddSource(toggleOutput);
                    
                    // CRITICAL: Trigger immediate data collection and processing like GraphUtil
                    componentInput.CollectData();
                    componentInput.ComputeData();

                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Safe parameter retrieval that handles different component types
        /// </summary>
        private static IGH_Param SafeGetParam(IGH_DocumentObject docObj, Connection connection, bool isInput)
        {
            // Works like GetParam but returns null instead of throwing when a lookup fails.
            try
            {
                string paramName;
                // The direction chooses which name field to prefer: InputParameterName for inputs
                // and OutputParameterName for outputs, each falling back to ParameterName when
                // blank or whitespace.
                if (isInput)
                {
                    paramName = !string.IsNullOrWhiteSpace(connection.InputParameterName) ? 
                        connection.InputParameterName : connection.ParameterName;
                }
                else
                {
                    paramName = !string.IsNullOrWhiteSpace(connection.OutputParameterName) ? 
                        connection.OutputParameterName : connection.ParameterName;
                }
                
                
                // Handle regular parameters (including toggles)
                if (docObj is IGH_Param param)
                {
                    // A parameter object is its own input and output, so it is returned in either
                    // direction and paramName is not used.
                    if (isInput)
                    {
                        return param;
                    }
                    else
                    {
                        return param;
                    }
                }
                
                // Handle components (Python, etc.)
                if (docObj is GH_Panel panel && !isInput)
                {
                    return panel;
                }
                
                if (docObj is GH_NumberSlider slider && !isInput)
                {
                    return slider;
                }
                
                // Handle script components
                if (docObj is IGH_Component component)
                {
                    
                    if (isInput)
                    {
                        // Exact case-insensitive match first, then the first name that contains
                        // paramName or is contained in it. Example: with inputs "My Library" and
                        // "Contribute", "my library" matches exactly, while "Library" falls
                        // through to the partial pass and picks "My Library".
                        var inputParam = component.Params.Input.FirstOrDefault(p => 
                            p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase));
                        
                        // If exact match fails, try partial match
                        if (inputParam == null)
                        {
                            inputParam = component.Params.Input.FirstOrDefault(p => 
                                p.Name.Contains(paramName, StringComparison.OrdinalIgnoreCase) ||
                                paramName.Contains(p.Name, StringComparison.OrdinalIgnoreCase));
                        }
                        
                        return inputParam;
                    }
                    else
                    {
                        // Output lookup follows the same two passes over Params.Output.
                        var outputParam = component.Params.Output.FirstOrDefault(p => 
                            p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase));
                        
                        // If exact match fails, try partial match
                        if (outputParam == null)
                        {
                            outputParam = component.Params.Output.FirstOrDefault(p => 
                                p.Name.Contains(paramName, StringComparison.OrdinalIgnoreCase) ||
                                paramName.Contains(p.Name, StringComparison.OrdinalIgnoreCase));
                        }
                        
                        return outputParam;
                    }
                }
                
                // Objects that are neither parameters nor components yield null.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Schedule toggle setup without recursion
        /// </summary>
        private void ScheduleToggleSetup(int toggleId)
        {
            try
            {
                // Without an active canvas document nothing is scheduled, and the toggle keeps its
                // current value.
                if (Grasshopper.Instances.ActiveCanvas?.Document != null)
                {
                    Grasshopper.Instances.ActiveCanvas.Document.ScheduleSolution(50, delegate (GH_Document d)
                    { 
                        try 
                        {
                            // The id is resolved when the callback runs 50 ms later, so it reaches
                            // whatever object is registered then; a non-toggle entry is left
                            // untouched.
                            if (_createdComponents.TryGetValue(toggleId, out IGH_DocumentObject obj) && 
                                obj is GH_BooleanToggle toggle)
                            {
                                toggle.Value = true;
                                toggle.ExpireSolution(true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Validate that required Grasshopper instances are available and stable
        /// </summary>
        private bool ValidateGrasshopperInstances()
        {
            // Readiness needs three things: a document editor window that exists, isn't disposed
            // and has a window handle; an active canvas with a document; and a component server.
            // Any failed check, or an exception while checking, returns false, which
            // AddedToDocument handles with one retry after 500 ms.
            try
            {
                // Check if required Grasshopper instances are available
                if (Grasshopper.Instances.DocumentEditor == null || 
                    Grasshopper.Instances.DocumentEditor.IsDisposed ||
                    !Grasshopper.Instances.DocumentEditor.IsHandleCreated)
                {
                    return false;
                }
                
                if (Grasshopper.Instances.ActiveCanvas == null || 
                    Grasshopper.Instances.ActiveCanvas.Document == null)
                {
                    return false;
                }
                
                if (Grasshopper.Instances.ComponentServer == null)
                {
                    return false;
                }
                
                // Instance validation passed
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Helper methods
        private static void InstantiateComponent(GH_Document doc, Addition addition, PointF pivot)
        {
            // Runs the same sequence as SafeInstantiateComponent but reports no result, and it
            // schedules the expiry on doc itself rather than on the active canvas document.
            try
            {
                // CRITICAL: Check if already initialized to prevent duplicates
                if (_initializedComponents.Contains(addition.Id))
                {
                    return;
                }
                
                // Use the exact method that GraphUtil uses
                var objProxy = Instances.ComponentServer.FindObjectByName(addition.Name, true, true);
                if (objProxy == null) 
                {
                    return;
                }
                
                var component = Instances.ComponentServer.EmitObject(objProxy.Guid);
                if (component == null) 
                {
                    return;
                }
                
                // Register the component
                if (_createdComponents.ContainsKey(addition.Id))
                    _createdComponents.Remove(addition.Id);
                _createdComponents.Add(addition.Id, component);
                
                // Add to document using the same parameters as GraphUtil
                doc.AddObject(component, false, Int32.MaxValue);
                component.Attributes.Pivot = pivot;
                
                // Mark as initialized BEFORE setting value to prevent callbacks
                _initializedComponents.Add(addition.Id);
                
                // Schedule safe expiration - no context needed
                doc.ScheduleSolution(5, delegate (GH_Document d)
                { 
                    // Only full components are expired by this callback; toggles and other
                    // parameters are skipped.
                    if (component is IGH_Component c) 
                    {
                        c.ExpireSolution(false);
                    }
                });
                
                // Set value if there is one - with protection
                SetValue(addition, component);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Mirrors SafeConnectComponent but writes the target's type name to the Rhino command line
        /// for each resolved pair and logs the full exception on failure.
        /// </summary>
        private static void ConnectComponent(GH_Document doc, ConnectionPairing pairing)
        {
            try
            {
                if (!_createdComponents.TryGetValue(pairing.From.Id, out var fromComponent))
                {
                    return;
                }
                
                if (!_createdComponents.TryGetValue(pairing.To.Id, out var toComponent))
                {
                    return;
                }
                
                // Log target component type
                Rhino.RhinoApp.WriteLine($"Target component type: {toComponent.GetType().Name}");
                // Apply same type-based logic as GraphUtil
                if (fromComponent is IGH_Param fromParam && toComponent is IGH_Param toParam)
                {
                    // Use the same approach as GraphUtil: direct type checking
                    toParam.AddSource(fromParam);
                    toParam.CollectData();
                    toParam.ComputeData();
                    return;
                }

                // Handle parameter connections (toggle -> input parameter)
                var toggleOutput = GetParam(fromComponent, pairing.From, false);
                var componentInput = GetParam(toComponent, pairing.To, true);

                // Each unresolved end returns without a message.
                if (toggleOutput == null)
                {
                    return;
                }
                
                if (componentInput == null)
                {
                    return;
                }
                
                // Use AddSource like GraphUtil instead of PersistentSources
                componentInput.AddSource(toggleOutput);
                
                // CRITICAL: Trigger immediate data collection and processing
                componentInput.CollectData();
                componentInput.ComputeData();
                
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Stack trace: {ex}");
            }
        }
        
        /// <summary>
        /// Resolves the parameter to wire at one end of a connection. It catches no exceptions, so
        /// callers rely on their own try blocks.
        /// </summary>
        private static IGH_Param GetParam(IGH_DocumentObject docObj, Connection connection, bool isInput)
        {
            // Generate parameter name based on direction
            string paramName;
            // InputParameterName or OutputParameterName wins by direction, with ParameterName as
            // the fallback when the preferred field is blank.
            if (isInput)
            {
                paramName = !string.IsNullOrWhiteSpace(connection.InputParameterName) ? 
                    connection.InputParameterName : connection.ParameterName;
            }
            else
            {
                paramName = !string.IsNullOrWhiteSpace(connection.OutputParameterName) ? 
                    connection.OutputParameterName : connection.ParameterName;
            }
            
            
            // Handle regular parameters (including toggles)
            if (docObj is IGH_Param param)
            {
                // A parameter object is returned as is for either direction.
                if (isInput)
                {
                    return param;
                }
                else
                {
                    return param;
                }
            }
            
            // Handle components (Python, etc.)
            if (docObj is GH_Panel panel && !isInput)
            {
                return panel;
            }
            
            if (docObj is GH_NumberSlider slider && !isInput)
            {
                return slider;
            }
            
            // Handle script components
            if (docObj is IGH_Component component)
            {
                
                if (isInput)
                {
                    // Example: "Lib" has no exact match, so the partial pass returns the first
                    // input whose name contains it, such as "My Library"; "Contribute Now" would
                    // match an input named "Contribute" because the requested name contains it.
                    var inputParam = component.Params.Input.FirstOrDefault(p => 
                        p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase));
                    
                    // If exact match fails, try partial match
                    if (inputParam == null)
                    {
                        inputParam = component.Params.Input.FirstOrDefault(p => 
                            p.Name.Contains(paramName, StringComparison.OrdinalIgnoreCase) ||
                            paramName.Contains(p.Name, StringComparison.OrdinalIgnoreCase));
                    }
                    
                    return inputParam;
                }
                else
                {
                    // Outputs use the same exact-then-partial order.
                    var outputParam = component.Params.Output.FirstOrDefault(p => 
                        p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase));
                    
                    // If exact match fails, try partial match
                    if (outputParam == null)
                    {
                        outputParam = component.Params.Output.FirstOrDefault(p => 
                            p.Name.Contains(paramName, StringComparison.OrdinalIgnoreCase) ||
                            paramName.Contains(p.Name, StringComparison.OrdinalIgnoreCase));
                    }
                    
                    return outputParam;
                }
            }
            
            // Anything that is neither a parameter nor a component has nothing to wire.
            return null;
        }
        
        /// <summary>
        /// Applies addition.Value according to the object's type. Blank text leaves defaults
        /// untouched, and any exception is swallowed so setup continues.
        /// </summary>
        private static void SetValue(Addition addition, IGH_DocumentObject component)
        {
            // Skip if no value provided
            if (string.IsNullOrWhiteSpace(addition.Value)) return;
            
            try
            {
                // Match the GraphUtil pattern exactly
                switch (component)
                {
                    case GH_NumberSlider ghNumberSlider:
                        // The slider range is forced to 0 to 100 with whole numbers before
                        // assignment, and the parsed number is clamped into it: "150" becomes 100
                        // and "-5" becomes 0. Non-numeric text leaves the slider unchanged.
                        if (double.TryParse(addition.Value, out var sliderValue))
                        {
                            ghNumberSlider.Slider.Minimum = 0.0m;
                            ghNumberSlider.Slider.Maximum = 100.0m;
                            ghNumberSlider.Slider.DecimalPlaces = 0;
                            sliderValue = Math.Max((double)ghNumberSlider.Slider.Minimum, Math.Min(sliderValue, (double)ghNumberSlider.Slider.Maximum));
                            ghNumberSlider.Slider.Value = (Decimal)sliderValue;
                        }
                        break;
                        
                    case GH_Panel ghPanel:
                        // Panel text is replaced and the panel is expired so it outputs the new
                        // text.
                        ghPanel.SetUserText(addition.Value);
                        ghPanel.ExpireSolution(true);
                        break;
                        
                    case Param_Point ghPoint:
                        try
                        {
                            // Expects exactly three comma-separated numbers: "1,2,3" sets the
                            // point (1, 2, 3), while "1,2" or "1,a,3" throws inside this block and
                            // the point falls back to the origin.
                            var parts = addition.Value.Split(',');
                            if (parts.Length != 3)
                                throw new FormatException("Invalid point format. Expected 'x,y,z'.");

                            double x = double.Parse(parts[0]);
                            double y = double.Parse(parts[1]);
                            double z = double.Parse(parts[2]);

                            ghPoint.SetPersistentData(new Point3d(x, y, z));
                        }
                        catch (Exception)
                        {
                            ghPoint.SetPersistentData(new Point3d(0, 0, 0));
                        }
                        break;
                        
                    // Curve parameters take no value from text.
                    case Param_Curve:
                        break;

                    case GH_BooleanToggle toggle:
                        // bool.TryParse accepts "true" or "false" in any case; other text leaves
                        // the toggle unchanged and unexpired.
                        if (bool.TryParse(addition.Value, out var boolValue))
                        {
                            toggle.Value = boolValue;
                            toggle.ExpireSolution(true);
                        }
                        break;
                        
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                // Silent fallback - don't crash the component setup
            }
        }
        
        /// <summary>
        /// Extract complete state from components with known settings/properties
        /// </summary>
        private Dictionary<string, object> ExtractComponentState(IGH_DocumentObject obj)
        {
            // GetComponentName gives the dispatch key; names outside ComponentsNeedingState return
            // null before any dictionary is made.
            string componentName = GetComponentName(obj);
            
            // Only proceed if this is a component that needs state extraction
            if (!ComponentsNeedingState.Contains(componentName))
            {
                return null;
            }
            
            var state = new Dictionary<string, object>();
            
            try
            {
                // Each case passes the object cast to the type its extractor takes. A name that is
                // in the set but has no case here leaves state empty.
                switch (componentName)
                {
                    case "Expression":
                        ExtractExpressionState(obj as IGH_Component, state);
                        break;
                        
                    case "Graph Mapper":
                        ExtractGraphMapperState(obj as IGH_Param, state);
                        break;
                        
                    case "Gene Pool":
                        ExtractGenePoolState(obj as IGH_Param, state);
                        break;
                        
                    case "Colour Swatch":
                        ExtractColorSwatchState(obj as IGH_Param, state);
                        break;
                        
                    case "Path Mapper":
                        ExtractPathMapperState(obj as IGH_Param, state);
                        break;
                        
                    case "Panel":
                        ExtractPanelState(obj as GH_Panel, state);
                        break;
                }
            }
            catch (Exception ex)
            {
                // An extractor that throws is logged, but any entries it added before failing are
                // still returned.
                Rhino.RhinoApp.WriteLine($"❌ Stack trace: {ex}");
            }
            
            // Null rather than an empty dictionary signals that nothing was captured.
            if (state.Count > 0)
            {
                return state;
            }
            else
            {
                return null;
            }
        }
    }
}
