/*
 * Builds a readable summary of the third-party plugins a script uses: component GUIDs are pulled
 * from the script data, looked up in the plugin database, and listed with a count. Every outcome,
 * including failure, comes back as text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace ValriVan.Components
{
    public partial class ChatForm : Form
    {
        private async Task<string> GetPluginInfoAsync(dynamic scriptData)
        {
            try
            {
                dynamic componentGuids = ExtractComponentGuidsFromScript(scriptData);
                // A null or empty GUID set returns early, before any database work.
                if (componentGuids == null || componentGuids.Count == 0)
                {
                    return "ℹNo components found in this script.";
                }

                PluginDatabaseManager.Initialize();
                // The lookup runs only after a fixed 1.5-second pause following Initialize.
                await Task.Delay(1500);

                dynamic plugins = await PluginDatabaseManager.GetPluginsByGuidsAsync(componentGuids);
                if (plugins == null || plugins.Count == 0)
                {
                    return "ℹNo third-party plugins detected in this script (uses only built-in Grasshopper components).";
                }

                string result = "Plugins Used in Script:\n\n";
                for (int i = 0; i < plugins.Count; i++)
                {
                    // Numbering is one-based, so the first plugin appears as "   1. " followed by
                    // its text.
                    result += string.Format("   {0}. {1}\n", i + 1, plugins[i]);
                }
                result += string.Format("\nThis script uses {0} third-party plugin(s).", plugins.Count);
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions become a message string instead of propagating to the caller.
                return "❌ Error retrieving plugin information: " + ex.Message;
            }
        }
    }
}
