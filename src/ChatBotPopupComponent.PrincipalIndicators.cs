/*
 * Adds a text panel under each generated component that has inputs flagged Principal in the
 * chatbot's JSON. ProcessJson calls CreatePrincipalIndicatorsSimple after placement and passes the
 * same parsed data and execution ID offset, so panel positions are measured from this component's
 * pivot and panel IDs follow the component IDs. Each panel is an Addition instantiated through
 * GraphUtil. Failures are written to the Rhino command line, either for one component or for the
 * whole pass, and are not thrown to the caller.
 */
using ValriVan.Prompts;
using ValriVan.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json;
using Rhino;
using System;
using System.Net.Http;
using System.Windows.Forms;



namespace ValriVan.Components
{
    public partial class ChatBotPopupComponent : GH_Component
    {

        /// <summary>
        /// Creates a panel below each component that has inputs marked as Principal
        /// </summary>
        private void CreatePrincipalIndicatorsSimple(dynamic componentsObj, int offset)
        {
            // The outer try covers failures outside the per-component loop, such as a components
            // property that can't be enumerated, so the caller never receives an exception.
            try
            {
                RhinoApp.WriteLine("=== CREATING ENHANCED PRINCIPAL INDICATORS ===");

                var doc = OnPingDocument();
                float baseX = Attributes.Pivot.X;
                float baseY = Attributes.Pivot.Y;

                foreach (dynamic comp in componentsObj.components)
                {
                    try
                    {
                        string compType = (string)comp.type;
                        // The offset matches the one ProcessJson gave this component, and the
                        // panel ID adds 5000 more: JSON id 3 in the second run gives compId 2003
                        // and panel ID 7003.
                        int compId = (int)comp.id + offset;
                        // A missing position counts as zero, and positions are offsets from this
                        // component's pivot: pivot (100, 200) with position (50, 30) gives (150,
                        // 230), so the panel goes at (150, 295).
                        float componentX = baseX + (float)(comp.position?.x ?? 0);
                        float componentY = baseY + (float)(comp.position?.y ?? 0);

                        // Find which inputs have Principal set
                        var principalInputs = new System.Collections.Generic.List<string>();

                        // Check if component has inputSettings
                        if (comp.inputSettings != null)
                        {
                            foreach (dynamic input in comp.inputSettings)
                            {
                                // An input counts only when additionalSettings.Principal is
                                // present and true; a value the bool cast can't convert throws,
                                // and the inner catch then skips the rest of this component.
                                if (input.additionalSettings != null && input.additionalSettings.Principal != null && (bool)input.additionalSettings.Principal)
                                {
                                    string paramName = (string)input.parameterName;
                                    principalInputs.Add(paramName);
                                    RhinoApp.WriteLine($"🎯 FOUND Principal: {paramName} on {compType}");
                                }
                            }
                        }

                        // Create a panel below each component showing it has Principal inputs
                        if (principalInputs.Count > 0)
                        {
                            // Position panel below the component
                            float panelPosY = componentY + 65; // 65px below component

                            // Create descriptive text
                            string panelText;
                            if (principalInputs.Count == 1)
                            {
                                panelText = $"📌 Apply Principal to {compType} input '{principalInputs[0]}'";
                            }
                            else
                            {
                                // With several names, each is quoted and comma-joined, so inputs A
                                // and B read as 'A', 'B' after the type.
                                panelText = $"📌 Apply Principal to {compType} inputs: {string.Join(", ", System.Linq.Enumerable.Select(principalInputs, p => $"'{p}'"))}";
                            }

                            // Create unique ID for the panel
                            int panelId = compId + 5000; // Offset to avoid ID conflicts

                            // Create panel addition
                            var panelAddition = new Addition
                            {
                                Name = "Panel",
                                Id = panelId,
                                Value = panelText,
                                ObjectType = "Parameter",
                                Guid = "7f276436-c34e-4843-955c-e620c7c966f5"
                            };

                            // Create the panel
                            var position = new System.Drawing.PointF(componentX, panelPosY);
                            RhinoApp.WriteLine($"Creating enhanced panel: '{panelText}' at ({componentX:F0}, {panelPosY:F0})");
                            // The panel text travels as the Addition's Value, and the panel is
                            // placed through the same GraphUtil call used for standard components.
                            GraphUtil.InstantiateComponent(doc, panelAddition, position);

                            RhinoApp.WriteLine($"✅ Enhanced Principal indicator created for {compType}!");
                        }
                    }
                    catch (Exception compEx)
                    {
                        // A failing component is logged and skipped, and the components after it
                        // still get their panels.
                        RhinoApp.WriteLine($"Error processing component for principal: {compEx.Message}");
                    }
                }

                RhinoApp.WriteLine("=== ENHANCED PRINCIPAL INDICATORS COMPLETE ===");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error creating enhanced principal indicators: {ex.Message}");
            }
        }
    }
}
