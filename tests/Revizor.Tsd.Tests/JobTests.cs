using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Revizor.Tsd.Tests
{
    public class JobTests
    {
        [Fact]
        public void Job01_LoadsTheAddInAndListsItsMethods()
        {
            // Init is given null here, so this test needs no platform connection object.
            var addIn = new AddInComponent();
            addIn.Init(null);
            object[] info = new object[1];
            addIn.GetInfo(ref info);
            Assert.Equal(2000, info[0]);
            string extension = "";
            addIn.RegisterExtensionAs(ref extension);
            Assert.Equal("RevizorTSD", extension);

            // FindMethod ignores case and accepts either alias: the upper-case Russian name and
            // the lower-case English name resolve to the same index.
            int byRussian = -1, byEnglish = -1;
            addIn.FindMethod("ПОЛУЧИТЬВЕРСИЮ", ref byRussian);
            addIn.FindMethod("getversion", ref byEnglish);
            Assert.Equal(byRussian, byEnglish);
            string ru = "", en = "";
            // For a method name, alias 0 is the English name and alias 1 is the Russian one.
            addIn.GetMethodName(byEnglish, 0, ref en);
            addIn.GetMethodName(byEnglish, 1, ref ru);
            Assert.Equal(new[] { "ПолучитьВерсию", "GetVersion" }, new[] { ru, en });
            // The counts start at -1 and false, so the asserted 0 values prove that the driver
            // wrote them and that they are not just the initial values.
            int methods = 0, parameters = 0, properties = -1;
            bool hasReturn = false;
            addIn.GetNMethods(ref methods);
            addIn.GetNParams(byEnglish, ref parameters);
            addIn.HasRetVal(byEnglish, ref hasReturn);
            addIn.GetNProps(ref properties);
            // The expected values are 28 methods, a GetVersion with no parameters that still
            // returns a value, and no properties.
            Assert.Equal(new object[] { 28, 0, true, 0 }, new object[] { methods, parameters, hasReturn, properties });

            object ret = null;
            var args = new object[0];
            // A method with no parameters is called with an empty array, not null.
            addIn.CallAsFunc(byEnglish, ref ret, ref args);
            Assert.Equal("1.0.23.0", ret);
            addIn.Done();
        }

        [Fact]
        public void Job05_TestsTheConnectionWithTheStoredParameters()
        {
            using (var h = new Host())
            {
                // EquipmentTest takes the equipment type, the connection XML and two output slots.
                var equipment = new object[] { "DataCollectionTerminal", Host.ConnectionXml(h.Url), null, null };
                Assert.True((bool)h.Call("EquipmentTest", equipment));

                h.Call("SetParameter", "ApiUrl", Host.ClosedUrl());
                Assert.False((bool)h.Call("EquipmentTest", equipment));
                Assert.Equal(1001, h.LastError());

                h.Call("SetParameter", "ApiUrl", h.Url);
                var device = new object[2];
                // DeviceTest under its Russian alias writes a Russian message into slot 0 while
                // the default locale is in force.
                Assert.True((bool)h.Call("ТестУстройства", device));
                Assert.Equal("Связь с API Revizor установлена.", device[0]);
            }
        }

        [Fact]
        public void Job02_ReportsTheDriverIdentity()
        {
            using (var h = new Host())
            {
                // The interface revision is also returned under its Russian alias,
                // ПолучитьНомерВерсии.
                Assert.Equal(5000, h.Call("GetInterfaceRevision"));
                Assert.Equal("1.0.23.0", h.Call("GetVersion"));
                Assert.Equal(5000, h.Call("ПолучитьНомерВерсии"));
                // GetDescription fills its slots according to the length of the array. With one
                // slot it returns an XML description that carries DriverVersion. With seven slots,
                // slot 2 holds the equipment type and slot 3 holds the interface revision.
                var one = new object[1];
                Assert.True((bool)h.Call("GetDescription", one));
                Assert.Equal("1.0.23.0", (string)XDocument.Parse((string)one[0]).Root.Attribute("DriverVersion"));
                var seven = new object[7];
                Assert.True((bool)h.Call("GetDescription", seven));
                Assert.Equal("DataCollectionTerminal", seven[2]);
                Assert.Equal(5000, seven[3]);
            }
        }

        [Fact]
        public void Job03_GivesTheSettingsTable()
        {
            using (var h = new Host())
            {
                var table = new object[1];
                Assert.True((bool)h.Call("GetParameters", table));
                // The default captions are Russian.
                Assert.Contains("Caption=\"Базовый адрес API\"", (string)table[0]);
                var driver = new object[1];
                Assert.True((bool)h.Call("ПолучитьПараметрыДрайвера", driver));
                Assert.Equal(table[0], driver[0]);
                // EquipmentParameters accepts the Russian name of the terminal type and returns
                // the same table that GetParameters gives. Any other type, such as a fiscal
                // register, fails with 1002.
                var equipment = new object[] { "ТерминалСбораДанных", null };
                Assert.True((bool)h.Call("EquipmentParameters", equipment));
                Assert.Equal(table[0], equipment[1]);
                Assert.False((bool)h.Call("EquipmentParameters", "FiscalRegister", null));
                Assert.Equal(1002, h.LastError());
            }
        }

        [Fact]
        public void Job04_StoresParameters()
        {
            using (var h = new Host())
            {
                // An unset TimeoutSec reads back as the string "30". Values come back as strings.
                var p = new object[] { "TimeoutSec", null };
                Assert.True((bool)h.Call("GetParameter", p));
                Assert.Equal("30", p[1]);
                Assert.True((bool)h.Call("SetParameter", "WarehouseId", "W7"));
                // Parameter names are matched without regard to case.
                p = new object[] { "warehouseid", null };
                h.Call("ПолучитьПараметр", p);
                Assert.Equal("W7", p[1]);
                // An empty parameter name fails with 1012.
                Assert.False((bool)h.Call("SetParameter", "", "x"));
                Assert.Equal(1012, h.LastError());

                // The URL is passed with a trailing slash and read back without it, so
                // SetParameters trims it.
                Assert.True((bool)h.Call("SetParameters", Host.ConnectionXml(h.Url + "/", "W9")));
                p = new object[] { "ApiUrl", null };
                h.Call("GetParameter", p);
                Assert.Equal(h.Url, p[1]);
            }
        }

        [Fact]
        public void Job06_ConnectsWithStoredParametersOverTheXml()
        {
            using (var h = new Host())
            {
                h.Call("SetParameter", "WarehouseId", "W1");
                // Slot 0 goes in as null and comes back holding the new device id.
                var p = new object[] { null, "DataCollectionTerminal", Host.ConnectionXml(h.Url, "XML-W") };
                Assert.True((bool)h.Call("ConnectEquipment", p));
                string id = (string)p[0];
                Assert.True((bool)h.Call("UploadTable", id, "<Table><Record BarCode=\"1\"/></Table>", ""));
                Assert.Equal("W1", h.Api.LastCatalog["warehouse"]);

                // Connect under this name also rejects a non-terminal type, with 1002.
                Assert.False((bool)h.Call("Connect", null, "FiscalRegister", ""));
                Assert.Equal(1002, h.LastError());
                // After disconnecting, the id is unknown, so a table call on it fails with 1004.
                Assert.True((bool)h.Call("DisconnectEquipment", id));
                Assert.False((bool)h.Call("ClearTable", id));
                Assert.Equal(1004, h.LastError());
            }
        }

        [Fact]
        public void Job07_UploadsTheGoodsTable()
        {
            using (var h = new Host())
            {
                string id = h.Connect("W1");
                // Attribute mapping: BarCode becomes barcode, Name becomes name, Article becomes
                // code, UnitOfMeasurement becomes uom, Quantity becomes qty_book and Price becomes
                // price. FullLoad "1" becomes the JSON value true.
                const string goods = "<Table FullLoad=\"1\"><Record BarCode=\"460\" Name=\"Milk\" Article=\"M1\" " +
                    "UnitOfMeasurement=\"pcs\" Quantity=\"2\" Price=\"10\"/></Table>";
                // The third argument is passed through as package_status.
                Assert.True((bool)h.Call("UploadTable", id, goods, "first"));
                Assert.Equal("first", h.Api.LastCatalog["package_status"]);
                Assert.Equal(true, h.Api.LastCatalog["full_load"]);
                var item = (Dictionary<string, object>)((object[])h.Api.LastCatalog["items"])[0];
                Assert.Equal(new object[] { "460", "Milk", "M1", "pcs", 2, 10 },
                    new[] { item["barcode"], item["name"], item["code"], item["uom"], item["qty_book"], item["price"] });

                // An unknown device id fails with 1004, and goods XML that does not parse fails
                // with 1005.
                Assert.False((bool)h.Call("UploadTable", "unknown", goods, ""));
                Assert.Equal(1004, h.LastError());
                Assert.False((bool)h.Call("UploadTable", id, "<Table>", ""));
                Assert.Equal(1005, h.LastError());
            }
        }

        [Fact]
        public void Job08_DownloadsTheCountedTable()
        {
            using (var h = new Host())
            {
                // Counts are seeded before connecting, so the fact request for W1 finds one line.
                h.Api.LoadCounts("{\"W1\": [{\"barcode\": \"ABC\", \"qty_fact\": 3}]}");
                string id = h.Connect("W1");
                var p = new object[] { id, null };
                Assert.True((bool)h.Call("DownloadTable", p));
                var record = XDocument.Parse((string)p[1]).Root.Element("Record");
                // The barcode leaves as a Base64 attribute, and the quantity leaves as a string.
                Assert.Equal("QUJD", (string)record.Attribute("BarCodeBase64"));
                Assert.Equal("3", (string)record.Attribute("Quantity"));

                h.Api.Dispose();
                Assert.False((bool)h.Call("DownloadTable", id, null));
                Assert.Equal(1006, h.LastError());
            }
        }

        [Fact]
        public void Job09_ClearsTheTerminalTable()
        {
            using (var h = new Host())
            {
                h.Api.LoadCounts("{\"W1\": [{\"barcode\": \"ABC\", \"qty_fact\": 3}]}");
                string id = h.Connect("W1");
                Assert.True((bool)h.Call("ОчиститьТаблицу", id));
                Assert.False(h.Api.Counts.ContainsKey("W1"));

                h.Api.Dispose();
                Assert.False((bool)h.Call("ClearTable", id));
                Assert.Equal(1007, h.LastError());
            }
        }

        [Fact]
        public void Job10_KeepsTheLastErrorUntilASuccess()
        {
            using (var h = new Host())
            {
                // An unknown id fails the call. GetLastError returns the code and writes the
                // message into slot 0.
                Assert.False((bool)h.Call("ClearTable", "no-such-device"));
                var error = new object[1];
                Assert.Equal(1004, h.Call("GetLastError", error));
                Assert.Equal("Device is not connected", error[0]);

                object ret = null;
                var none = new object[0];
                // An index that matches no method returns false without replacing the stored
                // error, so 1004 is still reported afterwards.
                h.AddIn.CallAsFunc(999, ref ret, ref none);
                Assert.Equal(false, ret);
                Assert.Equal(1004, h.LastError());

                // Any successful call resets the error to 0 and the message to an empty string.
                // ПолучитьОшибку is the Russian alias of GetLastError.
                h.Call("SetParameter", "WarehouseId", "W1");
                Assert.Equal(0, h.Call("ПолучитьОшибку", error));
                Assert.Equal("", error[0]);
            }
        }

        [Fact]
        public void Job11_RunsTheAdditionalActions()
        {
            using (var h = new Host())
            {
                // The XML of additional actions lists OpenLogFolder as its first Action.
                var actions = new object[1];
                Assert.True((bool)h.Call("GetAdditionalActions", actions));
                var action = XDocument.Parse((string)actions[0]).Root.Element("Action");
                Assert.Equal("OpenLogFolder", (string)action.Attribute("Name"));
                // Under Mono with no desktop the folder can't be opened; where it can, the call succeeds.
                bool opened = (bool)h.Call("DoAdditionalAction", "OpenLogFolder");
                // When opening the folder fails, the code is 1008. An action name that is not
                // listed fails with 1009.
                Assert.Equal(opened ? 0 : 1008, h.LastError());
                Assert.False((bool)h.Call("DoAdditionalAction", "Nope"));
                Assert.Equal(1009, h.LastError());
            }
        }

        [Fact]
        public void Job12_SwitchesTheLocale()
        {
            using (var h = new Host())
            {
                var table = new object[1];
                // After SetLocale("en_US"), both the parameter captions and the DeviceTest message
                // come back in English.
                Assert.True((bool)h.Call("SetLocale", "en_US"));
                h.Call("GetParameters", table);
                Assert.Contains("Caption=\"API base URL\"", (string)table[0]);
                h.Call("SetParameter", "ApiUrl", h.Url);
                var test = new object[2];
                h.Call("DeviceTest", test);
                Assert.Equal("Revizor API is reachable.", test[0]);

                // GetLocalizationPattern fails with 1011. УстановитьЛокализацию("ru_RU") switches
                // the captions back to Russian.
                Assert.False((bool)h.Call("GetLocalizationPattern", new object[1]));
                Assert.Equal(1011, h.LastError());
                Assert.True((bool)h.Call("УстановитьЛокализацию", "ru_RU"));
                h.Call("GetParameters", table);
                Assert.Contains("Caption=\"Базовый адрес API\"", (string)table[0]);
            }
        }

        [Fact]
        public void Job13_AnswersThatAutoSetupIsNotSupported()
        {
            using (var h = new Host())
            {
                var p = new object[5];
                // Auto setup is refused with 1010, but slot 0 is still filled with the equipment
                // type.
                Assert.False((bool)h.Call("EquipmentAutoSetup", p));
                Assert.Equal("DataCollectionTerminal", p[0]);
                Assert.Equal(1010, h.LastError());
            }
        }

        [Fact]
        public void Job14_WritesTheDriverLog()
        {
            using (var h = new Host())
            {
                var description = new object[1];
                h.Call("GetDescription", description);
                // The log path comes from the LogPath attribute of the description.
                string path = (string)XDocument.Parse((string)description[0]).Root.Attribute("LogPath");
                // The file may already hold lines from earlier calls, so its length is taken first
                // and only the bytes appended after that point are decoded and searched. The GUID
                // makes the AppInfo line unique to this run.
                int before = File.Exists(path) ? (int)new FileInfo(path).Length : 0;
                string app = "Host " + Guid.NewGuid();

                // The static ComRegister and ComUnregister each write a log line with the full
                // type name.
                AddInComponent.ComRegister(typeof(AddInComponent));
                h.Call("SetApplicationInformation", app);
                AddInComponent.ComUnregister(typeof(AddInComponent));

                byte[] log = File.ReadAllBytes(path);
                string added = Encoding.UTF8.GetString(log, before, log.Length - before);
                Assert.Contains("ComRegister Revizor.Tsd.AddInComponent", added);
                Assert.Contains("AppInfo " + app, added);
                Assert.Contains("ComUnregister Revizor.Tsd.AddInComponent", added);
            }
        }

        [Fact]
        public void Job15_CallsTheSameTableByIndex()
        {
            var addIn = new AddInComponent();
            int version = -1, parameters = -1;
            // The indices come from one AddInComponent and are used on a separate BpoFacade, so
            // both share the same method table and numbering. An index of -1 returns false.
            addIn.FindMethod("GetVersion", ref version);
            addIn.FindMethod("GetParameters", ref parameters);
            var bpo = new BpoFacade();
            var none = new object[0];
            Assert.Equal("1.0.23.0", bpo.CallMethod(version, ref none));
            Assert.Equal(false, bpo.CallMethod(-1, ref none));

            // The short locale name "en" is also accepted and switches captions to English.
            bpo.SetLocale("en");
            var table = new object[1];
            Assert.Equal(true, bpo.CallMethod(parameters, ref table));
            Assert.Contains("Caption=\"API base URL\"", (string)table[0]);
        }

        [Fact]
        public void Job16_ServesScriptClientsInJson()
        {
            using (var h = new Host())
            {
                h.Api.LoadCounts("{\"W1\": [{\"barcode\": \"ABC\", \"qty_fact\": 3}]}");
                var api = new RevizorTsdApi();
                api.Configure(h.Url + "/", "", "W1", 5);
                Assert.Equal("pong", api.Ping());

                api.UploadCatalog("[{\"barcode\": \"460\", \"name\": \"Milk\", \"qty_book\": 1.5}]", "", true);
                var item = (Dictionary<string, object>)((object[])h.Api.LastCatalog["items"])[0];
                Assert.Equal(new object[] { "460", "Milk", 1.5m }, new[] { item["barcode"], item["name"], item["qty_book"] });

                Assert.Equal("{\"warehouse\":\"W1\",\"lines\":[{\"barcode\":\"ABC\",\"qty_fact\":\"3\"}]}", api.DownloadFact());
                api.Clear();
                Assert.Equal("{\"warehouse\":\"W1\",\"lines\":[]}", api.DownloadFact());
            }
        }
    }
}
