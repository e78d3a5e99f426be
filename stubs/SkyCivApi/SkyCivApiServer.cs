// Stand-in for the SkyCiv API server (HttpListener on 127.0.0.1), not SkyCiv's service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SkyCivApi
{
    /// <summary>Answers POSTs of {"auth", "functions"} in the SkyCiv response shape (S3D.session.start, S3D.model.set,
    /// S3D.file.save); saved models go to Folder as JSON and GET /files/... serves them back.</summary>
    public class SkyCivApiServer : IDisposable
    {
        private readonly string _username, _key;
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        public int Port { get; }
        public string Folder { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public string Url => BaseUrl + "/v3";

        public SkyCivApiServer(int port, string username, string key, string folder)
        {
            Port = port; _username = username; _key = key;
            Folder = Path.GetFullPath(folder);
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "SkyCivApiServer" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening) { _listener.Stop(); _listener.Close(); _thread?.Join(2000); }
        }

        public void Dispose() => Stop();

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; } // stopped
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var req = context.Request;
                string path = req.Url.AbsolutePath;
                if (req.HttpMethod == "GET" && path.StartsWith("/files/"))
                {
                    string file = Inside(Uri.UnescapeDataString(path.Substring("/files/".Length)));
                    if (file != null && File.Exists(file)) Send(context, 200, File.ReadAllText(file));
                    else Send(context, 404, Answer(1, "no such file").ToString());
                    return;
                }
                if (req.HttpMethod != "POST") { Send(context, 405, Answer(1, "POST a JSON request").ToString()); return; }
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    Send(context, 200, Run(reader.ReadToEnd()).ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                try { Send(context, 500, Answer(1, "server error: " + ex.Message).ToString()); } catch (Exception) { }
            }
        }

        /// <summary>Runs one request body and returns the answer (public so tests can call it without HTTP).</summary>
        public JObject Run(string body)
        {
            JObject request;
            try { request = JObject.Parse(body); }
            catch (JsonException ex) { return Answer(1, "the request body is not a JSON object: " + ex.Message); }
            var auth = request["auth"] as JObject;
            if (auth == null || (string)auth["username"] != _username || (string)auth["key"] != _key)
                return Answer(1, "invalid username or key");
            if (!(request["functions"] is JArray functions) || functions.Count == 0) return Answer(1, "no functions to run");

            Session session = null; // a session lasts for one request, as with keep_open false
            var results = new JArray();
            int status = 0; string msg = ""; JToken data = null;
            foreach (JToken f in functions)
            {
                string name = (string)f["function"];
                var args = f["arguments"] as JObject ?? new JObject();
                try { data = Call(name, args, ref session, out msg); status = 0; }
                catch (Exception err) { data = null; status = 1; msg = err.Message; } // ApiError, or e.g. a file that cannot be written
                results.Add(new JObject { ["function"] = name, ["status"] = status, ["msg"] = msg, ["data"] = data });
                if (status != 0) break;
            }
            return Answer(status, msg, data, results);
        }

        private JToken Call(string name, JObject args, ref Session session, out string msg)
        {
            if (name == "S3D.session.start")
            {
                session = new Session { Id = Guid.NewGuid().ToString("N") };
                msg = "session started";
                return session.Id;
            }
            // Any function other than these three is rejected here, whereas SkyCiv's API also
            // offers further functions such as S3D.model.solve.
            if (name != "S3D.model.set" && name != "S3D.file.save") throw new ApiError($"unknown function \"{name}\"");
            if (session == null) throw new ApiError("no session: call S3D.session.start first");

            if (name == "S3D.model.set")
            {
                var model = args["s3d_model"] as JObject ?? throw new ApiError("arguments.s3d_model is missing");
                var counts = Check(model);
                session.Model = model;
                msg = $"model set: {counts["nodes"]} nodes, {counts["members"]} members, {counts["plates"]} plates";
                return counts;
            }

            JObject kept = session.Model ?? throw new ApiError("no model set");
            string fileName = ((string)args["name"] ?? "").Trim();
            if (fileName == "" || fileName == "." || fileName == ".." || fileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new ApiError("the file name must not be empty or hold a path");
            string dir = ((string)args["path"] ?? "").Replace('\\', '/').Trim().Trim('/');
            string relative = (dir == "" ? "" : dir + "/") + fileName + ".json";
            string full = Inside(relative) ?? throw new ApiError("the path leads outside the storage folder");
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, kept.ToString(Formatting.Indented));
            msg = "model saved as " + relative;
            return BaseUrl + "/files/" + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>Checks the model's references; returns how many nodes, members and plates it has.</summary>
        private static JObject Check(JObject model)
        {
            if (!(model["nodes"] is JObject nodes) || !nodes.HasValues) throw new ApiError("the model has no nodes");
            foreach (var node in nodes.Properties())
                foreach (string axis in new[] { "x", "y", "z" })
                    if (!(node.Value is JObject n) || !(n[axis] is JValue v) || (v.Type != JTokenType.Integer && v.Type != JTokenType.Float))
                        throw new ApiError($"node {node.Name} has no number {axis}");

            var members = model["members"] as JObject ?? new JObject();
            foreach (var member in members.Properties())
                foreach (string end in new[] { "node_A", "node_B" })
                {
                    string id = Id((member.Value as JObject)?[end]);
                    if (id == null) throw new ApiError($"member {member.Name} has no {end}");
                    if (nodes[id] == null) throw new ApiError($"member {member.Name} refers to node {id} that does not exist");
                }

            var plates = model["plates"] as JObject ?? new JObject();
            foreach (var plate in plates.Properties())
            {
                if (!((plate.Value as JObject)?["nodes"] is JArray ids) || ids.Count < 3) throw new ApiError($"plate {plate.Name} needs at least 3 nodes");
                foreach (string id in ids.Select(Id))
                    if (id == null || nodes[id] == null) throw new ApiError($"plate {plate.Name} refers to node {id ?? "(none)"} that does not exist");
            }
            return new JObject { ["nodes"] = nodes.Count, ["members"] = members.Count, ["plates"] = plates.Count };
        }

        /// <summary>A node reference as the key it has in "nodes" (1, 1.0 and "1" are all "1").</summary>
        private static string Id(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Float && (double)token == Math.Floor((double)token)) return ((long)(double)token).ToString();
            return token.Type == JTokenType.Object || token.Type == JTokenType.Array ? null : (string)token;
        }

        /// <summary>The full path of a file under Folder, or null when the relative path leaves it.</summary>
        private string Inside(string relative)
        {
            string full = Path.GetFullPath(Path.Combine(Folder, relative.Replace('\\', '/')));
            string root = Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
        }

        private static JObject Answer(int status, string msg, JToken data = null, JArray functions = null) =>
            new JObject { ["response"] = new JObject { ["status"] = status, ["msg"] = msg, ["data"] = data }, ["functions"] = functions ?? new JArray() };

        private static void Send(HttpListenerContext context, int code, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            var response = context.Response;
            response.StatusCode = code; response.ContentType = "application/json; charset=utf-8"; response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        private class Session { public string Id; public JObject Model; }
        private class ApiError : Exception { public ApiError(string message) : base(message) { } }
    }
}
