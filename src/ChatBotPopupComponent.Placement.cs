using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using ValriVan.Prompts;
using static ValriVan.Prompts.PromptData;

namespace ValriVan.Components
{
    public partial class ChatBotPopupComponent : GH_Component
    {
        /// <summary>
        /// Places components using persistent storage positioning with fallback
        /// </summary>
        private void PlaceComponentsWithStoredPositions(GH_Document doc, List<ComponentWithPosition> components)
        {
            // Add debugging output for placement tracking
            Rhino.RhinoApp.WriteLine($"PlaceComponentsWithStoredPositions: Starting placement of {components.Count} components using stored positions");
            
            // Position components starting from a reasonable offset
            float canvasStartX = Attributes.Pivot.X + 100f;
            float canvasStartY = Attributes.Pivot.Y;
            
            for (int i = 0; i < components.Count; i++)
            {
                var compPos = components[i];
                var addition = compPos.Addition;
                
                // Calculate absolute position from relative offset  
                var position = new PointF(
                    canvasStartX + compPos.RelativeX,  // Apply original relative positioning  
                    canvasStartY + compPos.RelativeY
                );
                
                try
                {
                    // Add debugging for each component
                    Rhino.RhinoApp.WriteLine($"Wolf placing component {i + 1}/{components.Count}: Type={addition.Name}, " +
                                           $"GUID={addition.Guid}, StoredPos=({compPos.RelativeX:F0}, {compPos.RelativeY:F0}), " +
                                           $"FinalPos=({position.X:F0}, {position.Y:F0})");
                    
                    // Use GraphUtil for special components (like WebClient), fallback to InstantiateComponent for standard ones
                    if (!string.IsNullOrEmpty(addition.Method))
                    {
                        Rhino.RhinoApp.WriteLine($"DEBUG: {addition.Name} using GraphUtil for special setup");
                        ValriVan.Utils.GraphUtil.InstantiateAndConfigureComponent(doc, addition, position);
                    }
                    else
                    {
                        // Debug logging before placement
                        Rhino.RhinoApp.WriteLine($"DEBUG: About to call GraphUtil.InstantiateComponent for ID {addition.Id}");
                        
                        // Use synchronous GraphUtil for all components
                        ValriVan.Utils.GraphUtil.InstantiateComponent(doc, addition, position);
                        
                        // Debug logging after placement
                        Rhino.RhinoApp.WriteLine($"DEBUG: GraphUtil.InstantiateComponent completed for ID {addition.Id}");
                    }

                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine($"Wolf: Failed to add component {addition.Name}: {ex.Message}");
                    Rhino.RhinoApp.WriteLine($"Wolf: Stack trace: {ex.StackTrace}");
                }
            }
            
            Rhino.RhinoApp.WriteLine("PlaceComponentsWithStoredPositions: Completed component placement using stored positions");
        }
        
        /// <summary>
        /// Places components with structured layout in two rows (fallback method)
        /// </summary>
        private void PlaceComponentsStructured(GH_Document doc, List<Addition> components)
        {
            // Add debugging output for placement tracking
            Rhino.RhinoApp.WriteLine($"PlaceComponentsStructured: Starting fallback placement of {components.Count} components");
            
            // Starting position - further away from any existing components for structured layout
            float canvasStartX = Attributes.Pivot.X + 500f; // Much further horizontal offset
            float canvasStartY = Attributes.Pivot.Y;
            
            // Balanced spacing for readability and structure
            float horizontalSpacing = 400f;
            float verticalSpacing = 120f;
            
            // Calculate structured positions
            var positions = CalculateStructuredPositions(components.Count, canvasStartX, canvasStartY, horizontalSpacing, verticalSpacing);
            
            // Store component positions for connection calculations
            var componentsWithPositions = new List<ComponentWithPosition>();
            
            // Position components without recreating GhJSON string
            for (int i = 0; i < components.Count; i++)
            {
                var addition = components[i];
                var position = positions[i];
                
                // Store relative position for connection point calculations
                componentsWithPositions.Add(new ComponentWithPosition
                {
                    Addition = addition,
                    RelativeX = position.X - canvasStartX,  // Relative to structured base origin
                    RelativeY = position.Y - canvasStartY
                });
                
                try
                {
                    // Add debugging for each component
                    Rhino.RhinoApp.WriteLine($"Wolf placing component {i + 1}/{components.Count}: Type={addition.Name}, " +
                                           $"GUID={addition.Guid}, Position=({position.X:F0}, {position.Y:F0})");
                    
                    // Use GraphUtil for special components (like WebClient), fallback to InstantiateComponent for standard ones
                    if (!string.IsNullOrEmpty(addition.Method))
                    {
                        Rhino.RhinoApp.WriteLine($"DEBUG: {addition.Name} using GraphUtil for special setup");
                        ValriVan.Utils.GraphUtil.InstantiateAndConfigureComponent(doc, addition, position);
                    }
                    else
                    {
                        // Debug logging before placement
                        Rhino.RhinoApp.WriteLine($"DEBUG: About to call GraphUtil.InstantiateComponent for ID {addition.Id}");
                        // Use synchronous GraphUtil for all components
                        ValriVan.Utils.GraphUtil.InstantiateComponent(doc, addition, position);
                        
                        // Debug logging after placement
                        Rhino.RhinoApp.WriteLine($"DEBUG: GraphUtil.InstantiateComponent completed for ID {addition.Id}");
                    }
                    
                    Rhino.RhinoApp.WriteLine($"Wolf: Component {addition.Name} placement requested");
                    
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine($"Wolf: Failed to add component {addition.Name}: {ex.Message}");
                    Rhino.RhinoApp.WriteLine($"Wolf: Stack trace: {ex.StackTrace}");
                }
            }
            
            Rhino.RhinoApp.WriteLine("PlaceComponentsStructured: Completed component placement requests");
        }
        
        /// <summary>
        /// Helper class to store component with its position info
        /// </summary>
        private class ComponentWithPosition
        {
            public Addition Addition { get; set; }
            public float RelativeX { get; set; }
            public float RelativeY { get; set; }
        }
        
        /// <summary>
        /// Calculates structured positions for components in two alternating rows
        /// </summary>
        private List<PointF> CalculateStructuredPositions(int componentCount, float startX, float startY, float horizontalSpacing, float verticalSpacing)
        {
            var positions = new List<PointF>();
            
            for (int i = 0; i < componentCount; i++)
            {
                // Determine row: 0 = top row, 1 = bottom row
                int row = (i + 1) % 2 == 1 ? 0 : 1;
                
                // Column position
                int column = i / 2;
                float baseX = startX + (column * horizontalSpacing);
                
                // Calculate Y position: Top row (0) at startY, Bottom row (1) at startY + verticalSpacing
                float yPosition = startY + (row * verticalSpacing);
                
                // Add staggered positioning - bottom row shifted right by quarter spacing
                if (row == 1)
                {
                    float staggerOffset = horizontalSpacing * 0.25f; // Quarter spacing shift
                    baseX += staggerOffset;
                }
                
                // Add slight horizontal variation to avoid perfect alignment
                if (componentCount > 10)
                {
                    float variation = (column % 3) * 10f; // Small 0, 10, 20 pixel shifts
                    baseX += variation;
                }
                
                positions.Add(new PointF(baseX, yPosition));
                
                // Add debugging x,y coordinates for each component
                Rhino.RhinoApp.WriteLine($"Wolf Component {i + 1}: Row={row}, Col={column}, Position=({baseX:F0}, {yPosition:F0})");
            }
            
            return positions;
        }
        
        /// <summary>
        /// Reset chat by removing all created components without showing messages
        /// </summary>
        public void ResetChat()
        {
            // Remove any created components from the previous JSON
            GH_Document doc = this.OnPingDocument();
            
            // Validate canvas state after potential workspace changes
            ValidateCanvasState();
            
            if (hasPromptData && lastPromptData.Additions != null)
            {
                foreach (var originalAddition in lastPromptData.Additions)
                {
                    // Stored IDs carry the last execution's offset; try the original ID with every execution's offset
                    for (int execCount = 1; execCount <= executionCount; execCount++)
                    {
                        int checkId = originalAddition.Id - executionCount * 1000 + execCount * 1000;
                        if (ValriVan.Utils.GraphUtil.TryGetCreatedComponent(checkId, out var component))
                        {
                            doc.RemoveObject(component, false);
                            ValriVan.Utils.GraphUtil.RemoveCreatedComponent(checkId);
                        }
                    }
                }
            }
            
            // Clear stored data and reset execution count
            latestJsonOutput = "";
            executionCount = 0; // Reset execution count for fresh chat
            lastPromptData = new PromptData { Additions = new List<Addition>(), Connections = new List<ConnectionPairing>() };
            hasPromptData = false;
            
            // Expire solution to clear any cached messages - do this last
            ExpireSolution(true);
        }
        
        /// <summary>
        /// Get the embedded Wolf logo icon
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("Wolf.Logo.WOLF.bmp"))
                    {
                        if (stream != null)
                        {
                            using (var image = new Bitmap(stream)) return new Bitmap(image);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine("Error loading WOLF icon: " + ex.Message);
                }
                return null;
            }
        }

        // Track if we've already initialized the plugin
        private static bool _isPluginInitialized = false;
        private static readonly object _initLock = new object();
    }
}
