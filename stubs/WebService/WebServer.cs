/*
 * Stands in for the two web services FM27StadiumMod calls, for runs on this machine (no internet):
 * the Wikidata API (w/api.php: action=wbsearchentities and action=wbgetentities) and the flag image
 * service (/w160/<code>.png). It listens on a free loopback port and answers from the run's data: a
 * JSON file of entities in the API's own shape, keyed by id, e.g.
 *   {"Q1":{"labels":{"en":{"language":"en","value":"Foo FC"}},
 *          "claims":{"P31":[{"mainsnak":{"datavalue":{"value":{"id":"Q476028"}}},"rank":"normal"}]}}}
 * and a folder of flag PNGs named <code>.png. Point the plug-in at BaseUrl (flags) and ApiUrl
 * (Wikidata) through its config section [Web].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs.WebService
{
    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly JsonObject _entities;
        private readonly string _flagsDir;
        private readonly Task _loop;

        /// <summary>e.g. http://127.0.0.1:40123 (no trailing slash): the flag service's base.</summary>
        public string BaseUrl { get; }
        /// <summary>BaseUrl + "/w/api.php": the Wikidata API's address.</summary>
        public string ApiUrl => BaseUrl + "/w/api.php";

        private WebServer(string entitiesJson, string flagsDir)
        {
            _entities = JsonNode.Parse(File.ReadAllText(entitiesJson))!.AsObject();
            _flagsDir = flagsDir;
            // HttpListener needs a fixed port: take one the system hands out, then listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _loop = Task.Run(Loop);
        }

        /// <summary>Starts the server on a free loopback port with the given entities file and flag folder.</summary>
        public static WebServer Start(string entitiesJson, string flagsDir) => new(entitiesJson, flagsDir);

        public void Stop()
        {
            if (!_listener.IsListening) return;
            _listener.Stop();
            _listener.Close();
            try { _loop.Wait(); } catch { }
        }

        public void Dispose() => Stop();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; } // the listener was stopped
                try { Answer(ctx); }
                catch { try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/w/api.php")
            {
                var body = Encoding.UTF8.GetBytes(Api(Query(ctx.Request.Url.Query)).ToJsonString());
                Send(ctx.Response, 200, "application/json; charset=utf-8", body);
                return;
            }
            const string flagPrefix = "/w160/";
            if (path.StartsWith(flagPrefix) && path.EndsWith(".png"))
            {
                var code = path[flagPrefix.Length..^4];
                var file = Path.Combine(_flagsDir, code + ".png");
                if (code.Length > 0 && Path.GetFileName(code) == code && File.Exists(file))
                {
                    Send(ctx.Response, 200, "image/png", File.ReadAllBytes(file));
                    return;
                }
            }
            Send(ctx.Response, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found"));
        }

        private static void Send(HttpListenerResponse r, int status, string type, byte[] body)
        {
            r.StatusCode = status;
            r.ContentType = type;
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
            r.Close();
        }

        /// <summary>Query string to parameters, decoded as PHP does ('+' is a space).</summary>
        private static Dictionary<string, string> Query(string query)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                var k = Uri.UnescapeDataString((eq < 0 ? part : part[..eq]).Replace('+', ' '));
                d[k] = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            }
            return d;
        }

        private JsonObject Api(Dictionary<string, string> p)
        {
            var action = p.GetValueOrDefault("action");
            if (action == "wbsearchentities") return Search(p);
            if (action == "wbgetentities") return GetEntities(p);
            return Error("badvalue", $"Unrecognized value for parameter \"action\": {action}.");
        }

        private static JsonObject Error(string code, string info, string id = null)
        {
            var e = new JsonObject { ["code"] = code, ["info"] = info };
            if (id != null) e["id"] = id;
            return new JsonObject { ["error"] = e };
        }

        /// <summary>Entity type by id prefix, as the API names it.</summary>
        private static string TypeOf(string id) => id[0] switch { 'P' => "property", 'L' => "lexeme", _ => "item" };

        private JsonObject Search(Dictionary<string, string> p)
        {
            if (!p.TryGetValue("search", out var search)) return Error("missingparam", "The \"search\" parameter must be set.");
            if (!p.TryGetValue("language", out var lang)) return Error("missingparam", "The \"language\" parameter must be set.");
            var type = p.GetValueOrDefault("type") ?? "item";
            var limit = int.TryParse(p.GetValueOrDefault("limit"), out var l) ? Math.Clamp(l, 1, 50) : 7;
            var hits = new List<(string id, string label, bool prefix)>();
            foreach (var (id, ent) in _entities)
            {
                if (TypeOf(id) != type) continue;
                var label = ent?["labels"]?[lang]?["value"]?.GetValue<string>();
                if (label == null || search.Length == 0) continue;
                var at = label.IndexOf(search, StringComparison.OrdinalIgnoreCase);
                if (at >= 0) hits.Add((id, label, at == 0));
            }
            // Prefix matches come first; the file's order is kept within each group.
            var list = new JsonArray();
            foreach (var h in hits.OrderBy(h => h.prefix ? 0 : 1).Take(limit))
                list.Add(new JsonObject { ["id"] = h.id, ["label"] = h.label });
            return new JsonObject
            {
                ["searchinfo"] = new JsonObject { ["search"] = search },
                ["search"] = list,
                ["success"] = 1,
            };
        }

        private static readonly Regex IdPattern = new(@"^[QPL][1-9]\d*$", RegexOptions.IgnoreCase);

        private JsonObject GetEntities(Dictionary<string, string> p)
        {
            if (!p.TryGetValue("ids", out var idList) || idList.Length == 0)
                return Error("param-missing", "Either provide the item \"ids\" or pairs of \"sites\" and \"titles\" for corresponding pages.");
            var ids = idList.Split('|').ToList();
            // One malformed id fails the whole request, as the real API does.
            if (ids.FirstOrDefault(i => !IdPattern.IsMatch(i)) is { } bad)
                return Error("no-such-entity", $"Could not find an entity with the ID \"{bad}\".", bad);
            // Without props the API gives every part of the entity.
            var props = p.TryGetValue("props", out var pr) ? pr.Split('|') : new[] { "labels", "descriptions", "aliases", "claims", "sitelinks" };
            var langs = p.TryGetValue("languages", out var lg) ? lg.Split('|') : null;
            var result = new JsonObject();
            foreach (var id in ids.Select(i => i.ToUpperInvariant()).Distinct())
            {
                if (_entities[id] is not JsonObject ent)
                {
                    result[id] = new JsonObject { ["id"] = id, ["missing"] = "" };
                    continue;
                }
                var o = new JsonObject { ["type"] = TypeOf(id), ["id"] = id };
                foreach (var prop in props)
                {
                    if (prop is not ("labels" or "descriptions" or "aliases" or "claims" or "sitelinks")) continue;
                    var part = ent[prop] as JsonObject ?? new JsonObject();
                    // languages filters the per-language parts only.
                    var copy = new JsonObject();
                    foreach (var (k, v) in part)
                        if (langs == null || prop is "claims" or "sitelinks" || langs.Contains(k))
                            copy[k] = v?.DeepClone();
                    o[prop] = copy;
                }
                result[id] = o;
            }
            return new JsonObject { ["entities"] = result, ["success"] = 1 };
        }
    }
}
