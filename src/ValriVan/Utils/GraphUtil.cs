/*
 * Builds Grasshopper canvas objects from Addition descriptions and then wires them together from
 * ConnectionPairing lists. InstantiateComponent creates each object from a user cluster file, a
 * GUID or a name lookup, and resizes components whose parameter count can vary. It records the
 * object under the addition's Id in static tables, places it on the document, and schedules a
 * callback that later applies the value, parameter settings and component state. ConnectComponent
 * finds both ends in the same table, so every object in a connection must be instantiated first,
 * and the tables are shared across calls until ClearAllTracking or RemoveCreatedComponent runs.
 * The remaining helpers turn loosely typed JSON-style values into Grasshopper data and set
 * properties by reflection; they log failures and do not throw them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
using Grasshopper;
using ValriVan.Prompts;
using Newtonsoft.Json.Linq;

namespace ValriVan.Utils
{
    public static partial class GraphUtil
    {
        /// <summary>
        /// Maps each addition Id to the object created for it. ConnectComponent, GetParam lookups
        /// and TryGetCreatedComponent read from this table. Because it is static it outlives any
        /// single document or request; entries stay until ClearAllTracking or
        /// RemoveCreatedComponent removes them, even if the object is deleted from the canvas.
        /// </summary>
        private static readonly Dictionary<int, IGH_DocumentObject> CreatedComponents = new Dictionary<int, IGH_DocumentObject>();
        /// <summary>
        /// Ids whose InstantiateComponent call reached the point of adding the object to the
        /// document. A second call with the same Id returns early, so re-sending an addition does
        /// not place a duplicate. An Id is added only after AddObject and the pivot assignment
        /// succeed, so a failed attempt can be retried.
        /// </summary>
        private static readonly HashSet<int> InitializedComponents = new HashSet<int>();

        // Clears all component tracking (call this before each new operation)
        public static void ClearAllTracking()
        {
            // Only the bookkeeping is dropped; objects already on the canvas stay there. After
            // this call, connections that refer to earlier Ids no longer resolve, and an addition
            // with a reused Id is created again as a new object.
            CreatedComponents.Clear();
            InitializedComponents.Clear();
            RhinoApp.WriteLine("GraphUtil: Cleared all component tracking");
        }

        /// <summary>
        /// Order matters: build the object, resize its parameters while it is still detached, track
        /// it, add it to the document, mark it initialized, and only then schedule value and
        /// settings work. The pivot is the canvas location assigned to the object's attributes.
        /// </summary>
        public static void InstantiateComponent(GH_Document doc, Addition addition, PointF pivot)
        {
            // Every exception is logged and swallowed, so the caller gets no signal of failure. If
            // something throws after the tracking tables are updated, the Id stays tracked and
            // possibly initialized even though later steps did not run.
            try
            {
                WolfLogger.Component("=== GraphUtil.InstantiateComponent CALLED ===");
                WolfLogger.Component($"Component: {addition.Name}, ID: {addition.Id}, GUID: {addition.Guid}");
                
                // CRITICAL: Check if this specific component (by ID) is already created
                if (InitializedComponents.Contains(addition.Id))
                {
                    WolfLogger.Component($"Component '{addition.Name}' (ID: {addition.Id}) already initialized. Skipping.");
                    return;
                }

                WolfLogger.Component($"Attempting to add component: {addition.Name} with GUID: {addition.Guid}");
                
                // Add the new unique component - ALWAYS create new instance, never reuse
                // Create the base Grasshopper component
                IGH_DocumentObject component = CreateBaseComponent(addition);
                // Null comes back when a cluster file exists but has no server proxy, or when
                // neither the GUID nor the name resolves. In that case nothing is tracked or
                // marked, so the same Id can be tried again.
                if (component == null)
                {
                    WolfLogger.Component($"Error: Failed to emit component '{addition.Name}'.");
                    return;
                }
                
                WolfLogger.Component($"Component created successfully: {addition.Name}");

                // Handle variable parameter components (Addition, Subtraction, Multiplication, Merge, List Item and Expression)
                if (component is IGH_Component variableComponent)
                {
                    // Resizing happens before AddObject, so the component's parameter list already
                    // has the requested length when it is first placed.
                    // ConfigureVariableParameters selects a resizer by the component's Name and
                    // ignores names it does not know.
                    ConfigureVariableParameters(variableComponent, addition);
                }

                // Track the created component by ID (ensure no duplicates)
                if (CreatedComponents.ContainsKey(addition.Id))
                {
                    // An entry can exist here without the Id being initialized when an earlier
                    // attempt threw between the Add below and the InitializedComponents.Add call.
                    // Removing it first keeps Dictionary.Add from throwing on the duplicate key;
                    // the newer object replaces the older one.
                    CreatedComponents.Remove(addition.Id);
                }
                // From this point ConnectComponent can find the object by Id, even though its
                // value and settings are applied later in the scheduled callback.
                CreatedComponents.Add(addition.Id, component);

                // Add the component to the canvas
                doc.AddObject(component, false, int.MaxValue);
                // The pivot is assigned after the object has joined the document. If there is no
                // active canvas, the ScheduleSolution call below throws. The catch logs it after
                // the object is already added and marked initialized, so its value and settings
                // are never applied.
                component.Attributes.Pivot = pivot;

                // Mark the component as initialized
                InitializedComponents.Add(addition.Id);
                
                WolfLogger.Component($"GraphUtil: Successfully added {addition.Name} to document at ({pivot.X}, {pivot.Y})");

                // Schedule parameter and value setting after component is fully initialized
                Instances.ActiveCanvas.Document.ScheduleSolution(50, d =>
                {
                    // This body runs later, through ScheduleSolution with a 50 millisecond delay
                    // on the active canvas's document rather than on the doc argument. It captures
                    // addition and component, so it sees the addition as it is when the callback
                    // fires. SetValue runs before ApplyParameterSettings, so persistent data in
                    // the settings can overwrite a point or panel value set from addition.Value.
                    SetValue(addition, component);
                    ApplyParameterSettings(addition, component);
                    
                    // Apply component state AFTER other settings to ensure proper timing
                    if (component is GH_Panel || (addition.ComponentState != null && addition.ComponentState.Count > 0))
                    {
                        // Panels always take this path, even with no state. ApplyComponentState
                        // then passes an empty dictionary, which resets the panel's multiline,
                        // wrap, special-codes and stream flags to false.
                        WolfLogger.Component($"Applying component state AFTER other settings for {addition.Name}");
                        ApplyComponentState(component, addition.ComponentState);
                    }
                    
                    // Add expiration to properly update the component
                    if (component is IGH_Component comp)
                    {
                        // Passing false expires the component without requesting a new solution
                        // itself.
                        comp.ExpireSolution(false);
                        WolfLogger.Component($"Component '{addition.Name}' initialized with enhanced settings applied");
                    }
                    
                    // Force canvas refresh to show changes
                    Instances.ActiveCanvas.Refresh();
                });
                
                // At this point the object is on the document, but its value, parameter settings
                // and state are still waiting in the scheduled callback.
                WolfLogger.Component($"Component '{addition.Name}' successfully added.");
                
                // Verify the component has the correct number of parameters
                VerifyParameterConfiguration(component, addition);
            }
            catch (Exception ex)
            {
                // The stack trace is logged next to the message because the exception is not
                // rethrown to the caller.
                WolfLogger.Component($"Error in InstantiateComponent: {ex.Message}");
                WolfLogger.Component($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Creates the base Grasshopper component from the addition specification.
        /// </summary>
        private static IGH_DocumentObject CreateBaseComponent(Addition addition)
        {
            // Lookup order: a cluster file named after addition.Name wins, then the GUID, then a
            // server lookup by name. A GUID that parses but emits nothing also falls through to
            // the name lookup.
            IGH_DocumentObject component = null;

            // Check if this is a saved cluster  
            string clusterPath = CompatibilityHelper.GetClusterDirectory();
            // The file name is built from addition.Name. An addition named Foo checks for
            // Foo.ghuser in the cluster directory, so only an exact file name match counts as a
            // cluster.
            string filePath = Path.Combine(clusterPath, $"{addition.Name}.ghuser");
            if (File.Exists(filePath))
            {
                WolfLogger.Component($"Cluster '{addition.Name}' detected. Attempting to instantiate...");
                // When a cluster file exists, the component is looked up by name only. The GUID in
                // the addition is not consulted for clusters.
                var proxy = Instances.ComponentServer.FindObjectByName(addition.Name, true, true);
                if (proxy != null)
                {
                    component = Instances.ComponentServer.EmitObject(proxy.Guid);
                }
                else
                {
                    WolfLogger.Component($"Error: Cluster '{addition.Name}' not found in Component Server.");
                    // A cluster file with no matching server entry ends the attempt. The GUID and
                    // the later name lookup are not tried in this case.
                    return null;
                }
            }
            // Use GUID to instantiate components (preferred method)
            else if (!string.IsNullOrEmpty(addition.Guid) && Guid.TryParse(addition.Guid, out Guid componentGuid))
            {
                // An empty or unparsable GUID string skips this branch silently, and the name
                // lookup below is used instead.
                WolfLogger.Component($"Using GUID to instantiate component: {componentGuid}");
                component = Instances.ComponentServer.EmitObject(componentGuid);
                if (component == null)
                {
                    WolfLogger.Component($"Failed to instantiate component with GUID: {componentGuid}. Falling back to name search.");
                }
            }
            
            // Fallback to name-based lookup if GUID fails or is not provided
            if (component == null)
            {
                // Reached when no GUID was given, when it did not parse, or when EmitObject
                // returned null for it or for the cluster proxy. A name with no match gives null,
                // and the caller then logs the failure.
                var proxy = Instances.ComponentServer.FindObjectByName(addition.Name, true, true);
                if (proxy != null)
                {
                    component = Instances.ComponentServer.EmitObject(proxy.Guid);
                }
                else
                {
                    WolfLogger.Component($"Error: Component '{addition.Name}' not found.");
                    return null;
                }
            }

            return component;
        }

        /// <summary>
        /// Applies component state to specific components like panels, expressions, gene pools, etc.
        /// </summary>
        private static void ApplyComponentState(IGH_DocumentObject component, Dictionary<string, object> state)
        {
            // Exceptions from every handler end up in the catch below, so a bad state value cannot
            // break the scheduled callback that calls this method.
            try
            {
                // Handle GH_Panel - apply panel-specific state with defaults if no state provided
                if (component is GH_Panel panel)
                {
                    // Panels are handled before the empty-state check, and a missing state becomes
                    // an empty dictionary. Every panel therefore gets its flags set, to false by
                    // default.
                    ApplyPanelState(panel, state ?? new Dictionary<string, object>());
                    return;
                }

                // For other components, only apply if state exists
                if (state == null || state.Count == 0) return;

                // The count logged is the number of keys in the state dictionary, not the number
                // that are actually applied.
                WolfLogger.Component($"🚀 SIMPLE: Applying component state to {component.Name}: {state.Count} properties");

                // Apply state based on component type
                switch (component)
                {
                    // Dispatch uses the object's display Name with case-sensitive equality, so a
                    // renamed or localized object falls to the default case. A component must
                    // match IGH_Component and a parameter must match IGH_Param for its case to
                    // apply.
                    case IGH_Component comp when comp.Name == "Expression":
                        ApplyExpressionState(comp, state);
                        break;
                    case IGH_Param param when param.Name == "Gene Pool":
                        ApplyGenePoolState(param, state);
                        break;
                    case IGH_Param param when param.Name == "Colour Swatch":
                        ApplyColorSwatchState(param, state);
                        break;
                    case IGH_Param param when param.Name == "Graph Mapper":
                        // Graph Mapper and Path Mapper get no property changes here. Their state
                        // is only written as text into a new panel placed below them.
                        CreateManualConfigurationPanel(param, state, "Graph Mapper Configuration");
                        break;
                    case IGH_Param param when param.Name == "Path Mapper":
                        CreateManualConfigurationPanel(param, state, "Path Mapper Configuration");
                        break;
                    default:
                        // Any other object with non-empty state is left unchanged.
                        WolfLogger.Component($"No specific state handler for {component.Name}, skipping component state application");
                        break;
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error applying component state: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies panel-specific state properties - SILENT FIRE-AND-FORGET
        /// </summary>
        private static void ApplyPanelState(GH_Panel panel, Dictionary<string, object> state)
        {
            try
            {
                WolfLogger.Component($"📄 Applying Panel state with {state.Count} properties");
                
                // All panel properties are found by name through reflection on the Properties
                // object. Any that are missing or read-only are skipped without an error.
                var panelProperties = panel.Properties;
                if (panelProperties == null)
                {
                    WolfLogger.Component("  ❌ Panel.Properties is null");
                    return;
                }

                // Apply multiline setting
                var multilineProperty = panelProperties.GetType().GetProperty("Multiline");
                if (multilineProperty != null && multilineProperty.CanWrite)
                {
                    // A flag defaults to false when its key is absent, so an empty state clears
                    // all four flags. Convert.ToBoolean accepts true, "True" or 1. A value such as
                    // "yes" throws, and the outer catch then skips the remaining flags, the color
                    // and the refresh.
                    bool multiline = state.ContainsKey("multiline") ? Convert.ToBoolean(state["multiline"]) : false;
                    multilineProperty.SetValue(panelProperties, multiline);
                    WolfLogger.Component($"  ✅ Applied multiline: {multiline} (was {(state.ContainsKey("multiline") ? "specified" : "defaulted to false")})");
                }

                // Apply wrap setting
                var wrapProperty = panelProperties.GetType().GetProperty("Wrap");
                if (wrapProperty != null && wrapProperty.CanWrite)
                {
                    bool wrap = state.ContainsKey("wrap") ? Convert.ToBoolean(state["wrap"]) : false;
                    wrapProperty.SetValue(panelProperties, wrap);
                    WolfLogger.Component($"  ✅ Applied wrap: {wrap} (was {(state.ContainsKey("wrap") ? "specified" : "defaulted to false")})");
                }

                // Apply specialCodes setting
                var specialCodesProperty = panelProperties.GetType().GetProperty("SpecialCodes");
                if (specialCodesProperty != null && specialCodesProperty.CanWrite)
                {
                    bool specialCodes = state.ContainsKey("specialCodes") ? Convert.ToBoolean(state["specialCodes"]) : false;
                    specialCodesProperty.SetValue(panelProperties, specialCodes);
                    WolfLogger.Component($"  ✅ Applied specialCodes: {specialCodes} (was {(state.ContainsKey("specialCodes") ? "specified" : "defaulted to false")})");
                }

                // Apply stream setting
                var streamProperty = panelProperties.GetType().GetProperty("Stream");
                if (streamProperty != null && streamProperty.CanWrite)
                {
                    bool stream = state.ContainsKey("stream") ? Convert.ToBoolean(state["stream"]) : false;
                    streamProperty.SetValue(panelProperties, stream);
                    WolfLogger.Component($"  ✅ Applied stream: {stream} (was {(state.ContainsKey("stream") ? "specified" : "defaulted to false")})");
                }

                // Apply color setting with proper Color parsing
                if (state.ContainsKey("color"))
                {
                    try
                    {
                        // Handle color from LLM (could be JObject, Dictionary, or other format)
                        System.Drawing.Color color = ParseColorData(state["color"]);
                        
                        // Color.Empty is the sign that parsing failed. A color built by FromArgb
                        // never equals Color.Empty, even a transparent black, so any parsed color
                        // gets through.
                        if (color != System.Drawing.Color.Empty)
                        {
                            // The property is looked up with the British spelling Colour, and
                            // nothing happens when the Properties type has no writable property of
                            // that name.
                            var colorProperty = panelProperties.GetType().GetProperty("Colour");
                            if (colorProperty != null && colorProperty.CanWrite)
                            {
                                colorProperty.SetValue(panelProperties, color);
                                WolfLogger.Component($"  ✅ Applied color: R={color.R}, G={color.G}, B={color.B}, A={color.A}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WolfLogger.Component($"  ⚠️ Could not apply color settings: {ex.Message}");
                    }
                }

                // CRITICAL: Force panel refresh to show loaded properties
                var activeCanvas = Instances.ActiveCanvas;
                // This runs inside the 50 millisecond callback from InstantiateComponent and
                // schedules a second, 100 millisecond callback. The layout is expired and rebuilt
                // there so that changed wrap and multiline settings are reflected in the panel's
                // size.
                activeCanvas.Document.ScheduleSolution(100, d =>
                {
                    try
                    {
                        // Each refresh step sits in its own try, so a failure in the delayed
                        // callback is logged and not thrown into the solution.
                        panel.ExpireSolution(true);
                        if (panel.Attributes != null)
                        {
                            panel.Attributes.ExpireLayout();
                            panel.Attributes.PerformLayout();
                        }
                        
                        // Force canvas refresh
                        activeCanvas.Refresh();
                        
                        WolfLogger.Component($"🔄 Panel {panel.InstanceGuid} refreshed with new properties");
                    }
                    catch (Exception refreshEx)
                    {
                        WolfLogger.Component($"⚠️ Error refreshing panel: {refreshEx.Message}");
                    }
                });

                // This runs as soon as the refresh has been scheduled; the refresh itself has not
                // happened yet.
                WolfLogger.Component($"✅ Panel state application completed successfully");
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Error applying Panel state: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates manual configuration panels for components where direct property manipulation fails
        /// </summary>
        private static void CreateManualConfigurationPanel(IGH_Param param, Dictionary<string, object> state, string title)
        {
            try
            {
                WolfLogger.Component($"📋 Creating manual configuration panel for {param.Name}");
                
                // A parameter that is not in a document returns null here, and then no note panel
                // is created.
                var doc = param.OnPingDocument();
                if (doc == null) return;
                
                // Each state entry becomes one bullet line, written as key and value. For example,
                // the state {"min": 0, "max": 10} gives a title line followed by "• min: 0" and "•
                // max: 10", and then the closing instruction. Values are formatted with their own
                // ToString.
                string panelText = $"⚙️ {title}\n";
                foreach (var kvp in state)
                {
                    panelText += $"• {kvp.Key}: {kvp.Value}\n";
                }
                panelText += $"\n📝 Please configure this component manually using the UI.";
                
                var notePanel = new GH_Panel();
                notePanel.SetUserText(panelText);
                
                // The note is placed 60 canvas units below the parameter's pivot, at the same X
                // position.
                float x = param.Attributes.Pivot.X;
                float y = param.Attributes.Pivot.Y + 60; // Position below component
                
                // The note panel is not recorded in CreatedComponents, so connections cannot
                // target it by Id and ClearAllTracking does not affect it.
                doc.AddObject(notePanel, false, int.MaxValue);
                notePanel.Attributes.Pivot = new System.Drawing.PointF(x, y);
                
                WolfLogger.Component($"✅ Created manual configuration panel for {param.Name}");
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error creating manual configuration panel: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies Expression component state - FIRE AND FORGET
        /// </summary>
        private static void ApplyExpressionState(IGH_Component comp, Dictionary<string, object> state)
        {
            try
            {
                if (state.ContainsKey("expression"))
                {
                    // Nothing happens unless the key "expression" is present. The value is written
                    // as text through ToString, so numbers and JSON values are accepted as their
                    // text form.
                    var expression = state["expression"].ToString();
                    WolfLogger.Component($"🧮 Applying Expression state: '{expression}'");

                    var compType = comp.GetType();
                    // Only a public instance property is looked up. If its type is not string,
                    // SetValue throws and the catch below logs the error.
                    var expressionProperty = compType.GetProperty("Expression", BindingFlags.Public | BindingFlags.Instance);
                    if (expressionProperty != null && expressionProperty.CanWrite)
                    {
                        expressionProperty.SetValue(comp, expression);
                        WolfLogger.Component($"✅ Applied Expression: {expression}");
                        
                        // Force solution update to show the expression was applied
                        comp.ExpireSolution(true);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Error applying Expression state: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies Gene Pool component state - FIRE AND FORGET
        /// </summary>
        private static void ApplyGenePoolState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                WolfLogger.Component($"🧬 Applying Gene Pool state with {state.Count} properties");
                
                // Properties are found by reflection on the parameter's runtime type, so nothing
                // is changed when that type does not expose them.
                var paramType = param.GetType();
                
                // Apply chromosome count if specified
                if (state.ContainsKey("chromosomeCount"))
                {
                    // Convert.ToInt32 rounds floating values to the nearest even integer, so 2.5
                    // gives 2 and 3.5 gives 4. A string such as "3.7" throws, and the whole Gene
                    // Pool state is then skipped through the catch.
                    int count = Convert.ToInt32(state["chromosomeCount"]);
                    // Count is tried before ChromosomeCount, and the first one found is used only
                    // if it is writable.
                    var countProperty = paramType.GetProperty("Count") ?? paramType.GetProperty("ChromosomeCount");
                    if (countProperty != null && countProperty.CanWrite)
                    {
                        countProperty.SetValue(param, count);
                        WolfLogger.Component($"  ✅ Applied chromosome count: {count}");
                    }
                }
                
                // Force solution update
                param.ExpireSolution(true);
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Error applying Gene Pool state: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies Colour Swatch component state - FIRE AND FORGET
        /// </summary>
        private static void ApplyColorSwatchState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                WolfLogger.Component($"🎨 Applying Colour Swatch state with {state.Count} properties");
                
                if (state.ContainsKey("swatchColour"))
                {
                    // The colour goes through the same parser as the panel colour, so it can be a
                    // dictionary or a JObject with r, g, b and optional a keys.
                    var color = ParseColorData(state["swatchColour"]);
                    
                    if (color != Color.Empty)
                    {
                        var paramType = param.GetType();
                        // Properties are tried in the order SwatchColour, Color, Colour. The first
                        // one that exists is used, and it is skipped entirely if it is read-only
                        // rather than falling back to the next name.
                        var colourProperty = paramType.GetProperty("SwatchColour") ?? 
                                           paramType.GetProperty("Color") ?? 
                                           paramType.GetProperty("Colour");
                        
                        if (colourProperty != null && colourProperty.CanWrite)
                        {
                            // SetValue throws if the chosen property is not of type
                            // System.Drawing.Color. The catch then logs it, and the ExpireSolution
                            // call below is skipped.
                            colourProperty.SetValue(param, color);
                            WolfLogger.Component($"  ✅ Applied color: R={color.R}, G={color.G}, B={color.B}, A={color.A}");
                        }
                    }
                }
                
                // Force solution update
                param.ExpireSolution(true);
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Error applying Colour Swatch state: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses color data from various formats (JObject, Dictionary, etc.)
        /// </summary>
        private static System.Drawing.Color ParseColorData(object colorData)
        {
            try
            {
                // Handle Dictionary format
                if (colorData is Dictionary<string, object> colorDict)
                {
                    // Dictionary keys are matched case-sensitively, so "R" does not count as "r".
                    // Missing channels default to 0 and alpha defaults to 255, so {"r": 255} gives
                    // opaque red.
                    int r = colorDict.ContainsKey("r") ? Convert.ToInt32(colorDict["r"]) : 0;
                    int g = colorDict.ContainsKey("g") ? Convert.ToInt32(colorDict["g"]) : 0;
                    int b = colorDict.ContainsKey("b") ? Convert.ToInt32(colorDict["b"]) : 0;
                    // FromArgb throws for any channel outside 0 to 255, for example 300. The catch
                    // below then returns Color.Empty, and callers treat that as not parsed.
                    int a = colorDict.ContainsKey("a") ? Convert.ToInt32(colorDict["a"]) : 255;
                    return System.Drawing.Color.FromArgb(a, r, g, b);
                }
                
                // Handle JObject format
                if (colorData is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // A missing key gives a null token, and Convert.ToInt32 turns null into 0. A
                    // JObject with only "g": 128 is therefore read as an opaque dark green.
                    int r = Convert.ToInt32(jObject["r"]);
                    int g = Convert.ToInt32(jObject["g"]);
                    int b = Convert.ToInt32(jObject["b"]);
                    // Only alpha is checked for presence, so that a missing alpha gives 255 rather
                    // than 0.
                    int a = jObject["a"] != null ? Convert.ToInt32(jObject["a"]) : 255;
                    return System.Drawing.Color.FromArgb(a, r, g, b);
                }
                
                // Handle other formats or fall back to empty
                return System.Drawing.Color.Empty;
            }
            catch (Exception ex)
            {
                // Any failure here gives Color.Empty, so callers skip setting the colour rather
                // than applying a partial value.
                WolfLogger.Component($"  ⚠️ Error parsing color data: {ex.Message}");
                return System.Drawing.Color.Empty;
            }
        }

        /// <summary>
        /// Configures components with variable parameter counts (Addition, Subtraction, Multiplication, Merge, List Item and Expression)
        /// </summary>
        private static void ConfigureVariableParameters(IGH_Component component, Addition addition)
        {
            try
            {
                // Store the component name for detection
                string componentName = component.Name;
                
                // The runtime type name is logged next to the display name because the switch
                // below keys on the display name only.
                WolfLogger.Component($"🔍 COMPONENT DEBUG: Name='{componentName}', Type='{component.GetType().Name}'");
                
                // Matching is exact and case-sensitive on the display name. Gate Or and Gate And
                // share the math resizer, and the Expression case logs through RhinoApp rather
                // than WolfLogger.
                switch (componentName)
                {
                    case "Merge":
                        WolfLogger.Component($"✅ FOUND: Configuring Merge component");
                        ConfigureMergeComponent(component, addition);
                        break;
                    case "Addition":
                        WolfLogger.Component($"✅ FOUND: Configuring Addition component");
                        ConfigureAdditionComponent(component, addition);
                        break;
                    case "List Item":
                        WolfLogger.Component($"✅ FOUND: Configuring List Item component");
                        ConfigureListItemComponent(component, addition);
                        break;
                    case "Multiplication":
                        WolfLogger.Component($"✅ FOUND: Configuring Multiplication component");
                        ConfigureMathComponent(component, addition, "Multiplication");
                        break;
                    case "Subtraction":
                        WolfLogger.Component($"✅ FOUND: Configuring Subtraction component");
                        ConfigureMathComponent(component, addition, "Subtraction");
                        break;
                    case "Gate Or":
                        WolfLogger.Component($"✅ FOUND: Configuring Gate Or component");
                        ConfigureMathComponent(component, addition, "Gate Or");
                        break;
                    case "Gate And":
                        WolfLogger.Component($"✅ FOUND: Configuring Gate And component");
                        ConfigureMathComponent(component, addition, "Gate And");
                        break;
                    case "Pick'n'Choose":
                        WolfLogger.Component($"✅ FOUND: Configuring Pick'n'Choose component");
                        ConfigurePickAndChooseComponent(component, addition);
                        break;
                    case "Unweave":
                        WolfLogger.Component($"✅ FOUND: Configuring Unweave component");
                        ConfigureUnweaveComponent(component, addition);
                        break;
                    case "Entwin":
                    // Four display names share one Entwine resizer, so components with any of
                    // these names get branch-style inputs.
                    case "Entwine":
                    case "Stream Combine":
                    case "Combine":
                        WolfLogger.Component($"✅ FOUND: Configuring Entwin component");
                        ConfigureEntwineComponent(component, addition);
                        break;
                    case "Expression":
                        ConfigureExpressionComponent(component, addition);
                        // The count logged is the requested number of inputs. The actual number
                        // may differ if adding or removing inputs failed.
                        RhinoApp.WriteLine($"🔧 Configured Expression component with {addition.InputSettings?.Count ?? 0} inputs");
                        break;
                    default:
                        // Components with a fixed parameter layout reach this case and are left
                        // unchanged.
                        WolfLogger.Component($"🔧 No variable parameter configuration needed for: '{componentName}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Error configuring variable parameters: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Merge component to have the specified number of inputs.
        /// </summary>
        private static void ConfigureMergeComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // A null InputSettings leaves the default inputs in place. An empty list asks for
                // zero inputs, and the removal helper then decides how far it can actually go.
                if (addition.InputSettings == null) return;
                
                // The target is the number of input settings entries. For example, 4 entries on a
                // Merge that has 2 inputs calls AddMergeInput twice.
                int targetInputs = addition.InputSettings.Count;
                int currentInputs = component.Params.Input.Count;
                
                // Directly manipulate the component to add or remove inputs
                if (targetInputs > currentInputs)
                {
                    // Need to add inputs
                    for (int i = 0; i < targetInputs - currentInputs; i++)
                    {
                        AddMergeInput(component);
                    }
                }
                else if (targetInputs < currentInputs)
                {
                    // Need to remove inputs
                    for (int i = 0; i < currentInputs - targetInputs; i++)
                    {
                        // The loop count is fixed at the start. A removal that does nothing, such
                        // as the fallback refusing to drop the last input, still uses up one
                        // iteration.
                        RemoveMergeInput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring Merge component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Addition component to have the specified number of inputs.
        /// </summary>
        private static void ConfigureAdditionComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // Unlike ConfigureMathComponent, no floor of two is applied in this loop. Any
                // lower limit comes from RemoveMathComponentInput.
                if (addition.InputSettings == null) return;
                
                // The target is the length of InputSettings, so an Addition asked for 3 entries
                // while having 2 inputs gets one extra input.
                int targetInputs = addition.InputSettings.Count;
                int currentInputs = component.Params.Input.Count;
                
                // Directly manipulate the component to add or remove inputs
                if (targetInputs > currentInputs)
                {
                    // Need to add inputs
                    for (int i = 0; i < targetInputs - currentInputs; i++)
                    {
                        AddMathComponentInput(component);
                    }
                }
                else if (targetInputs < currentInputs)
                {
                    // Need to remove inputs
                    for (int i = 0; i < currentInputs - targetInputs; i++)
                    {
                        RemoveMathComponentInput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring Addition component: {ex.Message}");
            }
        }

        /// <summary>
        /// Configures math components (Multiplication, Subtraction) to have the specified number of inputs.
        /// </summary>
        private static void ConfigureMathComponent(IGH_Component component, Addition addition, string componentType)
        {
            try
            {
                // componentType is used only in the error message. The resizing itself is the same
                // for every math and gate component.
                if (addition.InputSettings == null) return;
                
                int targetInputs = addition.InputSettings.Count;
                int currentInputs = component.Params.Input.Count;
                
                // Directly manipulate the component to add or remove inputs
                if (targetInputs > currentInputs)
                {
                    // Need to add inputs
                    for (int i = 0; i < targetInputs - currentInputs; i++)
                    {
                        AddMathComponentInput(component);
                    }
                }
                else if (targetInputs < currentInputs)
                {
                    // Need to remove inputs (keep minimum 2)
                    for (int i = 0; i < Math.Min(currentInputs - targetInputs, currentInputs - 2); i++)
                    {
                        // The removal count is capped so that at least two inputs remain. For
                        // example, 5 current inputs and a target of 1 gives min(4, 3) = 3
                        // removals, leaving 2. With 2 or fewer inputs the cap is zero or less, and
                        // nothing is removed.
                        RemoveMathComponentInput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring {componentType} component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the List Item component to have the specified number of outputs.
        /// </summary>
        private static void ConfigureListItemComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // Outputs are sized from OutputSettings rather than InputSettings, because List
                // Item varies its outputs.
                if (addition.OutputSettings == null) return;
                
                // For example, 3 output settings on a List Item that has 1 output calls
                // AddListItemOutput twice.
                int targetOutputs = addition.OutputSettings.Count;
                int currentOutputs = component.Params.Output.Count;
                
                // Directly manipulate the component to add or remove outputs
                if (targetOutputs > currentOutputs)
                {
                    // Need to add outputs
                    for (int i = 0; i < targetOutputs - currentOutputs; i++)
                    {
                        AddListItemOutput(component);
                    }
                }
                else if (targetOutputs < currentOutputs)
                {
                    // Need to remove outputs
                    for (int i = 0; i < currentOutputs - targetOutputs; i++)
                    {
                        RemoveListItemOutput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring List Item component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Pick'n'Choose component to have the specified number of inputs.
        /// </summary>
        private static void ConfigurePickAndChooseComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // A null InputSettings leaves the default inputs as they are.
                if (addition.InputSettings == null) return;
                
                // The first input is the selector, so streams are counted as inputs minus one and
                // never below zero. Four settings ask for 3 streams; a component with 3 inputs has
                // 2 streams, so one stream is added.
                int targetInputs = addition.InputSettings.Count;
                // Pick'n'Choose has: Pick number + N streams
                int targetStreams = Math.Max(0, targetInputs - 1);
                int currentStreams = Math.Max(0, component.Params.Input.Count - 1);
                
                // Directly manipulate the component to add or remove streams
                if (targetStreams > currentStreams)
                {
                    // Need to add streams
                    for (int i = 0; i < targetStreams - currentStreams; i++)
                    {
                        AddPickAndChooseStream(component);
                    }
                }
                else if (targetStreams < currentStreams)
                {
                    // Need to remove streams
                    for (int i = 0; i < Math.Min(currentStreams - targetStreams, currentStreams - 2); i++)
                    {
                        // The cap keeps at least two streams when removing. For example, 5 streams
                        // and a target of 1 gives min(4, 3) = 3 removals, leaving 2.
                        RemovePickAndChooseStream(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring Pick'n'Choose component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Unweave component to have the specified number of outputs.
        /// </summary>
        private static void ConfigureUnweaveComponent(IGH_Component component, Addition addition)
        {
            try
            {
                if (addition.OutputSettings == null) return;
                
                // Unweave varies its outputs, so OutputSettings sets the target count.
                int targetOutputs = addition.OutputSettings.Count;
                int currentOutputs = component.Params.Output.Count;
                
                // Directly manipulate the component to add or remove outputs
                if (targetOutputs > currentOutputs)
                {
                    // Need to add outputs
                    for (int i = 0; i < targetOutputs - currentOutputs; i++)
                    {
                        AddUnweaveOutput(component);
                    }
                }
                else if (targetOutputs < currentOutputs)
                {
                    // Need to remove outputs
                    for (int i = 0; i < Math.Min(currentOutputs - targetOutputs, currentOutputs - 2); i++)
                    {
                        // The cap keeps at least two outputs. For example, 4 outputs and a target
                        // of 1 gives min(3, 2) = 2 removals.
                        RemoveUnweaveOutput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring Unweave component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Entwin component to have the specified number of inputs.
        /// </summary>
        private static void ConfigureEntwineComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // A null InputSettings leaves the default branches in place.
                if (addition.InputSettings == null) return;
                
                int targetInputs = addition.InputSettings.Count;
                int currentInputs = component.Params.Input.Count;
                
                // Directly manipulate the component to add or remove inputs (branches)
                if (targetInputs > currentInputs)
                {
                    // Need to add inputs
                    for (int i = 0; i < targetInputs - currentInputs; i++)
                    {
                        AddEntwineInput(component);
                    }
                }
                else if (targetInputs < currentInputs)
                {
                    // Need to remove inputs (minimum 2)
                    for (int i = 0; i < Math.Min(currentInputs - targetInputs, currentInputs - 2); i++)
                    {
                        // The cap keeps two branches, and RemoveEntwineInput also refuses to go
                        // below two, so both guards agree.
                        RemoveEntwineInput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error configuring Entwin component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an input to the Merge component.
        /// </summary>
        private static void AddMergeInput(IGH_Component component)
        {
            try
            {
                // Call the protected method AddInput through reflection
                var addInputMethod = component.GetType().GetMethod("AddInput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (addInputMethod != null)
                {
                    // GetMethod with only a name throws AmbiguousMatchException if the type has
                    // overloads of that name. Invoking with null arguments works only for a
                    // parameterless method. Either failure goes to the catch and the manual
                    // fallback is not tried.
                    addInputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually create a generic param
                    var param = new Param_GenericObject();
                    // The new input is numbered one past the current count. With 2 inputs the new
                    // one is named "Data 3".
                    int paramIndex = component.Params.Input.Count + 1;
                    param.Name = $"Data {paramIndex}";
                    param.NickName = param.Name;
                    param.Description = $"Data input {paramIndex}";
                    param.Optional = true;
                    
                    // Set the access method to match the first input
                    if (component.Params.Input.Count > 0)
                    {
                        // Access is copied from the first input so that the new input takes data
                        // the same way as the existing ones.
                        param.Access = component.Params.Input[0].Access;
                    }
                    else
                    {
                        param.Access = GH_ParamAccess.list;
                    }
                    
                    // The fallback registers the parameter directly. It does not call
                    // OnParametersChanged or expire the component here.
                    component.Params.RegisterInputParam(param);
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add Merge input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an input from the Merge component.
        /// </summary>
        private static void RemoveMergeInput(IGH_Component component)
        {
            try
            {
                // Call the protected method RemoveInput through reflection
                var removeInputMethod = component.GetType().GetMethod("RemoveInput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (removeInputMethod != null)
                {
                    // The component's own RemoveInput decides which input goes and any minimum it
                    // keeps.
                    removeInputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually remove the last parameter
                    if (component.Params.Input.Count > 1)
                    {
                        // The fallback always keeps at least one input and removes the last one.
                        var lastParam = component.Params.Input[component.Params.Input.Count - 1];
                        component.Params.UnregisterInputParameter(lastParam);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove Merge input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Configures the Expression component to have the specified number of inputs.
        /// </summary>
        private static void ConfigureExpressionComponent(IGH_Component component, Addition addition)
        {
            try
            {
                // A null InputSettings leaves the inputs as they are. Because
                // RemoveExpressionInput can go down to zero, an empty list can remove every input.
                if (addition.InputSettings == null) return;
                
                int targetInputs = addition.InputSettings.Count;
                int currentInputs = component.Params.Input.Count;
                
                // The target and current counts are printed to the Rhino command line before any
                // change is made.
                RhinoApp.WriteLine($"🔧 Expression Component - Target: {targetInputs}, Current: {currentInputs}");
                
                // Directly manipulate the component to add or remove inputs
                if (targetInputs > currentInputs)
                {
                    // Need to add inputs
                    for (int i = 0; i < targetInputs - currentInputs; i++)
                    {
                        // Each added input is named by AddExpressionInput from the current count,
                        // so the names follow the x, y, z, a, b order.
                        AddExpressionInput(component);
                    }
                }
                else if (targetInputs < currentInputs)
                {
                    // Need to remove inputs
                    for (int i = 0; i < currentInputs - targetInputs; i++)
                    {
                        RemoveExpressionInput(component);
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error configuring Expression component: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an input to the Expression component (uses variable names: x, y, z, etc.).
        /// </summary>
        private static void AddExpressionInput(IGH_Component component)
        {
            try
            {
                // Expression components typically use variables like 'x', 'y', 'z', etc.
                // Try to call AddInput method if available
                var addInputMethod = component.GetType().GetMethod("AddInput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (addInputMethod != null)
                {
                    // The built-in method is invoked with no arguments. If it needs arguments, the
                    // call throws and the catch logs it without trying the manual fallback.
                    addInputMethod.Invoke(component, null);
                    RhinoApp.WriteLine($"✅ Added Expression input using built-in method");
                }
                else
                {
                    // Fallback: manually create a generic param with variable name
                    var param = new Param_GenericObject();
                    
                    // Get next variable name
                    char varName = GetNextVariableName(component.Params.Input.Count);
                    // The name comes from the current input count: 0 inputs gives x, 2 gives z and
                    // 3 gives a. Name and NickName are set to the same single letter.
                    param.Name = varName.ToString();
                    param.NickName = varName.ToString();
                    param.Description = $"Variable {varName}";
                    param.Optional = true;
                    // Item access is set without looking at the other inputs, unlike the Merge and
                    // math fallbacks, which copy access from the first input.
                    param.Access = GH_ParamAccess.item;
                    
                    component.Params.RegisterInputParam(param);
                    RhinoApp.WriteLine($"✅ Added Expression input parameter: {varName}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to add Expression input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an input from the Expression component.
        /// </summary>
        private static void RemoveExpressionInput(IGH_Component component)
        {
            try
            {
                // Try to call RemoveInput method if available
                var removeInputMethod = component.GetType().GetMethod("RemoveInput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                // The count check is also applied to the reflective path, so a component with no
                // inputs is never asked to remove one.
                if (removeInputMethod != null && component.Params.Input.Count > 0)
                {
                    removeInputMethod.Invoke(component, null);
                    RhinoApp.WriteLine($"✅ Removed Expression input using built-in method");
                }
                else
                {
                    // Fallback: manually remove the last parameter
                    if (component.Params.Input.Count > 0)
                    {
                        // The last input is removed, and the count can reach zero.
                        var lastParam = component.Params.Input[component.Params.Input.Count - 1];
                        component.Params.UnregisterInputParameter(lastParam);
                        RhinoApp.WriteLine($"✅ Removed Expression input parameter: {lastParam.Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to remove Expression input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Gets the next variable name for Expression input (x, y, z, a, b, c, etc.).
        /// </summary>
        private static char GetNextVariableName(int currentCount)
        {
            // x, y and z come first, followed by a to w, which gives 26 distinct names with no
            // letter repeated.
            char[] commonVars = { 'x', 'y', 'z', 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'i', 'j', 'k', 'l', 'm', 'n', 'o', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w' };
            
            // Past 26 inputs the names wrap back to the start of the alphabet: a count of 26 gives
            // a, 27 gives b, and 52 gives a again. Names repeat from that point on.
            if (currentCount < commonVars.Length)
            {
                return commonVars[currentCount];
            }
            else
            {
                // If we run out of letters, use 'a' + (index % 26)
                return (char)('a' + (currentCount - commonVars.Length) % 26);
            }
        }
        
        /// <summary>
        /// Adds an input to math components (Addition, Subtraction, Multiplication).
        /// </summary>
        private static void AddMathComponentInput(IGH_Component component)
        {
            try
            {
                // Math components typically use 'A', 'B', 'C' naming convention
                // Try to call AddInput method if available
                var methods = new[] { "AddInput", "AddInputParameter", "RegisterInputParam" };
                
                // The candidate names are tried in order. The first method that exists is invoked
                // with no arguments, and the method returns right after that call.
                foreach (var methodName in methods)
                {
                    var method = component.GetType().GetMethod(methodName, 
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    
                    if (method != null)
                    {
                        // If this call throws, for example because the method needs arguments, the
                        // catch logs the error and the manual fallback below is not used.
                        method.Invoke(component, null);
                        return;
                    }
                }
                
                // Fallback: manually create a number param with letter name
                var param = new Param_Number();
                
                // The letter follows the current count: 2 inputs (A, B) gives C.
                char letter = (char)('A' + component.Params.Input.Count);
                param.Name = letter.ToString();
                param.NickName = letter.ToString();
                param.Description = $"Input {letter}";
                param.Optional = true;
                
                // Set the access method to match the first input
                if (component.Params.Input.Count > 0)
                {
                    // Access is copied from the first input, so a list-access first input produces
                    // a list-access new input.
                    param.Access = component.Params.Input[0].Access;
                }
                else
                {
                    param.Access = GH_ParamAccess.item;
                }
                
                component.Params.RegisterInputParam(param);
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add Math component input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an input from math components (Addition, Subtraction, Multiplication).
        /// </summary>
        private static void RemoveMathComponentInput(IGH_Component component)
        {
            try
            {
                // Try to call RemoveInput method if available
                var removeInputMethod = component.GetType().GetMethod("RemoveInput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                // The reflective path applies no minimum; the component's own RemoveInput decides
                // that. The two-input floor applies only to the manual fallback.
                if (removeInputMethod != null)
                {
                    removeInputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually remove the last parameter (but keep minimum 2)
                    if (component.Params.Input.Count > 2)
                    {
                        // The last input is dropped only while more than two remain.
                        var lastParam = component.Params.Input[component.Params.Input.Count - 1];
                        component.Params.UnregisterInputParameter(lastParam);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove Math component input: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an output to the List Item component.
        /// </summary>
        private static void AddListItemOutput(IGH_Component component)
        {
            try
            {
                // Call the protected method AddOutput through reflection
                var addOutputMethod = component.GetType().GetMethod("AddOutput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (addOutputMethod != null)
                {
                    // The built-in method decides how the new output is named and how it takes
                    // data.
                    addOutputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually create a generic param
                    var param = new Param_GenericObject();
                    // outputIndex is the current output count before adding, and it becomes both
                    // the name suffix and the index in the description. With 3 outputs the new one
                    // is "Item +3".
                    int outputIndex = component.Params.Output.Count;
                    
                    // List Item uses "Item +1", "Item +2", etc. naming convention
                    if (outputIndex == 1)
                    {
                        // The special case for a count of 1 produces the same name as the general
                        // pattern would.
                        param.Name = "Item +1";
                    }
                    else
                    {
                        param.Name = $"Item +{outputIndex}";
                    }
                    
                    param.NickName = param.Name;
                    param.Description = $"List item at index {outputIndex}";
                    
                    // Set the access method to match the first output
                    if (component.Params.Output.Count > 0)
                    {
                        // Access is copied from the first output, and item access is the default
                        // when there are no outputs.
                        param.Access = component.Params.Output[0].Access;
                    }
                    else
                    {
                        param.Access = GH_ParamAccess.item;
                    }
                    
                    component.Params.RegisterOutputParam(param);
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add List Item output: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an output from the List Item component.
        /// </summary>
        private static void RemoveListItemOutput(IGH_Component component)
        {
            try
            {
                // Call the protected method RemoveOutput through reflection
                var removeOutputMethod = component.GetType().GetMethod("RemoveOutput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (removeOutputMethod != null)
                {
                    // The built-in method handles any minimum output count; the fallback below
                    // keeps one output.
                    removeOutputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually remove the last parameter
                    if (component.Params.Output.Count > 1)
                    {
                        // The last output is removed only while more than one remains.
                        var lastParam = component.Params.Output[component.Params.Output.Count - 1];
                        component.Params.UnregisterOutputParameter(lastParam);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove List Item output: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an additional stream input to the Pick'n'Choose component.
        /// </summary>
        private static void AddPickAndChooseStream(IGH_Component component)
        {
            try
            {
                // Call the protected method AddStream through reflection if it exists
                var addStreamMethod = component.GetType().GetMethod("AddStream", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (addStreamMethod != null)
                {
                    // The component's own AddStream method, if present, names and sets up the new
                    // stream.
                    addStreamMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually create a generic param for the stream
                    var param = new Param_GenericObject();
                    // Pick'n'Choose stream naming: "Stream 0", "Stream 1", etc.
                    int streamIndex = component.Params.Input.Count - 1; // Exclude the "Pick" parameter
                    // The selector is not counted. With 3 inputs (selector and streams 0 and 1)
                    // the new stream is named "Stream 2".
                    param.Name = $"Stream {streamIndex}";
                    param.NickName = param.Name;
                    param.Description = $"Data stream {streamIndex}";
                    param.Optional = true;
                    
                    // Set the access method to match the input streams
                    if (component.Params.Input.Count > 1)
                    {
                        // Access is copied from Input[1], the first stream, rather than from the
                        // selector at index 0.
                        param.Access = component.Params.Input[1].Access;
                    }
                    else
                    {
                        param.Access = GH_ParamAccess.item;
                    }
                    
                    component.Params.RegisterInputParam(param);
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add Pick'n'Choose stream: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an input stream from the Pick'n'Choose component.
        /// </summary>
        private static void RemovePickAndChooseStream(IGH_Component component)
        {
            try
            {
                // Call the protected method RemoveStream through reflection if it exists
                var removeStreamMethod = component.GetType().GetMethod("RemoveStream", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (removeStreamMethod != null)
                {
                    // If present, the component's own RemoveStream is used, and it enforces its
                    // own minimum.
                    removeStreamMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually remove the last parameter (but keep at least 3 inputs for minimum)
                    if (component.Params.Input.Count > 3)
                    {
                        // The fallback keeps at least three inputs, which is the selector and two
                        // streams.
                        var lastParam = component.Params.Input[component.Params.Input.Count - 1];
                        component.Params.UnregisterInputParameter(lastParam);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove Pick'n'Choose stream: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an output to the Unweave component.
        /// </summary>
        private static void AddUnweaveOutput(IGH_Component component)
        {
            try
            {
                // Call the protected method AddOutput through reflection
                var addOutputMethod = component.GetType().GetMethod("AddOutput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (addOutputMethod != null)
                {
                    addOutputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually create a generic param
                    var param = new Param_GenericObject();
                    // With 2 outputs the new one is named "Data {2}". The tripled braces in the
                    // format string produce literal braces around the index.
                    int outputIndex = component.Params.Output.Count;
                    
                    // Unweave uses bracket naming like "{0}", "{1}", etc.
                    param.Name = $"Data {{{outputIndex}}}";
                    param.NickName = param.Name;
                    param.Description = $"Unwoven data stream {outputIndex}";
                    
                    // Set the access method to match the first output
                    if (component.Params.Output.Count > 0)
                    {
                        // Access is copied from the first output, with item access as the default
                        // when none exist.
                        param.Access = component.Params.Output[0].Access;
                    }
                    else
                    {
                        param.Access = GH_ParamAccess.item;
                    }
                    
                    component.Params.RegisterOutputParam(param);
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add Unweave output: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Removes an output from the Unweave component.
        /// </summary>
        private static void RemoveUnweaveOutput(IGH_Component component)
        {
            try
            {
                // Call the protected method RemoveOutput through reflection
                var removeOutputMethod = component.GetType().GetMethod("RemoveOutput", 
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                
                if (removeOutputMethod != null)
                {
                    // The component's own RemoveOutput is used when present and enforces its own
                    // minimum.
                    removeOutputMethod.Invoke(component, null);
                }
                else
                {
                    // Fallback: manually remove the last parameter (keep at least 2 for minimum)
                    if (component.Params.Output.Count > 2)
                    {
                        // The last output is removed only while more than two remain.
                        var lastParam = component.Params.Output[component.Params.Output.Count - 1];
                        component.Params.UnregisterOutputParameter(lastParam);
                    }
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove Unweave output: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Adds an input (branch) to the Entwin component.
        /// </summary>
        private static bool AddEntwineInput(IGH_Component component)
        {
            try
            {
                // Unlike the other add helpers, no reflective method is tried. A generic parameter
                // is always built and registered directly.
                var param = new Param_GenericObject();
                // The index is the count before adding, so the first added branch on a two-branch
                // component gets index 2.
                int branchIndex = component.Params.Input.Count; // Next available index
                
                // Determine branch name based on existing naming patterns
                string branchName;
                if (component.Params.Input.Count > 0)
                {
                    // Analyze existing naming pattern
                    string firstParamName = component.Params.Input[0].Name;
                    // The naming style follows the first input's name prefix. For example, "Branch
                    // {0;0}" with 2 inputs gives "Branch {0;2}", while "Data 1" with 2 inputs
                    // gives "Data 3", because the Data and Input styles are numbered from one.
                    if (firstParamName.StartsWith("Branch {"))
                    {
                        branchName = $"Branch {{0;{branchIndex}}}";
                    }
                    else if (firstParamName.StartsWith("Data "))
                    {
                        branchName = $"Data {branchIndex + 1}";
                    }
                    else if (firstParamName.StartsWith("Stream "))
                    {
                        branchName = $"Stream {branchIndex}";
                    }
                    else if (firstParamName.StartsWith("Input "))
                    {
                        branchName = $"Input {branchIndex + 1}";
                    }
                    else
                    {
                        // Default to Entwine naming pattern since we're working with Entwine
                        branchName = $"Branch {{0;{branchIndex}}}";
                    }
                }
                else
                {
                    // Entwine default
                    branchName = "Branch {0;0}";
                }
                                
                // Name and NickName are both set to the same branch label, so the visible label
                // matches the name used for lookups.
                param.Name = branchName;
                param.NickName = branchName;
                param.Description = $"Data branch {branchIndex}";
                param.Optional = true;
                
                // Set the access method to match the first branch or default to list
                if (component.Params.Input.Count > 0)
                {
                    param.Access = component.Params.Input[0].Access;
                }
                else
                {
                    // List access is the default for an empty component, while other components
                    // copy the first input's access.
                    param.Access = GH_ParamAccess.list;
                }
                
                // OnParametersChanged and ExpireSolution(true) follow every single addition,
                // unlike the other add helpers. The caller ignores the bool result, so a failure
                // shows only in the log.
                component.Params.RegisterInputParam(param);
                component.Params.OnParametersChanged();
                component.ExpireSolution(true);
                
                return true;
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to add Entwin input: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Removes an input (branch) from the Entwin component.
        /// </summary>
        private static bool RemoveEntwineInput(IGH_Component component)
        {
            try
            {
                // The count is read once, and the last input is the one removed.
                int branchCount = component.Params.Input.Count;
                
                // Ensure minimum of 2 branches
                if (branchCount <= 2)
                {
                    // Two or fewer branches counts as success without any change, so the calling
                    // loop keeps going without an error.
                    return true; // Can't remove any more, but not an error
                }
                
                // Remove the last parameter (LIFO approach)
                var lastParam = component.Params.Input[branchCount - 1];
                // The last input is removed even if it has wires connected.
                component.Params.UnregisterInputParameter(lastParam);
                
                // Notify the component of the parameter change
                component.Params.OnParametersChanged();
                component.ExpireSolution(true);
                
                return true;
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Failed to remove Entwin input: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifies that a component has the correct number of parameters after configuration.
        /// </summary>
        private static void VerifyParameterConfiguration(IGH_DocumentObject component, Addition addition)
        {
            // This only writes a log entry and changes nothing. It runs right after the object is
            // added, before the scheduled callback applies any settings. Objects that are not
            // components are skipped.
            if (component is IGH_Component comp)
            {
                int actualInputs = comp.Params.Input.Count;
                int actualOutputs = comp.Params.Output.Count;
                // A null settings list counts as expecting zero, so a component with default
                // parameters logs a mismatch when no settings were given.
                int expectedInputs = addition.InputSettings?.Count ?? 0;
                int expectedOutputs = addition.OutputSettings?.Count ?? 0;
                
                WolfLogger.Component($"🔍 VERIFICATION for {addition.Name}:");
                WolfLogger.Component($"   Inputs: Expected={expectedInputs}, Actual={actualInputs} {(expectedInputs == actualInputs ? "✅" : "❌")}");
                WolfLogger.Component($"   Outputs: Expected={expectedOutputs}, Actual={actualOutputs} {(expectedOutputs == actualOutputs ? "✅" : "❌")}");
            }
        }

        /// <summary>
        /// Applies parameter-level data mapping and access settings with explicit persistent value handling.
        /// </summary>
        private static void ApplyParameterSettings(Addition addition, IGH_DocumentObject component)
        {
            try
            {
                // When both lists are null, the final expire below is skipped as well.
                if (addition.InputSettings == null && addition.OutputSettings == null)
                {
                    return; // No parameter settings to apply
                }

                // Apply input parameter settings for components with inputs
                if (addition.InputSettings != null && component is IGH_Component inputComponent)
                {
                    // ToList takes a snapshot of the current inputs, so only parameters that exist
                    // after resizing can be matched.
                    ApplySettingsToParameters(inputComponent.Params.Input.ToList(), addition.InputSettings, "Input");
                }

                // Apply output parameter settings for components with outputs
                if (addition.OutputSettings != null)
                {
                    if (component is IGH_Component outputComponent)
                    {
                        // For a standalone parameter object such as a number parameter or panel,
                        // only OutputSettings are applied. InputSettings are never applied to it.
                        ApplySettingsToParameters(outputComponent.Params.Output.ToList(), addition.OutputSettings, "Output");
                    }
                    else if (component is IGH_Param singleParam)
                    {
                        // For single parameter components (Number, Panel, etc.) that allow output setting
                        ApplySettingsToParameters(new List<IGH_Param> { singleParam }, addition.OutputSettings, "Parameter");
                    }
                }

                // Force final solution update
                if (component is IGH_Component finalComponent)
                {
                    // The whole object is expired once more after every parameter has been expired
                    // on its own.
                    finalComponent.ExpireSolution(true);
                }
                else if (component is IGH_Param finalParam)
                {
                    finalParam.ExpireSolution(true);
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error in ApplyParameterSettings for {addition.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies settings to a collection of parameters with explicit persistent value handling.
        /// </summary>
        private static void ApplySettingsToParameters(List<IGH_Param> parameters, List<ParameterDataSettings> settings, string paramType)
        {
            // Each setting is handled inside its own try, so one failing setting does not stop the
            // rest. Settings are applied in list order, and a later setting with the same
            // parameterName overwrites an earlier one.
            foreach (var setting in settings)
            {
                try
                {
                    // Find the parameter by name (case-insensitive) - use ALL parameters, not filtered
                    var targetParam = parameters.FirstOrDefault(p => 
                        p.Name.Equals(setting.parameterName, StringComparison.OrdinalIgnoreCase));

                    // A setting whose name matches no parameter is skipped without a log entry.
                    // Only Name is compared, case-insensitively, and NickName is ignored.
                    if (targetParam == null)
                    {
                        continue;
                    }

                    WolfLogger.Component($"🔧 Applying settings to {paramType} parameter '{targetParam.Name}'");

                    // 1. Apply data mapping setting first
                    if (Enum.TryParse<GH_DataMapping>(setting.dataMapping, out GH_DataMapping dataMapping))
                    {
                        // This Enum.TryParse overload is case-sensitive, so "Flatten" works but
                        // "flatten" or a null value leaves the mapping unchanged.
                        targetParam.DataMapping = dataMapping;
                        WolfLogger.Component($"  ✅ Applied DataMapping: {dataMapping}");
                    }

                    // 2. Apply parameter-specific settings
                    if (setting.isReparameterized)
                    {
                        // The result is not checked. On anything other than a curve or surface
                        // parameter this does nothing.
                        TrySetReparameterizeState(targetParam, true);
                    }

                    // 3. Apply expression ONLY to slider/expression parameters
                    if (setting.hasExpression && !string.IsNullOrEmpty(setting.expressionContent))
                    {
                        // The expression is applied only when hasExpression is set and the content
                        // is non-empty. Whether it sticks depends on which reflective route
                        // TryApplyExpression finds.
                        if (TryApplyExpression(targetParam, setting.expressionContent))
                        {
                            WolfLogger.Component($"  ✅ Applied Expression: '{setting.expressionContent}' to {targetParam.Name}");
                        }
                        else
                        {
                            WolfLogger.Component($"  ❌ Failed to apply Expression: '{setting.expressionContent}' to {targetParam.Name}");
                        }
                    }

                    // 4. Apply persistent data with enhanced type handling
                    if (setting.persistentData != null)
                    {
                        // Persistent data is applied after the expression, so a value given here
                        // takes effect even on a parameter that also received an expression.
                        ApplyPersistentData(targetParam, setting.persistentData);
                    }

                    // 5. Apply additional settings
                    if (setting.additionalSettings != null)
                    {
                        // Additional settings come last, so they can overwrite properties set by
                        // the earlier steps.
                        TryApplyAdditionalSettings(targetParam, setting.additionalSettings);
                    }

                    // 6. Force parameter update
                    targetParam.ExpireSolution(true);
                }
                catch (Exception ex)
                {
                    WolfLogger.Component($"Error applying settings to parameter '{setting.parameterName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Attempts to apply expression to expression-capable parameters (sliders, expressions, etc.).
        /// </summary>
        private static bool TryApplyExpression(IGH_Param param, string expressionContent)
        {
            try
            {
                WolfLogger.Component($"🧮 Attempting to apply expression '{expressionContent}' to {param.Name} ({param.GetType().Name})");

                // Method 1: Direct Expression property (most common)
                var expressionProperty = param.GetType().GetProperty("Expression", 
                    BindingFlags.Public | BindingFlags.Instance);
                
                // The first route needs a public, writable property named Expression whose type is
                // exactly string. A property of another type falls through to the later routes.
                if (expressionProperty != null && expressionProperty.CanWrite && 
                    expressionProperty.PropertyType == typeof(string))
                {
                    expressionProperty.SetValue(param, expressionContent);
                    WolfLogger.Component($"  ✅ Method 1 SUCCESS: Set Expression property directly");
                    return true;
                }

                // Method 2: Slider-specific handling
                if (param is Grasshopper.Kernel.Special.GH_NumberSlider slider)
                {
                    try
                    {
                        // Sliders often have a Slider property that can accept expressions
                        var sliderProperty = slider.GetType().GetProperty("Slider");
                        // sliderProperty.GetValue can return null. The next line then throws, and
                        // the local catch logs it before route three is tried.
                        if (sliderProperty != null)
                        {
                            var sliderObj = sliderProperty.GetValue(slider);
                            var exprProp = sliderObj.GetType().GetProperty("Expression");
                            if (exprProp != null && exprProp.CanWrite)
                            {
                                exprProp.SetValue(sliderObj, expressionContent);
                                WolfLogger.Component($"  ✅ Method 2 SUCCESS: Set Slider.Expression property");
                                return true;
                            }
                        }
                    }
                    catch (Exception sliderEx)
                    {
                        WolfLogger.Component($"  ⚠️ Method 2 failed for slider: {sliderEx.Message}");
                    }
                }

                // Method 3: Try alternative expression properties
                var expressionProperties = new[] { "ExpressionString", "Formula", "Expr" };
                // Each alternative name is tried in order inside its own try, and the first
                // writable string property found receives the expression.
                foreach (var propName in expressionProperties)
                {
                    try
                    {
                        var prop = param.GetType().GetProperty(propName, 
                            BindingFlags.Public | BindingFlags.Instance);
                        if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                        {
                            prop.SetValue(param, expressionContent);
                            WolfLogger.Component($"  ✅ Method 3 SUCCESS: Set {propName} property");
                            return true;
                        }
                    }
                    catch (Exception propEx)
                    {
                        WolfLogger.Component($"  ⚠️ Method 3 failed for {propName}: {propEx.Message}");
                    }
                }

                // Method 4: Private field access (fallback)
                try
                {
                    // GetFields with NonPublic and Instance returns private fields declared on the
                    // runtime type itself, not private fields of its base classes. The field name
                    // match is case-insensitive, and the first string field whose name contains
                    // "expression" is used. Reflection does not guarantee any order when several
                    // match.
                    var fields = param.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                    var expressionField = fields.FirstOrDefault(f => 
                        f.Name.ToLower().Contains("expression") && f.FieldType == typeof(string));
                    
                    if (expressionField != null)
                    {
                        expressionField.SetValue(param, expressionContent);
                        WolfLogger.Component($"  ✅ Method 4 SUCCESS: Set private expression field {expressionField.Name}");
                        return true;
                    }
                }
                catch (Exception fieldEx)
                {
                    WolfLogger.Component($"  ⚠️ Method 4 failed: {fieldEx.Message}");
                }

                // False means none of the four routes found a place to store the text. The
                // parameter is left unchanged.
                WolfLogger.Component($"  ❌ All methods failed for {param.Name} ({param.GetType().Name})");
                return false;
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"❌ Expression application error for {param.Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Attempts to set reparameterize state on a parameter.
        /// </summary>
        private static bool TrySetReparameterizeState(IGH_Param param, bool state)
        {
            try
            {
                // Only curve and surface parameters are considered, and only a writable bool
                // Reparameterize property is set.
                if (param is Param_Curve || param is Param_Surface)
                {
                    var reparamProp = param.GetType().GetProperty("Reparameterize");
                    if (reparamProp != null && reparamProp.CanWrite && reparamProp.PropertyType == typeof(bool))
                    {
                        reparamProp.SetValue(param, state);
                        return true;
                    }
                }
                // False covers unsupported parameter types as well as a missing property. The
                // caller does not distinguish the two.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Apply persistent data to a parameter using direct property setting for all parameter types.
        /// </summary>
        private static void ApplyPersistentData(IGH_Param param, PersistentDataInfo persistentData)
        {
            try
            {
                // ClearParameterData runs before the switch. For number, integer, boolean, string
                // and vector parameters, an unknown or mismatched dataType leaves them empty
                // rather than unchanged.
                if (persistentData == null)
                {
                    return;
                }

                // Clear existing data first
                ClearParameterData(param);

                // Apply based on data type with direct property setting
                switch (persistentData.dataType)
                {
                    // dataType is matched case-sensitively against these exact strings, and any
                    // other value sets nothing. Each setter checks the parameter type again and
                    // ignores parameters of the wrong type.
                    case "SliderValue":
                        SetSliderValueDirect(param, persistentData.value);
                        break;
                    case "NumberValues":
                        SetNumberValuesDirect(param, persistentData.value);
                        break;
                    case "IntegerValues":
                        SetIntegerValuesDirect(param, persistentData.value);
                        break;
                    case "BooleanValues":
                        SetBooleanValuesDirect(param, persistentData.value);
                        break;
                    case "StringValues":
                        SetStringValuesDirect(param, persistentData.value);
                        break;
                    case "VectorValues":
                        SetVectorValuesDirect(param, persistentData.value);
                        break;
                    case "PointValues":
                        SetPointValuesDirect(param, persistentData.value);
                        break;
                    case "PlaneValues":
                        SetPlaneValuesDirect(param, persistentData.value);
                        break;
                    case "DomainValues":
                        SetDomainValuesDirect(param, persistentData.value);
                        break;
                    case "GenericValues":
                        SetGenericValuesDirect(param, persistentData.value);
                        break;
                }

                // Force data collection and computation
                param.ExpireSolution(true);
                // Collecting and computing right after the expire puts the new persistent data
                // into the parameter's current data at once, without waiting for a full solution.
                param.CollectData();
                param.ComputeData();

                // Force parent component update
                var owner = param.Attributes?.GetTopLevel?.DocObject as IGH_Component;
                // For an input or output owned by a component, the top-level object is that
                // component, so it is expired too. For a standalone parameter the top-level object
                // is the parameter itself, and the cast gives null.
                if (owner != null)
                {
                    owner.ExpireSolution(true);
                }

                // Force document repaint
                var activeCanvas = Instances.ActiveCanvas;
                // The repaint is deferred by 10 milliseconds through a scheduled solution on the
                // active canvas.
                activeCanvas.Document.ScheduleSolution(10, d =>
                {
                    activeCanvas.Refresh();
                });
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error applying persistent data: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears existing parameter data using direct property access.
        /// </summary>
        private static void ClearParameterData(IGH_Param param)
        {
            try
            {
                // Only these five parameter types are cleared here. Point, plane, interval and
                // generic parameters rely on their own setters to clear before appending.
                switch (param)
                {
                    case Param_Number numberParam:
                        // ClearData empties the current computed data, and PersistentData.Clear
                        // empties the stored values. Both are cleared so that nothing old survives
                        // the next CollectData.
                        numberParam.ClearData();
                        numberParam.PersistentData.Clear();
                        break;
                    case Param_Integer integerParam:
                        integerParam.ClearData();
                        integerParam.PersistentData.Clear();
                        break;
                    case Param_Boolean booleanParam:
                        booleanParam.ClearData();
                        booleanParam.PersistentData.Clear();
                        break;
                    case Param_String stringParam:
                        stringParam.ClearData();
                        stringParam.PersistentData.Clear();
                        break;
                    case Param_Vector vectorParam:
                        vectorParam.ClearData();
                        vectorParam.PersistentData.Clear();
                        break;
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Could not clear persistent data: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets slider value directly using the Value property.
        /// </summary>
        private static void SetSliderValueDirect(IGH_Param param, object value)
        {
            if (param is Grasshopper.Kernel.Special.GH_NumberSlider slider)
            {
                // A value outside the current range widens that range to one unit beyond the
                // value. For example, with a range of 0 to 10 a value of 15 moves the maximum to
                // 16, and a value of -3 moves the minimum to -4.
                double sliderValue = ConvertToDouble(value);
                
                // Ensure value is within slider range
                if ((decimal)sliderValue < slider.Slider.Minimum)
                    slider.Slider.Minimum = (decimal)sliderValue - 1;
                // Casting a value too large for decimal, such as 1e30 or NaN, throws
                // OverflowException. ApplyPersistentData's catch then logs it.
                if ((decimal)sliderValue > slider.Slider.Maximum)
                    slider.Slider.Maximum = (decimal)sliderValue + 1;
                    
                // The value is set after the range adjustment, so it always lies inside the
                // bounds.
                slider.Slider.Value = (decimal)sliderValue;
            }
        }

        /// <summary>
        /// Writes one or more numbers into a number parameter, replacing what was stored. Each
        /// element goes through ConvertToDouble, so an element that cannot be read becomes 0
        /// instead of being dropped: ["1", "x", 2.5] stores 1, 0 and 2.5.
        /// </summary>
        private static void SetNumberValuesDirect(IGH_Param param, object value)
        {
            if (param is Param_Number numberParam)
            {
                if (IsMultipleValues(value))
                {
                    // An empty JSON array or list still counts as several values here, so the
                    // stored data ends up empty.
                    var values = ConvertToObjectList(value);
                    var numbers = new List<GH_Number>();
                    foreach (var val in values)
                    {
                        numbers.Add(new GH_Number(ConvertToDouble(val)));
                    }
                    // All values are converted before the stored data is cleared, so a conversion
                    // step that throws would leave the previous data in place.
                    numberParam.PersistentData.Clear();
                    foreach (var num in numbers)
                    {
                        numberParam.PersistentData.Append(num);
                    }
                }
                else
                {
                    // A single value that is not a collection is converted on its own. An empty
                    // non-list enumerable counts as single and converts to 0.
                    double doubleValue = ConvertToDouble(value);
                    numberParam.PersistentData.Clear();
                    numberParam.PersistentData.Append(new GH_Number(doubleValue));
                }
            }
        }

        /// <summary>
        /// Writes one or more integers into an integer parameter, replacing the stored data.
        /// Conversion uses ConvertToInteger, so values that cannot be read become 0.
        /// </summary>
        private static void SetIntegerValuesDirect(IGH_Param param, object value)
        {
            if (param is Param_Integer intParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var integers = new List<GH_Integer>();
                    foreach (var val in values)
                    {
                        // Elements read from a JSON array arrive as plain long or double values,
                        // and a double is truncated: 2.9 gives 2. A single JSON value 2.9 goes
                        // through Convert.ToInt32 instead and rounds to 3.
                        integers.Add(new GH_Integer(ConvertToInteger(val)));
                    }
                    intParam.PersistentData.Clear();
                    foreach (var integer in integers)
                    {
                        intParam.PersistentData.Append(integer);
                    }
                }
                else
                {
                    // A single value that cannot be read as a number is stored as 0.
                    int intValue = ConvertToInteger(value);
                    intParam.PersistentData.Clear();
                    intParam.PersistentData.Append(new GH_Integer(intValue));
                }
            }
        }

        /// <summary>
        /// Writes one or more booleans into a boolean parameter. ConvertToBoolean turns values it
        /// cannot read into false, so bad input is stored as false rather than skipped.
        /// </summary>
        private static void SetBooleanValuesDirect(IGH_Param param, object value)
        {
            if (param is Param_Boolean boolParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var booleans = new List<GH_Boolean>();
                    foreach (var val in values)
                    {
                        // "True" and "false" parse in any letter case, and the number 1 converts
                        // to true. A string such as "yes" becomes false.
                        booleans.Add(new GH_Boolean(ConvertToBoolean(val)));
                    }
                    boolParam.PersistentData.Clear();
                    foreach (var boolean in booleans)
                    {
                        boolParam.PersistentData.Append(boolean);
                    }
                }
                else
                {
                    // The single-value branch also clears the stored data before appending.
                    bool boolValue = ConvertToBoolean(value);
                    boolParam.PersistentData.Clear();
                    boolParam.PersistentData.Append(new GH_Boolean(boolValue));
                }
            }
        }

        /// <summary>
        /// Writes one or more strings into a string parameter. Null elements become empty strings
        /// rather than being dropped.
        /// </summary>
        private static void SetStringValuesDirect(IGH_Param param, object value)
        {
            if (param is Param_String stringParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var strings = new List<GH_String>();
                    foreach (var val in values)
                    {
                        strings.Add(new GH_String(ConvertToString(val)));
                    }
                    // SetPersistentData with a list replaces the stored data in one call, so no
                    // separate Clear is needed, unlike the other setters.
                    stringParam.SetPersistentData(strings);
                }
                else
                {
                    // A non-string single value is stored in its ToString form, for example a
                    // number 5 as "5".
                    stringParam.SetPersistentData(new GH_String(ConvertToString(value)));
                }
            }
        }

        private static void SetVectorValuesDirect(IGH_Param param, object value)
        {
            if (param is Param_Vector vectorParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var vectors = new List<GH_Vector>();
                    foreach (var val in values)
                    {
                        // Elements that cannot be parsed as vectors are dropped, so the stored
                        // list can be shorter than the input list.
                        var vector = ParseVectorFromObject(val);
                        if (vector.HasValue)
                        {
                            vectors.Add(new GH_Vector(vector.Value));
                        }
                    }
                    // The list is cleared even when every element failed to parse, which leaves
                    // the parameter empty.
                    vectorParam.PersistentData.Clear();
                    foreach (var vector in vectors)
                    {
                        vectorParam.PersistentData.Append(vector);
                    }
                }
                else
                {
                    // A single value that cannot be parsed does not touch the stored data,
                    // although ClearParameterData has already emptied vector parameters before
                    // this runs.
                    var vector = ParseVectorFromObject(value);
                    if (vector.HasValue)
                    {
                        vectorParam.PersistentData.Clear();
                        vectorParam.PersistentData.Append(new GH_Vector(vector.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Sets point values directly for Point Parameters.
        /// </summary>
        private static void SetPointValuesDirect(IGH_Param param, object value)
        {
            // Point parameters are not cleared by ClearParameterData, so this method's own Clear
            // is the only reset they get.
            if (param is Param_Point pointParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var points = new List<GH_Point>();
                    foreach (var val in values)
                    {
                        // An element that is not recognised as a point is dropped. A JObject
                        // always yields a point, with missing coordinates read as 0.
                        var point = ParsePointFromObject(val);
                        if (point.HasValue)
                        {
                            points.Add(new GH_Point(point.Value));
                        }
                    }
                    pointParam.PersistentData.Clear();
                    foreach (var point in points)
                    {
                        pointParam.PersistentData.Append(point);
                    }
                }
                else
                {
                    // A single point that cannot be parsed leaves any earlier stored points in
                    // place.
                    var point = ParsePointFromObject(value);
                    if (point.HasValue)
                    {
                        pointParam.PersistentData.Clear();
                        pointParam.PersistentData.Append(new GH_Point(point.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Sets plane values directly for Plane Parameters.
        /// </summary>
        private static void SetPlaneValuesDirect(IGH_Param param, object value)
        {
            // Plane parameters are not cleared beforehand, so this Clear is what replaces their
            // old data.
            if (param is Param_Plane planeParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var planes = new List<GH_Plane>();
                    foreach (var val in values)
                    {
                        // A plane is kept only when origin, X axis and Y axis all parse, and
                        // otherwise the element is dropped.
                        var plane = ParsePlaneFromObject(val);
                        if (plane.HasValue)
                        {
                            planes.Add(new GH_Plane(plane.Value));
                        }
                    }
                    planeParam.PersistentData.Clear();
                    foreach (var plane in planes)
                    {
                        planeParam.PersistentData.Append(plane);
                    }
                }
                else
                {
                    // A single plane that cannot be parsed leaves the existing stored data
                    // unchanged.
                    var plane = ParsePlaneFromObject(value);
                    if (plane.HasValue)
                    {
                        planeParam.PersistentData.Clear();
                        planeParam.PersistentData.Append(new GH_Plane(plane.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Sets domain/interval values directly for Interval Parameters.
        /// </summary>
        private static void SetDomainValuesDirect(IGH_Param param, object value)
        {
            // Interval parameters are not cleared beforehand, and this method's Clear replaces
            // their old data.
            if (param is Param_Interval intervalParam)
            {
                if (IsMultipleValues(value))
                {
                    var values = ConvertToObjectList(value);
                    var intervals = new List<GH_Interval>();
                    foreach (var val in values)
                    {
                        // Elements that are not recognised as domains are dropped. A JObject
                        // without Min or Max reads the missing ends as 0.
                        var interval = ParseDomainFromObject(val);
                        if (interval.HasValue)
                        {
                            intervals.Add(new GH_Interval(interval.Value));
                        }
                    }
                    intervalParam.PersistentData.Clear();
                    foreach (var interval in intervals)
                    {
                        intervalParam.PersistentData.Append(interval);
                    }
                }
                else
                {
                    // A single domain that cannot be parsed leaves the stored data untouched.
                    var interval = ParseDomainFromObject(value);
                    if (interval.HasValue)
                    {
                        intervalParam.PersistentData.Clear();
                        intervalParam.PersistentData.Append(new GH_Interval(interval.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Sets values directly for generic parameters (GUID, Point, Vector, Plane, Domain, etc.).
        /// </summary>
        private static void SetGenericValuesDirect(IGH_Param param, object value)
        {
            // Only Param_GenericObject is handled. Other parameter types given "GenericValues" are
            // left unchanged.
            if (param is Param_GenericObject genericParam)
            {
                try
                {
                    // For generic parameters, try to determine the type and set accordingly
                    if (IsMultipleValues(value))
                    {
                        var values = ConvertToObjectList(value);
                        // Here the clear happens before parsing, unlike the typed setters, so the
                        // list ends up holding only the elements that parsed.
                        genericParam.PersistentData.Clear();
                        
                        foreach (var val in values)
                        {
                            // Each element is classified separately, so one list can mix points,
                            // numbers and strings.
                            var genericData = ParseGenericValue(val);
                            if (genericData != null)
                            {
                                genericParam.PersistentData.Append(genericData);
                            }
                        }
                    }
                    else
                    {
                        // A single value that cannot be parsed leaves the earlier stored data in
                        // place.
                        var genericData = ParseGenericValue(value);
                        if (genericData != null)
                        {
                            genericParam.PersistentData.Clear();
                            genericParam.PersistentData.Append(genericData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WolfLogger.Component($"Error setting generic values: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Parses a Point3d from various object formats.
        /// </summary>
        private static Rhino.Geometry.Point3d? ParsePointFromObject(object pointObj)
        {
            try
            {
                // Order: an actual Point3d, then a JObject, then any object exposing X, Y and Z
                // through dynamic binding. Null returns null immediately.
                if (pointObj == null) return null;
                
                // Handle Rhino Point3d directly
                if (pointObj is Rhino.Geometry.Point3d point3d)
                    return point3d;
                
                // Handle JObject
                if (pointObj is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Missing keys read as 0, so any JObject becomes a point; {} gives the origin.
                    // Keys are case-sensitive, so "x" does not match "X".
                    double x = GetJObjectDouble(jObject, "X");
                    double y = GetJObjectDouble(jObject, "Y");
                    double z = GetJObjectDouble(jObject, "Z");
                    return new Rhino.Geometry.Point3d(x, y, z);
                }
                
                // Handle anonymous object via dynamic
                try
                {
                    // Dynamic binding throws for objects without readable X, Y and Z members. The
                    // empty catch turns that into the null result below.
                    dynamic dyn = pointObj;
                    double x = Convert.ToDouble(dyn.X);
                    double y = Convert.ToDouble(dyn.Y);
                    double z = Convert.ToDouble(dyn.Z);
                    return new Rhino.Geometry.Point3d(x, y, z);
                }
                catch { }
                
                // Null means no branch recognised the value. Callers drop such elements.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a Plane from various object formats.
        /// </summary>
        private static Rhino.Geometry.Plane? ParsePlaneFromObject(object planeObj)
        {
            try
            {
                // Null input gives null immediately, before any type tests run.
                if (planeObj == null) return null;
                
                // Handle Rhino Plane directly
                if (planeObj is Rhino.Geometry.Plane plane)
                    return plane;
                
                // Handle JObject
                if (planeObj is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // A missing key or a non-object value for Origin, XAxis or YAxis gives null
                    // for that part, and the plane is then not built from the JObject.
                    var origin = ParsePointFromJObject(jObject["Origin"]);
                    var xAxis = ParseVectorFromJObject(jObject["XAxis"]);
                    var yAxis = ParseVectorFromJObject(jObject["YAxis"]);
                    
                    // The axes are passed exactly as given. When any part is missing, the code
                    // falls through to the dynamic attempt below rather than returning.
                    if (origin.HasValue && xAxis.HasValue && yAxis.HasValue)
                    {
                        return new Rhino.Geometry.Plane(origin.Value, xAxis.Value, yAxis.Value);
                    }
                }
                
                // Handle anonymous object via dynamic
                try
                {
                    // dyn.Origin and the axes are passed back into the general point and vector
                    // parsers, so nested JObjects or anonymous objects both work.
                    dynamic dyn = planeObj;
                    var origin = ParsePointFromObject(dyn.Origin);
                    var xAxis = ParseVectorFromObject(dyn.XAxis);
                    var yAxis = ParseVectorFromObject(dyn.YAxis);
                    
                    if (origin.HasValue && xAxis.HasValue && yAxis.HasValue)
                    {
                        return new Rhino.Geometry.Plane(origin.Value, xAxis.Value, yAxis.Value);
                    }
                }
                catch { }
                
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses an Interval from various object formats.
        /// </summary>
        private static Rhino.Geometry.Interval? ParseDomainFromObject(object domainObj)
        {
            try
            {
                // A null domain returns null without any further checks.
                if (domainObj == null) return null;
                
                // Handle Rhino Interval directly
                if (domainObj is Rhino.Geometry.Interval interval)
                    return interval;
                
                // Handle JObject
                if (domainObj is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Min and Max are passed as given, without sorting. Missing keys read as 0, so
                    // {"Max": 5} gives the interval 0 to 5.
                    double min = GetJObjectDouble(jObject, "Min");
                    double max = GetJObjectDouble(jObject, "Max");
                    return new Rhino.Geometry.Interval(min, max);
                }
                
                // Handle anonymous object via dynamic
                try
                {
                    // Objects without readable Min and Max members throw here. The empty catch
                    // leads to the null below.
                    dynamic dyn = domainObj;
                    double min = Convert.ToDouble(dyn.Min);
                    double max = Convert.ToDouble(dyn.Max);
                    return new Rhino.Geometry.Interval(min, max);
                }
                catch { }
                
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a generic value based on its type.
        /// </summary>
        private static Grasshopper.Kernel.Types.IGH_Goo ParseGenericValue(object value)
        {
            try
            {
                // The order of tests decides the type. An object with X, Y and Z is always taken
                // as a point, because the point test comes before the vector test. When a chosen
                // parser fails, no later branch is tried and null is returned.
                if (value == null) return null;
                
                // Try to determine type from structure
                if (IsPointLikeObject(value))
                {
                    // The point branch is chosen for any object with X, Y and Z, or for any value
                    // whose text contains "point" in any letter case.
                    var point = ParsePointFromObject(value);
                    if (point.HasValue) return new GH_Point(point.Value);
                }
                else if (IsVectorLikeObject(value))
                {
                    // An object with X, Y and Z has already been taken by the point branch, so
                    // this branch is reached only through the "vector" text match.
                    var vector = ParseVectorFromObject(value);
                    if (vector.HasValue) return new GH_Vector(vector.Value);
                }
                else if (IsPlaneLikeObject(value))
                {
                    var plane = ParsePlaneFromObject(value);
                    if (plane.HasValue) return new GH_Plane(plane.Value);
                }
                else if (IsDomainLikeObject(value))
                {
                    var domain = ParseDomainFromObject(value);
                    if (domain.HasValue) return new GH_Interval(domain.Value);
                }
                else if (value is string strValue)
                {
                    // GUID or other string data
                    return new GH_String(strValue);
                }
                else if (IsNumericValue(value))
                {
                    // JSON integers and floats, and the CLR numeric types listed in
                    // IsNumericValue, become numbers. A numeric string such as "5" was already
                    // caught by the string branch above.
                    return new GH_Number(ConvertToDouble(value));
                }
                else if (value is bool boolValue)
                {
                    return new GH_Boolean(boolValue);
                }
                else
                {
                    // Fallback to string representation
                    return new GH_String(value.ToString());
                }
                
                // Reached only when a shape-based branch matched but its parser gave no value.
                return null;
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error parsing generic value: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Helper methods for parsing JObject structures.
        /// </summary>
        private static Rhino.Geometry.Point3d? ParsePointFromJObject(Newtonsoft.Json.Linq.JToken token)
        {
            // A non-object token, including a missing key that gives null, returns null. Missing
            // coordinates inside an object read as 0.
            if (token is Newtonsoft.Json.Linq.JObject jObject)
            {
                double x = GetJObjectDouble(jObject, "X");
                double y = GetJObjectDouble(jObject, "Y");
                double z = GetJObjectDouble(jObject, "Z");
                return new Rhino.Geometry.Point3d(x, y, z);
            }
            return null;
        }

        /// <summary>
        /// This works like ParsePointFromJObject but builds a Vector3d. It is used for the plane
        /// axes.
        /// </summary>
        private static Rhino.Geometry.Vector3d? ParseVectorFromJObject(Newtonsoft.Json.Linq.JToken token)
        {
            if (token is Newtonsoft.Json.Linq.JObject jObject)
            {
                double x = GetJObjectDouble(jObject, "X");
                double y = GetJObjectDouble(jObject, "Y");
                double z = GetJObjectDouble(jObject, "Z");
                return new Rhino.Geometry.Vector3d(x, y, z);
            }
            return null;
        }

        /// <summary>
        /// Helper methods for type detection.
        /// </summary>
        private static bool IsPointLikeObject(object obj)
        {
            // Null returns false, before ToString could be called on a null value.
            if (obj == null) return false;
            
            // The text test lowercases the value's ToString. A Point3d's text is just its
            // coordinates, so it matches through the property test, not the text test.
            return HasProperties(obj, "X", "Y", "Z") || obj.ToString().ToLower().Contains("point");
        }

        private static bool IsVectorLikeObject(object obj)
        {
            if (obj == null) return false;
            
            // This uses the same X, Y and Z property test as the point check, so the two checks
            // agree on shape, and only the word "vector" in the text tells them apart.
            return HasProperties(obj, "X", "Y", "Z") || obj.ToString().ToLower().Contains("vector");
        }

        private static bool IsPlaneLikeObject(object obj)
        {
            if (obj == null) return false;
            
            // A plane-like object needs all three of Origin, XAxis and YAxis, or the word "plane"
            // in its text.
            return HasProperties(obj, "Origin", "XAxis", "YAxis") || 
                   obj.ToString().ToLower().Contains("plane");
        }

        private static bool IsDomainLikeObject(object obj)
        {
            if (obj == null) return false;
            
            // Both Min and Max must be present, or the text must contain "interval".
            return HasProperties(obj, "Min", "Max") || 
                   obj.ToString().ToLower().Contains("interval");
        }

        private static bool IsNumericValue(object obj)
        {
            // Because && binds tighter than ||, the JValue test is one alternative on its own.
            // Only JSON integer and float tokens count, and a JSON string such as "5" does not.
            return obj is int || obj is long || obj is float || obj is double || obj is decimal ||
                   obj is Newtonsoft.Json.Linq.JValue jValue && (jValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer || jValue.Type == Newtonsoft.Json.Linq.JTokenType.Float);
        }

        /// <summary>
        /// Generic method to check if an object has specific properties.
        /// </summary>
        private static bool HasProperties(object obj, params string[] propertyNames)
        {
            // Failures such as AmbiguousMatchException from GetProperty give false rather than
            // throwing.
            try
            {
                // A JSON object's properties are its keys
                if (obj is Newtonsoft.Json.Linq.JObject jObject)
                    return propertyNames.All(propName => jObject[propName] != null);
                // JObject keys are matched exactly and case-sensitively. Other types are checked
                // for public properties with these names, and all of them must exist.
                var objType = obj.GetType();
                return propertyNames.All(propName => objType.GetProperty(propName) != null);
            }
            catch
            {
                return false;
            }
        }

        #region Type Conversion Utility Methods

        /// <summary>
        /// Determines if the input value represents multiple values (array, list, etc.) vs a single value.
        /// </summary>
        private static bool IsMultipleValues(object value)
        {
            // Order matters: a JObject is treated as a single value before the general enumerable
            // test. Without that check, an X/Y/Z object would be enumerated as a list of its
            // properties.
            if (value == null) return false;
            
            // A single JSON object (e.g. an X/Y/Z vector) is one value
            if (value is Newtonsoft.Json.Linq.JObject) return false;
            
            // Check for JSON array
            if (value is Newtonsoft.Json.Linq.JArray) return true;
            
            // Check for .NET collections (but not strings)
            if (value is System.Collections.IList && !(value is string)) return true;
            
            // Check for arrays
            if (value.GetType().IsArray) return true;
            
            // Check for IEnumerable (but not string or single JObject)
            if (value is System.Collections.IEnumerable && 
                !(value is string) && 
                !(value is Newtonsoft.Json.Linq.JObject)) 
            {
                // Only count as multiple if it has at least one item
                var enumerator = ((System.Collections.IEnumerable)value).GetEnumerator();
                using (enumerator as System.IDisposable)
                {
                    // Only a non-empty enumerable counts as several values. For example, an empty
                    // HashSet counts as single, while an empty JArray or List was already counted
                    // as several above.
                    return enumerator.MoveNext(); // Has at least one item
                }
            }
            
            // Strings end here and count as single even though they can be enumerated.
            return false; // Single value
        }

        /// <summary>
        /// Converts various input formats to a List of objects.
        /// </summary>
        private static List<object> ConvertToObjectList(object value)
        {
            try
            {
                // Handle JArray (from JSON)
                if (value is Newtonsoft.Json.Linq.JArray jArray)
                {
                    // ToObject turns primitive JSON values into plain CLR values such as long,
                    // double, string and bool, and nested objects stay JObject. The downstream
                    // converters handle both forms.
                    return jArray.ToObject<List<object>>();
                }
                
                // Handle IList
                if (value is System.Collections.IList list && !(value is string))
                {
                    // Items are copied into a new list, so later changes to the source collection
                    // do not affect the values being applied.
                    var result = new List<object>();
                    foreach (var item in list)
                    {
                        result.Add(item);
                    }
                    return result;
                }
                
                // Handle other IEnumerable
                if (value is System.Collections.IEnumerable enumerable && !(value is string))
                {
                    // Other enumerables are enumerated once here. Dictionaries, for example,
                    // produce their key-value pairs as items.
                    return enumerable.Cast<object>().ToList();
                }
                
                // Single item - wrap in list
                return new List<object> { value };
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error converting to list: {ex.Message}");
                // If conversion throws, the value is wrapped as a one-item list, so the caller
                // still gets something to iterate.
                return new List<object> { value }; // Fallback: wrap single item
            }
        }

        /// <summary>
        /// Safely converts any object to boolean with meaningful fallback.
        /// </summary>
        private static bool ConvertToBoolean(object value)
        {
            try
            {
                // Null counts as false, and so does anything that cannot be converted.
                if (value == null) return false;
                
                // Handle JSON boolean
                if (value is bool boolValue) return boolValue;
                
                // Handle JSON value that might be boolean
                if (value is Newtonsoft.Json.Linq.JValue jValue && jValue.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                    return (bool)jValue.Value;
                
                // Handle string representations
                if (bool.TryParse(value.ToString(), out bool parsedBool)) return parsedBool;
                
                // Try Convert.ToBoolean as last resort
                return Convert.ToBoolean(value);
            }
            catch
            {
                // Any failure to convert gives false, so "yes" or "on" becomes false.
                return false; // Meaningful default
            }
        }

        /// <summary>
        /// Safely converts any object to integer with meaningful fallback.
        /// </summary>
        private static int ConvertToInteger(object value)
        {
            try
            {
                // Null gives 0, the same as any other value that cannot be converted.
                if (value == null) return 0;
                
                // Handle direct numeric types
                if (value is int intValue) return intValue;
                // This is a plain cast, so in the default unchecked context a long outside the int
                // range wraps around; for example, 4294967297 gives 1.
                if (value is long longValue) return (int)longValue;
                // A double is truncated toward zero: 2.9 gives 2 and -2.9 gives -2.
                if (value is double doubleValue) return (int)doubleValue;
                
                // Handle JSON values
                if (value is Newtonsoft.Json.Linq.JValue jValue)
                {
                    // JSON numbers go through Convert.ToInt32, which rounds to the nearest even
                    // integer, so a JSON 2.5 gives 2.
                    if (jValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                        return Convert.ToInt32(jValue.Value);
                    if (jValue.Type == Newtonsoft.Json.Linq.JTokenType.Float)
                        return Convert.ToInt32(jValue.Value);
                }
                
                // Try string parsing
                if (int.TryParse(value.ToString(), out int parsedInt)) return parsedInt;
                
                // Try Convert.ToInt32 as last resort
                return Convert.ToInt32(value);
            }
            catch
            {
                // A string such as "abc" ends up here as 0.
                return 0; // Meaningful default
            }
        }

        /// <summary>
        /// Safely converts any object to double with meaningful fallback.
        /// </summary>
        private static double ConvertToDouble(object value)
        {
            try
            {
                // Null gives 0.0, as any failure does.
                if (value == null) return 0.0;
                
                // Handle direct numeric types
                if (value is double doubleValue) return doubleValue;
                if (value is float floatValue) return floatValue;
                if (value is int intValue) return intValue;
                if (value is long longValue) return longValue;
                // decimal is cast explicitly because, unlike the types above, it does not convert
                // to double implicitly.
                if (value is decimal decimalValue) return (double)decimalValue;
                
                // Handle JSON values
                if (value is Newtonsoft.Json.Linq.JValue jValue)
                {
                    // JSON number tokens are converted from their raw value, so no text parsing is
                    // involved.
                    if (jValue.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                        return Convert.ToDouble(jValue.Value);
                    if (jValue.Type == Newtonsoft.Json.Linq.JTokenType.Float)
                        return Convert.ToDouble(jValue.Value);
                }
                
                // Try string parsing
                if (double.TryParse(value.ToString(), out double parsedDouble)) return parsedDouble;
                
                // Try Convert.ToDouble as last resort
                return Convert.ToDouble(value);
            }
            catch
            {
                return 0.0; // Meaningful default
            }
        }

        /// <summary>
        /// Safely converts any object to string with meaningful fallback.
        /// </summary>
        private static string ConvertToString(object value)
        {
            try
            {
                // Null gives an empty string rather than null, so every element produces a
                // GH_String.
                if (value == null) return "";
                
                // Handle existing strings
                if (value is string stringValue) return stringValue;
                
                // Handle JSON string values
                if (value is Newtonsoft.Json.Linq.JValue jValue && jValue.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    return (string)jValue.Value;
                
                // Use object.ToString() as fallback
                return value.ToString();
            }
            catch
            {
                // Any failure gives an empty string.
                return ""; // Meaningful default
            }
        }

        /// <summary>
        /// Handles complex conversions like Vector3d from string, anonymous objects, or other formats.
        /// </summary>
        private static Vector3d? ParseVectorFromObject(object vectorObj)
        {
            try
            {
                // Order: an actual Vector3d, a JObject, an object with X, Y and Z properties, a
                // comma-separated string, and finally dynamic binding.
                if (vectorObj == null) return null;
                
                // Handle Rhino Vector3d directly
                if (vectorObj is Vector3d vector)
                    return vector;
                
                // Handle JObject (JSON object with X, Y, Z properties)
                if (vectorObj is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Missing keys read as 0, so any JObject produces a vector. {"Z": 1} gives the
                    // unit Z vector.
                    double x = GetJObjectDouble(jObject, "X");
                    double y = GetJObjectDouble(jObject, "Y");
                    double z = GetJObjectDouble(jObject, "Z");
                    return new Vector3d(x, y, z);
                }
                
                // Handle anonymous objects or objects with X, Y, Z properties
                var objType = vectorObj.GetType();
                // Public properties are read through reflection, so a Point3d or any similar
                // object with X, Y and Z converts here.
                var xProp = objType.GetProperty("X");
                var yProp = objType.GetProperty("Y");
                var zProp = objType.GetProperty("Z");
                
                if (xProp != null && yProp != null && zProp != null)
                {
                    double x = Convert.ToDouble(xProp.GetValue(vectorObj));
                    double y = Convert.ToDouble(yProp.GetValue(vectorObj));
                    double z = Convert.ToDouble(zProp.GetValue(vectorObj));
                    return new Vector3d(x, y, z);
                }
                
                // Handle string format "x,y,z"
                if (vectorObj is string str && !string.IsNullOrEmpty(str))
                {
                    // The text must split into exactly three parts. "1, 2, 3" gives (1, 2, 3)
                    // because each part is trimmed, while "1,2" or "1,2,3,4" falls through.
                    var parts = str.Split(',');
                    if (parts.Length == 3 &&
                        double.TryParse(parts[0].Trim(), out double x) &&
                        double.TryParse(parts[1].Trim(), out double y) &&
                        double.TryParse(parts[2].Trim(), out double z))
                    {
                        return new Vector3d(x, y, z);
                    }
                }
                
                // Handle dynamic objects (like those created with dynamic typing)
                try
                {
                    // Dynamic binding covers dynamic objects whose members are not plain CLR
                    // properties.
                    dynamic dynObj = vectorObj;
                    double x = Convert.ToDouble(dynObj.X);
                    double y = Convert.ToDouble(dynObj.Y);
                    double z = Convert.ToDouble(dynObj.Z);
                    return new Vector3d(x, y, z);
                }
                catch
                {
                    // Not a dynamic object or doesn't have X, Y, Z properties
                }
                
                // Null means the value could not be read as a vector. The setters drop such
                // values.
                return null;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Safely extracts double value from JObject with fallback to 0.
        /// </summary>
        private static double GetJObjectDouble(Newtonsoft.Json.Linq.JObject jObject, string propertyName)
        {
            try
            {
                // The JObject indexer is case-sensitive and gives null for a missing key, which
                // becomes 0.
                var token = jObject[propertyName];
                if (token == null) return 0.0;
                
                // Handle different JToken types
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.Integer || 
                    token.Type == Newtonsoft.Json.Linq.JTokenType.Float)
                {
                    // Numeric tokens are converted from their raw value. Other tokens are
                    // converted from their text below, which uses the current culture.
                    return Convert.ToDouble(((Newtonsoft.Json.Linq.JValue)token).Value);
                }
                
                // Try string conversion as fallback
                return Convert.ToDouble(token.ToString());
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Attempts to apply additional settings to parameters.
        /// </summary>
        private static void TryApplyAdditionalSettings(IGH_Param param, Dictionary<string, object> additionalSettings)
        {
            // Each entry has its own try, so one bad setting is logged and the others are still
            // applied.
            foreach (var setting in additionalSettings)
            {
                try
                {
                    // Skip Principal setting for most parameters (it should only apply to Graph Mapper)
                    if (setting.Key == "Principal" || setting.Key == "IsPrincipal")
                    {
                        continue;
                    }
                    
                    // Try to apply boolean settings
                    if (setting.Value is bool boolValue)
                    {
                        // A bool value is first tried against a bool property of the same name. If
                        // the property is not bool, the value falls through to the general
                        // conversion below.
                        var boolProperty = param.GetType().GetProperty(setting.Key, 
                            BindingFlags.Public | BindingFlags.Instance);
                        if (boolProperty != null && boolProperty.CanWrite && boolProperty.PropertyType == typeof(bool))
                        {
                            boolProperty.SetValue(param, boolValue);
                            WolfLogger.Component($" Applied boolean setting {setting.Key}: {boolValue} to {param.Name}");
                            continue;
                        }
                    }
                    
                    // Try to set other property values
                    var property = param.GetType().GetProperty(setting.Key, 
                        BindingFlags.Public | BindingFlags.Instance);
                    
                    // Properties are matched by exact public instance name, and read-only or
                    // missing properties are skipped without logging.
                    if (property != null && property.CanWrite)
                    {
                        // A null result from ConvertValue means the conversion failed, and the
                        // property is then left unchanged.
                        var convertedValue = ConvertValue(setting.Value, property.PropertyType);
                        if (convertedValue != null)
                        {
                            property.SetValue(param, convertedValue);
                            WolfLogger.Component($"  ✅ Applied {setting.Key}: {setting.Value} to {param.Name}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    WolfLogger.Component($"  ⚠️ Error applying {setting.Key}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Converts a value to the target type if possible.
        /// </summary>
        private static object ConvertValue(object value, Type targetType)
        {
            try
            {
                // A null value gives null, and the caller then skips the property.
                if (value == null) return null;
                // A value that already fits the target type is returned as it is, with no
                // conversion.
                if (targetType.IsAssignableFrom(value.GetType())) return value;
                
                // Special handling for boolean values
                if (targetType == typeof(bool))
                {
                    // A bool target also accepts the strings "true" and "false" in any letter
                    // case.
                    if (value is bool boolValue) return boolValue;
                    if (bool.TryParse(value.ToString(), out bool parsedBool)) return parsedBool;
                }
                
                // Handle enum types
                if (targetType.IsEnum)
                {
                    try
                    {
                        // Enum names are matched ignoring case, so "flatten" works for an enum
                        // that has a Flatten member. Numeric strings are accepted by Enum.Parse as
                        // well.
                        return Enum.Parse(targetType, value.ToString(), true);
                    }
                    catch
                    {
                        // Silent failure for enum parsing
                    }
                }
                
                // Common conversions
                if (targetType == typeof(string)) return value.ToString();
                // int, double and float are parsed from the value's text using the current
                // culture. A failed parse falls through to ChangeType.
                if (targetType == typeof(int) && int.TryParse(value.ToString(), out int intVal)) return intVal;
                if (targetType == typeof(double) && double.TryParse(value.ToString(), out double doubleVal)) return doubleVal;
                if (targetType == typeof(float) && float.TryParse(value.ToString(), out float floatVal)) return floatVal;
                
                // ChangeType throws for values that are not IConvertible, such as a JObject, and
                // the catch then returns null.
                return Convert.ChangeType(value, targetType);
            }
            catch
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Sets the value or state of a Grasshopper component based on its type.
        /// </summary>
        private static void SetValue(Addition addition, IGH_DocumentObject component)
        {
            // An empty or whitespace Value leaves the object as it is.
            if (string.IsNullOrWhiteSpace(addition.Value)) return;

            try
            {
                switch (component)
                {
                    case GH_NumberSlider slider:
                        // The range is chosen from the value. "0.25" gives 0 to 1 with 2 decimals,
                        // "7" gives 0 to 10 with 0 decimals, "250.75" gives 0 to 1000 with 1
                        // decimal, and "2500" gives 0 to 3000 with 0 decimals.
                        if (double.TryParse(addition.Value, out double sliderValue))
                        {
                            // Smart slider range calculation based on value with decimal support
                            bool hasDecimals = addition.Value.Contains(".");
                            // The decimal count comes from the digits after the first dot in the
                            // text, with at least 1 when a dot is present. "5." counts as 1
                            // decimal place, and "1e3" has no dot, so it counts as 0.
                            int decimalPlaces = hasDecimals ? Math.Max(1, addition.Value.Split('.')[1].Length) : 0;
                            
                            // Negative values also land in this first range, because they are at
                            // most 1.0.
                            if (sliderValue <= 1.0)
                            {
                                slider.Slider.Minimum = 0.0m;
                                slider.Slider.Maximum = 1.0m;
                                // For values <= 1, use at least 2 decimal places unless specified more
                                decimalPlaces = Math.Max(decimalPlaces, 2);
                            }
                            else if (sliderValue <= 10.0)
                            {
                                slider.Slider.Minimum = 0.0m;
                                slider.Slider.Maximum = 10.0m;
                            }
                            else if (sliderValue <= 100.0)
                            {
                                slider.Slider.Minimum = 0.0m;
                                slider.Slider.Maximum = 100.0m;
                            }
                            else if (sliderValue <= 1000.0)
                            {
                                slider.Slider.Minimum = 0.0m;
                                slider.Slider.Maximum = 1000.0m;
                                // For values > 100, reduce decimal places to reasonable amount
                                decimalPlaces = Math.Min(decimalPlaces, 1);
                            }
                            else
                            {
                                // For very large values, round up to nearest 1000
                                slider.Slider.Minimum = 0.0m;
                                // The maximum is rounded up to the next multiple of 1000: 2500
                                // gives 3000, and exactly 3000 stays 3000.
                                slider.Slider.Maximum = (decimal)(Math.Ceiling(sliderValue / 1000.0) * 1000);
                                decimalPlaces = 0; // No decimals for very large values
                            }
                            
                            // A negative value gets a range that reaches down to it
                            if (sliderValue < 0) slider.Slider.Minimum = (decimal)Math.Floor(sliderValue);

                            // Set appropriate decimal places
                            slider.Slider.DecimalPlaces = decimalPlaces;
                            
                            // Set the value, clamped to slider bounds
                            decimal clampedValue = (decimal)sliderValue;
                            // After the minimum has been lowered for negatives, the clamp changes
                            // nothing in practice. For example, -5 gives a minimum of -5, a
                            // maximum of 1 and a value of -5 with 2 decimals.
                            clampedValue = Math.Max(slider.Slider.Minimum, Math.Min(clampedValue, slider.Slider.Maximum));
                            slider.Slider.Value = clampedValue;
                        }
                        break;

                    case GH_Panel panel:
                        // The panel's text is replaced with the raw Value string.
                        panel.SetUserText(addition.Value);
                        break;

                    case Param_Point point:
                        // Point values are parsed from text in the form x,y,z. A value that cannot
                        // be parsed sets the origin.
                        SetPointData(addition, point);
                        break;

                    case GH_BooleanToggle toggle:
                        // bool.TryParse accepts "true" or "false" in any letter case. Other text
                        // such as "1" leaves the toggle unchanged.
                        if (bool.TryParse(addition.Value, out bool toggleValue))
                        {
                            toggle.Value = toggleValue;
                            toggle.ExpireSolution(true);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error setting value for '{addition.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the persistent data for a Point3D object in the Grasshopper canvas.
        /// </summary>
        private static void SetPointData(Addition addition, Param_Point point)
        {
            try
            {
                if (string.IsNullOrEmpty(addition.Value))
                    throw new ArgumentException("Point value is empty or null.");

                // The text is split only on commas. Each part is parsed with double.Parse, which
                // tolerates surrounding spaces and uses the current culture.
                string[] pointValues = addition.Value.Split(',');
                if (pointValues.Length != 3)
                    throw new FormatException("Invalid point format. Expected 'x,y,z'.");

                // A non-numeric part throws FormatException and leads to the fallback in the
                // catch.
                double x = double.Parse(pointValues[0]);
                double y = double.Parse(pointValues[1]);
                double z = double.Parse(pointValues[2]);

                point.SetPersistentData(new Point3d(x, y, z));
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error setting Point3D: {ex.Message}");
                // Any parse failure still writes data, so the parameter ends up holding the origin
                // rather than its previous value.
                point.SetPersistentData(new Point3d(0, 0, 0)); // Fallback to default point
            }
        }

        /// <summary>
        /// Connects two components based on the given pairing.
        /// </summary>
        public static void ConnectComponent(GH_Document doc, ConnectionPairing pairing)
        {
            try
            {
                // Get source component by ID
                if (!CreatedComponents.TryGetValue(pairing.From.Id, out var fromComponent))
                {
                    // Both ends must already be tracked by InstantiateComponent. A pairing is
                    // dropped when either Id is missing, so additions must be created before
                    // connections are processed.
                    WolfLogger.Component($"Error: Component with ID {pairing.From.Id} not found.");
                    return;
                }

                // Get target component by ID
                if (!CreatedComponents.TryGetValue(pairing.To.Id, out var toComponent))
                {
                    WolfLogger.Component($"Error: Component with ID {pairing.To.Id} not found.");
                    return;
                }

                // The source is looked up among outputs and the target among inputs, each through
                // GetParam's naming rules.
                var sourceParam = GetParam(fromComponent, pairing.From, false);
                var targetParam = GetParam(toComponent, pairing.To, true);

                if (sourceParam == null || targetParam == null)
                {
                    WolfLogger.Component($"Error: Parameters not found for connection from {pairing.From.Id} to {pairing.To.Id}.");
                    return;
                }

                // AddSource appends a wire without checking for one that already exists.
                targetParam.AddSource(sourceParam);
                // Collecting and computing the target right away puts the incoming data into it
                // without waiting for a full solution.
                targetParam.CollectData();
                targetParam.ComputeData();
            }
            catch (Exception ex)
            {
                WolfLogger.Component($"Error connecting components: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes all connections in the given list.
        /// </summary>
        public static void ProcessConnections(GH_Document doc, List<ConnectionPairing> connections)
        {
            // Pairings are processed in list order, and each failure is logged inside
            // ConnectComponent without stopping the loop.
            foreach (var pairing in connections)
            {
                ConnectComponent(doc, pairing);
            }
        }

        /// <summary>
        /// Attempts to retrieve a created component by its unique ID.
        /// </summary>
        public static bool TryGetCreatedComponent(int id, out IGH_DocumentObject component)
        {
            // An Id is found as soon as it is tracked, even if the scheduled settings for it have
            // not been applied yet.
            return CreatedComponents.TryGetValue(id, out component);
        }

        /// <summary>
        /// Removes a created component from tracking by its ID.
        /// </summary>
        public static void RemoveCreatedComponent(int id)
        {
            // The object stays on the canvas. Clearing both tables lets a later
            // InstantiateComponent with the same Id create a new object.
            if (CreatedComponents.ContainsKey(id))
                CreatedComponents.Remove(id);

            if (InitializedComponents.Contains(id))
                InitializedComponents.Remove(id);
        }

        /// <summary>
        /// Retrieves parameters by their name or position.
        /// </summary>
        private static IGH_Param GetParam(IGH_DocumentObject docObj, Connection connection, bool isInput)
        {
            // An input uses InputParameterName and falls back to ParameterName when that is blank.
            // An output always uses ParameterName.
            string paramName = isInput
                ? string.IsNullOrWhiteSpace(connection.InputParameterName) ? connection.ParameterName : connection.InputParameterName
                : connection.ParameterName;

            // If the object is a GH_Panel, return it as the IGH_Param
            if (docObj is GH_Panel panel)
            {
                // A panel is returned for either end of a connection, and the parameter name is
                // ignored.
                return panel; // GH_Panel inherits from IGH_Param, so this is valid
            }

            // If the object is a GH_NumberSlider, return it as the IGH_Param
            if (docObj is GH_NumberSlider slider && !isInput)
            {
                // A slider is returned directly only as a source. As a target it skips this branch
                // but is still returned by the IGH_Param branch below.
                return slider; // GH_NumberSlider inherits from IGH_Param, so this is valid
            }

            // If it's a GH_Component, search by name
            if (docObj is IGH_Component component)
            {
                // The search uses the first case-insensitive match on Name only. NickName is not
                // compared, and a missing name gives null.
                var parameters = isInput ? component.Params.Input : component.Params.Output;
                return parameters.FirstOrDefault(p => p.Name.Equals(paramName, StringComparison.OrdinalIgnoreCase));
            }

            // If the object is already an IGH_Param, return it directly
            if (docObj is IGH_Param directParam)
            {
                // A standalone parameter object is its own connection point, so its name is not
                // checked.
                return directParam;
            }

            // Default to null
            return null;
        }

    }
}
