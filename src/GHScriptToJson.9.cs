using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using ValriVan.Prompts;
using ValriVan.Utils;
using System.IO;
using Rhino;

namespace ValriVan.Components
{
    public partial class GHScriptToJson : GH_Component
    {
        protected override async void SolveInstance(IGH_DataAccess DA)
        {
            PluginDatabaseManager.Initialize();

            bool enableLibrary = false;
            bool contributeToCommunity = true;
            if (!DA.GetData(0, ref enableLibrary) || !DA.GetData(1, ref contributeToCommunity))
                return;

            GH_Document document = OnPingDocument();
            if (document == null)
            {
                DA.SetData(0, "Document not available");
                return;
            }

            List<IGH_DocumentObject> selectedObjects = document.Objects.Where(o => o.Attributes.Selected).ToList();
            List<IGH_DocumentObject> objectsToExport;
            if (selectedObjects.Count >= 4)
            {
                objectsToExport = selectedObjects;
                _cachedSelectedObjects = new List<IGH_DocumentObject>(objectsToExport);
                _hasCachedSelection = true;
                _cachedDescription = "";
                _hasCachedDescription = false;
            }
            else if (_hasCachedSelection && _cachedSelectedObjects.Count >= 4)
            {
                objectsToExport = _cachedSelectedObjects;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using previously selected components");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please select at least 4 components.");
                DA.SetData(0, "Please select the components");
                return;
            }

            string description = "";
            if (enableLibrary)
            {
                if (!_hasCachedDescription || string.IsNullOrEmpty(_cachedDescription))
                {
                    var descriptionForm = new ScriptDescriptionForm();
                    if (descriptionForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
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
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using previously entered description");
                }
            }
            else
            {
                DA.SetData(0, "My Library is disabled");
                return;
            }

            ExportProgressForm progressForm = null;
            try
            {
                progressForm = new ExportProgressForm();
                progressForm.Show();
                progressForm.UpdateStatus("Processing selected components...");

                try
                {
                    progressForm.UpdateStatus("Analyzing plugin dependencies...");
                    await PluginDatabaseManager.SubmitPluginDataAsync(objectsToExport);
                    progressForm.UpdateStatus("Plugin data submitted successfully...");
                }
                catch (Exception)
                {
                }

                var componentIds = new Dictionary<IGH_DocumentObject, int>();
                int nextId = 1;
                foreach (IGH_DocumentObject obj in objectsToExport.OrderBy(o => o.Attributes.Pivot.X))
                {
                    componentIds[obj] = nextId++;
                }

                progressForm.UpdateStatus("Analyzing component properties...");
                var components = new List<object>();
                float minX = objectsToExport.Min(o => o.Attributes.Pivot.X);
                float minY = objectsToExport.Min(o => o.Attributes.Pivot.Y);

                foreach (IGH_DocumentObject obj in objectsToExport.OrderBy(o => o.Attributes.Pivot.X))
                {
                    string componentName;
                    string componentType = "Unknown";
                    string componentGuid = obj.ComponentGuid.ToString();
                    var properties = new Dictionary<string, object>();
                    var inputs = new List<ParameterDataSettings>();
                    var outputs = new List<ParameterDataSettings>();

                    if (obj is GH_NumberSlider slider)
                    {
                        componentName = "Number Slider";
                        componentType = "Parameter";
                        properties["Value"] = slider.CurrentValue;
                        outputs = GetParameterSettings(new List<IGH_Param> { slider });
                    }
                    else if (obj is GH_Panel panel)
                    {
                        componentName = "Panel";
                        componentType = "Parameter";
                        string panelText = "";
                        var fields = panel.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        foreach (var field in fields)
                        {
                            if (field.Name.ToLower().Contains("text"))
                            {
                                panelText = field.GetValue(panel) as string;
                                if (!string.IsNullOrEmpty(panelText))
                                    break;
                            }
                        }
                        properties["Value"] = panelText;
                        outputs = GetParameterSettings(new List<IGH_Param> { panel });
                    }
                    else if (obj is IGH_Component component)
                    {
                        componentName = component.Name;
                        componentType = "Component";
                        try
                        {
                            inputs = GetParameterSettings(component.Params.Input.ToList());
                            outputs = GetParameterSettings(component.Params.Output.ToList());
                        }
                        catch (Exception)
                        {
                            inputs = new List<ParameterDataSettings>();
                            outputs = new List<ParameterDataSettings>();
                        }
                    }
                    else if (obj is IGH_Param param)
                    {
                        componentName = param.Name;
                        componentType = "Parameter";
                        outputs = GetParameterSettings(new List<IGH_Param> { param });
                    }
                    else
                    {
                        componentName = obj.GetType().Name.Replace("Param_", "");
                        if (obj is IGH_Param fallbackParam)
                        {
                            componentType = "Parameter";
                            outputs = GetParameterSettings(new List<IGH_Param> { fallbackParam });
                        }
                    }

                    if (componentName.StartsWith("GH_"))
                        componentName = componentName.Substring(3);

                    float relativeX = obj.Attributes.Pivot.X - minX;
                    float relativeY = obj.Attributes.Pivot.Y - minY;
                    Dictionary<string, object> state = ExtractComponentState(obj);

                    components.Add(new
                    {
                        id = componentIds[obj],
                        name = componentName,
                        type = componentType,
                        guid = componentGuid,
                        properties = properties,
                        position = new ComponentPosition { x = relativeX, y = relativeY },
                        inputs = inputs,
                        outputs = outputs,
                        state = state
                    });
                }

                progressForm.UpdateStatus("Building component connections...");
                var connections = new List<object>();
                var connectionKeys = new HashSet<string>();
                foreach (IGH_DocumentObject source in objectsToExport)
                {
                    var outputParams = new List<IGH_Param>();
                    if (source is IGH_Component sourceComponent)
                        outputParams.AddRange(sourceComponent.Params.Output);
                    else if (source is IGH_Param sourceParam)
                        outputParams.Add(sourceParam);

                    foreach (IGH_Param output in outputParams)
                    {
                        if (output?.Recipients == null)
                            continue;

                        foreach (IGH_Param recipient in output.Recipients)
                        {
                            if (recipient?.Attributes == null)
                                continue;

                            IGH_DocumentObject target = recipient.Attributes.GetTopLevel.DocObject;
                            if (target == null)
                                continue;

                            if (componentIds.ContainsKey(source) && componentIds.ContainsKey(target))
                            {
                                string connectionKey = $"{componentIds[source]}-{output.Name}-{componentIds[target]}-{recipient.Name}";
                                if (!connectionKeys.Contains(connectionKey))
                                {
                                    connections.Add(new
                                    {
                                        from = new { sourceId = componentIds[source], sourceParam = output.Name },
                                        to = new { targetId = componentIds[target], targetParam = recipient.Name }
                                    });
                                    connectionKeys.Add(connectionKey);
                                }
                            }
                        }
                    }
                }

                progressForm.UpdateStatus("Preparing user information...");
                UserInfo userInfo = null;
                if (contributeToCommunity)
                {
                    userInfo = UserInfoComponent.GetCurrentUserInfo();
                    if (userInfo == null || string.IsNullOrWhiteSpace(userInfo.FullName))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "User information not set. Use 'User Info' component to set contributor details.");
                    }
                }

                object exportData;
                if (contributeToCommunity && userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                {
                    exportData = new
                    {
                        metadata = new { version = "1.0" },
                        contributor = new
                        {
                            name = userInfo.FullName,
                            country = userInfo.Country,
                            email = userInfo.Email,
                            linkedIn = userInfo.LinkedInId
                        },
                        Description = description,
                        output = new { components = components, connections = connections }
                    };
                }
                else
                {
                    exportData = new
                    {
                        Description = description,
                        output = new { components = components, connections = connections }
                    };
                }

                string json = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });
                string statusMessage = "JSON generated successfully.";
                progressForm.UpdateStatus("Saving to local library...");

                if (objectsToExport == _cachedSelectedObjects && selectedObjects.Count < 4)
                {
                    statusMessage += " (Using previously selected components)";
                }

                string jsonFilePath = "";
                string uploadFilePath = "";
                if (enableLibrary)
                {
                    string libraryFolder = GetGrasshopperLibraryFolder();
                    string wolfFolder = Path.Combine(libraryFolder, "Wolf");
                    if (!Directory.Exists(wolfFolder))
                    {
                        try
                        {
                            Directory.CreateDirectory(wolfFolder);
                        }
                        catch (Exception)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create Wolf folder: Error occurred");
                            wolfFolder = libraryFolder;
                        }
                    }

                    string jsonFolder = Path.Combine(wolfFolder, "JsonLibrary");
                    if (!Directory.Exists(jsonFolder))
                    {
                        try
                        {
                            Directory.CreateDirectory(jsonFolder);
                        }
                        catch (Exception)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create JSON library folder: Error occurred");
                            jsonFolder = wolfFolder;
                        }
                    }

                    jsonFilePath = Path.Combine(jsonFolder, $"GH2JSON_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                    File.WriteAllText(jsonFilePath, json);
                    statusMessage += " Individual JSON exported: " + jsonFilePath;

                    try
                    {
                        string compiledPath = Path.Combine(jsonFolder, "compiled_scripts.json");
                        var compiledScripts = new List<object>();
                        if (File.Exists(compiledPath))
                        {
                            string existingJson = File.ReadAllText(compiledPath);
                            compiledScripts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<object>>(existingJson) ?? new List<object>();
                        }

                        dynamic scriptData = Newtonsoft.Json.JsonConvert.DeserializeObject<object>(json);
                        var compiledEntry = new
                        {
                            timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            fileName = Path.GetFileName(jsonFilePath),
                            Description = scriptData.Description,
                            output = scriptData.output,
                            contributor = userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName) ? userInfo.FullName : "Anonymous"
                        };
                        compiledScripts.Add(compiledEntry);

                        string compiledJson = Newtonsoft.Json.JsonConvert.SerializeObject(compiledScripts, Newtonsoft.Json.Formatting.Indented);
                        File.WriteAllText(compiledPath, compiledJson);
                        statusMessage += $" Added to compiled library ({compiledScripts.Count} total scripts)";
                    }
                    catch (Exception)
                    {
                        statusMessage += " (Compiled update failed)";
                    }

                    if (contributeToCommunity)
                    {
                        try
                        {
                            try
                            {
                                statusMessage += " Uploading to VelbeFen...";
                                progressForm.UpdateStatus("Uploading to Wolf Community...");

                                uploadFilePath = jsonFilePath;
                                if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                                {
                                    string contributionJson = JsonSerializer.Serialize(exportData, new JsonSerializerOptions { WriteIndented = true });
                                    uploadFilePath = Path.Combine(Path.GetDirectoryName(jsonFilePath), "Contribution_" + Path.GetFileName(jsonFilePath));
                                    File.WriteAllText(uploadFilePath, contributionJson);
                                }

                                string contributorName = userInfo?.FullName ?? "Anonymous";
                                string uploadResult = await HuggingFaceUploader.UploadScriptAsync(uploadFilePath, "Grasshopper script export from " + contributorName, contributorName);

                                if (uploadFilePath != jsonFilePath && File.Exists(uploadFilePath))
                                {
                                    try
                                    {
                                        File.Delete(uploadFilePath);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                if (uploadResult.StartsWith("✅"))
                                {
                                    if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.FullName))
                                    {
                                        progressForm.ShowSuccess("✅ Successfully uploaded to Local Library and Wolf Community!\n\nThank you for your contribution, " + userInfo.FullName + "!\n\nYou've become part of the community. Whenever someone uses your script, it shows your ownership.");
                                        DA.SetData(0, "✅ Successfully uploaded to Local Library and Wolf Community! Thank you for your contribution.");
                                    }
                                    else
                                    {
                                        progressForm.ShowSuccess("✅ Successfully uploaded to Local Library and Wolf Community!\n\nYou've become part of the community. Whenever someone uses your script, it shows ownership.\n\nPlease fill information in UserInfo component for full attribution.");
                                        DA.SetData(0, "✅ Successfully uploaded to Local Library and Wolf Community! Please fill information in UserInfo component.");
                                    }
                                }
                                else if (uploadResult.Contains("No such host is known") || uploadResult.Contains("huggingface.co"))
                                {
                                    progressForm.ShowError("❌ No internet connection detected.\n\nPlease turn on your internet to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ No internet connection. Please turn on your internet to contribute to community. Script saved locally.");
                                }
                                else if (uploadResult.Contains("access a socket in a way forbidden") || uploadResult.Contains("access permissions"))
                                {
                                    progressForm.ShowError("❌ Network access blocked by firewall.\n\nPlease turn off Windows Defender Firewall for Rhino to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ Turn off Windows Defender Firewall for Rhino to contribute to community. Script saved locally.");
                                }
                                else
                                {
                                    string uploadError = uploadResult.Contains("❌") ? uploadResult.Substring(uploadResult.IndexOf("❌") + 2).Trim() : uploadResult;
                                    progressForm.ShowError("❌ Upload error: " + uploadError + "\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ Upload error: " + uploadError + ". Script saved locally.");
                                }
                            }
                            catch (Exception ex)
                            {
                                string errorMessage = ex.InnerException?.Message ?? ex.Message;
                                if (errorMessage.Contains("No such host is known") || errorMessage.Contains("huggingface.co"))
                                {
                                    progressForm.ShowError("❌ No internet connection detected.\n\nPlease turn on your internet to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ No internet connection. Please turn on your internet to contribute to community. Script saved locally.");
                                }
                                else if (errorMessage.Contains("access a socket in a way forbidden") || errorMessage.Contains("access permissions"))
                                {
                                    progressForm.ShowError("❌ Network access blocked by firewall.\n\nPlease turn off Windows Defender Firewall for Rhino to contribute to the Wolf Community.\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ Turn off Windows Defender Firewall for Rhino to contribute to community. Script saved locally.");
                                }
                                else
                                {
                                    progressForm.ShowError("❌ Upload error: " + errorMessage + "\n\nYour script was saved to Local Library successfully.");
                                    DA.SetData(0, "❌ Upload error: " + errorMessage + ". Script saved locally.");
                                }
                            }
                        }
                        finally
                        {
                            if (!string.IsNullOrEmpty(uploadFilePath) && uploadFilePath != jsonFilePath && File.Exists(uploadFilePath))
                            {
                                try
                                {
                                    File.Delete(uploadFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        progressForm.ShowSuccess("✅ Successfully saved to Local Library!\n\nScript is ready for use in your personal collection.");
                        DA.SetData(0, "✅ Successfully saved to Local Library!");
                    }
                }
            }
            catch (Exception)
            {
                if (progressForm != null)
                {
                    progressForm.ShowError("❌ Export failed: Error occurred");
                }
                DA.SetData(0, "❌ Export failed: Error occurred");
                RhinoApp.WriteLine("Stack trace: Stack trace unavailable");
            }
        }
    }
}
