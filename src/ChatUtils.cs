using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using ValriVan.Utils;

namespace ValriVan.Components
{
    /// <summary>
    /// Looks up which plug-in provides a component.
    /// </summary>
    public static class ChatUtils
    {
        /// <summary>
        /// The assembly info (Name, Version) of the plug-in providing the component with this
        /// GUID, or null when the GUID is not valid or no plug-in is known for it.
        /// </summary>
        public static GH_AssemblyInfo FindPluginFromGuid(string guid)
        {
            if (!Guid.TryParse(guid, out Guid id)) return null;
            return Instances.ComponentServer.FindAssemblyByObject(id);
        }
    }

    /// <summary>
    /// Resolves component GUIDs to their names and plug-ins.
    /// </summary>
    public static class Wolf
    {
        /// <summary>
        /// "name": the component's name (null when unknown); "plugin": the name of the plug-in
        /// providing it, absent when no plug-in is known (Grasshopper's own objects).
        /// </summary>
        public static Dictionary<string, object> ResolveAlias(string guid)
        {
            var result = new Dictionary<string, object>();

            IGH_DocumentObject obj = null;
            if (Guid.TryParse(guid, out Guid id))
            {
                obj = Instances.ComponentServer.EmitObject(id);
            }
            result["name"] = obj?.Name;

            var plugin = ChatUtils.FindPluginFromGuid(guid);
            if (plugin != null)
            {
                result["plugin"] = plugin.Name;
            }
            return result;
        }
    }

    /// <summary>
    /// JSON requests to the Wolf services, reporting progress and failures on the command line.
    /// </summary>
    public static class ApiCommunicator
    {
        /// <summary>
        /// Posts data as JSON and answers the parsed JSON reply, or null when the request fails
        /// or the reply is not JSON.
        /// </summary>
        public static async Task<JToken> PostJsonRequestWithFeedbackAsync(string url, object data)
        {
            try
            {
                RhinoApp.WriteLine("Wolf: Sending request to " + url);
                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                using (var client = CompatibilityHelper.CreateHttpClient())
                {
                    var response = await client.PostAsync(CompatibilityHelper.GetHuggingFaceUrl(url), content);
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        RhinoApp.WriteLine($"Wolf: Request failed with HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }

                    RhinoApp.WriteLine("Wolf: Request completed");
                    return JToken.Parse(body);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Wolf: Request failed: " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Addresses of the Wolf services.
    /// </summary>
    public static class Urls
    {
        /// <summary>
        /// Plug-in search of the Wolf Community: takes {"components": [guid, ...]} and answers an
        /// array of {guid, compatible_plugins: [{name, version}]}. On the community dataset's host,
        /// so WOLF_HF_URL redirects it like every other Hugging Face address.
        /// </summary>
        public const string PluginSearchUrl = "https://huggingface.co/api/datasets/VelbeFen/wolf-community-scripts/plugin-search";
    }
}
