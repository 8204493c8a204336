using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Revizor.Tsd.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GoodsXmlArrivesAsCatalogJson()
        {
            using (var h = new Host())
            {
                string id = h.Connect("W1");
                // Three records go in and two items come out, because the record with no barcode
                // is dropped. FullLoad "TRUE" is read without regard to case.
                const string goods = "<Table FullLoad=\"TRUE\"><Record Name=\"no barcode\"/>" +
                    "<Record BarCodeBase64=\"QUJD\" BarCode=\"ignored\" Quantity=\"1,5\" Price=\"12,50\"/>" +
                    "<Record BarCodeBase64=\"not base64!\" Quantity=\"1.5\" Price=\"n/a\"/></Table>";
                Assert.True((bool)h.Call("UploadTable", id, goods, ""));
                // An empty package status is sent as "last".
                Assert.Equal("last", h.Api.LastCatalog["package_status"]);
                Assert.Equal(true, h.Api.LastCatalog["full_load"]);
                var items = ((object[])h.Api.LastCatalog["items"]).Cast<Dictionary<string, object>>().ToList();
                // The decoded BarCodeBase64 wins over BarCode. A value that is not valid Base64 is
                // sent unchanged.
                Assert.Equal(new object[] { "ABC", "not base64!" }, items.Select(i => i["barcode"]));
                // Quantities and prices accept a comma or a dot as the decimal separator, so "1,5"
                // and "1.5" both become 1.5. A price that does not parse, such as "n/a", is sent
                // as 0.
                Assert.Equal(new object[] { 1.5m, 1.5m }, items.Select(i => i["qty_book"]));
                Assert.Equal(new object[] { 12.5m, 0 }, items.Select(i => i["price"]));
            }
        }

        [Fact]
        public void FactLinesGoOutAsBase64Xml()
        {
            using (var h = new Host())
            {
                // There are three fact lines: a non-ASCII barcode, a barcode with no qty_fact, and
                // a qty_fact with no barcode. The line without a barcode is dropped, and a missing
                // quantity comes out as "0".
                h.Api.LoadCounts("{\"W1\": [{\"barcode\": \"Штрих\", \"qty_fact\": 2}, {\"barcode\": \"X\"}, {\"qty_fact\": 5}]}");
                var p = new object[] { h.Connect("W1"), null };
                Assert.True((bool)h.Call("DownloadTable", p));
                var records = XDocument.Parse((string)p[1]).Root.Elements("Record").ToList();
                Assert.Equal(new[] { "0KjRgtGA0LjRhQ==", "WA==" }, records.Select(r => (string)r.Attribute("BarCodeBase64")));
                Assert.Equal(new[] { "2", "0" }, records.Select(r => (string)r.Attribute("Quantity")));
            }
        }

        [Fact]
        public void StoredParametersAndTheTokenReachTheApi()
        {
            using (var h = new Host("secret"))
            {
                // The stored ApiUrl is empty, so the URL in the connection XML is used.
                h.Call("SetParameter", "ApiUrl", "");
                h.Call("SetParameter", "ApiToken", "secret");
                var p = new object[] { null, "", Host.ConnectionXml(h.Url, "W1") };
                Assert.True((bool)h.Call("ConnectEquipment", p));
                Assert.True((bool)h.Call("UploadTable", p[0], "<Table/>", ""));

                h.Call("SetParameter", "ApiToken", "");
                Assert.True((bool)h.Call("ConnectEquipment", p));
                Assert.False((bool)h.Call("UploadTable", p[0], "<Table/>", ""));
                Assert.Equal(1005, h.LastError());

                // Three values are given for TimeoutSec, and only 15 survives: the later 0 and the
                // non-numeric x don't replace it.
                h.Call("SetDriverParameters", "<Settings><Parameter Name=\"TimeoutSec\" Value=\"15\"/>" +
                    "<Parameter Name=\"TimeoutSec\" Value=\"0\"/><Parameter Name=\"TimeoutSec\" Value=\"x\"/></Settings>");
                var timeout = new object[] { "TimeoutSec", null };
                h.Call("GetParameter", timeout);
                Assert.Equal("15", timeout[1]);
            }
        }

        [Fact]
        public void JsonSurfaceRejectsBadItemsBeforeAnyRequest()
        {
            using (var h = new Host())
            {
                var api = new RevizorTsdApi();
                api.Configure(h.Url, "", "W1", 0);
                Assert.ThrowsAny<Exception>(() => api.UploadCatalog("[{\"barcode\": ", "", false));
                Assert.Equal(0, h.Api.Requests);
                // A JSON object instead of an array does not throw. It is sent as an empty items
                // list.
                api.UploadCatalog("{\"barcode\": \"460\"}", "", false);
                Assert.Empty((object[])h.Api.LastCatalog["items"]);
            }
        }
    }
}
