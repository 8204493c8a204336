// Stand-in for the Revizor HTTP API, which can't be had here: it serves the four calls that
// RevizorClient makes (ping, catalog, fact, clear) from what it is sent. The terminals that count
// the goods are devices and are not rebuilt: their counts come from a JSON file named at the start
// ({"warehouse": [{"barcode": "...", "qty_fact": 1}]}), or from a test through LoadCounts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Revizor.Tsd.Stubs
{
    public sealed class ApiStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly string _token;

        /// <summary>Warehouse to barcode to the catalog item as it arrived.</summary>
        public readonly Dictionary<string, Dictionary<string, object>> Catalogs = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>Warehouse to the lines the terminals counted.</summary>
        public readonly Dictionary<string, object[]> Counts = new Dictionary<string, object[]>();
        /// <summary>The body of the last catalog request, and how many requests arrived in all.</summary>
        public Dictionary<string, object> LastCatalog;
        public int Requests;

        public static void Main(string[] args)
        {
            var stub = new ApiStub(args[0], args.Length > 1 ? args[1] : "");
            if (args.Length > 2)
                stub.LoadCounts(File.ReadAllText(args[2]));
            Console.WriteLine("API stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public ApiStub(string prefix, string token)
        {
            _token = token ?? "";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void LoadCounts(string json)
        {
            lock (this)
                foreach (var entry in (Dictionary<string, object>)_json.DeserializeObject(json))
                    Counts[entry.Key] = (object[])entry.Value;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                int status = 200;
                string answer;
                try
                {
                    lock (this)
                        answer = Answer(ctx.Request, ref status);
                }
                catch (Exception ex)
                {
                    status = 400;
                    answer = ex.Message;
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status + " " + answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, ref int status)
        {
            Requests++;
            if (_token.Length > 0 && request.Headers["Authorization"] != "Bearer " + _token)
            {
                status = 401;
                return "no valid bearer token";
            }
            string call = request.HttpMethod + " " + request.Url.AbsolutePath;
            if (call == "GET /api/1c/tsd/ping")
                return "pong";
            if (call == "GET /api/1c/tsd/fact")
            {
                string warehouse = request.QueryString["warehouse"] ?? "";
                object[] lines;
                Counts.TryGetValue(warehouse, out lines);
                return _json.Serialize(new Dictionary<string, object> { { "warehouse", warehouse }, { "lines", lines ?? new object[0] } });
            }
            if (call != "POST /api/1c/tsd/catalog" && call != "POST /api/1c/tsd/clear")
            {
                status = 404;
                return "unknown call " + call;
            }
            Dictionary<string, object> body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = (Dictionary<string, object>)_json.DeserializeObject(reader.ReadToEnd());
            string store = Convert.ToString(body["warehouse"]);
            if (call == "POST /api/1c/tsd/clear")
            {
                Catalogs.Remove(store);
                Counts.Remove(store);
                return _json.Serialize(new Dictionary<string, object> { { "warehouse", store }, { "cleared", true } });
            }
            LastCatalog = body;
            Dictionary<string, object> catalog;
            if (!Catalogs.TryGetValue(store, out catalog) || true.Equals(body["full_load"]))
                Catalogs[store] = catalog = new Dictionary<string, object>();
            var items = (ICollection)body["items"];
            foreach (Dictionary<string, object> item in items)
                catalog[Convert.ToString(item["barcode"])] = item;
            return _json.Serialize(new Dictionary<string, object> { { "warehouse", store }, { "received", items.Count }, { "total", catalog.Count } });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
