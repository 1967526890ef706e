using System.Drawing;
using Grasshopper.Kernel;
using ValriVan.Prompts;

namespace ValriVan.Utils
{
    public static partial class GraphUtil
    {
        /// <summary>
        /// Places an addition that names a set-up method; it is instantiated, valued and
        /// configured like any other addition.
        /// </summary>
        public static void InstantiateAndConfigureComponent(GH_Document doc, Addition addition, PointF position)
        {
            WolfLogger.Component($"Placing {addition.Name} (method: {addition.Method})");
            InstantiateComponent(doc, addition, position);
        }
    }
}
