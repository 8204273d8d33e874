/*
 * Runs an out-of-process COM server on one apartment-threaded thread. Run initializes COM and
 * creates the thread's message queue. It registers a JEXEServerClassFactory suspended and then
 * resumes it, and pumps messages until WM_QUIT. The singleton counts objects (IncObject,
 * DecObject) and server locks (Lock, Unlock, reached through LockServer). Each decrement calls
 * checkquit, which posts WM_QUIT to the loop thread once both counts are zero or below. On exit
 * Run revokes the registration and frees the engine when it was made during this run.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using JEXEServerLib;

namespace J.Net
{
    /// <summary>
    /// The out-of-process COM server (RenvoRio -Embedding): registers the class factory of
    /// JEXEServer and pumps messages on this (STA) thread, which is where COM delivers the calls,
    /// until the last object and the last lock are gone.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    class ExeCOMServer
    {
        private const uint CLSCTX_LOCAL_SERVER     = 4;
        private const uint COINIT_APARTMENTTHREADED = 2;
        private const uint WM_QUIT = 0x0012;
        private const uint WM_USER = 0x0400;
        private const uint PM_NOREMOVE = 0;
        private const int  GCPERIOD = 5000;      // ms between collections, so finalizers count down

        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);
        [DllImport("ole32.dll")]
        private static extern void CoUninitialize();
        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk, uint dwClsContext, REGCLS flags, out uint lpdwRegister);
        [DllImport("ole32.dll")]
        private static extern int CoResumeClassObjects();
        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);
        [DllImport("user32.dll")]
        private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
        [DllImport("user32.dll")]
        private static extern bool TranslateMessage([In] ref MSG lpMsg);
        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage([In] ref MSG lpMsg);
        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint idThread, uint Msg, UIntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private static readonly ExeCOMServer _instance = new ExeCOMServer();
        public static ExeCOMServer Instance { get { return _instance; } }

        private int  _nObjects;                  // live JEXEServer objects
        private int  _nLocks;                    // IClassFactory.LockServer count
        private volatile uint _mainThreadId;     // thread running the loop, 0 when none

        private ExeCOMServer() { }

        public int IncObject() { return Interlocked.Increment(ref _nObjects); }
        public int DecObject() { int n = Interlocked.Decrement(ref _nObjects); checkquit(); return n; }
        public int Lock()      { return Interlocked.Increment(ref _nLocks); }
        public int Unlock()    { int n = Interlocked.Decrement(ref _nLocks); checkquit(); return n; }

        // both counts at zero: end the loop (called from the finalizer thread too)
        private void checkquit()
        {
            // The thread id is read once, so the value tested is the value posted to; 0 means the
            // loop has not started or has ended, and then nothing is posted. A count that went
            // below zero still ends the loop.
            uint tid = _mainThreadId;
            if (0 != tid && 0 >= Thread.VolatileRead(ref _nObjects) && 0 >= Thread.VolatileRead(ref _nLocks))
                PostThreadMessage(tid, WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
        }

        public void Run()
        {
            int hr = CoInitializeEx(IntPtr.Zero, COINIT_APARTMENTTHREADED);   // S_FALSE: already (STAThread)
            if (hr < 0) throw new COMException("CoInitializeEx failed", hr);
            // True only when no engine existed before Run, so the finally block frees only an
            // engine made while this server ran and leaves one set up beforehand alone.
            bool ownjt = IntPtr.Zero == JEXEServer.m_pjst;
            uint cookie = 0;
            Timer gc = null;
            try {
                MSG msg;
                // PostThreadMessage fails for a thread without a queue, so the queue is made
                // before _mainThreadId is published and checkquit can post to it.
                PeekMessage(out msg, IntPtr.Zero, WM_USER, WM_USER, PM_NOREMOVE);   // make the message queue
                _mainThreadId = GetCurrentThreadId();

                Guid clsid = typeof(JEXEServer).GUID;
                // SUSPENDED keeps clients from being served until CoResumeClassObjects;
                // MULTIPLEUSE lets this one process answer every client's creation request.
                hr = CoRegisterClassObject(ref clsid, new JEXEServerClassFactory(), CLSCTX_LOCAL_SERVER,
                                           REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out cookie);
                if (hr < 0) throw new COMException("CoRegisterClassObject failed", hr);
                hr = CoResumeClassObjects();
                if (hr < 0) throw new COMException("CoResumeClassObjects failed", hr);

                // a released object is only counted out by its finalizer
                gc = new Timer(o => GC.Collect(), null, GCPERIOD, GCPERIOD);

                // GetMessage returns 0 on WM_QUIT and -1 on error, so the loop ends on either.
                while (0 < GetMessage(out msg, IntPtr.Zero, 0, 0)) {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            } finally {
                // Cleared first so a checkquit during cleanup, even from the finalizer thread,
                // posts nothing to a loop that has stopped.
                _mainThreadId = 0;
                if (null != gc) gc.Dispose();
                // A cookie of 0 means registration did not get that far, so there is nothing to
                // revoke.
                if (0 != cookie) CoRevokeClassObject(cookie);
                // the engine this server made (JEXEServer constructor) is freed with it
                if (ownjt && IntPtr.Zero != JEXEServer.m_pjst) {
                    JInterface.JFree(JEXEServer.m_pjst);
                    JEXEServer.m_pjst = IntPtr.Zero;
                }
                CoUninitialize();
            }
        }
    }

    /// <summary>
    /// The class factory COM calls on a client's CoCreateInstance of JEXEServer.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    class JEXEServerClassFactory : IClassFactory
    {
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
        private const int E_NOINTERFACE         = unchecked((int)0x80004002);
        private const int S_OK                  = 0;

        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            // A non-null outer unknown asks for aggregation, which this class does not support.
            if (IntPtr.Zero != pUnkOuter) return CLASS_E_NOAGGREGATION;
            JEXEServer o;
            try {
                o = new JEXEServer();
            } catch (Exception e) {
                // A constructor failure goes back to the client as its HRESULT rather than an
                // exception crossing the COM boundary.
                return Marshal.GetHRForException(e);
            }
            // The requested custom interface is handed out directly, carrying the reference that
            // GetComInterfaceForObject adds.
            if (riid == typeof(IJEXEServer).GUID) {
                ppvObject = Marshal.GetComInterfaceForObject(o, typeof(IJEXEServer));
                return S_OK;
            }
            // IUnknown, IDispatch and whatever else the object answers
            IntPtr pUnk = Marshal.GetIUnknownForObject(o);
            // The QueryInterface result holds its own reference; the temporary IUnknown reference
            // taken just above is dropped in finally whether or not the query succeeds.
            try {
                int hr = Marshal.QueryInterface(pUnk, ref riid, out ppvObject);
                // Any failed query is reported as E_NOINTERFACE with a null out pointer.
                if (hr < 0) { ppvObject = IntPtr.Zero; return E_NOINTERFACE; }
                return S_OK;
            } finally {
                Marshal.Release(pUnk);
            }
        }

        public int LockServer(bool fLock)
        {
            // An unlock can end the server: Unlock calls checkquit, which posts WM_QUIT when no
            // objects remain either.
            if (fLock) ExeCOMServer.Instance.Lock();
            else       ExeCOMServer.Instance.Unlock();
            return S_OK;
        }
    }
}
