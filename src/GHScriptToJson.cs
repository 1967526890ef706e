/*
 * Grasshopper component with two boolean inputs and one text output for export status; it also
 * turns a list of document parameters into settings records that can be serialized. The selected
 * objects and the description live in fields between solves. Write stores the description, the two
 * flags and only the count of selected objects, and Read always starts with an empty selection,
 * clearing the selection flag when that count was positive. GetParameterSettings builds one record
 * per parameter from its data mapping, reparameterize state, any expression found through
 * reflection by GetExpressionState, and the local values kept by GetPersistentData.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValriVan.Prompts;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Attributes;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Rhino;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;

namespace ValriVan.Components
{
    /// <summary>
    /// Component to convert Grasshopper scripts to JSON format
    /// </summary>
    public partial class GHScriptToJson : GH_Component
    {
        /// <summary>
        /// Selected document objects held between solves; they are never written to the file, so
        /// after Read this list is always empty.
        /// </summary>
        private List<IGH_DocumentObject> _cachedSelectedObjects = new List<IGH_DocumentObject>();
        /// <summary>
        /// Description text kept between solves and saved by Write under the "CachedDescription"
        /// key.
        /// </summary>
        private string _cachedDescription = "";
        /// <summary>
        /// Selection flag; after Read it can only stay true when the saved selection count was zero
        /// or less, because any positive count forces it to false.
        /// </summary>
        private bool _hasCachedSelection = false;
        /// <summary>
        /// Description flag, written and read back unchanged.
        /// </summary>
        private bool _hasCachedDescription = false;
        /// <summary>
        /// The status of an export whose awaited work has finished; the solve that started it has
        /// already ended, so the solve scheduled after it outputs this.
        /// </summary>
        private string _exportStatus;

        /// <summary>
        /// Base arguments are, in order: name, nickname, description, category "WOLF" and
        /// subcategory "AI Tools", which place the component in that tab and panel.
        /// </summary>
        public GHScriptToJson()
            : base("Wolf Pack", "Pack",
                "Build your parametric design library from selected components. "
                + "Share knowledge with the Wolf community or keep scripts private. "
                + "Automatic script generation powered by your descriptions.",
                "WOLF", "AI Tools")
        {
            // Initialize fields to prevent null reference exceptions
            _cachedSelectedObjects = new List<IGH_DocumentObject>();
            // These assignments give the same empty values as the field initializers, so a new
            // instance starts with no selection and no description.
            _cachedDescription = "";
            _hasCachedSelection = false;
            _hasCachedDescription = false;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0, a single boolean that defaults to false; the third string is the tooltip
            // shown to the user.
            pManager.AddBooleanParameter("My Library", "Library", "Create your own automatic script generation library", GH_ParamAccess.item, false);
            // Input 1 defaults to true, so contributing stays on unless the user sets it to false.
            pManager.AddBooleanParameter("Contribute", "Contribute", "Join us to make parametric design more accessible for everyone", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Single text output at index 0, read by one item per solve.
            pManager.AddTextParameter("Export Status", "S", "Status of export operations", GH_ParamAccess.item);
        }

        /// <summary>
        /// Saves four custom values ahead of the standard component data; the object list itself is
        /// not stored, only its count.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // If any custom value throws, the catch still calls base.Write, so the component's
            // standard data is saved even then.
            try
            {
                // Save basic component data that's safe to serialize
                writer.SetBoolean("HasCachedSelection", _hasCachedSelection);
                writer.SetBoolean("HasCachedDescription", _hasCachedDescription);
                // Null is turned into an empty string so that Read always finds a string under
                // this key.
                writer.SetString("CachedDescription", _cachedDescription ?? "");
                
                // Save selection count for validation on read
                writer.SetInt32("CachedSelectionCount", _cachedSelectedObjects?.Count ?? 0);
                
                // base.Write stores the standard GH_Component state, such as its parameters, after
                // the custom keys.
                return base.Write(writer);
            }
            catch (Exception ex)
            {
                // If saving fails, just save minimal data
                Rhino.RhinoApp.WriteLine($"Warning: Error writing Wolf Pack data: {ex.Message}");
                return base.Write(writer);
            }
        }

        /// <summary>
        /// Reads the same keys that Write sets and rebuilds the fields from them.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            try
            {
                // Read basic component data
                _hasCachedSelection = reader.GetBoolean("HasCachedSelection");
                _hasCachedDescription = reader.GetBoolean("HasCachedDescription");
                // A null result becomes an empty string, so later code can use _cachedDescription
                // without a null check.
                _cachedDescription = reader.GetString("CachedDescription") ?? "";
                
                // Read selection count to validate
                int savedCount = reader.GetInt32("CachedSelectionCount");
                
                // Always initialize as empty - we can't restore actual IGH_DocumentObject references
                // after file load as they become stale. The component will repopulate when needed.
                _cachedSelectedObjects = new List<IGH_DocumentObject>();
                
                // If there was a saved selection, mark that we need to refresh it
                if (savedCount > 0)
                {
                    // Example: a file saved with 3 selected objects gives savedCount 3, so the
                    // flag is false even if true was stored; with a count of 0 the stored flag is
                    // kept.
                    _hasCachedSelection = false; // Force refresh on next solve
                }
                
                return base.Read(reader);
            }
            catch (Exception ex)
            {
                // If reading fails, initialize with safe defaults
                _cachedSelectedObjects = new List<IGH_DocumentObject>();
                // Any failure while reading returns every custom field to its constructor value.
                _cachedDescription = "";
                _hasCachedSelection = false;
                _hasCachedDescription = false;
                
                // The message goes to the Rhino command line; the component keeps loading.
                Rhino.RhinoApp.WriteLine($"Warning: Error reading Wolf Pack data: {ex.Message}");
                // base.Read still runs in the failure path, so the standard component data is
                // restored even when the custom keys could not be read.
                return base.Read(reader);
            }
        }

        /// <summary>
        /// Tries three reflection probes in order and stops at the first non-blank string; on
        /// false, or on any exception, expressionContent stays null.
        /// </summary>
        private bool GetExpressionState(IGH_Param param, out string expressionContent)
        {
            expressionContent = null;
            
            try
            {
                // Method 1: Check if it's a basic param with Expression property
                var expressionProperty = param.GetType().GetProperty("Expression");
                // Probe 1 looks for a public property named exactly "Expression" and uses it only
                // if it can be read and holds more than whitespace.
                if (expressionProperty != null && expressionProperty.CanRead)
                {
                    var value = expressionProperty.GetValue(param) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        expressionContent = value;
                        return true;
                    }
                }

                // Method 2: GH_NumberSlider has Slider.Expression
                if (param is GH_NumberSlider gh_slider)
                {
                    // Probe 2 is for number sliders only: it reads the slider's "Slider" property
                    // and then the "Expression" property on that inner object.
                    var sliderProperty = gh_slider.GetType().GetProperty("Slider");
                    if (sliderProperty != null)
                    {
                        var sliderObj = sliderProperty.GetValue(gh_slider);
                        var expressionProp = sliderObj.GetType().GetProperty("Expression");
                        if (expressionProp != null && expressionProp.CanRead)
                        {
                            var value = expressionProp.GetValue(sliderObj) as string;
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                expressionContent = value;
                                return true;
                            }
                        }
                    }
                }
                
                // Method 3: Check if it has an Expression property (more general approach)
                var properties = param.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                // Probe 3 scans every public instance string property whose lowercased name
                // contains "expression"; for example a property named "ExpressionText" would
                // match.
                foreach (var prop in properties)
                {
                    if (prop.Name.ToLower().Contains("expression") && 
                        prop.PropertyType == typeof(string) && 
                        prop.CanRead)
                    {
                        // Each getter is tried on its own, so one property that throws does not
                        // end the scan of the others.
                        try
                        {
                            var value = prop.GetValue(param) as string;
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                expressionContent = value;
                                return true;
                            }
                        }
                        catch
                        {
                            // Skip properties that can't be read
                        }
                    }
                }

                // No probe found text, so the parameter is reported as having no expression.
                return false;
            }
            catch (Exception)
            {
                // A reflection error anywhere outside the per-property try is treated the same as
                // finding no expression.
                return false;
            }
        }

        /// <summary>
        /// Extracts persistent data and settings from Grasshopper parameters with minimal serialization
        /// </summary>
        private List<ParameterDataSettings> GetParameterSettings(List<IGH_Param> parameters)
        {
            // Records are added in the same order as the input parameters.
            var settings = new List<ParameterDataSettings>();
            
            // Null or empty input gives an empty list, never null.
            if (parameters == null || parameters.Count == 0)
                return settings;

            foreach (var param in parameters)
            {
                // Any exception while building a record adds a minimal record with dataMapping
                // "None" and no expression, so the result always has one entry per parameter.
                try
                {
                    string expressionContent;
                    // The out value is null whenever hasExpression is false.
                    bool hasExpression = GetExpressionState(param, out expressionContent);
                    
                    // DataMapping is stored as its enum name, for example "None", "Flatten" or
                    // "Graft".
                    var paramSettings = new ParameterDataSettings
                    {
                        parameterName = param.Name,
                        dataMapping = param.DataMapping.ToString(),
                        isReparameterized = GetReparameterizeState(param),
                        hasExpression = hasExpression,
                        expressionContent = expressionContent,
                        additionalSettings = new Dictionary<string, object>()
                    };

                    // Try to extract persistent data with validation
                    paramSettings.persistentData = GetPersistentData(param);
                    
                    // Try to get additional settings but only serializable ones
                    TryGetAdditionalSettings(param, paramSettings.additionalSettings);

                    // The record is added only after persistent data and extra settings are filled
                    // in.
                    settings.Add(paramSettings);
                }
                catch (Exception)
                {
                    // If extraction fails, add minimal info but don't throw
                    settings.Add(new ParameterDataSettings
                    {
                        parameterName = param.Name,
                        dataMapping = "None",
                        isReparameterized = false,
                        hasExpression = false,
                        expressionContent = null,
                        additionalSettings = new Dictionary<string, object>()
                    });
                }
            }

            // Returns the list of records built above.
            return settings;
        }

        /// <summary>
        /// Extracts persistent data from a parameter with safe serialization
        /// </summary>
        private PersistentDataInfo GetPersistentData(IGH_Param param)
        {
            // Returns null when nothing worth storing is found; the if/else chain checks types in
            // order and the first match decides the branch.
            try
            {
                // Check if this is connected to another parameter - if so, don't capture connected values
                if (param.Sources != null && param.Sources.Count > 0)
                {
                    // A parameter with any incoming wire returns null, because its value comes
                    // from upstream and not from local data.
                    return null; // Connected parameters should not have static persistent data stored
                }
                
                // Handle specific Grasshopper parameter types
                if (param is GH_NumberSlider slider)
                {
                    // Check if slider has custom value vs default
                    double currentValue = (double)slider.CurrentValue;
                    // The slider counts as changed only if its current value differs from
                    // GetSliderDefaultValue by more than 0.001; for example current 5.0 and
                    // default 5.0005 differ by 0.0005, so the method reaches the final return
                    // null.
                    double defaultValue = GetSliderDefaultValue(slider);
                    
                    if (Math.Abs(currentValue - defaultValue) > 0.001) // Non-default value
                    {
                        return new PersistentDataInfo
                        {
                            dataType = "SliderValue",
                            value = currentValue
                        };
                    }
                }
                else if (param is Param_Number numberParam)
                {
                    // Only the first branch of the persistent data tree is read, so values in any
                    // other branch are ignored; the count check runs first, so get_DataList(0) is
                    // reached only when persistent data exists.
                    if (numberParam.PersistentDataCount > 0 && numberParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<double>();
                        // Items that are not GH_Number are skipped, so values can be shorter than
                        // the branch.
                        foreach (var item in numberParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Number number)
                            {
                                values.Add(number.Value);
                            }
                        }
                        
                        // Only store if values are non-default (not just 0.0 or empty)
                        if (HasNonDefaultNumberValues(values))
                        {
                            // A single value is stored as a scalar and several as a list; for
                            // example [2.5] becomes 2.5, while [1, 2] stays a list.
                            return new PersistentDataInfo
                            {
                                dataType = "NumberValues",
                                value = values.Count == 1 ? (object)values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Integer intParam)
                {
                    // Same pattern for integers: first branch only, and only GH_Integer items are
                    // kept.
                    if (intParam.PersistentDataCount > 0 && intParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<int>();
                        foreach (var item in intParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Integer integer)
                            {
                                values.Add(integer.Value);
                            }
                        }
                        
                        // Only store if values are non-default (not just 0 or empty)
                        if (HasNonDefaultIntegerValues(values))
                        {
                            // Stored only when HasNonDefaultIntegerValues accepts the list; one
                            // value is stored as a scalar, more as a list.
                            return new PersistentDataInfo
                            {
                                dataType = "IntegerValues",
                                value = values.Count == 1 ? (object)values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Boolean boolParam)
                {
                    // Same pattern for booleans, kept only if HasNonDefaultBooleanValues accepts
                    // the list.
                    if (boolParam.PersistentDataCount > 0 && boolParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<bool>();
                        foreach (var item in boolParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Boolean boolean)
                            {
                                values.Add(boolean.Value);
                            }
                        }
                        
                        // Only store if values are non-default (not just false or empty)
                        if (HasNonDefaultBooleanValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "BooleanValues",
                                value = values.Count == 1 ? (object)values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_String stringParam)
                {
                    // Same pattern for text: GH_String items from the first branch, filtered by
                    // HasNonDefaultStringValues.
                    if (stringParam.PersistentDataCount > 0 && stringParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<string>();
                        foreach (var item in stringParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_String str)
                            {
                                values.Add(str.Value);
                            }
                        }
                        
                        // Only store if values are non-default (not just empty or default text)
                        if (HasNonDefaultStringValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "StringValues",
                                value = values.Count == 1 ? (object)values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Vector vectorParam)
                {
                    // Vectors are reduced to anonymous objects that hold only X, Y and Z numbers,
                    // so the JSON has no Rhino types in it.
                    if (vectorParam.PersistentDataCount > 0 && vectorParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<object>();
                        foreach (var item in vectorParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Vector vector)
                            {
                                values.Add(new { X = vector.Value.X, Y = vector.Value.Y, Z = vector.Value.Z });
                            }
                        }
                        
                        // Only store if values are non-default (not just zero vector)
                        if (HasNonDefaultVectorValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "VectorValues",
                                value = values.Count == 1 ? values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Point pointParam)
                {
                    // Points use the same X, Y and Z shape as vectors and are checked by
                    // HasNonDefaultPointValues.
                    if (pointParam.PersistentDataCount > 0 && pointParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<object>();
                        foreach (var item in pointParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Point point)
                            {
                                values.Add(new { X = point.Value.X, Y = point.Value.Y, Z = point.Value.Z });
                            }
                        }
                        
                        // Only store if values are non-default (not just origin point)
                        if (HasNonDefaultPointValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "PointValues",
                                value = values.Count == 1 ? values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Plane planeParam)
                {
                    if (planeParam.PersistentDataCount > 0 && planeParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<object>();
                        foreach (var item in planeParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Plane plane)
                            {
                                // A plane is stored as its origin plus its X and Y axes, each as
                                // an X, Y, Z triple; no normal is written.
                                values.Add(new { 
                                    Origin = new { X = plane.Value.Origin.X, Y = plane.Value.Origin.Y, Z = plane.Value.Origin.Z },
                                    XAxis = new { X = plane.Value.XAxis.X, Y = plane.Value.XAxis.Y, Z = plane.Value.XAxis.Z },
                                    YAxis = new { X = plane.Value.YAxis.X, Y = plane.Value.YAxis.Y, Z = plane.Value.YAxis.Z }
                                });
                            }
                        }
                        
                        // Only store if values are non-default (not just world XY plane)
                        if (HasNonDefaultPlaneValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "PlaneValues",
                                value = values.Count == 1 ? values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_Interval domainParam)
                {
                    if (domainParam.PersistentDataCount > 0 && domainParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<object>();
                        foreach (var item in domainParam.PersistentData.get_DataList(0))
                        {
                            if (item is GH_Interval domain)
                            {
                                // Each interval is stored as its Min and Max values.
                                values.Add(new { 
                                    Min = domain.Value.Min, 
                                    Max = domain.Value.Max 
                                });
                            }
                        }
                        
                        // Only store if values are non-default (not just [0,1] domain)
                        if (HasNonDefaultDomainValues(values))
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "DomainValues",
                                value = values.Count == 1 ? values[0] : values
                            };
                        }
                    }
                }
                else if (param is Param_GenericObject genericParam)
                {
                    // Generic items skip the non-default check: every non-null item is kept after
                    // SerializeGenericValue, and a null result from that call drops the item.
                    if (genericParam.PersistentDataCount > 0 && genericParam.PersistentData.get_DataList(0).Count > 0)
                    {
                        var values = new List<object>();
                        foreach (var item in genericParam.PersistentData.get_DataList(0))
                        {
                            if (item != null)
                            {
                                // Handle different Grasshopper types for generic parameters
                                try
                                {
                                    object serializedValue = SerializeGenericValue(item);
                                    if (serializedValue != null)
                                    {
                                        values.Add(serializedValue);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Fall back to the text form for items that can't be serialized
                                    values.Add(item.ToString());
                                }
                            }
                        }
                        
                        // If every item was null or dropped, no record is made and the method
                        // falls through to return null.
                        if (values.Count > 0)
                        {
                            return new PersistentDataInfo
                            {
                                dataType = "GenericValues",
                                value = values.Count == 1 ? values[0] : values
                            };
                        }
                    }
                }

                // Reached for parameter types with no branch above, and for values that the
                // non-default checks turned down.
                return null;
            }
            catch (Exception)
            {
                // If persistent data extraction fails, return null rather than crash
                return null;
            }
        }
    }
}
