/*
 * Exposes a COM class, registered under a ProgId and reachable only through IRevizorTsdApi, that
 * lets a COM client drive a remote inventory API with JSON strings. One ConnectionSettings object
 * lives as long as the instance: Configure changes it, and each other method builds a new
 * RevizorClient from it, runs a single request and disposes the client. Catalog items arrive as a
 * JSON array and become CatalogItem objects; counted lines come back as a JSON object built here.
 * Exceptions from the client are not caught and reach the COM caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Revizor.Tsd
{
    [ComVisible(true)]
    [Guid("E7B2C41A-6D8F-4A11-9C3E-2F8A1B0D4E70")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IRevizorTsdApi
    {
        void Configure(string apiUrl, string apiToken, string warehouseId, int timeoutSec);

        string Ping();

        void UploadCatalog(string itemsJson, string packageStatus, bool fullLoad);

        string DownloadFact();

        void Clear();
    }

    [ComVisible(true)]
    [Guid("E7B2C41A-6D8F-4A11-9C3E-2F8A1B0D4E71")]
    [ProgId("Revizor.TsdApi")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IRevizorTsdApi))]
    public sealed class RevizorTsdApi : IRevizorTsdApi
    {
        private ConnectionSettings _settings = new ConnectionSettings
        {
            ApiUrl = "https://api.inventory.example",
            TimeoutSec = 30
        };

        public void Configure(string apiUrl, string apiToken, string warehouseId, int timeoutSec)
        {
            if (!string.IsNullOrEmpty(apiUrl)) _settings.ApiUrl = apiUrl.TrimEnd('/');
            _settings.ApiToken = apiToken ?? "";
            _settings.WarehouseId = warehouseId ?? "";
            // A zero or negative timeout keeps the current value, which is 30 unless changed by an
            // earlier call.
            if (timeoutSec > 0) _settings.TimeoutSec = timeoutSec;
        }

        public string Ping()
        {
            using (var client = new RevizorClient(_settings))
                return client.Ping();
        }

        public void UploadCatalog(string itemsJson, string packageStatus, bool fullLoad)
        {
            var items = ParseItems(itemsJson);
            using (var client = new RevizorClient(_settings))
                client.UploadCatalog(items, string.IsNullOrEmpty(packageStatus) ? "last" : packageStatus, fullLoad);
        }

        public string DownloadFact()
        {
            using (var client = new RevizorClient(_settings))
            {
                var lines = client.DownloadFact();
                var json = new JavaScriptSerializer();
                var root = new Dictionary<string, object>
                {
                    { "warehouse", _settings.WarehouseId ?? "" },
                    { "lines", ToLineMaps(lines) }
                };
                return json.Serialize(root);
            }
        }

        public void Clear()
        {
            using (var client = new RevizorClient(_settings))
                client.ClearTable();
        }

        private static List<CatalogItem> ParseItems(string itemsJson)
        {
            var items = new List<CatalogItem>();
            if (string.IsNullOrWhiteSpace(itemsJson)) return items;
            var serializer = new JavaScriptSerializer();
            // A JSON array yields an object array; a top-level object or string is also enumerable
            // but yields pairs or characters, which the cast below skips, so anything but an array
            // of objects gives an empty list.
            var raw = serializer.DeserializeObject(itemsJson) as IEnumerable;
            if (raw == null) return items;
            foreach (var entry in raw)
            {
                var map = entry as Dictionary<string, object>;
                if (map == null) continue;
                // Values stay as text here; RevizorClient turns qty_book and price into numbers
                // when uploading.
                items.Add(new CatalogItem
                {
                    Barcode = Get(map, "barcode"),
                    Name = Get(map, "name"),
                    Article = Get(map, "code"),
                    Quantity = Get(map, "qty_book"),
                    Unit = Get(map, "uom"),
                    Price = Get(map, "price")
                });
            }
            return items;
        }

        private static List<Dictionary<string, object>> ToLineMaps(List<FactLine> lines)
        {
            var result = new List<Dictionary<string, object>>();
            foreach (var line in lines)
            {
                result.Add(new Dictionary<string, object>
                {
                    { "barcode", line.Barcode ?? "" },
                    { "qty_fact", line.Quantity ?? "0" }
                });
            }
            return result;
        }

        private static string Get(Dictionary<string, object> map, string key)
        {
            // Missing or null keys give an empty string, and numbers are formatted with the
            // invariant culture, so 12.5 becomes '12.5' whatever the machine's locale.
            return map.ContainsKey(key) && map[key] != null
                ? Convert.ToString(map[key], System.Globalization.CultureInfo.InvariantCulture) ?? ""
                : "";
        }
    }
}
