// Stands in for the accounting platform, which is a host program and is not rebuilt: it loads the
// add-in, does the platform's handshake and calls the driver's methods by name, as the platform does.
// Usage: HostExample <ApiUrl> <WarehouseId> test | upload <goods.xml> | download | clear
using System;
using System.IO;

namespace Revizor.Tsd.Examples
{
    internal static class Program
    {
        private static readonly AddInComponent AddIn = new AddInComponent();
        private static bool _failed;

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: HostExample <ApiUrl> <WarehouseId> test | upload <goods.xml> | download | clear");
                return 2;
            }
            AddIn.Init(null);
            object[] info = new object[1];
            string extension = "";
            AddIn.GetInfo(ref info);
            AddIn.RegisterExtensionAs(ref extension);
            Console.WriteLine("version " + info[0] + ", extension " + extension);

            Call("SetParameter", "ApiUrl", args[0]);
            Call("SetParameter", "WarehouseId", args[1]);
            if (args[2] == "test")
            {
                Call("DeviceTest");
            }
            else
            {
                string id = (string)Call("ConnectEquipment")[0];
                if (args[2] == "upload")
                    Call("UploadTable", id, File.ReadAllText(args[3]), "");
                else if (args[2] == "download")
                    Call("DownloadTable", id);
                else if (args[2] == "clear")
                    Call("ClearTable", id);
                Call("DisconnectEquipment", id);
            }
            AddIn.Done();
            return _failed ? 1 : 0;
        }

        /// <summary>
        /// Finds the method by name, sizes the argument array by its parameter count and calls it;
        /// a false return is followed by GetLastError.
        /// </summary>
        private static object[] Call(string name, params object[] values)
        {
            int method = -1, count = 0;
            AddIn.FindMethod(name, ref method);
            AddIn.GetNParams(method, ref count);
            var p = new object[count];
            Array.Copy(values, p, Math.Min(values.Length, count));
            object ret = null;
            AddIn.CallAsFunc(method, ref ret, ref p);
            Console.WriteLine(name + " -> " + ret + " [" + string.Join(", ", p) + "]");
            if (false.Equals(ret))
            {
                var error = new object[1];
                AddIn.FindMethod("GetLastError", ref method);
                AddIn.CallAsFunc(method, ref ret, ref error);
                Console.WriteLine("error " + ret + ": " + error[0]);
                _failed = true;
            }
            return p;
        }
    }
}
