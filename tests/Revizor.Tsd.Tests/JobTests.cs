using Xunit;

namespace Revizor.Tsd.Tests
{
    public class JobTests
    {
        [Fact]
        public void Job01_LoadsTheAddInAndListsItsMethods()
        {
            var addIn = new AddInComponent();
            addIn.Init(null);
            object info = null;
            addIn.GetInfo(ref info);
            Assert.Equal(2000, ((object[])info)[0]);
            string extension = "";
            addIn.RegisterExtensionAs(ref extension);
            Assert.Equal("RevizorTSD", extension);

            int byRussian = -1, byEnglish = -1;
            addIn.FindMethod("ПОЛУЧИТЬВЕРСИЮ", ref byRussian);
            addIn.FindMethod("getversion", ref byEnglish);
            Assert.Equal(byRussian, byEnglish);
            string ru = "", en = "";
            addIn.GetMethodName(byEnglish, 0, ref ru);
            addIn.GetMethodName(byEnglish, 1, ref en);
            Assert.Equal(new[] { "ПолучитьВерсию", "GetVersion" }, new[] { ru, en });

            object ret = null;
            var args = new object[0];
            addIn.CallAsFunc(byEnglish, ref ret, ref args);
            Assert.Equal("1.0.23.0", ret);
            addIn.Done();
        }

        [Fact]
        public void Job05_TestsTheConnectionWithTheStoredParameters()
        {
            using (var h = new Host())
            {
                var equipment = new object[] { "DataCollectionTerminal", Host.ConnectionXml(h.Url), null, null };
                Assert.True((bool)h.Call("EquipmentTest", equipment));

                h.Call("SetParameter", "ApiUrl", Host.ClosedUrl());
                Assert.False((bool)h.Call("EquipmentTest", equipment));
                Assert.Equal(1001, h.LastError());

                h.Call("SetParameter", "ApiUrl", h.Url);
                var device = new object[2];
                Assert.True((bool)h.Call("ТестУстройства", device));
                Assert.Equal("Связь с API Revizor установлена.", device[0]);
            }
        }
    }
}
