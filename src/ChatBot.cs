using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValriVan.Utils;

namespace Wolf.Management
{
    /// <summary>
    /// Asks a chat-completions service for an answer. WOLF_CHATBOT_URL sets the full endpoint
    /// address and WOLF_CHATBOT_KEY the Bearer key.
    /// </summary>
    public class ChatBot
    {
        private const string DefaultUrl = "https://api.openai.com/v1/chat/completions";
        private const string Model = "gpt-4o-mini";

        /// <summary>
        /// The answer to the prompt; throws when the request fails or the reply has no answer.
        /// </summary>
        public string Ask(string prompt)
        {
            string url = Environment.GetEnvironmentVariable("WOLF_CHATBOT_URL");
            if (string.IsNullOrEmpty(url)) url = DefaultUrl;
            string key = Environment.GetEnvironmentVariable("WOLF_CHATBOT_KEY");

            var request = new
            {
                model = Model,
                messages = new[] { new { role = "user", content = prompt } }
            };

            using (var client = CompatibilityHelper.CreateHttpClient())
            {
                // Long answers can take longer than the helper's default timeout
                client.Timeout = TimeSpan.FromMinutes(2);
                if (!string.IsNullOrEmpty(key))
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + key);
                }

                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Chatbot request failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                var answer = JObject.Parse(body)["choices"]?[0]?["message"]?["content"];
                if (answer == null)
                {
                    throw new InvalidOperationException("The chatbot reply has no answer");
                }
                return answer.ToString();
            }
        }
    }

    /// <summary>
    /// Entry point the ChatBot component runs on a thread-pool task.
    /// </summary>
    public class ChatBotForm
    {
        private readonly ChatBot _bot = new ChatBot();

        /// <summary>
        /// The chatbot's answer to the prompt; a failed request throws.
        /// </summary>
        public string StartChatBot(string prompt)
        {
            return _bot.Ask(prompt);
        }
    }
}
