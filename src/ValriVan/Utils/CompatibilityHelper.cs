using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

namespace ValriVan.Utils
{
    /// <summary>
    /// Shared helpers for HTTP clients, window ownership and the plug-in's folders.
    /// </summary>
    public static class CompatibilityHelper
    {
        private static readonly string[] HuggingFaceHosts =
        {
            "https://api-inference.huggingface.co",
            "https://huggingface.co"
        };

        /// <summary>
        /// A new client with a 30 second timeout; the caller disposes it.
        /// </summary>
        public static HttpClient CreateHttpClient()
        {
            return new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Shows the form non-modal, owned by the Grasshopper window when there is one.
        /// </summary>
        public static void ShowForm(Form form)
        {
            var owner = Grasshopper.Instances.DocumentEditor;
            if (owner != null)
                form.Show(owner);
            else
                form.Show();
        }

        /// <summary>
        /// Shows the form modal, owned by the Grasshopper window when there is one.
        /// </summary>
        public static DialogResult ShowDialog(Form form)
        {
            var owner = Grasshopper.Instances.DocumentEditor;
            return owner != null ? form.ShowDialog(owner) : form.ShowDialog();
        }

        /// <summary>
        /// True when word occurs in text, ignoring case; false when either is null.
        /// </summary>
        public static bool ContainsIgnoreCase(string text, string word)
        {
            if (text == null || word == null) return false;
            return text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The script library folder: ApplicationData\Grasshopper\Libraries\Wolf\JsonLibrary.
        /// </summary>
        public static string GetJsonLibraryPath()
        {
            return Path.Combine(GetWolfLibraryPath(), "Wolf", "JsonLibrary");
        }

        /// <summary>
        /// ApplicationData\Grasshopper\Libraries; the plug-in's own folders sit under its Wolf folder.
        /// </summary>
        public static string GetWolfLibraryPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Grasshopper", "Libraries");
        }

        /// <summary>
        /// File location of the plug-in assembly.
        /// </summary>
        public static string GetAssemblyLocation()
        {
            return typeof(CompatibilityHelper).Assembly.Location;
        }

        /// <summary>
        /// Folder of the user objects and clusters (*.ghuser): ApplicationData\Grasshopper\UserObjects.
        /// </summary>
        public static string GetClusterDirectory()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Grasshopper", "UserObjects");
        }

        /// <summary>
        /// Returns url unchanged unless the WOLF_HF_URL setting is present; then a Hugging Face
        /// address keeps its path and query and gets that setting as scheme and host.
        /// </summary>
        public static string GetHuggingFaceUrl(string url)
        {
            string baseUrl = Environment.GetEnvironmentVariable("WOLF_HF_URL");
            if (string.IsNullOrEmpty(baseUrl) || url == null) return url;

            foreach (var host in HuggingFaceHosts)
            {
                if (url.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith(host + "/", StringComparison.OrdinalIgnoreCase))
                {
                    return baseUrl.TrimEnd('/') + url.Substring(host.Length);
                }
            }
            return url;
        }
    }
}
