using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using J.Net;

// Types are hidden from COM unless they say otherwise, so RegistrationServices registers only
// JEXEServer (Tedit and struct A are public too, and would otherwise be registered as well).
[assembly: ComVisible(false)]

namespace JEXEServerLib
{
    /// <summary>
    /// The automation interface of the engine server. Results are the engine's return codes
    /// (0 is success); values travel as VARIANTs.
    /// </summary>
    [ComVisible(true)]
    [Guid("2BB84858-49E3-40E2-A4F3-98A2551D032F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IJEXEServer
    {
        [DispId(1)]  int Do(string sentence);
        [DispId(2)]  int Get(string name, out object v);
        [DispId(3)]  int Set(string name, ref object v);
        [DispId(4)]  int GetM(string name, out long jtype, out long jrank, out long[] jshape, out object jdata);
        [DispId(5)]  int SetM(string name, ref long jtype, ref long jrank, ref long[] jshape, ref object jdata);
        [DispId(6)]  int GetB(string name, out object v);
        [DispId(7)]  int SetB(string name, ref object v);
        [DispId(8)]  int ErrorText(int ec, out object v);
        [DispId(9)]  int ErrorTextM(int ec, out object v);
        [DispId(10)] int ErrorTextB(int ec, out object v);
        [DispId(11)] int DoR(string sentence, out object v);
        [DispId(12)] int Clear();
        [DispId(13)] int Transpose(int b);
        [DispId(14)] int Int64R(int b);
        [DispId(15)] int Break();
        [DispId(16)] int IsBusy();
        [DispId(17)] int Show(int b);
    }

    /// <summary>
    /// The COM class: every instance works on the one engine m_pjst. In the app the engine is the
    /// app's (JInterface sets m_pjst); in a server started by COM (-Embedding) the first instance
    /// makes it. Each live instance counts into ExeCOMServer, so its message loop ends once the
    /// last one is released and collected.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [ComVisible(true)]
    [Guid("7481C91B-D0D4-4EEC-A9C5-338B54B1F4CB")]
    [ProgId("JEXEServer.JEXEServer")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IJEXEServer))]
    public class JEXEServer : IJEXEServer
    {
        public static IntPtr m_pjst = IntPtr.Zero;   // engine handle
        public static bool   showflag = false;       // show the session when embedded
        private bool counted;

        public JEXEServer()
        {
            if (IntPtr.Zero == m_pjst) {
                // server started without the app: the engine is made here, with no callbacks
                m_pjst = JInterface.JInit();
                if (IntPtr.Zero == m_pjst)
                    throw new COMException("engine not loaded", unchecked((int)0x80004005));   // E_FAIL
            }
            ExeCOMServer.Instance.IncObject();
            counted = true;
        }

        ~JEXEServer()
        {
            // a constructor that threw was never counted
            if (counted) ExeCOMServer.Instance.DecObject();
        }

        public int Do(string sentence)
        {
            // the engine reads a zero-terminated UTF-8 string
            return JInterface.JDo(m_pjst, Encoding.UTF8.GetBytes((sentence ?? "") + "\0"));
        }

        public int Get(string name, out object v)   { return JInterface.JGet(m_pjst, name, out v); }
        public int Set(string name, ref object v)   { return JInterface.JSet(m_pjst, name, ref v); }
        public int GetB(string name, out object v)  { return JInterface.JGetB(m_pjst, name, out v); }
        public int SetB(string name, ref object v)  { return JInterface.JSetB(m_pjst, name, ref v); }

        public int GetM(string name, out long jtype, out long jrank, out long[] jshape, out object jdata)
        {
            IntPtr t, r;
            IntPtr[] s;
            int rc = JInterface.JGetM(m_pjst, name, out t, out r, out s, out jdata);
            jtype = (long)t;
            jrank = (long)r;
            jshape = new long[null == s ? 0 : s.Length];
            for (int i = 0; i < jshape.Length; i++) jshape[i] = (long)s[i];
            return rc;
        }

        public int SetM(string name, ref long jtype, ref long jrank, ref long[] jshape, ref object jdata)
        {
            IntPtr t = (IntPtr)jtype, r = (IntPtr)jrank;
            IntPtr[] s = new IntPtr[null == jshape ? 0 : jshape.Length];
            for (int i = 0; i < s.Length; i++) s[i] = (IntPtr)jshape[i];
            int rc = JInterface.JSetM(m_pjst, name, ref t, ref r, ref s, ref jdata);
            jtype = (long)t;
            jrank = (long)r;
            return rc;
        }

        public int ErrorText(int ec, out object v)  { return JInterface.JErrorText(m_pjst, ec, out v); }
        public int ErrorTextM(int ec, out object v) { return JInterface.JErrorTextM(m_pjst, ec, out v); }
        public int ErrorTextB(int ec, out object v) { return JInterface.JErrorTextB(m_pjst, ec, out v); }
        public int DoR(string sentence, out object v) { return JInterface.JDoR(m_pjst, sentence, out v); }
        public int Clear()           { return JInterface.JClear(m_pjst); }
        public int Transpose(int b)  { return JInterface.JTranspose(m_pjst, b); }
        public int Int64R(int b)     { return JInterface.JInt64R(m_pjst, b); }
        public int Break()           { return JInterface.JBreak(m_pjst); }
        public int IsBusy()          { return JInterface.JIsBusy(m_pjst); }

        public int Show(int b)
        {
            showflag = 0 != b;
            // showide reaches RenvoRioApp.theApp, which a server started by COM never makes
            if (null != RenvoRioApp.theApp) Utils.showide(showflag);
            else Utils.ShowIde = showflag;
            return 0;
        }

        // RegistrationServices.RegisterAssembly (-regserver) writes an in-process entry
        // (mscoree.dll); the class is served by this exe instead: COM starts it with -Embedding.
        [ComRegisterFunction]
        private static void RegisterLocalServer(Type t)
        {
            using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + t.GUID.ToString("B"))) {
                k.DeleteSubKeyTree("InprocServer32", false);
                using (RegistryKey ls = k.CreateSubKey("LocalServer32"))
                    ls.SetValue("", "\"" + t.Assembly.Location + "\"");
            }
        }

        [ComUnregisterFunction]
        private static void UnregisterLocalServer(Type t)
        {
            string clsid = @"CLSID\" + t.GUID.ToString("B");
            using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(clsid, true)) {
                if (null == k) return;
                k.DeleteSubKeyTree("LocalServer32", false);
                if (0 < k.SubKeyCount || 0 < k.ValueCount) return;
            }
            Registry.ClassesRoot.DeleteSubKey(clsid, false);
        }
    }
}
