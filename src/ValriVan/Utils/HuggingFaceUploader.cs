using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ValriVan.Utils
{
    /// <summary>
    /// Uploads contributed scripts to the Wolf Community dataset as one commit per file.
    /// </summary>
    public static class HuggingFaceUploader
    {
        /// <summary>
        /// Contributions go into this folder of the dataset, under their local file name.
        /// </summary>
        private const string CONTRIBUTIONS_FOLDER = "contributions";
        /// <summary>
        /// Sent as a Bearer token in the Authorization header of the commit request; the user's own
        /// token, from the WOLF_HF_TOKEN setting.
        /// </summary>
        private static readonly string HF_TOKEN = Environment.GetEnvironmentVariable("WOLF_HF_TOKEN");
        private const string COMMIT_URL = "https://huggingface.co/api/datasets/VelbeFen/wolf-community-scripts/commit/main";

        /// <summary>
        /// Commits the file at path to the dataset. Answers a text starting with ✅ on success, or
        /// one with ❌ followed by the HTTP status or the error message; never throws.
        /// </summary>
        public static async Task<string> UploadScriptAsync(string path, string message, string userName)
        {
            try
            {
                string content = File.ReadAllText(path);
                string fileName = Path.GetFileName(path);

                var commitPayload = new
                {
                    summary = message,
                    description = $"Script contributed by {userName} from WOLF Grasshopper plugin",
                    files = new[]
                    {
                        new { path = CONTRIBUTIONS_FOLDER + "/" + fileName, file = content, encoding = "utf-8" }
                    }
                };

                var requestContent = new StringContent(
                    JsonConvert.SerializeObject(commitPayload, Formatting.Indented),
                    Encoding.UTF8,
                    "application/json"
                );

                using (var client = CompatibilityHelper.CreateHttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {HF_TOKEN}");
                    client.DefaultRequestHeaders.Add("User-Agent", "WOLF-Grasshopper-Plugin/1.0");

                    var response = await client.PostAsync(CompatibilityHelper.GetHuggingFaceUrl(COMMIT_URL), requestContent);
                    if (response.IsSuccessStatusCode)
                    {
                        return $"✅ Uploaded {fileName} to Wolf Community";
                    }

                    string body = await response.Content.ReadAsStringAsync();
                    if (body.Length > 300) body = body.Substring(0, 300);
                    return $"❌ HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}".TrimEnd(' ', ':');
                }
            }
            catch (Exception ex)
            {
                return "❌ " + (ex.InnerException?.Message ?? ex.Message);
            }
        }
    }
}
