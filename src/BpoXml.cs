/*
 * Converts between the host's XML tables and the driver's catalog and fact records, and supplies
 * fixed description and action documents. ParseGoodsTable turns incoming goods records into
 * CatalogItem objects for upload, decoding barcodes from Base64 when present. BuildFactXml does
 * the reverse for downloaded fact lines and always encodes barcodes as Base64. Attribute reads go
 * through Attr, so missing attributes become empty strings instead of null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
namespace Revizor.Tsd
{
    internal sealed class CatalogItem
    {
        /// <summary>
        /// Fields hold raw attribute text with no numeric parsing, so Quantity and Price keep the
        /// source's format.
        /// </summary>
        public string Barcode;
        public string Name;
        public string Article;
        public string Unit;
        public string Quantity;
        public string Price;
    }

    internal sealed class FactLine
    {
        public string Barcode;
        public string Quantity;
    }

    internal static class BpoXml
    {
        internal static List<CatalogItem> ParseGoodsTable(string xml, out bool fullLoad)
        {
            fullLoad = false;
            List<CatalogItem> list = new List<CatalogItem>();
            // Empty input yields an empty list with fullLoad false, while malformed non-empty XML
            // still throws from XDocument.Parse.
            if (string.IsNullOrWhiteSpace(xml))
                return list;
            XElement root = XDocument.Parse(xml).Root;
            if (root == null)
                return list;
            string fl = (string)root.Attribute("FullLoad");
            // Accepts "true" in any letter case, or "1"; anything else, including a missing
            // attribute, leaves fullLoad false.
            fullLoad = string.Equals(fl, "true", StringComparison.OrdinalIgnoreCase) || fl == "1";
            foreach (XElement rec in root.Elements("Record"))
            {
                CatalogItem it = new CatalogItem
                {
                    Barcode = DecodeBarcode(rec),
                    Name = Attr(rec, "Name"),
                    Article = Attr(rec, "Article"),
                    Unit = Attr(rec, "UnitOfMeasurement"),
                    Quantity = Attr(rec, "Quantity"),
                    Price = Attr(rec, "Price")
                };
                // Records without a barcode are dropped, so the list can be shorter than the
                // number of Record elements.
                if (!string.IsNullOrEmpty(it.Barcode))
                    list.Add(it);
            }
            return list;
        }

        internal static string BuildFactXml(IEnumerable<FactLine> lines)
        {
            XElement t = new XElement("Table");
            foreach (FactLine l in lines)
            {
                // Lines without a barcode are skipped, and a null quantity is written as "0".
                if (string.IsNullOrEmpty(l.Barcode))
                    continue;
                XElement r = new XElement("Record");
                r.SetAttributeValue("BarCodeBase64", ToBase64(l.Barcode));
                r.SetAttributeValue("Quantity", l.Quantity ?? "0");
                t.Add(r);
            }
            XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), t);
            // ToString leaves out the declaration, so it is prepended, followed by a newline and
            // the unindented table.
            return doc.Declaration + Environment.NewLine + doc.ToString(SaveOptions.DisableFormatting);
        }

        internal static string DriverDescriptionXml()
        {
            // LogPath is the only runtime value here and is escaped because it goes into an
            // attribute by concatenation.
            return
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<DriverDescription Name=\"Revizor: терминал сбора данных\" " +
                "Description=\"Драйвер ТСД Revizor: каталог и факт через HTTP API (базовый адрес — параметр ApiUrl)\" " +
                "EquipmentType=\"DataCollectionTerminal\" IntegrationComponent=\"true\" MainDriverInstalled=\"true\" DriverVersion=\"1.0.23.0\" IntegrationComponentVersion=\"1.0.23.0\" " +
                "IsEmulator=\"false\" LocalizationSupported=\"false\" AutoSetup=\"false\" " +
                "DownloadURL=\"https://inventory-api.example/api/1c/tsd/driver/setup\" " +
                "LogIsEnabled=\"true\" LogPath=\"" + EscapeAttr(DriverLog.FilePath) + "\"/>";
        }

        internal static string AdditionalActionsXml()
        {
            return
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<Actions>" +
                "<Action Name=\"OpenLogFolder\" Caption=\"Открыть журнал драйвера\"/>" +
                "</Actions>";
        }

        private static string DecodeBarcode(XElement rec)
        {
            string b64 = Attr(rec, "BarCodeBase64");
            if (!string.IsNullOrEmpty(b64))
            {
                try
                {
                    // Text that is not valid Base64 is used as the barcode unchanged. The plain
                    // BarCode attribute is read only when BarCodeBase64 is missing or empty.
                    return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                }
                catch
                {
                    return b64;
                }
            }
            return Attr(rec, "BarCode");
        }

        private static string Attr(XElement e, string name)
        {
            return (string)e.Attribute(name) ?? "";
        }

        private static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        private static string EscapeAttr(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            // The ampersand is replaced first so that the entities added by the later replacements
            // are not escaped again.
            return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");
        }
    }
}
