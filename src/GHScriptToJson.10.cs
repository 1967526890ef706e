using Grasshopper.Kernel;

namespace ValriVan.Components
{
    /// <summary>
    /// Component to convert Grasshopper scripts to JSON format
    /// </summary>
    public partial class GHScriptToJson : GH_Component
    {
    }
}
