/*
 * Offers the same MethodTable dispatch as the add-in component through a separate COM class with
 * its own DriverHost. Methods are chosen by index, and changed arguments are written back through
 * the ref array.
 */
using System;
using System.Runtime.InteropServices;
namespace Revizor.Tsd
{
    [ComVisible(true)]
    [Guid("B91F0C22-7E4A-4D8B-9C11-3A6E8F2D1B45")]
    [ProgId("Revizor.BpoEngine")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IBpoEngine))]
    public sealed class BpoFacade : IBpoEngine
    {
        private readonly DriverHost _host = new DriverHost();

        public object CallMethod(int index, ref object[] args)
        {
            if (index < 0 || index >= MethodTable.All.Length)
                return false;
            object[] p = args ?? Array.Empty<object>();
            object ret = MethodTable.All[index].Invoke(_host, p);
            // Returns the array, which may have been updated, so output values set by the delegate
            // reach the caller.
            args = p;
            DriverLog.Write("BpoCall " + MethodTable.All[index].En);
            return ret;
        }

        public void SetLocale(string loc)
        {
            _host.SetLocaleHint(loc);
        }
    }
}
