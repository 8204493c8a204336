/*
 * Talks to the inventory HTTP API using an HttpClient built from the given ConnectionSettings,
 * with a bearer token when one is set. Every request goes to ApiUrl plus a fixed path, blocks on
 * the async call with GetAwaiter().GetResult(), reads the body as text and throws
 * InvalidOperationException with the status code and body on a non-success status. Outgoing
 * payloads are dictionaries serialized by JavaScriptSerializer, and incoming bodies are parsed
 * back into dictionaries. The instance owns its HttpClient, so it is meant to be disposed after
 * use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;

namespace Revizor.Tsd
{
    internal sealed class RevizorClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly ConnectionSettings _settings;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        internal RevizorClient(ConnectionSettings settings)
        {
            _settings = settings;
            // Adds TLS 1.2 to the enabled protocols without dropping the others; the setting is
            // process-wide, so it also affects other connections in the process.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.TimeoutSec))
            };
            if (!string.IsNullOrEmpty(settings.ApiToken))
                _http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.ApiToken);
        }

        internal string Ping()
        {
            var url = _settings.ApiUrl + "/api/1c/tsd/ping";
            var response = _http.GetAsync(url).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Ping HTTP " + (int)response.StatusCode + " " + body);
            return body;
        }

        internal void UploadCatalog(IList<CatalogItem> items, string packageStatus, bool fullLoad)
        {
            var root = new Dictionary<string, object>
            {
                { "warehouse", _settings.WarehouseId ?? "" },
                { "package_status", packageStatus ?? "last" },
                { "full_load", fullLoad },
                { "exported_at", DateTime.UtcNow.ToString("o") },
                { "items", ToItemMaps(items) }
            };
            PostJson("/api/1c/tsd/catalog", root);
        }

        internal List<FactLine> DownloadFact()
        {
            // The warehouse id is percent-escaped; an empty id still sends 'warehouse=' with no
            // value.
            var url = _settings.ApiUrl + "/api/1c/tsd/fact?warehouse=" + Uri.EscapeDataString(_settings.WarehouseId ?? "");
            var response = _http.GetAsync(url).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("Fact HTTP " + (int)response.StatusCode + " " + body);

            // A body that parses to anything but a JSON object, or lacks a non-null lines entry,
            // gives an empty list rather than an error.
            var payload = _json.DeserializeObject(body) as Dictionary<string, object>;
            var lines = new List<FactLine>();
            if (payload == null || !payload.ContainsKey("lines") || payload["lines"] == null)
                return lines;
            var rawLines = payload["lines"] as System.Collections.IEnumerable;
            if (rawLines == null)
                return lines;

            foreach (var entry in rawLines)
            {
                var map = entry as Dictionary<string, object>;
                // Entries that are not objects are skipped, and missing fields stay null through
                // GetStr.
                if (map == null) continue;
                lines.Add(new FactLine
                {
                    Barcode = GetStr(map, "barcode"),
                    Quantity = GetStr(map, "qty_fact")
                });
            }
            return lines;
        }

        internal void ClearTable()
        {
            var root = new Dictionary<string, object>
            {
                { "warehouse", _settings.WarehouseId ?? "" }
            };
            var body = PostJson("/api/1c/tsd/clear", root);
            var parsed = _json.DeserializeObject(body) as Dictionary<string, object>;
            // Success needs both a 2xx status and a truthy cleared field; a 200 reply with cleared
            // false or absent still throws.
            if (parsed == null || !IsTrue(parsed, "cleared"))
                throw new InvalidOperationException("Clear HTTP 200 but cleared is not true: " + body);
        }

        private string PostJson(string path, Dictionary<string, object> payload)
        {
            var jsonText = _json.Serialize(payload);
            var content = new StringContent(jsonText, Encoding.UTF8, "application/json");
            // The path is concatenated directly, relying on Configure having stripped any trailing
            // slash from ApiUrl.
            var response = _http.PostAsync(_settings.ApiUrl + path, content).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("HTTP " + (int)response.StatusCode + " " + path + " " + body);
            return body ?? "";
        }

        private static bool IsTrue(Dictionary<string, object> map, string key)
        {
            if (!map.ContainsKey(key) || map[key] == null) return false;
            var raw = map[key];
            // Accepts boolean true, the string 'true' in any case, or any value whose text is '1',
            // such as the number 1; 2 or 'yes' count as false.
            if (raw is bool) return (bool)raw;
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
        }

        private static List<Dictionary<string, object>> ToItemMaps(IList<CatalogItem> items)
        {
            var result = new List<Dictionary<string, object>>();
            foreach (var item in items)
            {
                decimal qty;
                // ru-RU uses a comma as decimal separator, so '12,5' parses as 12.5; if that parse
                // fails or yields zero, the invariant culture with its dot separator gets a second
                // try, and a value neither accepts is sent as 0.
                decimal.TryParse(item.Quantity, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out qty);
                if (qty == 0m)
                    decimal.TryParse(item.Quantity, NumberStyles.Any, CultureInfo.InvariantCulture, out qty);
                decimal price;
                // Unlike quantity, price is retried only when the first parse fails, not when it
                // gives zero; an unparseable price is sent as 0.
                if (!decimal.TryParse(item.Price, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out price))
                    decimal.TryParse(item.Price ?? "", NumberStyles.Any, CultureInfo.InvariantCulture, out price);
                result.Add(new Dictionary<string, object>
                {
                    { "barcode", item.Barcode },
                    { "name", item.Name ?? "" },
                    { "code", item.Article ?? "" },
                    { "qty_book", qty },
                    { "uom", item.Unit ?? "" },
                    { "price", price }
                });
            }
            return result;
        }

        private static string GetStr(Dictionary<string, object> map, string key)
        {
            // Unlike Get in ComClasses, a missing value is null, so that BuildFactXml and
            // ToLineMaps write a missing quantity as "0".
            return map.ContainsKey(key) && map[key] != null
                ? Convert.ToString(map[key], CultureInfo.InvariantCulture)
                : null;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
