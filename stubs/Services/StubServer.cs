// Stand-in for the online services the Wolf plug-in calls (dataset files, embeddings, chat completions), served on 127.0.0.1.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WolfServices
{
    /// <summary>
    /// Local HTTP server answering the dataset download/commit, feature-extraction and
    /// chat-completions requests of the plug-in. Dataset files live under DataFolder/{owner}/{repo}/.
    /// </summary>
    public class StubServer
    {
        /// <summary>Length of every embedding vector.</summary>
        public const int Dimension = 384;

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _fileLock = new object();
        private Thread _thread;

        public int Port { get; }
        public string DataFolder { get; }

        /// <summary>Base address with a trailing slash, e.g. http://127.0.0.1:5087/</summary>
        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        /// <param name="port">Port to listen on; 0 picks a free one.</param>
        /// <param name="dataFolder">Folder for dataset files; null uses "data" next to the exe.</param>
        public StubServer(int port = 0, string dataFolder = null)
        {
            Port = port > 0 ? port : FreePort();
            DataFolder = Path.GetFullPath(dataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            _listener.Prefixes.Add(BaseUrl);
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            Directory.CreateDirectory(DataFolder);
            _listener.Start();
            _thread = new Thread(Listen) { IsBackground = true };
            _thread.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int status = 404;
            string body = "{\"error\":\"Not found\"}";
            string contentType = "application/json";
            try
            {
                string raw = ctx.Request.RawUrl.Split('?')[0];
                string[] parts = raw.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string method = ctx.Request.HttpMethod;
                string input = null;
                if (method == "POST")
                {
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        input = reader.ReadToEnd();
                }

                // GET datasets/{owner}/{repo}/raw/main/{path...}
                if (method == "GET" && parts.Length >= 6 && parts[0] == "datasets" && parts[3] == "raw" && parts[4] == "main")
                {
                    // Only the main revision is served; the real dataset service also takes other
                    // branches or commit ids in this place, which here answer 404.
                    string file = RepoFile(parts[1], parts[2], string.Join("/", parts.Skip(5)));
                    lock (_fileLock)
                    {
                        if (file != null && File.Exists(file))
                        {
                            status = 200;
                            body = File.ReadAllText(file, Encoding.UTF8);
                            contentType = "text/plain";
                        }
                    }
                }
                // POST api/datasets/{owner}/{repo}/commit/main
                else if (method == "POST" && parts.Length == 6 && parts[0] == "api" && parts[1] == "datasets" && parts[4] == "commit" && parts[5] == "main")
                {
                    (status, body) = Commit(parts[2], parts[3], input);
                }
                // POST pipeline/feature-extraction/{model...}
                else if (method == "POST" && parts.Length >= 3 && parts[0] == "pipeline" && parts[1] == "feature-extraction")
                {
                    (status, body) = FeatureExtraction(input);
                }
                else if (method == "POST" && raw == "/v1/chat/completions")
                {
                    (status, body) = ChatCompletion(input);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = JsonConvert.SerializeObject(new { error = ex.Message });
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to answer.
            }
        }

        /// <summary>Full path of a dataset file, or null when the path leaves the repository folder.</summary>
        private string RepoFile(string owner, string repo, string path)
        {
            string repoDir = Path.GetFullPath(Path.Combine(DataFolder, owner, repo)) + Path.DirectorySeparatorChar;
            if (string.IsNullOrEmpty(path) || owner.Contains("..") || repo.Contains("..")) return null;
            string full = Path.GetFullPath(Path.Combine(repoDir, path));
            return full.StartsWith(repoDir, StringComparison.Ordinal) ? full : null;
        }

        private static (int, string) BadRequest(string message) => (400, JsonConvert.SerializeObject(new { error = message }));

        /// <summary>Stores each file of {summary, description, files:[{path, file, encoding}]} under the repository.</summary>
        private (int, string) Commit(string owner, string repo, string input)
        {
            // No Authorization header is read here, while the real dataset service needs a token
            // with write access before it accepts a commit.
            JObject payload;
            try { payload = JObject.Parse(input ?? ""); }
            catch (JsonException) { return BadRequest("Body is not a JSON object"); }
            if (!(payload["files"] is JArray files) || files.Count == 0) return BadRequest("files must be a non-empty array");

            var decoded = new (string Path, string Text)[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                var item = files[i] as JObject;
                string path = (string)item?["path"];
                var file = item?["file"];
                string encoding = ((string)item?["encoding"] ?? "utf-8").ToLowerInvariant();
                if (string.IsNullOrEmpty(path) || file == null || file.Type != JTokenType.String || RepoFile(owner, repo, path) == null)
                    return BadRequest($"files[{i}] needs a relative path and a string file");
                string text = (string)file;
                if (encoding == "base64")
                {
                    try { text = Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
                    catch (FormatException) { return BadRequest($"files[{i}] is not valid base64"); }
                }
                else if (encoding != "utf-8" && encoding != "utf8")
                {
                    return BadRequest($"files[{i}] has unknown encoding '{encoding}'");
                }
                decoded[i] = (path, text);
            }

            var all = new StringBuilder();
            lock (_fileLock)
            {
                foreach (var (path, text) in decoded)
                {
                    string full = RepoFile(owner, repo, path);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.WriteAllText(full, text, new UTF8Encoding(false));
                    all.Append(path).Append('\0').Append(text).Append('\0');
                }
            }

            // The id is a SHA-1 of the committed paths and texts only, so committing the same
            // files twice gives the same id, unlike a real commit id.
            string oid;
            using (var sha = SHA1.Create())
                oid = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(all.ToString())).Select(b => b.ToString("x2")));
            return (200, JsonConvert.SerializeObject(new
            {
                commitOid = oid,
                commitUrl = $"{BaseUrl}datasets/{owner}/{repo}/commit/{oid}",
                files = decoded.Select(d => d.Path)
            }));
        }

        /// <summary>{inputs: [texts]} gives one vector per text; {inputs: "text"} gives a single vector.</summary>
        private (int, string) FeatureExtraction(string input)
        {
            JToken inputs;
            try { inputs = JObject.Parse(input ?? "")["inputs"]; }
            catch (JsonException) { return BadRequest("Body is not a JSON object"); }
            if (inputs?.Type == JTokenType.String)
                return (200, JsonConvert.SerializeObject(Embed((string)inputs)));
            if (inputs is JArray list && list.All(t => t.Type == JTokenType.String))
                return (200, JsonConvert.SerializeObject(list.Select(t => Embed((string)t))));
            return BadRequest("inputs must be a string or an array of strings");
        }

        /// <summary>Hashed counts of the lower-cased words, L2-normalised; all zeros for a text without words.</summary>
        public static float[] Embed(string text)
        {
            // Vectors come from hashing words, not from a trained model as on the real
            // feature-extraction service, so two texts come out similar only when they share
            // words; "Loft" and "loft" both land in the same slot after lower-casing.
            var vector = new float[Dimension];
            foreach (Match word in Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]+"))
            {
                uint hash = 2166136261;
                foreach (char c in word.Value) hash = (hash ^ c) * 16777619;
                vector[hash % Dimension] += 1;
            }
            double norm = Math.Sqrt(vector.Sum(v => (double)v * v));
            if (norm > 0)
                for (int i = 0; i < Dimension; i++) vector[i] = (float)(vector[i] / norm);
            return vector;
        }

        /// <summary>OpenAI-shaped completion whose reply restates the last user message and its word count.</summary>
        private (int, string) ChatCompletion(string input)
        {
            JObject request;
            try { request = JObject.Parse(input ?? ""); }
            catch (JsonException) { return BadRequest("Body is not a JSON object"); }
            if (!(request["messages"] is JArray messages) || messages.Count == 0) return BadRequest("messages must be a non-empty array");

            var last = messages.LastOrDefault(m => (string)m["role"] == "user") ?? messages.Last();
            var content = last["content"];
            string text = content?.Type == JTokenType.String ? (string)content
                : string.Join(" ", (content as JArray)?.Select(p => (string)p["text"]).Where(t => t != null) ?? Enumerable.Empty<string>());
            int words = Regex.Matches(text, @"\S+").Count;
            // The reply is built from the prompt rather than generated by a model, and the
            // response has no usage block, which real chat completion responses carry.
            string reply = $"This is the local stand-in chat service. Your message has {words} word{(words == 1 ? "" : "s")}: \"{text}\"";

            return (200, JsonConvert.SerializeObject(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string)request["model"] ?? "local-stand-in",
                choices = new[]
                {
                    new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" }
                }
            }));
        }
    }
}
