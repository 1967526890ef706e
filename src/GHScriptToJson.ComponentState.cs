/*
 * Reads settings from Grasshopper canvas objects by reflection and records them as plain values in
 * a dictionary the caller passes in and owns. Each Extract method looks up members by name on the
 * object's runtime type and adds keys only when it finds them, several only when the value differs
 * from an assumed default. The Serialize helpers turn intervals, colors and gene-pool collections
 * into min/max pairs, RGBA values and numeric lists. Path mapper patterns flow from
 * ExtractPathMapperState through the recursive ExtractPatternsFromLexer into a scratch dictionary
 * that is then searched for source and target masks. Exceptions are swallowed, so a failing step
 * keeps the keys already written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace ValriVan.Components
{
    /// <summary>
    /// Script helper component to convert Grasshopper definition to JSON format.
    /// This component serializes components with default values.
    /// Panel components get special attention to capture their content and settings.
    /// Scope is to serialize nodes to perform context engineering, keeping nodes as they should be.
    /// </summary>
    public partial class GHScriptToJson : GH_Component
    {
        #region Component Type Handlers

        /// <summary>
        /// Extracts panel-specific state (multiline, special codes, etc.)
        /// </summary>
        private void ExtractPanelState(GH_Panel panel, Dictionary<string, object> state)
        {
            // A panel whose flags are all false and whose colour is the default adds no keys at
            // all. An exception anywhere ends the method through the outer catch, and the keys
            // added before it stay in the state.
            try
            {
                // Use reflection to access panel properties
                var properties = panel.Properties;
                // Without a properties object there is nothing to read, and the state is left
                // exactly as the caller passed it.
                if (properties == null)
                    return;

                // Lookups run against the runtime type of the properties object, so a setting that
                // type does not expose is skipped rather than treated as an error.
                var panelType = properties.GetType();
                
                // Capture multiline setting
                var multilineProperty = panelType.GetProperty("Multiline");
                if (multilineProperty != null)
                {
                    // The unboxing cast expects a bool property; any other type throws here, which
                    // also skips every setting checked after this one.
                    bool isMultiline = (bool)multilineProperty.GetValue(properties);
                    if (isMultiline) // Only serialize if true
                        state["multiline"] = true;
                }

                // Capture special codes setting
                var specialCodesProperty = panelType.GetProperty("SpecialCodes");
                if (specialCodesProperty != null)
                {
                    bool specialCodes = (bool)specialCodesProperty.GetValue(properties);
                    if (specialCodes) // Only serialize if true
                        state["specialCodes"] = true;
                }

                // Capture stream setting
                var streamProperty = panelType.GetProperty("Stream");
                if (streamProperty != null)
                {
                    bool stream = (bool)streamProperty.GetValue(properties);
                    if (stream) // Only serialize if true
                        state["stream"] = true;
                }

                // Capture wrap setting
                var wrapProperty = panelType.GetProperty("Wrap");
                if (wrapProperty != null)
                {
                    bool wrap = (bool)wrapProperty.GetValue(properties);
                    if (wrap) // Only serialize if true
                        state["wrap"] = true;
                }

                // Capture color setting (only if not default yellow)
                var colorProperty = panelType.GetProperty("Colour");
                if (colorProperty != null)
                {
                    // The value is read as object and pattern-matched, so a Colour of any type
                    // other than System.Drawing.Color adds no key.
                    var colorValue = colorProperty.GetValue(properties);
                    if (colorValue is System.Drawing.Color color)
                    {
                        // Only serialize if not the default yellow color
                        var defaultYellow = System.Drawing.Color.FromArgb(255, 255, 250, 90);
                        // Example: a panel coloured ARGB (255, 255, 250, 90) records nothing,
                        // while an opaque white panel yields color {R=255, G=255, B=255, A=255}.
                        // The stored order is R, G, B, A, although FromArgb takes alpha first.
                        if (color != defaultYellow)
                        {
                            state["color"] = new { R = color.R, G = color.G, B = color.B, A = color.A };
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently handle panel property extraction errors
            }
        }

        /// <summary>
        /// Debug version of GraphMapper extraction using reflection on the graph object
        /// </summary>
        private void ExtractGraphMapperState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                // The graph object is examined first, and the container is used only as a fallback
                // further down.
                var paramType = param.GetType();
                
                // First try to access the actual graph object
                var graphProperty = paramType.GetProperty("Graph");
                if (graphProperty != null)
                {
                    var graphObj = graphProperty.GetValue(param);
                    if (graphObj != null)
                    {
                        var graphType = graphObj.GetType();
                        // The short type name is matched by substring in the order Linear, Bezier,
                        // Smooth, so a name containing more than one of them takes the first
                        // match. Any other name is stored unchanged as the graph type.
                        var graphTypeName = graphType.Name;
                        
                        // More accurate type detection based on actual type name
                        if (graphTypeName.Contains("Linear"))
                            state["graphType"] = "Linear";
                        else if (graphTypeName.Contains("Bezier"))
                            state["graphType"] = "Bezier";
                        else if (graphTypeName.Contains("Smooth"))
                            state["graphType"] = "Smooth";
                        else
                            state["graphType"] = graphTypeName;
                        
                        // Try to extract domain/range from the actual graph object
                        var properties = graphType.GetProperties();
                        
                        // Every public property is scanned, and only Domain and Range are used.
                        // Each value goes through SerializeInterval and is stored under "domain"
                        // or "range", even when SerializeInterval returns null because the value
                        // is not interval-shaped. Each read has its own try, so one failing getter
                        // does not lose the other.
                        foreach (var prop in properties)
                        {
                            if (prop.Name == "Domain" || prop.Name == "Range")
                            {
                                try
                                {
                                    var value = prop.GetValue(graphObj);
                                    if (value != null)
                                    {
                                        state[prop.Name.ToLower()] = SerializeInterval(value);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Failed to get graph domain/range property
                                }
                            }
                        }
                    }
                }
                
                // Check if there's a Container with additional info
                var containerProperty = paramType.GetProperty("Container");
                // The container type name is recorded only when the dictionary is still empty: the
                // caller passed it empty and no graph keys were added above. A non-null graph
                // object always sets graphType, which suppresses this fallback.
                if (containerProperty != null && state.Count == 0)
                {
                    var container = containerProperty.GetValue(param);
                    if (container != null)
                    {
                        state["containerType"] = container.GetType().Name;
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract GraphMapper component state
            }
        }

        /// <summary>
        /// Debug version of GenePool extraction using reflection on known properties
        /// </summary>
        private void ExtractGenePoolState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                // Properties are read in a fixed order, and each conversion can throw. A failure
                // ends the method and keeps the keys already stored. For example, a Value that
                // cannot be converted to double leaves only chromosomeCount.
                var paramType = param.GetType();
                
                // Try to access basic properties that we know exist
                var countProperty = paramType.GetProperty("Count");
                if (countProperty != null)
                {
                    // Convert.ToInt32 on a null object returns 0, so a Count getter that returns
                    // null still yields chromosomeCount 0.
                    state["chromosomeCount"] = Convert.ToInt32(countProperty.GetValue(param));
                }

                // Try to access properties that we know exist from original extraction methods
                var valueProperty = paramType.GetProperty("Value");
                if (valueProperty != null)
                {
                    var currentValue = valueProperty.GetValue(param);
                    if (currentValue != null)
                    {
                        state["currentValue"] = Convert.ToDouble(currentValue);
                    }
                }

                var normalisedProperty = paramType.GetProperty("NormalisedValue");
                if (normalisedProperty != null)
                {
                    var normalisedValue = normalisedProperty.GetValue(param);
                    if (normalisedValue != null)
                    {
                        state["normalisedValue"] = Convert.ToDouble(normalisedValue);
                    }
                }
                
                var minProperty = paramType.GetProperty("Minimum");
                var maxProperty = paramType.GetProperty("Maximum");
                // The range is stored only when both Minimum and Maximum exist and are non-null; a
                // lone bound adds nothing.
                if (minProperty != null && maxProperty != null)
                {
                    var minValue = minProperty.GetValue(param);
                    var maxValue = maxProperty.GetValue(param);
                    if (minValue != null && maxValue != null)
                    {
                        // Example: Minimum 0 and Maximum 10 give range {min=0, max=10}, with both
                        // values as doubles.
                        state["range"] = new {
                            min = Convert.ToDouble(minValue),
                            max = Convert.ToDouble(maxValue)
                        };
                    }
                }

                // Decimals is stored as an int and is written last, so any earlier failure leaves
                // it out.
                var decimalsProperty = paramType.GetProperty("Decimals");
                if (decimalsProperty != null)
                {
                    var decimals = decimalsProperty.GetValue(param);
                    if (decimals != null)
                    {
                        state["decimals"] = Convert.ToInt32(decimals);
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract GenePool component state
            }
        }

        /// <summary>
        /// Debug version of ColorSwatch extraction using reflection on the swatch colour
        /// </summary>
        private void ExtractColorSwatchState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                // Three shapes of swatch value are handled in order: a System.Drawing.Color, any
                // object exposing R, G and B properties, and finally anything else by its ToString
                // text.
                var paramType = param.GetType();
                
                // Try to access properties that we know exist from original extraction methods
                var swatchProperty = paramType.GetProperty("SwatchColour");
                if (swatchProperty != null)
                {
                    var swatchValue = swatchProperty.GetValue(param);
                    
                    if (swatchValue != null)
                    {
                        // Handle different color types
                        
                        if (swatchValue is System.Drawing.Color colorValue)
                        {
                            state["swatchColour"] = new { R = colorValue.R, G = colorValue.G, B = colorValue.B, A = colorValue.A };
                        }
                        else
                        {
                            // For a value that is not a Color, the channels are read by name and
                            // converted to int. Alpha defaults to 255 when there is no A property,
                            // so an object with R=10, G=20, B=30 gives {R=10, G=20, B=30, A=255}.
                            var colorType = swatchValue.GetType();
                            var rProperty = colorType.GetProperty("R");
                            var gProperty = colorType.GetProperty("G");
                            var bProperty = colorType.GetProperty("B");
                            var aProperty = colorType.GetProperty("A");
                            
                            if (rProperty != null && gProperty != null && bProperty != null)
                            {
                                var colorObj = new { 
                                    R = Convert.ToInt32(rProperty.GetValue(swatchValue)), 
                                    G = Convert.ToInt32(gProperty.GetValue(swatchValue)), 
                                    B = Convert.ToInt32(bProperty.GetValue(swatchValue)),
                                    A = aProperty != null ? Convert.ToInt32(aProperty.GetValue(swatchValue)) : 255
                                };
                                state["swatchColour"] = colorObj;
                            }
                            else
                            {
                                // This fallback still records a readable value when the swatch has
                                // no recognised channel properties.
                                state["swatchColour"] = swatchValue.ToString();
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                // Failed to extract ColorSwatch component state
            }
        }

        /// <summary>
        /// Debug version of PathMapper extraction that collects source and target patterns from lexers
        /// </summary>
        private void ExtractPathMapperState(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                // Try to access lexers property
                var lexersProperty = paramType.GetProperty("Lexers");
                if (lexersProperty != null)
                {
                    var lexersValue = lexersProperty.GetValue(param);
                    
                    if (lexersValue != null && lexersValue is System.Collections.IEnumerable lexersEnum)
                    {
                        // The enumerable is copied into a list first, so each lexer gets an
                        // index-based prefix: lexer0, lexer1 and so on.
                        var lexersList = new System.Collections.Generic.List<object>();
                        foreach (var lexer in lexersEnum)
                        {
                            lexersList.Add(lexer);
                        }
                        
                        // Extract the patterns of each lexer
                        var lexerData = new Dictionary<string, object>();
                        for (int i = 0; i < lexersList.Count; i++)
                        {
                            var lexer = lexersList[i];
                            
                            // All lexers write into one shared scratch dictionary, and the prefix
                            // keeps their keys apart. For example, a string property Mask on the
                            // second lexer lands under "lexer1_mask".
                            ExtractPatternsFromLexer(lexer, lexerData, $"lexer{i}");
                        }
                        
                        // Now extract the specific source and target patterns
                        string sourcePattern = null;
                        string targetPattern = null;
                        
                        // A key must contain "source" or "target" together with "mask", and must
                        // not contain "__mask". That double underscore appears when a member name
                        // starting with an underscore follows the prefix, such as field "_mask"
                        // under "lexer0" giving "lexer0__mask". "source" is tested first, so a key
                        // holding both words counts as source. Each match overwrites the previous
                        // one, so the last matching entry in enumeration order wins.
                        foreach (var kvp in lexerData)
                        {
                            var key = kvp.Key.ToLower();
                            // Values are compared as text, so stored bool entries become "True" or
                            // "False" and pass the non-empty test just like strings.
                            var value = kvp.Value?.ToString();
                            
                            if (!string.IsNullOrEmpty(value))
                            {
                                // Source mask key, excluding nested __mask keys
                                if (key.Contains("source") && key.Contains("mask") && !key.Contains("__mask"))
                                {
                                    sourcePattern = value;
                                }
                                // Target mask key, excluding nested __mask keys
                                else if (key.Contains("target") && key.Contains("mask") && !key.Contains("__mask"))
                                {
                                    targetPattern = value;
                                }
                            }
                        }
                        
                        // Add the extracted patterns to the state
                        if (!string.IsNullOrEmpty(sourcePattern))
                        {
                            state["sourcePattern"] = sourcePattern;
                        }
                        
                        if (!string.IsNullOrEmpty(targetPattern))
                        {
                            state["targetPattern"] = targetPattern;
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                // Failed to extract PathMapper component state
            }
        }
        
        /// <summary>
        /// Working version of PathMapper lexer extraction that finds actual pattern properties
        /// </summary>
        private void ExtractPatternsFromLexer(object lexer, Dictionary<string, object> state, string prefix)
        {
            try
            {
                // Nested lexer values can be null; returning early leaves the shared dictionary
                // unchanged.
                if (lexer == null) return;
                
                var lexerType = lexer.GetType();
                
                // Get all properties (both public and private)
                var properties = lexerType.GetProperties(
                    System.Reflection.BindingFlags.Public | 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance);
                
                foreach (var prop in properties)
                {
                    // The per-member try means a single failing getter, such as an indexer that
                    // needs arguments, skips only that property.
                    try
                    {
                        // Capture string properties (text patterns)
                        if (prop.PropertyType == typeof(string))
                        {
                            var stringValue = prop.GetValue(lexer) as string;
                            if (!string.IsNullOrEmpty(stringValue))
                            {
                                var key = $"{prefix}_{prop.Name.ToLower()}";
                                state[key] = stringValue;
                            }
                        }
                        // Also capture boolean properties that might be relevant
                        else if (prop.PropertyType == typeof(bool))
                        {
                            var boolValue = prop.GetValue(lexer);
                            if (boolValue != null)
                            {
                                var key = $"{prefix}_{prop.Name.ToLower()}";
                                state[key] = boolValue;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failed to extract lexer property
                    }
                }
                
                // Also try to get fields directly (both public and private)
                var fields = lexerType.GetFields(
                    System.Reflection.BindingFlags.Public | 
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance);
                // Fields use the same filter and key scheme as properties. They are read second,
                // so a field whose lowercase name matches a property's overwrites that property's
                // value.
                foreach (var field in fields)
                {
                    try
                    {
                        if (field.FieldType == typeof(string))
                        {
                            var stringValue = field.GetValue(lexer) as string;
                            if (!string.IsNullOrEmpty(stringValue))
                            {
                                var key = $"{prefix}_{field.Name.ToLower()}";
                                state[key] = stringValue;
                            }
                        }
                        else if (field.FieldType == typeof(bool))
                        {
                            var boolValue = field.GetValue(lexer);
                            if (boolValue != null)
                            {
                                var key = $"{prefix}_{field.Name.ToLower()}";
                                state[key] = boolValue;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failed to extract lexer field
                    }
                }
                
                // If this is a combo lexer, try to get nested lexers
                if (lexerType.Name == "GH_LexerCombo")
                {
                    // Look for Source/Target lexer properties
                    var possibleProperties = new[] { 
                        "SourceLexer", "TargetLexer", "Source", "Target",
                        "InputLexer", "OutputLexer"
                    };
                    
                    // This runs only for a lexer whose runtime type name is exactly GH_LexerCombo.
                    // Each listed name that exists and is non-null is extracted recursively, with
                    // the lowercase property name appended to the prefix (for example
                    // "lexer0_sourcelexer"), so nested keys stay distinguishable from the combo's
                    // own.
                    foreach (var propName in possibleProperties)
                    {
                        try
                        {
                            var prop = lexerType.GetProperty(propName, 
                                System.Reflection.BindingFlags.Public | 
                                System.Reflection.BindingFlags.NonPublic | 
                                System.Reflection.BindingFlags.Instance);
                            if (prop != null)
                            {
                                var value = prop.GetValue(lexer);
                                if (value != null)
                                {
                                    // Direct lexer component found
                                    
                                    ExtractPatternsFromLexer(value, state, $"{prefix}_{propName.ToLower()}");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Failed to extract direct lexer
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Error in recursive lexer extraction
            }
        }
        
        /// <summary>
        /// Looks for a fixed list of pattern-like property names, public or not, directly on the
        /// parameter's type. Each non-empty string value is stored under the lowercase name, so
        /// SourcePattern becomes "sourcepattern". Properties of any other type are ignored.
        /// </summary>
        private void CheckForDirectPatternProperties(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                // List of potential property names that might contain patterns
                var patternPropertyNames = new[] { 
                    "SourcePattern", "TargetPattern", "InputPattern", "OutputPattern",
                    "Source", "Target", "Input", "Output", "Pattern", "Expression",
                    "SourceText", "TargetText", "SourceExpression", "TargetExpression"
                };
                
                // Check for direct string properties that might contain patterns
                foreach (var propName in patternPropertyNames)
                {
                    // GetProperty sits outside the inner try. A lookup that throws, such as an
                    // ambiguous match, ends the whole scan through the outer catch, while a
                    // failing getter skips only that name.
                    var prop = paramType.GetProperty(propName, 
                        System.Reflection.BindingFlags.Public | 
                        System.Reflection.BindingFlags.NonPublic | 
                        System.Reflection.BindingFlags.Instance);
                    
                    if (prop != null && prop.PropertyType == typeof(string))
                    {
                        try
                        {
                            var value = prop.GetValue(param) as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                state[propName.ToLower()] = value;
                            }
                        }
                        catch (Exception)
                        {
                            // Failed to extract PathMapper pattern property
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failed to check for direct pattern properties
            }
        }
        
        /// <summary>
        /// Scans the non-public instance fields of the parameter's type for text containing a brace
        /// and stores it under "private_" plus the lowercase field name. Private fields declared on
        /// base types are not returned by this GetFields call.
        /// </summary>
        private void ExtractPatternsFromPrivateFields(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                var fields = paramType.GetFields(
                    System.Reflection.BindingFlags.NonPublic | 
                    System.Reflection.BindingFlags.Instance);
                    
                foreach (var field in fields)
                {
                    try
                    {
                        if (field.FieldType == typeof(string))
                        {
                            var value = field.GetValue(param) as string;
                            // Strings with neither "{" nor "}" are skipped, so ordinary private
                            // text does not reach the state.
                            if (!string.IsNullOrEmpty(value) && (value.Contains("{") || value.Contains("}")))
                            {
                                state[$"private_{field.Name.ToLower()}"] = value;
                            }
                        }
                        else if (field.FieldType.IsGenericType && 
                                 field.FieldType.GetGenericArguments().Contains(typeof(string)))
                        {
                            // A generic field qualifies when any of its type arguments is string,
                            // for example List<string> or a dictionary keyed by string. The value
                            // is enumerated, and only elements that are themselves strings
                            // containing a brace are kept.
                            var value = field.GetValue(param);
                            if (value is System.Collections.IEnumerable enumerable)
                            {
                                // The index counts every element, kept or not, so keys reflect
                                // each element's position. In a list ("a", "{0}"), only "{0}" is
                                // stored, with suffix _1. Dictionary elements are key/value pairs
                                // rather than strings, so they never match.
                                int index = 0;
                                foreach (var item in enumerable)
                                {
                                    var itemStr = item as string;
                                    if (itemStr != null && !string.IsNullOrEmpty(itemStr) && 
                                        (itemStr.Contains("{") || itemStr.Contains("}")))
                                    {
                                        state[$"private_{field.Name.ToLower()}_{index}"] = itemStr;
                                    }
                                    index++;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Failed to extract PathMapper private field
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract private field patterns
            }
        }
        
        /// <summary>
        /// Gets a friendly name for the component type
        /// </summary>
        private string GetComponentName(IGH_DocumentObject obj)
        {
            // Components and parameters report their Name; any other document object falls back to
            // its short runtime type name.
            if (obj is IGH_Component comp)
                return comp.Name;
            if (obj is IGH_Param param)
                return param.Name;
            return obj.GetType().Name;
        }
        
        /// <summary>
        /// Extracts Expression component specific state (only non-default values)
        /// </summary>
        private void ExtractExpressionState(IGH_Component comp, Dictionary<string, object> state)
        {
            try
            {
                // Only a public instance property named Expression is considered; inherited or
                // non-public variants are not searched with other flags.
                var compType = comp.GetType();
                
                // Target Expression property specifically
                var exprProp = compType.GetProperty("Expression", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                
                
                if (exprProp != null)
                {
                    // A non-string value becomes null through the as cast and is skipped. The
                    // trimmed text is compared to "x" and to empty, so " x " and whitespace-only
                    // text count as default and are omitted, while "x+1" is stored exactly as
                    // read, untrimmed.
                    var value = exprProp.GetValue(comp) as string;
                    
                    // Filter out default values: "x" or empty string
                    if (!string.IsNullOrEmpty(value) && value.Trim() != "x" && value.Trim() != "")
                    {
                        state["expression"] = value;
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract Expression component state
            }
        }
        
        /// <summary>
        /// Flags custom curve data when a curve property holds a value
        /// </summary>
        private void ExtractCurveData(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                // Look for curve-related properties
                var curveProperty = paramType.GetProperty("Curve") ?? paramType.GetProperty("CurveData");
                // Curve is preferred over CurveData. Only the presence of a non-null value is
                // recorded, as the fixed marker "custom_curve_data", not the curve itself.
                if (curveProperty != null)
                {
                    var curveData = curveProperty.GetValue(param);
                    if (curveData != null)
                    {
                        // Indicate that custom curve data exists
                        state["curveData"] = "custom_curve_data";
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract curve data
            }
        }
        
        /// <summary>
        /// Serializes color enumerable objects to RGBA values instead of incorrect {R}, {G}, {B} syntax
        /// </summary>
        private object SerializeColors(object colors)
        {
            try
            {
                var colorList = new List<object>();
                
                // Input that is not enumerable yields an empty list rather than null.
                if (colors is System.Collections.IEnumerable enumerable)
                {
                    foreach (var color in enumerable)
                    {
                        if (color is System.Drawing.Color drawingColor)
                        {
                            colorList.Add(new
                            {
                                R = drawingColor.R,
                                G = drawingColor.G,
                                B = drawingColor.B,
                                A = drawingColor.A
                            });
                        }
                        else
                        {
                            // Handle other color-like objects
                            var colorType = color.GetType();
                            // Elements that are not a Color are read by property name. Those
                            // lacking R, G or B are dropped without a placeholder, and A defaults
                            // to 255 when absent. A null element throws on GetType, which returns
                            // an empty list from the catch and discards the colors already
                            // collected.
                            var rProperty = colorType.GetProperty("R");
                            var gProperty = colorType.GetProperty("G");
                            var bProperty = colorType.GetProperty("B");
                            var aProperty = colorType.GetProperty("A");
                            
                            if (rProperty != null && gProperty != null && bProperty != null)
                            {
                                colorList.Add(new
                                {
                                    R = Convert.ToInt32(rProperty.GetValue(color)),
                                    G = Convert.ToInt32(gProperty.GetValue(color)),
                                    B = Convert.ToInt32(bProperty.GetValue(color)),
                                    A = aProperty != null ? Convert.ToInt32(aProperty.GetValue(color)) : 255
                                });
                            }
                        }
                    }
                }
                
                // The list keeps input order for every element that could be read, so its length
                // can be shorter than the input.
                return colorList;
            }
            catch (Exception)
            {
                return new List<object>();
            }
        }
        
        /// <summary>
        /// Serializes interval objects to proper min/max values instead of {T0}, {T1} syntax
        /// </summary>
        private object SerializeInterval(object interval)
        {
            try
            {
                // A null input gives null, which callers treat as no interval.
                if (interval == null)
                    return null;
                    
                var intervalType = interval.GetType();
                
                // Try to get Min and Max properties
                var minProperty = intervalType.GetProperty("Min") ?? intervalType.GetProperty("T0") ?? intervalType.GetProperty("From");
                // Each bound is looked up by names in order of preference: Min, T0, From for the
                // lower bound and Max, T1, To for the upper bound. Both must exist, and they need
                // not use the same naming style.
                var maxProperty = intervalType.GetProperty("Max") ?? intervalType.GetProperty("T1") ?? intervalType.GetProperty("To");
                
                if (minProperty != null && maxProperty != null)
                {
                    var min = Convert.ToDouble(minProperty.GetValue(interval));
                    var max = Convert.ToDouble(maxProperty.GetValue(interval));
                    
                    return new { min = min, max = max };
                }
                
                // If not a structured interval, try to parse it as string representation
                var intervalString = interval.ToString();
                // Without bound properties, the text form is parsed instead. Every "to" is
                // replaced by a comma, so "0 to 10" becomes "0 , 10", which splits into two parts
                // parsed as min 0 and max 10. "1,2,3" splits into three parts and returns null.
                // Parsing uses the current culture.
                if (intervalString.Contains("to") || intervalString.Contains(","))
                {
                    // Try to parse "x to y" or "x,y" format
                    var parts = intervalString.Replace("to", ",").Split(',');
                    if (parts.Length == 2 && 
                        double.TryParse(parts[0].Trim(), out double min) && 
                        double.TryParse(parts[1].Trim(), out double max))
                    {
                        return new { min = min, max = max };
                    }
                }
                
                // Null here means no readable interval; callers store nothing or null depending on
                // their own checks.
                return null; // Not a valid interval
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Extracts GenePool ranges when any can be serialized
        /// </summary>
        private void ExtractGenePoolRanges(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                // Look for ranges property
                var rangesProperty = paramType.GetProperty("Ranges") ?? paramType.GetProperty("Range");
                // Ranges is preferred over Range.
                if (rangesProperty != null)
                {
                    var ranges = rangesProperty.GetValue(param);
                    if (ranges != null)
                    {
                        var serializedRanges = SerializeGenePoolRanges(ranges);
                        if (serializedRanges != null)
                        {
                            // The key is set only when SerializeGenePoolRanges finds at least one
                            // min/max pair, because it returns null otherwise.
                            state["ranges"] = serializedRanges;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract GenePool ranges
            }
        }
        
        /// <summary>
        /// Extracts GenePool values when any are present
        /// </summary>
        private void ExtractGenePoolValues(IGH_Param param, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                
                // Look for values property
                var valuesProperty = paramType.GetProperty("Values") ?? paramType.GetProperty("CurrentValues");
                // Values is preferred over CurrentValues.
                if (valuesProperty != null)
                {
                    var values = valuesProperty.GetValue(param);
                    if (values != null)
                    {
                        // SerializeGenePoolValues returns a list on success and failure alike, so
                        // an empty list, not null, signals that there are no values. Only a
                        // non-empty list is stored under currentValues.
                        var serializedValues = SerializeGenePoolValues(values);
                        // Only include if values are not empty
                        if (serializedValues is List<object> valueList && 
                            valueList.Count > 0)
                        {
                            state["currentValues"] = serializedValues;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract GenePool values
            }
        }
        
        /// <summary>
        /// Serializes GenePool values to proper numeric arrays instead of {0}, {1}, {2} syntax
        /// </summary>
        private object SerializeGenePoolValues(object values)
        {
            try
            {
                var valueList = new List<object>();
                
                // Input that is not enumerable yields an empty list. Doubles are kept, floats are
                // widened, and anything else is parsed from its text in the current culture, so an
                // int 3 becomes 3.0 while text such as "abc" is dropped.
                if (values is System.Collections.IEnumerable enumerable)
                {
                    foreach (var value in enumerable)
                    {
                        // A null element throws on ToString in the last branch. That sends control
                        // to the catch, which returns an empty list and loses the values already
                        // gathered.
                        if (value is double d)
                        {
                            valueList.Add(d);
                        }
                        else if (value is float f)
                        {
                            valueList.Add((double)f);
                        }
                        else
                        {
                            // Try to convert to double
                            if (double.TryParse(value.ToString(), out double parsed))
                            {
                                valueList.Add(parsed);
                            }
                        }
                    }
                }
                
                return valueList;
            }
            catch (Exception)
            {
                return new List<object>();
            }
        }
        
        /// <summary>
        /// Serializes GenePool ranges to proper min/max arrays instead of {0}, {1}, {2} syntax
        /// </summary>
        private object SerializeGenePoolRanges(object ranges)
        {
            try
            {
                var rangeList = new List<object>();
                
                if (ranges is System.Collections.IEnumerable enumerable)
                {
                    foreach (var range in enumerable)
                    {
                        // Handle range objects that might have min/max properties
                        var rangeType = range.GetType();
                        // Each element needs Min or Minimum and also Max or Maximum to be kept;
                        // elements lacking either are skipped. Name is preferred over Description.
                        var minProperty = rangeType.GetProperty("Min") ?? rangeType.GetProperty("Minimum");
                        var maxProperty = rangeType.GetProperty("Max") ?? rangeType.GetProperty("Maximum");
                        var nameProperty = rangeType.GetProperty("Name") ?? rangeType.GetProperty("Description");
                        
                        if (minProperty != null && maxProperty != null)
                        {
                            // A dictionary is used so the optional name key can be added
                            // afterwards. Example: an element with Minimum 0, Maximum 5 and Name
                            // "a" becomes {min=0, max=5, name="a"}.
                            var rangeObj = new Dictionary<string, object>
                            {
                                ["min"] = Convert.ToDouble(minProperty.GetValue(range)),
                                ["max"] = Convert.ToDouble(maxProperty.GetValue(range))
                            };
                            
                            // The name key is added whenever the property exists, and its value
                            // can be null when the getter returns null.
                            if (nameProperty != null)
                            {
                                rangeObj["name"] = nameProperty.GetValue(range)?.ToString();
                            }
                            
                            rangeList.Add(rangeObj);
                        }
                    }
                }
                
                // An empty result is reported as null so callers omit the key. A conversion
                // failure or a null element also gives null for the whole collection.
                return rangeList.Count > 0 ? rangeList : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Extracts interval properties only if they differ from default (0,1) and serializes them properly
        /// </summary>
        private void ExtractNonDefaultInterval(IGH_Param param, string propertyName, Dictionary<string, object> state)
        {
            try
            {
                var paramType = param.GetType();
                // The property name comes from the caller, and its lowercase form becomes the key,
                // so "Domain" gives "domain".
                var property = paramType.GetProperty(propertyName);
                
                if (property != null)
                {
                    var value = property.GetValue(param);
                    if (value != null)
                    {
                        // Check if it's an interval and not default
                        var serialized = SerializeInterval(value);
                        // Only values that SerializeInterval can read as a min/max pair are
                        // considered further.
                        if (serialized != null)
                        {
                            // Simple check - if min or max is not 0 or 1, it's likely non-default
                            dynamic interval = serialized;
                            // SerializeInterval returns an anonymous object, so min and max are
                            // read through dynamic binding. The value is stored unless it is
                            // exactly 0 to 1: an interval of 0 to 1 is skipped, while 0 to 10 or
                            // -1 to 1 is kept.
                            if (interval.min != 0.0 || interval.max != 1.0)
                            {
                                state[propertyName.ToLower()] = serialized;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failed to extract interval property
            }
        }
        #endregion
    }
}
