using System.IO;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using ValriVan.Components.Search;
using ValriVan.Utils;

namespace ValriVan.Components
{
    public partial class ChatBotPopupComponent : GH_Component
    {
        /// <summary>
        /// The library's compiled_scripts.json, which both searches read.
        /// </summary>
        public string LocalScriptsPath => Path.Combine(CompatibilityHelper.GetJsonLibraryPath(), "compiled_scripts.json");

        /// <summary>
        /// Keyword search of the library; "{}" when nothing reaches the precision.
        /// </summary>
        public string FindSimilarScript(string prompt, double keywordPrecision)
        {
            return ScriptSearchEngine.SearchScripts(prompt, keywordPrecision);
        }

        /// <summary>
        /// Semantic search of the library, falling back to keyword search; "{}" when nothing matches.
        /// </summary>
        public Task<string> FindSimilarScriptAI(string prompt, double searchPrecision, double keywordPrecision)
        {
            return HuggingFaceSearchEngine.SearchScriptsAsync(prompt, searchPrecision, keywordPrecision);
        }
    }
}
