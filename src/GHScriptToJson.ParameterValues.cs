/*
 * Helpers that turn Grasshopper parameter data into values ready for JSON, and that decide whether
 * a parameter's stored values differ from the default for their type. The HasNonDefault checks
 * each scan a list of values that has already been extracted. They return true as soon as one item
 * falls outside a 0.001 tolerance around its default, and the object-list variants treat any item
 * they cannot read as non-default. SerializeGenericValue maps goo wrappers to anonymous objects or
 * primitives. Its member names (X/Y/Z, Min/Max, Origin/XAxis/YAxis) are the ones the domain,
 * vector and plane checks read back. The remaining methods probe parameter types by reflection for
 * an expression string, a reparameterize flag and principal, degrees and invert settings, writing
 * what they find into a dictionary the caller supplies and swallowing reflection errors.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Canvas;
using System.Reflection;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        /// <summary>
        /// Check if any values in the list are non-default (equivalent to non-zero with identity factors)
        /// </summary>
        private bool HasNonDefaultDomainValues(List<object> values)
        {
            // The loop returns on the first non-default item, so an empty list yields false.
            foreach (var value in values)
            {
                try
                {
                    // Dynamic binding accepts the anonymous {Min, Max} objects built by
                    // SerializeGenericValue, as well as any other object exposing Min and Max
                    // members.
                    dynamic d = value;
                    double min = Convert.ToDouble(d.Min);
                    // For example, Min = 0 and Max = 2 differs from 1 by 1, so the check below
                    // returns true, while Min = 0.0004 and Max = 1 stays default.
                    double max = Convert.ToDouble(d.Max);

                    // Default domain is [0,1] (Min=0, Max=1)
                    if (Math.Abs(min) > 0.001 || Math.Abs(max - 1.0) > 0.001)
                        return true;
                }
                catch
                {
                    // A missing member or a failed conversion throws, and such an item is counted
                    // as non-default rather than skipped.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Serialize arbitrary Grasshopper IGH_Goo values to their raw types for JSON
        /// </summary>
        private object SerializeGenericValue(object value)
        {
            // Type tests run in a fixed order and the first match wins; any value that matches
            // none of them falls through to its ToString text.
            try
            {
                if (value is GH_Point p)
                {
                    // Points and vectors both become {X, Y, Z} objects, which is the shape
                    // HasNonDefaultVectorValues reads back.
                    return new { X = p.Value.X, Y = p.Value.Y, Z = p.Value.Z };
                }
                else if (value is GH_Vector v)
                {
                    return new { X = v.Value.X, Y = v.Value.Y, Z = v.Value.Z };
                }
                else if (value is GH_Plane gpl)
                {
                    // Only the origin and the X and Y axes are written, which are the nine numbers
                    // HasNonDefaultPlaneValues compares; the plane's Z axis is left out.
                    return new 
                    { 
                        Origin = new { X = gpl.Value.Origin.X, Y = gpl.Value.Origin.Y, Z = gpl.Value.Origin.Z }, 
                        XAxis = new { X = gpl.Value.XAxis.X, Y = gpl.Value.XAxis.Y, Z = gpl.Value.XAxis.Z }, 
                        YAxis = new { X = gpl.Value.YAxis.X, Y = gpl.Value.YAxis.Y, Z = gpl.Value.YAxis.Z } 
                    };
                }
                else if (value is GH_Interval ghInterval)
                {
                    // The {Min, Max} shape here is what HasNonDefaultDomainValues expects.
                    return new { Min = ghInterval.Value.Min, Max = ghInterval.Value.Max };
                }
                else if (value is GH_Number gn)
                {
                    // Scalar wrappers unwrap to their raw double, int, bool or string, so the
                    // serializer writes a primitive instead of a nested object.
                    return gn.Value;
                }
                else if (value is GH_Integer ghInteger)
                {
                    return ghInteger.Value;
                }
                else if (value is GH_Boolean gb)
                {
                    return gb.Value;
                }
                else if (value is GH_String gs)
                {
                    return gs.Value;
                }
                
                return value.ToString();
            }
            catch (Exception)
            {
                // If reading a wrapper's Value throws, the result falls back to its text form.
                return value.ToString();
            }
        }

        /// <summary>
        /// Chooses the value a slider is treated as holding by default: zero when the slider's
        /// range contains zero, otherwise its minimum. For example, the range [-5, 10] gives 0.0,
        /// [2, 8] gives 2.0 and [-8, -3] gives -8.0. Any error while reading the slider also yields
        /// 0.0.
        /// </summary>
        private double GetSliderDefaultValue(GH_NumberSlider slider)
        {
            try
            {
                decimal min = slider.Slider.Minimum;
                decimal max = slider.Slider.Maximum;
                
                if (min <= 0 && max >= 0)
                    return 0.0;
                    
                return (double)min;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Check if any values in the list are non-default (equivalent to non-zero)
        /// </summary>
        private bool HasNonDefaultNumberValues(List<double> values)
        {
            // The tolerance matches the domain and vector checks, so 0.0005 counts as zero and
            // 0.002 does not.
            return values.Any(v => Math.Abs(v) > 0.001); // Consider non-zero as non-default
        }
        
        private bool HasNonDefaultIntegerValues(List<int> values)
        {
            // Integers are compared exactly with no tolerance; an empty list returns false.
            return values.Any(v => v != 0); // Consider non-zero as non-default
        }
        
        private bool HasNonDefaultBooleanValues(List<bool> values)
        {
            // A single true anywhere in the list is enough.
            return values.Any(v => v); // Consider true as non-default
        }

        /// <summary>
        /// Check if any values in the text list are non-default (equivalent to non-empty string)
        /// </summary>
        private bool HasNonDefaultStringValues(List<string> values)
        {
            // Whitespace-only strings count as non-default, because IsNullOrEmpty is used rather
            // than IsNullOrWhiteSpace.
            return values.Any(v => !string.IsNullOrEmpty(v)); // Consider non-empty as non-default
        }

        /// <summary>
        /// Check if any values in the vector list are non-default (equivalent to non-zero vectors)
        /// </summary>
        private bool HasNonDefaultVectorValues(List<object> values)
        {
            // X, Y and Z are read dynamically, so the anonymous point and vector objects from
            // SerializeGenericValue are accepted alike. For example, {0, 0, 0.0004} stays default
            // and {0, 0.01, 0} does not.
            foreach (var value in values)
            {
                try
                {
                    dynamic d = value;
                    double x = Convert.ToDouble(d.X);
                    double y = Convert.ToDouble(d.Y);
                    double z = Convert.ToDouble(d.Z);

                    // Consider vector non-default if any component is non-zero
                    if (Math.Abs(x) > 0.001 || Math.Abs(y) > 0.001 || Math.Abs(z) > 0.001)
                        return true;
                }
                catch
                {
                    // An item without readable X, Y and Z members is counted as non-default.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Extracts expression snippet from expression-based parameters
        /// </summary>
        private string ExtractParameterExpression(IGH_Param param)
        {
            // Two lookups run in order: first a public string property named Expression, then the
            // first non-public instance string field whose lowercased name contains "expression".
            // A null or empty result from the first lookup falls through to the second, and null
            // is returned when neither yields text.
            try
            {
                // Try to get Expression property (for Number and Integer expression params)
                var expressionProp = param.GetType().GetProperty("Expression", BindingFlags.Public | BindingFlags.Instance);
                if (expressionProp != null && expressionProp.PropertyType == typeof(string))
                {
                    var exprValue = expressionProp.GetValue(param) as string;
                    if (!string.IsNullOrEmpty(exprValue)) return exprValue;
                }

                // Try to find a non-public expression field in the parameter type
                var fields = param.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                // The name match ignores case because the name is lowercased first, so a field
                // such as m_Expression would match.
                var exprField = fields.FirstOrDefault(f => f.Name.ToLower().Contains("expression") && f.FieldType == typeof(string));
                if (exprField != null)
                {
                    var val = exprField.GetValue(param) as string;
                    if (!string.IsNullOrEmpty(val)) return val;
                }
            }
            catch (Exception)
            {
                // Silently ignore reflection issues
            }
            return null;
        }

        /// <summary>
        /// Gets the Reparameterize configuration state for curve and surface parameters
        /// </summary>
        private bool GetReparameterizeState(IGH_Param param)
        {
            // Only curve and surface parameters are inspected, and both branches read a public
            // bool Reparameterize property by reflection. Any other parameter type, a missing or
            // non-bool property, or a reflection failure gives false.
            try
            {
                if (param is Grasshopper.Kernel.Parameters.Param_Curve)
                {
                    var prop = param.GetType().GetProperty("Reparameterize");
                    if (prop != null && prop.PropertyType == typeof(bool))
                        return (bool)prop.GetValue(param);
                }
                else if (param is Grasshopper.Kernel.Parameters.Param_Surface)
                {
                    var prop = param.GetType().GetProperty("Reparameterize");
                    if (prop != null && prop.PropertyType == typeof(bool))
                        return (bool)prop.GetValue(param);
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Dynamically inspect parameter configuration for Principal modes
        /// </summary>
        private void TryCapturePrincipalSetting(IGH_Param param, Dictionary<string, object> settings)
        {
            // There are two stages. The first looks for a public readable property named
            // Principal, IsPrincipal or IsAnglePrincipal on the parameter. If none of these
            // decides the result, the second checks whether the owning component reports this
            // parameter as its principal input. The first step that decides writes to settings and
            // returns.
            try
            {
                string[] searchAttrs = new[] { "Principal", "IsPrincipal", "IsAnglePrincipal" };
                foreach (var attr in searchAttrs)
                {
                    PropertyInfo prop = param.GetType().GetProperty(attr, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanRead)
                    {
                        if (prop.PropertyType == typeof(bool))
                        {
                            // A false bool does not return, so the search moves on to the next
                            // name and then to the owning-component check.
                            bool isPrincipal = (bool)prop.GetValue(param);
                            if (isPrincipal)
                            {
                                settings["Principal"] = true;
                                return;
                            }
                        }
                        else if (prop.PropertyType.IsEnum)
                        {
                            // An enum is recorded under its own property name whatever its value.
                            // It also sets Principal when its text contains "Principal" but
                            // neither "Not" nor "Cannot", so a name containing both "Principal"
                            // and "Not" is stored but not flagged. The method returns after the
                            // first enum property either way.
                            string modeStr = prop.GetValue(param).ToString();
                            settings[attr] = modeStr;
                            if (modeStr.Contains("Principal") && !modeStr.Contains("Not") && !modeStr.Contains("Cannot"))
                            {
                                settings["Principal"] = true;
                            }
                            return;
                        }
                        else if (prop.PropertyType == typeof(string))
                        {
                            // An empty string is skipped and the search continues. A non-empty
                            // string is stored, and it is flagged only on an exact
                            // case-insensitive match of IsPrincipal or Principal.
                            string modeStr = prop.GetValue(param) as string;
                            if (!string.IsNullOrEmpty(modeStr))
                            {
                                settings[attr] = modeStr;
                                if (modeStr.Equals("IsPrincipal", StringComparison.OrdinalIgnoreCase) || modeStr.Equals("Principal", StringComparison.OrdinalIgnoreCase))
                                {
                                    settings["Principal"] = true;
                                }
                                return;
                            }
                        }
                    }
                }

                // Check topmost IGH_Component input params dynamically
                if (param.Attributes?.GetTopLevel?.DocObject is IGH_Component comp)
                {
                    // This point is reached only when no named property on the parameter settled
                    // the result; the owner comes from the top-level attributes' document object.
                    var inputs = comp.Params.Input;
                    // A parameter that is not among the owner's inputs, such as an output, stops
                    // here with settings unchanged.
                    int index = inputs.ToList().IndexOf(param);
                    if (index >= 0)
                    {
                        var compType = comp.GetType();
                        // PrincipalInput is tried before PrincipalParameter, and the value it
                        // returns must be this very parameter instance.
                        var prop = compType.GetProperty("PrincipalInput") ?? compType.GetProperty("PrincipalParameter");
                        if (prop != null && prop.CanRead)
                        {
                            try
                            {
                                var principalParam = prop.GetValue(comp) as IGH_Param;
                                if (principalParam == param)
                                {
                                    settings["Principal"] = true;
                                    return;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Detects 'Use Degrees' configuration for angle parameters
        /// </summary>
        private void TryCaptureDegreesModifier(IGH_Param param, Dictionary<string, object> settings)
        {
            try
            {
                // Four names are checked in order. A true bool, or an enum whose text contains
                // "degree" in any case, sets UseDegrees and returns, and the enum text is also
                // kept under AngleUnit. False bools, enums without "degree" and properties of
                // other types leave settings unchanged, and the search goes on.
                string[] searchProps = new[] { "UseDegrees", "AngleUnit", "Degrees", "UseDegreesInput" };
                foreach (var attr in searchProps)
                {
                    PropertyInfo prop = param.GetType().GetProperty(attr, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanRead)
                    {
                        if (prop.PropertyType == typeof(bool))
                        {
                            bool useDeg = (bool)prop.GetValue(param);
                            if (useDeg)
                            {
                                settings["UseDegrees"] = true;
                                return;
                            }
                        }
                        else if (prop.PropertyType.IsEnum)
                        {
                            string unitStr = prop.GetValue(param).ToString();
                            if (unitStr.ToLower().Contains("degree"))
                            {
                                settings["UseDegrees"] = true;
                                settings["AngleUnit"] = unitStr;
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Detects 'Invert' configuration for boolean parameters
        /// </summary>
        private void TryCaptureInvertModifier(IGH_Param param, Dictionary<string, object> settings)
        {
            try
            {
                // Only public readable bool properties are considered. The first one that is true
                // sets Invert and stops the search; a parameter with none leaves settings
                // untouched.
                string[] searchProps = new[] { "Invert", "IsInverted", "InvertLogic", "Inverted" };
                foreach (var attr in searchProps)
                {
                    PropertyInfo prop = param.GetType().GetProperty(attr, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.PropertyType == typeof(bool) && prop.CanRead)
                    {
                        bool inverted = (bool)prop.GetValue(param);
                        if (inverted)
                        {
                            settings["Invert"] = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

    }
}
