/*
 * Declares the COM contracts used here: IBpoEngine is exported as a dual interface, callable
 * through both IDispatch and its vtable, while IInitDone and ILanguageExtender are imported
 * IUnknown interfaces with fixed GUIDs, describing an add-in protocol whose implementation lives
 * elsewhere.
 */
using System.Runtime.InteropServices;

namespace Revizor.Tsd
{
    [ComVisible(true)]
    [Guid("B91F0C22-7E4A-4D8B-9C11-3A6E8F2D1B47")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBpoEngine
    {
        /// <summary>
        /// Methods are picked by numeric index rather than by name; args is a by-ref SAFEARRAY of
        /// VARIANTs, so the callee can write values back into the array and the caller sees them
        /// after the call.
        /// </summary>
        object CallMethod(int index,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] args);
        void SetLocale(string loc);
    }
}

namespace Revizor.Tsd.Com
{
    /// <summary>
    /// Because this interface is IUnknown-based, calls go through the vtable in declaration order,
    /// so methods must keep exactly this order and these signatures or calls land in the wrong
    /// slot.
    /// </summary>
    [ComImport]
    [Guid("AB634001-F13D-11d0-A459-004095E1DAEA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IInitDone
    {
        void Init([MarshalAs(UnmanagedType.IDispatch)] object connection);
        void Done();
        void GetInfo([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] info);
    }

    [ComImport]
    [Guid("AB634003-F13D-11d0-A459-004095E1DAEA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ILanguageExtender
    {
        void RegisterExtensionAs(ref string extensionName);
        void GetNProps(ref int propCount);
        void FindProp(string propName, ref int propNum);
        void GetPropName(int propNum, int propAlias, ref string propName);
        void GetPropVal(int propNum, ref object propVal);
        void SetPropVal(int propNum, ref object propVal);
        void IsPropReadable(int propNum, ref bool readable);
        void IsPropWritable(int propNum, ref bool writable);
        void GetNMethods(ref int methodCount);
        void FindMethod(string methodName, ref int methodNum);
        void GetMethodName(int methodNum, int methodAlias, ref string methodName);
        void GetNParams(int methodNum, ref int pParams);
        void GetParamDefValue(int methodNum, int paramNum, ref object paramDefValue);
        void HasRetVal(int methodNum, ref bool hasRet);
        void CallAsProc(int methodNum, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParams);
        void CallAsFunc(int methodNum,
            ref object retValue,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParams);
    }
}
