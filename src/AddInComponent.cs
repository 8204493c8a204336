/*
 * Exposes the driver to a COM host as a language extension with no properties and a method set
 * taken wholly from MethodTable. The host finds methods by name through FindMethod and reads their
 * names, parameter counts and return flags by index. It then calls them through CallAsFunc or
 * CallAsProc. Each call runs the table entry's delegate against the one DriverHost this instance
 * owns, so sessions, parameters and the last error persist across calls. Exceptions from a
 * delegate are logged, recorded on the host as error 1999 and returned as false.
 */
using System;
using System.Runtime.InteropServices;
using Revizor.Tsd.Com;
namespace Revizor.Tsd
{
    [ComVisible(true)]
    [Guid("A31E8B7C-4F12-4A90-9E3D-7C1B2A4F8901")]
    [ProgId("AddIn.RevizorTSD")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AddInComponent : IInitDone, ILanguageExtender
    {
        /// <summary>
        /// Every method call on this instance shares this host's sessions, parameters and last
        /// error.
        /// </summary>
        private readonly DriverHost _host = new DriverHost();

        public void Init(object connection)
        {
            DriverLog.Write("Init");
        }

        public void Done()
        {
            DriverLog.Write("Done");
        }

        public void GetInfo(ref object[] info)
        {
            info = new object[] { 2000 };
        }

        public void RegisterExtensionAs(ref string extensionName)
        {
            extensionName = "RevizorTSD";
        }

        public void GetNProps(ref int propCount)
        {
            propCount = 0;
        }

        /// <summary>
        /// No properties exist, so every lookup reports -1 and the property members below return
        /// empty, null or false.
        /// </summary>
        public void FindProp(string propName, ref int propNum)
        {
            propNum = -1;
        }

        public void GetPropName(int propNum, int propAlias, ref string propName)
        {
            propName = "";
        }

        public void GetPropVal(int propNum, ref object propVal)
        {
            propVal = null;
        }

        public void SetPropVal(int propNum, ref object propVal)
        {
        }

        public void IsPropReadable(int propNum, ref bool readable)
        {
            readable = false;
        }

        public void IsPropWritable(int propNum, ref bool writable)
        {
            writable = false;
        }

        public void GetNMethods(ref int methodCount)
        {
            methodCount = MethodTable.All.Length;
        }

        public void FindMethod(string methodName, ref int methodNum)
        {
            methodNum = MethodTable.Find(methodName);
        }

        public void GetMethodName(int methodNum, int methodAlias, ref string methodName)
        {
            // Out-of-range indexes yield an empty name instead of an index exception.
            if (methodNum < 0 || methodNum >= MethodTable.All.Length)
            {
                methodName = "";
                return;
            }
            MethodDef m = MethodTable.All[methodNum];
            // Alias 0 selects the English name, any other alias the Russian (local) one.
            methodName = methodAlias == 0 ? m.En : m.Ru;
        }

        public void GetNParams(int methodNum, ref int pParams)
        {
            // Bounds are checked as in GetMethodName, and unknown method numbers report zero
            // parameters.
            pParams = methodNum >= 0 && methodNum < MethodTable.All.Length ? MethodTable.All[methodNum].Params : 0;
        }

        public void GetParamDefValue(int methodNum, int paramNum, ref object paramDefValue)
        {
            paramDefValue = null;
        }

        public void HasRetVal(int methodNum, ref bool hasRet)
        {
            hasRet = methodNum >= 0 && methodNum < MethodTable.All.Length && MethodTable.All[methodNum].HasReturn;
        }

        public void CallAsProc(int methodNum, ref object[] pParams)
        {
            // The return value is discarded, but going through CallAsFunc gives procedures the
            // same argument write-back and exception handling.
            object ret = null;
            CallAsFunc(methodNum, ref ret, ref pParams);
        }

        public void CallAsFunc(int methodNum, ref object retValue, ref object[] pParams)
        {
            try
            {
                if (methodNum < 0 || methodNum >= MethodTable.All.Length)
                {
                    retValue = false;
                    return;
                }
                // A null array becomes an empty one, so delegates never receive null.
                object[] args = pParams ?? Array.Empty<object>();
                retValue = MethodTable.All[methodNum].Invoke(_host, args);
                // Passes the array back through the ref parameter so that values a delegate stored
                // with Set reach the caller; for a null input the caller gets the empty array.
                pParams = args;
            }
            catch (Exception ex)
            {
                DriverLog.Write("CallAsFunc " + ex);
                // Recording the failure on the host makes a following GetLastError call return
                // code 1999 with the exception message.
                _host.Fail(1999, ex.Message);
                retValue = false;
            }
        }

        /// <summary>
        /// The registration hooks only log the type name.
        /// </summary>
        [ComRegisterFunction]
        public static void ComRegister(Type t)
        {
            DriverLog.Write("ComRegister " + t.FullName);
        }

        [ComUnregisterFunction]
        public static void ComUnregister(Type t)
        {
            DriverLog.Write("ComUnregister " + t.FullName);
        }
    }
}
