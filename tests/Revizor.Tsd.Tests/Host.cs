using System;
using System.Net;
using System.Net.Sockets;
using Revizor.Tsd.Stubs;
using Xunit;

// The driver log is shared by the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Revizor.Tsd.Tests
{
    /// <summary>
    /// The add-in as the platform drives it, by method name, beside the API stand-in on a free
    /// loopback port.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal readonly AddInComponent AddIn = new AddInComponent();
        internal readonly ApiStub Api;
        internal readonly string Url;

        internal Host(string token = "")
        {
            Url = ClosedUrl();
            Api = new ApiStub(Url + "/", token);
        }

        /// <summary>A loopback address that nothing listens on.</summary>
        internal static string ClosedUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        internal static string ConnectionXml(string url, string warehouse = "")
        {
            return "<Settings><Parameter Name=\"ApiUrl\" Value=\"" + url + "\"/>" +
                "<Parameter Name=\"WarehouseId\" Value=\"" + warehouse + "\"/></Settings>";
        }

        internal object Call(string name, params object[] args)
        {
            int index = -1;
            AddIn.FindMethod(name, ref index);
            object ret = null;
            AddIn.CallAsFunc(index, ref ret, ref args);
            return ret;
        }

        internal int LastError()
        {
            return (int)Call("GetLastError", new object[1]);
        }

        /// <summary>Points the add-in at the stand-in for a warehouse and connects a terminal.</summary>
        internal string Connect(string warehouse)
        {
            Call("SetParameter", "ApiUrl", Url);
            Call("SetParameter", "WarehouseId", warehouse);
            var p = new object[3];
            Assert.True((bool)Call("ConnectEquipment", p));
            return (string)p[0];
        }

        public void Dispose()
        {
            Api.Dispose();
        }
    }
}
