/*
 * Holds the API connection settings and reads them from the host's parameter XML. It also builds
 * the parameter form the host shows, with Russian or English captions. FromXml starts from
 * defaults and overrides them from each Parameter element, and it returns the defaults unchanged
 * for empty or unparsable input.
 */
using System.Globalization;
using System.Xml.Linq;
namespace Revizor.Tsd
{
    internal sealed class ConnectionSettings
    {
        public string ApiUrl { get; set; }
        public string ApiToken { get; set; }
        public string WarehouseId { get; set; }
        public int TimeoutSec { get; set; }

        internal static ConnectionSettings FromXml(string xml)
        {
            // These defaults apply to anything the XML omits: the token and warehouse stay null,
            // and the timeout is 30 seconds.
            ConnectionSettings r = new ConnectionSettings { ApiUrl = "https://inventory-api.example", TimeoutSec = 30 };
            if (string.IsNullOrWhiteSpace(xml))
                return r;
            XDocument doc;
            try
            {
                doc = XDocument.Parse(xml);
            }
            catch
            {
                return r;
            }
            // Descendants searches the whole tree, so Parameter elements at any depth count.
            // Unknown names are ignored, and a repeated name keeps its last valid value.
            foreach (XElement p in doc.Descendants("Parameter"))
            {
                string name = (string)p.Attribute("Name") ?? "";
                string val = (string)p.Attribute("Value") ?? "";
                switch (name)
                {
                    // Trailing slashes are stripped, so a value ending in two slashes loses both.
                    case "ApiUrl": r.ApiUrl = val.TrimEnd('/'); break;
                    case "ApiToken": r.ApiToken = val; break;
                    case "WarehouseId": r.WarehouseId = val; break;
                    case "TimeoutSec":
                        int t;
                        // Non-numeric, zero or negative timeouts are ignored, and the previous
                        // value stays.
                        if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out t) && t > 0)
                            r.TimeoutSec = t;
                        break;
                }
            }
            return r;
        }

        internal static string ParametersTableXml(bool russian)
        {
            string urlCap = russian ? "Базовый адрес API" : "API base URL";
            string tokenCap = russian ? "Токен" : "Token";
            string storeCap = russian ? "Склад / точка" : "Warehouse";
            string toutCap = russian ? "Таймаут, сек" : "Timeout, sec";
            string pageCap = russian ? "Параметры" : "Settings";
            string groupCap = russian ? "Подключение к API" : "API connection";
            // The default values listed in this form match the ones FromXml starts from.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<Settings><Page Caption=\"" + pageCap + "\">" +
                "<Group Caption=\"" + groupCap + "\">" +
                "<Parameter Name=\"ApiUrl\" Caption=\"" + urlCap + "\" TypeValue=\"String\" DefaultValue=\"https://inventory-api.example\"/>" +
                "<Parameter Name=\"ApiToken\" Caption=\"" + tokenCap + "\" TypeValue=\"String\" DefaultValue=\"\"/>" +
                "<Parameter Name=\"WarehouseId\" Caption=\"" + storeCap + "\" TypeValue=\"String\" DefaultValue=\"\"/>" +
                "<Parameter Name=\"TimeoutSec\" Caption=\"" + toutCap + "\" TypeValue=\"Number\" DefaultValue=\"30\"/>" +
                "</Group></Page></Settings>";
        }
    }
}
