using System;
using System.Runtime.InteropServices;

/// <summary>
/// Interface used to create instances of COM objects.
/// </summary>
/// <remarks>
/// A class factory is a special type of COM object implementing the   
/// IClassFactory or IClassFactory2 interface. Its purpose is to  
/// create instances of other COM objects. 
/// </remarks>
[Guid("00000001-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComImport]
[ComVisible(false)]
internal interface IClassFactory
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of turning a failure into an exception.
    /// </summary>
    [PreserveSig]
    int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);
    [PreserveSig]
    int LockServer(bool fLock);
}

namespace J.Net
{
    /// <summary>
    /// Methods must stay in vtable order: the two inherited IClassFactory methods first, then the
    /// licensing ones. Without PreserveSig, failing HRESULTs throw.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("B196B28F-BAB4-101A-B69C-00AA00341D07")]
    internal interface IClassFactory2
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object CreateInstance([In, MarshalAs(UnmanagedType.Interface)] object unused,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid iid);

        void LockServer(int fLock);

        IntPtr GetLicInfo();

        [return: MarshalAs(UnmanagedType.BStr)]
        string RequestLicKey([In, MarshalAs(UnmanagedType.U4)] int reserved);

        [return: MarshalAs(UnmanagedType.Interface)]
        object CreateInstanceLic(
           [In, MarshalAs(UnmanagedType.Interface)] object pUnkOuter,
           [In, MarshalAs(UnmanagedType.Interface)] object pUnkReserved,
           [In, MarshalAs(UnmanagedType.LPStruct)] Guid iid,
           [In, MarshalAs(UnmanagedType.BStr)] string bstrKey); 
    }


    // type codes of data blocks
    public struct A
    {
        /// <summary>
        /// These codes must equal the engine's type codes. Each is a single bit: JSB is 2^16,
        /// JCHAR2 2^17 and JCHAR4 2^18.
        /// </summary>
        public const Int64 JB01     = 1;     // boolean
        public const Int64 JCHAR    = 2;     // char
        public const Int64 JINT     = 4;     // int
        public const Int64 JFL      = 8;     // float
        public const Int64 JBOX     = 32;    // box pointer
        public const Int64 JCHAR2   = 131072; // 2b char
        public const Int64 JCHAR4   = 262144; // 4b char (unicode)
        public const Int64 JSB      = 65536; // sparse boolean
    }


}
