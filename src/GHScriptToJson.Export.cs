/*
 * Exports the selected Grasshopper objects as a JSON description, saves it to a local library and
 * can upload it. SolveInstance reads two boolean inputs and picks a live or cached selection. It
 * asks for a description, then walks the objects to build component records (relative positions,
 * parameter settings, state) and a deduplicated list of wires between them. The JSON is written as
 * an individual file and appended to a compiled array file; when contributing it is also uploaded
 * and the result classified. Because the work spans awaits, the status is kept in _exportStatus
 * and published by a solve scheduled at the end, while the static helpers write captured settings
 * back onto parameters.
 */
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel.Special;
using Rhino;
using ValriVan.Prompts;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using ValriVan.Utils;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        /// <summary>
        /// Copies a fixed set of public instance properties from the parameter into
        /// additionalSettings by reflection. Bool values are stored as-is, enum values as their
        /// names, and strings only when non-empty; a matching name of any other type is ignored,
        /// and names the concrete class lacks never appear. A failure on one property is swallowed
        /// so the rest are still read, and the outer try keeps any error from reaching the caller.
        /// </summary>
        private void TryGetAdditionalSettings(IGH_Param param, Dictionary<string, object> additionalSettings)
        {
            try
            {
                var publicProps = param.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                foreach (var prop in publicProps)
                {
                    try
                    {
                        // The name must appear in this list and the property must be readable;
                        // LINQ Contains on a string array uses ordinal equality, so the case must
                        // match exactly.
                        if (new[] { "Reverse", "Simplify", "Flatten", "Graft", "Hidden", 
                                  "Optional", "Locked", "Reparameterize", "IsExpression", 
                                  "IsPreviewCapable", "IsBakeCapable", "Principal", 
                                  "IsPrincipal", "IsAnglePrincipal", "UseDegrees", 
                                  "AngleUnit", "Degrees", "Invert", 
                                  "IsInverted", "InvertLogic" }.Contains(prop.Name) && prop.CanRead)
                        {
                            if (prop.PropertyType == typeof(bool))
                            {
                                additionalSettings[prop.Name] = prop.GetValue(param);
                            }
                            else if (prop.PropertyType.IsEnum)
                            {
                                additionalSettings[prop.Name] = prop.GetValue(param).ToString();
                            }
                            else if (prop.PropertyType == typeof(string))
                            {
                                var value = prop.GetValue(param) as string;
                                // Null or empty strings are left out, so the key is absent rather
                                // than stored empty.
                                if (!string.IsNullOrEmpty(value))
                                {
                                    additionalSettings[prop.Name] = value;
                                }
                            }
                        }
                    }
                    catch {} // Property might not be readable or might throw exception
                }

                // Capture common special cases for Grasshopper params
                
                TryCapturePrincipalSetting(param, additionalSettings);
                // These capture helpers run after the reflection loop and write into the same
                // dictionary; since they sit inside the outer try, an exception from one also
                // skips the ones after it and ends the method quietly.
                TryCaptureDegreesModifier(param, additionalSettings);
                TryCaptureInvertModifier(param, additionalSettings);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Writes captured settings back onto a list of parameters. Each setting is matched to the
        /// first parameter whose Name equals its parameterName ignoring case. Each setting is
        /// handled inside its own try, so one failing parameter doesn't stop the others.
        /// </summary>
        private static void ApplySettingsToParameters(List<IGH_Param> parameters, List<ParameterDataSettings> settings, string paramType)
        {
            foreach (var setting in settings)
            {
                try
                {
                    var param = parameters.FirstOrDefault(p => p.Name.Equals(setting.parameterName, StringComparison.OrdinalIgnoreCase));
                    // Settings whose name matches no parameter are ignored; after a match the
                    // parameter is expired with ExpireSolution(true) even if nothing changed, so
                    // it recomputes.
                    if (param == null) continue;

                    // Apply Data Mapping
                    if (Enum.TryParse<GH_DataMapping>(setting.dataMapping, out var mapping))
                    {
                        // GH_DataMapping names such as None, Flatten or Graft parse here; TryParse
                        // is case-sensitive by default and returns false for null or unknown text,
                        // which leaves the parameter's current mapping unchanged.
                        param.DataMapping = mapping;
                    }
                    
                    // Apply Reparameterize setting for Curve parameters only
                    if (setting.isReparameterized)
                    {
                        // Only a true flag is pushed, so a false setting never switches
                        // reparameterizing off on a parameter; the returned success flag is not
                        // needed here.
                        TrySetReparameterizeState(param, setting.isReparameterized);
                    }

                    // Apply additional settings
                    if (setting.additionalSettings != null)
                    {
                        // additionalSettings is null when nothing was captured for this parameter,
                        // and then this step is skipped.
                        TryApplyAdditionalSettings(param, setting.additionalSettings);
                    }
                    
                    // Force update the parameter
                    param.ExpireSolution(true);
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Sets a bool Reparameterize property through reflection, but only on curve or surface
        /// parameters whose runtime type exposes it as writable. Returns true only when the value
        /// was written; any other parameter type, a missing or non-bool property, or an exception
        /// gives false.
        /// </summary>
        private static bool TrySetReparameterizeState(IGH_Param param, bool state)
        {
            try
            {
                // Check for Curve-specific reparameterize property (Param_Curve, Param_Surface)
                if (param is Grasshopper.Kernel.Parameters.Param_Curve || 
                    param is Grasshopper.Kernel.Parameters.Param_Surface)
                {
                    var prop = param.GetType().GetProperty("Reparameterize");
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(bool))
                    {
                        prop.SetValue(param, state);
                        return true;
                    }
                }
                
                // For other params, don't set reparameterize
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies each stored key and value to the public instance property of the same name,
        /// matched with exact case. A string stored for an enum property is turned back into the
        /// enum with Enum.Parse. The value is written only if the property is writable and its type
        /// equals the value's runtime type exactly: a bool lands on a bool property, but a long is
        /// not written onto an int property. Any failure, including a null value or an unknown enum
        /// name, skips just that key.
        /// </summary>
        private static void TryApplyAdditionalSettings(IGH_Param param, Dictionary<string, object> additionalSettings)
        {
            foreach (var setting in additionalSettings)
            {
                try
                {
                    var prop = param.GetType().GetProperty(setting.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    
                    // Enum settings are captured as their names
                    var value = prop != null && prop.PropertyType.IsEnum && setting.Value is string name ? Enum.Parse(prop.PropertyType, name) : setting.Value;
                    if (prop != null && prop.CanWrite && prop.PropertyType == value.GetType())
                    {
                        prop.SetValue(param, value);
                    }
                }
                catch {} // Property might not be writable or might throw exception
            }
        }

        /// <summary>
        /// Runs on each solve of the component. It is async so the plugin submission and the upload
        /// can be awaited; the code after those awaits resumes later, so the outcome is stored in
        /// _exportStatus instead of being written to DA, and a follow-up solve is scheduled at the
        /// end to output it.
        /// </summary>
        protected override async void SolveInstance(IGH_DataAccess DA)
        {
            // Initialize plugin database manager
            PluginDatabaseManager.Initialize();

            // The solve scheduled at the end of an export outputs its status
            if (_exportStatus != null)
            {
                // A pending status means this solve came from the ScheduleSolution call of a
                // previous export: the status is output once and cleared, and no new export
                // starts.
                DA.SetData(0, _exportStatus);
                _exportStatus = null;
                return;
            }
            
            bool my_library = false;
            bool contribute = true;
            
            // Input 0 enables saving to the local library and input 1 enables contributing; if
            // either can't be read the solve stops with no output.
            if (!DA.GetData(0, ref my_library) || !DA.GetData(1, ref contribute)) return;

            var doc = OnPingDocument();
            if (doc == null)
            {
                DA.SetData(0, "Document not available");
                return;
            }
            // The live selection is taken straight from the document objects' attributes.
            var currentSelectedObjects = doc.Objects.Where(o => o.Attributes.Selected).ToList();
            List<IGH_DocumentObject> selectedObjects;

            // Four or more selected objects start a new export set: the list is copied into the
            // cache and any cached description is dropped, so a fresh one is asked for. With
            // fewer, a cached set of at least four is reused; otherwise the solve stops with a
            // warning.
            if (currentSelectedObjects.Count >= 4)
            {
                selectedObjects = currentSelectedObjects;
                _cachedSelectedObjects = new List<IGH_DocumentObject>(selectedObjects);
                _hasCachedSelection = true;
                _cachedDescription = "";
                _hasCachedDescription = false;
            }
            else if (_hasCachedSelection && _cachedSelectedObjects.Count >= 4)
            {
                selectedObjects = _cachedSelectedObjects;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Using previously selected components");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please select at least 4 components.");
                DA.SetData(0, "Please select the components");
                return;
            }

            string description = "";
            if (my_library)
            {
                // The description dialog is shown only when none is cached or the cached text is
                // empty, and cancelling it aborts the export. An accepted description is cached so
                // later solves with the same selection reuse it.
                if (!_hasCachedDescription || string.IsNullOrEmpty(_cachedDescription))
                {
                    var descriptionForm = new ScriptDescriptionForm();
                    if (descriptionForm.ShowDialog() == DialogResult.OK)
                    {
                        description = descriptionForm.GetFormattedDescription();
                        _cachedDescription = description;
                        _hasCachedDescription = true;
                    }
                    else
                    {
                        DA.SetData(0, "Export cancelled by user");
                        return;
                    }
                }
                else
                {
                    description = _cachedDescription;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Using previously entered description");
                }
            }
            else
            {
                // With the library input off nothing is exported, so every path past this point
                // has my_library set.
                DA.SetData(0, "My Library is disabled");
                return;
            }
            ExportProgressForm progressForm = null;
            try
            {
                // Create and show progress form
                progressForm = new ExportProgressForm();
                // Show is modeless, so the status updates below appear while the work continues.
                progressForm.Show();
                
                progressForm.UpdateStatus("Processing selected components...");
                
                // Analyze and auto-submit plugin dependencies
                try
                {
                    progressForm.UpdateStatus("Analyzing plugin dependencies...");
                    // Submitting the selected objects' plugin data is awaited, but any failure is
                    // ignored so it never blocks the export.
                    await PluginDatabaseManager.SubmitPluginDataAsync(selectedObjects);
                    progressForm.UpdateStatus("Plugin data submitted successfully...");
                }
                catch (Exception)
                {
                    // Plugin analysis error: handled silently
                }

                // Ids are 1-based and assigned left to right by pivot X; OrderBy is stable, so
                // objects at the same X keep their selection order. For example, pivots at X = 50,
                // 10 and 30 get ids 3, 1 and 2. These ids identify objects in both the component
                // records and the connections.
                var idMap = new Dictionary<IGH_DocumentObject, int>();
                var idCounter = 1;
                
                foreach (var obj in selectedObjects.OrderBy(o => o.Attributes.Pivot.X))
                    idMap[obj] = idCounter++;

                progressForm.UpdateStatus("Analyzing component properties...");
                var componentsList = new List<object>();
                // Positions are stored relative to the smallest pivot X and Y of the set, so the
                // export doesn't depend on where the group sat on the canvas. A pivot at (120, 80)
                // with minX 100 and minY 40 becomes (20, 40). Min would throw on an empty list,
                // but the set always holds at least four objects here.
                float minX = selectedObjects.Min(o => o.Attributes.Pivot.X);
                float minY = selectedObjects.Min(o => o.Attributes.Pivot.Y);
                // Records are emitted in the same left-to-right order used for ids, so they appear
                // in ascending id order.
                foreach (var obj in selectedObjects.OrderBy(o => o.Attributes.Pivot.X))
                {
                    string objectType = "Unknown";
                    string componentGuid = obj.ComponentGuid.ToString();
                    var parameters = new Dictionary<string, object>();
                    var inputSettings = new List<ParameterDataSettings>();
                    var outputSettings = new List<ParameterDataSettings>();
                    string typeName;

                    // Determine object type and get appropriate settings
                    if (obj is GH_NumberSlider slider)
                    {
                        // Sliders and panels are tested before the general IGH_Param case because
                        // they are parameters too; these branches also record the current value
                        // under params.Value.
                        typeName = "Number Slider";
                        objectType = "Parameter";
                        parameters["Value"] = slider.CurrentValue;
                        outputSettings = GetParameterSettings(new List<IGH_Param> { slider });

                    }
                    else if (obj is GH_Panel panel)
                    {
                        typeName = "Panel";
                        objectType = "Parameter";
                        var panelText = "";
                        // The panel's text is found by scanning its non-public instance fields for
                        // names containing "text" in any case and taking the first non-empty
                        // string. If none is non-empty, the last such field's value is kept, which
                        // may be null or empty; with no matching field it stays empty.
                        var fields = panel.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        foreach (var f in fields)
                        {
                            if (f.Name.ToLower().Contains("text"))
                            {
                                panelText = f.GetValue(panel) as string;
                                if (!string.IsNullOrEmpty(panelText)) break;
                            }
                        }
                        parameters["Value"] = panelText;
                        outputSettings = GetParameterSettings(new List<IGH_Param> { panel });

                    }
                    else if (obj is IGH_Component comp)
                    {
                        typeName = comp.Name;
                        objectType = "Component";
                        try
                        {
                            // A component records settings for both its inputs and outputs; if
                            // reading either list throws, both become empty lists so the record is
                            // still written.
                            inputSettings = GetParameterSettings(comp.Params.Input.ToList());
                            outputSettings = GetParameterSettings(comp.Params.Output.ToList());

                        }
                        catch (Exception)
                        {
                            // Error processing component
                            inputSettings = new List<ParameterDataSettings>();
                            outputSettings = new List<ParameterDataSettings>();
                        }
                    }
                    else if (obj is IGH_Param param)
                    {
                        // A plain parameter has its own settings placed in outputSettings, the
                        // same as sliders and panels.
                        typeName = param.Name;
                        objectType = "Parameter";
                        outputSettings = GetParameterSettings(new List<IGH_Param> { param });

                    }
                    else
                    {
                        // Fallback for other object types
                        typeName = obj.GetType().Name;
                        // Objects that are neither components nor parameters fall back to their
                        // class name with any Param_ text removed, so Param_X becomes X.
                        typeName = typeName.Replace("Param_", "");
                        
                        // If it's a generic parameter, extract its settings
                        if (obj is IGH_Param paramLike)
                        {
                            objectType = "Parameter";
                            outputSettings = GetParameterSettings(new List<IGH_Param> { paramLike });
    
                        }
                    }

                    // A leading GH_ is trimmed from whichever name was chosen, so GH_Example
                    // becomes Example.
                    if (typeName.StartsWith("GH_")) typeName = typeName.Substring(3);

                    float relativeX = obj.Attributes.Pivot.X - minX;
                    float relativeY = obj.Attributes.Pivot.Y - minY;
                    
                    // Extract component state (version-safe)
                    var componentState = ExtractComponentState(obj);
                    
                    // The anonymous object's property names become the JSON keys; @params is
                    // written as params, and position holds the relative coordinates computed
                    // above.
                    componentsList.Add(new {
                        id = idMap[obj],
                        type = typeName,
                        objectType,
                        guid = componentGuid,
                        @params = parameters,
                        position = new ComponentPosition { x = relativeX, y = relativeY },
                        inputSettings,
                        outputSettings,
                        componentState = componentState
                    });
                }

                progressForm.UpdateStatus("Building component connections...");
                var connectionsList = new List<object>();
                var processedConnections = new HashSet<string>();
                // Wires are collected from the source side: a component contributes all its output
                // parameters, and a standalone parameter contributes itself. Each recipient is an
                // input parameter whose top-level owner (the component holding it, or the
                // parameter itself) is the target object.
                foreach (var sourceObj in selectedObjects)
                {
                    var outputParams = new List<IGH_Param>();
                    if (sourceObj is IGH_Component sourceComp) outputParams.AddRange(sourceComp.Params.Output);
                    else if (sourceObj is IGH_Param sourceParam) outputParams.Add(sourceParam);

                    foreach (var sourceParam in outputParams)
                    {
                        if (sourceParam?.Recipients == null) continue;
                        foreach (var recipient in sourceParam.Recipients)
                        {
                            if (recipient?.Attributes == null) continue;
                            var targetObj = recipient.Attributes.GetTopLevel.DocObject;
                            if (targetObj == null) continue;
                            // Only wires with both ends inside the exported set are kept, so links
                            // to unselected objects are dropped.
                            if (idMap.ContainsKey(sourceObj) && idMap.ContainsKey(targetObj))
                            {
                                // The key joins both ids and parameter names, e.g. "1-Result-3-A"
                                // for output Result of object 1 feeding input A of object 3; the
                                // set stops the same wire from being listed twice.
                                var connectionKey = $"{idMap[sourceObj]}-{sourceParam.Name}-{idMap[targetObj]}-{recipient.Name}";
                                if (!processedConnections.Contains(connectionKey))
                                {
                                    connectionsList.Add(new { from = new { id = idMap[sourceObj], output = sourceParam.Name }, to = new { id = idMap[targetObj], input = recipient.Name } });
                                    processedConnections.Add(connectionKey);
                                }
                            }
                        }
                    }
                }

                progressForm.UpdateStatus("Preparing user information...");
                
                // Get user info if contribute is enabled
                UserInfo userInfo = null;
                // Contributing without a full name only warns; the export continues without
                // contributor details.
                if (contribute)
                {
                    userInfo = UserInfoComponent.GetCurrentUserInfo();
                    if (userInfo == null || string.IsNullOrWhiteSpace(userInfo.FullName))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "User information not set. Use 'User Info' component to set contributor details.");
                    }
                }

                // Create the JSON structure with optional user info
                object jsonData;
                // The metadata and contributed_by blocks are included only when contributing with
                // a non-blank full name; otherwise the JSON holds just Description and output.
                if (contribute && userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                {
                    // Include user info in the export
                    jsonData = new
                    {
                        metadata = new
                        {
                            version = "1.0"
                        },
                        contributed_by = new
                        {
                            name = userInfo.FullName,
                            country = userInfo.Country,
                            email = userInfo.Email,
                            linkedin_id = userInfo.LinkedInId
                        },
                        Description = description,
                        output = new { 
                            components = componentsList, 
                            connections = connectionsList
                        }
                    };
                }
                else
                {
                    // Standard export without user info
                    jsonData = new
                    {
                        Description = description,
                        output = new { 
                            components = componentsList, 
                            connections = connectionsList
                        }
                    };
                }

                // System.Text.Json writes the anonymous objects with their C# property names as
                // keys, indented. This string is saved as the individual file and reparsed for the
                // compiled library.
                string json = System.Text.Json.JsonSerializer.Serialize(jsonData, new JsonSerializerOptions { WriteIndented = true });
                string exportStatus = "JSON generated successfully.";

                progressForm.UpdateStatus("Saving to local library...");
                
                // The note is added only when the cached list was used because the live selection
                // had fewer than four objects.
                if (ReferenceEquals(selectedObjects, _cachedSelectedObjects) && currentSelectedObjects.Count < 4)
                {
                    exportStatus += " (Using previously selected components)";
                }
                
                string fileName = "";
                string uploadFileName = ""; // Initialize to empty
                if (my_library)
                {
                    string grasshopperFolder = GetGrasshopperLibraryFolder();
                    string wolfFolder = Path.Combine(grasshopperFolder, "Wolf");
                    // Each folder level is created if missing; if creation fails an error is shown
                    // and the parent folder is used instead, so the save still has a target.
                    if (!Directory.Exists(wolfFolder))
                    {
                        try { Directory.CreateDirectory(wolfFolder); }
                        catch (Exception) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to create Wolf folder: Error occurred"); wolfFolder = grasshopperFolder; }
                    }
                    string jsonFolder = Path.Combine(wolfFolder, "JsonLibrary");
                    if (!Directory.Exists(jsonFolder))
                    {
                        try { Directory.CreateDirectory(jsonFolder); }
                        catch (Exception) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to create JSON library folder: Error occurred"); jsonFolder = wolfFolder; }
                    }
                    // The name is GH2JSON_ followed by the local time in yyyyMMdd_HHmmss form.
                    // Unlike the compiled-library step below, a write failure here is not caught
                    // locally and ends in the outer catch.
                    fileName = Path.Combine(jsonFolder, $"GH2JSON_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    File.WriteAllText(fileName, json);
                    exportStatus += $" Individual JSON exported: {fileName}";

                    // Create compiled JSON with all scripts
                    try
                    {
                        // compiled_scripts.json holds a JSON array with one entry per export. The
                        // existing file is read with Newtonsoft.Json; a literal null gives a new
                        // list, while content that isn't an array throws into the catch below and
                        // leaves the compiled file as it was.
                        var compiledFilePath = Path.Combine(jsonFolder, "compiled_scripts.json");
                        
                        // Read existing compiled file or create new
                        List<object> allScripts = new List<object>();
                        if (File.Exists(compiledFilePath))
                        {
                            string existingContent = File.ReadAllText(compiledFilePath);
                            allScripts = JsonConvert.DeserializeObject<List<object>>(existingContent) ?? new List<object>();
                        }
                        
                        // Add current script to the array
                        dynamic exportedScript = JsonConvert.DeserializeObject<object>(json);
                        // The JSON just built is reparsed so its Description and output can be
                        // copied through dynamic access. Each entry adds the export time, the
                        // individual file's name and, when a full name is set, the UserInfo
                        // object; a null User is dropped on write by NullValueHandling.Ignore.
                        var compiledData = new
                        {
                            exported_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            source_file = Path.GetFileName(fileName),
                            Description = exportedScript.Description,
                            output = exportedScript.output,
                            User = userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName) ? userInfo : null
                        };
                        allScripts.Add(compiledData);
                        
                        // Write updated compiled file
                        string compiledJson = JsonConvert.SerializeObject(allScripts, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                        File.WriteAllText(compiledFilePath, compiledJson);
                        // The count includes the entry just added, so the first export reports 1
                        // total script.
                        exportStatus += $" Added to compiled library ({allScripts.Count} total scripts)";
                    }
                    catch (Exception)
                    {
                        // A failure here only marks the status; the individual file written above
                        // stays in place.
                        exportStatus += " (Compiled update failed)";
                    }

                    // Upload if contribute is enabled
                    if (contribute)
                    {
                        // The upload runs only when both the library and contributing inputs are
                        // on, and every outcome is shown on the progress form and stored in
                        // _exportStatus.
                        try
                        {
                            exportStatus += " Uploading to VelbeFen...";
                            progressForm.UpdateStatus("Uploading to Wolf Community...");
                            
                            // Just upload the same file that's saved locally - no duplicate files
                            uploadFileName = fileName;

                            // If we have user info, prepare the upload filename in the same directory
                            if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                            {
                                // Create upload version with user info in the same directory but with different name
                                string uploadContent = System.Text.Json.JsonSerializer.Serialize(jsonData, new JsonSerializerOptions { WriteIndented = true });
                                // Keep it simple - just add "Contribution_" prefix to distinguish
                                uploadFileName = Path.Combine(Path.GetDirectoryName(fileName), $"Contribution_{Path.GetFileName(fileName)}");
                                // With a full name set, a Contribution_-prefixed copy is written
                                // next to the individual file and uploaded instead; without one,
                                // the individual file itself is uploaded. The copy is removed
                                // after the upload.
                                File.WriteAllText(uploadFileName, uploadContent);
                            }

                            // Upload the file at the provided path
                            string userName = userInfo?.FullName ?? "Anonymous";
                            // The uploader reports its outcome as a string, which is classified
                            // below by its text.
                            string uploadResult = await Utils.HuggingFaceUploader.UploadScriptAsync(uploadFileName, $"Grasshopper script export from {userName}", userName);
                            
                            // Clean up temporary upload file if created
                            if (uploadFileName != fileName && File.Exists(uploadFileName))
                            {
                                // The copy is removed right after the upload; the finally block
                                // repeats the check for the case where an exception skipped this
                                // point.
                                try { File.Delete(uploadFileName); } catch (Exception) { }
                            }
                            
                            // Success is recognized only by a leading check-mark character
                            // compared ordinally; any other text counts as failure and is matched
                            // against known network messages.
                            if (uploadResult.StartsWith("✅", StringComparison.Ordinal))
                            {
                                if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                                {
                                    progressForm.ShowSuccess($"✅ Successfully uploaded to Local Library and Wolf Community!\n\nThank you for your contribution, {userInfo.FullName}!\n\nYou've become part of the community. Whenever someone uses your script, it shows your ownership.");
                                    _exportStatus = "✅ Successfully uploaded to Local Library and Wolf Community! Thank you for your contribution.";
                                }
                                else
                                {
                                    progressForm.ShowSuccess($"✅ Successfully uploaded to Local Library and Wolf Community!\n\nYou've become part of the community. Whenever someone uses your script, it shows ownership.\n\nPlease fill information in UserInfo component for full attribution.");
                                    _exportStatus = "✅ Successfully uploaded to Local Library and Wolf Community! Please fill information in UserInfo component.";
                                }
                            }
                            else if (uploadResult.Contains("No such host is known") || uploadResult.Contains("huggingface.co"))
                            {
                                // Text mentioning an unknown host or the upload service's host
                                // name is reported as no internet connection.
                                progressForm.ShowError($"❌ No internet connection detected.\n\nPlease turn on your internet to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = "❌ No internet connection. Please turn on your internet to contribute to community. Script saved locally.";
                            }
                            else if (uploadResult.Contains("access a socket in a way forbidden") || uploadResult.Contains("access permissions"))
                            {
                                // Socket permission messages are reported as network access being
                                // blocked.
                                progressForm.ShowError($"❌ Network access blocked by firewall.\n\nPlease turn off Windows Defender Firewall for Rhino to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = "❌ Turn off Windows Defender Firewall for Rhino to contribute to community. Script saved locally.";
                            }
                            else
                            {
                                // For other results the text after the cross mark is shown:
                                // IndexOf finds the mark and two characters are skipped (the mark
                                // and the one after it) before trimming, so "❌ Upload failed"
                                // gives "Upload failed". Text without the mark is shown whole.
                                string errorMsg = uploadResult.Contains("❌") ? uploadResult.Substring(uploadResult.IndexOf("❌") + 2).Trim() : uploadResult;
                                progressForm.ShowError($"❌ Upload error: {errorMsg}\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = $"❌ Upload error: {errorMsg}. Script saved locally.";
                            }
                        }
                        catch (Exception uploadEx)
                        {
                            // Thrown errors go through the same text checks, preferring the inner
                            // exception's message when there is one.
                            string errorMsg = uploadEx.InnerException?.Message ?? uploadEx.Message;
                            
                            if (errorMsg.Contains("No such host is known") || errorMsg.Contains("huggingface.co"))
                            {
                                progressForm.ShowError($"❌ No internet connection detected.\n\nPlease turn on your internet to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = "❌ No internet connection. Please turn on your internet to contribute to community. Script saved locally.";
                            }
                            else if (errorMsg.Contains("access a socket in a way forbidden") || errorMsg.Contains("access permissions"))
                            {
                                progressForm.ShowError($"❌ Network access blocked by firewall.\n\nPlease turn off Windows Defender Firewall for Rhino to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = "❌ Turn off Windows Defender Firewall for Rhino to contribute to community. Script saved locally.";
                            }
                            else
                            {
                                progressForm.ShowError($"❌ Upload error: {errorMsg}\n\nYour script was saved to Local Library successfully.");
                                _exportStatus = $"❌ Upload error: {errorMsg}. Script saved locally.";
                            }
                        }
                        finally
                        {
                            // Clean up temporary upload file if created
                            if (!string.IsNullOrEmpty(uploadFileName) && uploadFileName != fileName && File.Exists(uploadFileName))
                            {
                                // This runs on every path out of the upload, so the Contribution_
                                // copy is removed even when the upload threw; the individual file
                                // is never deleted because the path must differ from fileName.
                                try { File.Delete(uploadFileName); } catch (Exception) { }
                            }
                        }
                    }
                    else
                    {
                        // Without contributing, the export ends after the local save.
                        progressForm.ShowSuccess("✅ Successfully saved to Local Library!\n\nScript is ready for use in your personal collection.");
                        _exportStatus = "✅ Successfully saved to Local Library!";
                    }
                }
            }
            catch (Exception) { 
                // Any uncaught failure lands here; the progress form is null if creating it was
                // what failed.
                if (progressForm != null)
                {
                    progressForm.ShowError("❌ Export failed: Error occurred"); 
                }
                _exportStatus = $"❌ Export failed: Error occurred";
                RhinoApp.WriteLine($"Stack trace: Stack trace unavailable"); 
            }
            // A solve is scheduled after every export that reached the try, successful or not; its
            // callback expires this component, and that solve finds _exportStatus set and outputs
            // it. The early returns above set the output directly and schedule nothing.
            OnPingDocument()?.ScheduleSolution(1, d => ExpireSolution(false));
        }

        /// <summary>
        /// Returns the base folder for the local library from CompatibilityHelper; if that throws,
        /// a fixed subfolder next to the plugin assembly is used instead.
        /// </summary>
        private string GetGrasshopperLibraryFolder()
        {
            try
            {
                // Always use current Grasshopper plugin directory to ensure fresh paths
                return CompatibilityHelper.GetWolfLibraryPath();
            }
            catch (Exception)
            {
                string dllLocation = CompatibilityHelper.GetAssemblyLocation();
                var dllFolder = Path.GetDirectoryName(dllLocation);
                return Path.Combine(dllFolder, "WolfLibrary");
            }
        }

        /// <summary>
        /// Runs whenever this component expires its downstream objects. It compares the canvas
        /// selection with the cached list by order and reference; when they differ, the
        /// cached-selection flag is cleared and the cache replaced, so the next solve won't fall
        /// back to the old set. The base call happens on both the normal and the error path, so
        /// downstream expiry is never skipped.
        /// </summary>
        protected override void ExpireDownStreamObjects()
        {
            try
            {
                var canvas = Grasshopper.Instances.ActiveCanvas;
                // With no active canvas or document the cache is left untouched.
                if (canvas?.Document != null)
                {
                    var currentSelection = canvas.Document.SelectedObjects().ToList();
                    // If document selection changed, invalidate cache
                    if (_cachedSelectedObjects != null && !_cachedSelectedObjects.SequenceEqual(currentSelection))
                    {
                        _hasCachedSelection = false;
                        _cachedSelectedObjects = currentSelection;
                    }
                }
                base.ExpireDownStreamObjects();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Warning: Error in ExpireDownStreamObjects: " + ex.Message);
                base.ExpireDownStreamObjects();
            }
        }

        /// <summary>
        /// Grasshopper identifies this component type by this fixed value in saved definitions, so
        /// changing it would stop existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8d245c85-fe06-4cd5-bc07-f888a3dd79a9");
    }
}
