/*
 * Starts the program and hosts a native engine behind a Windows Forms message loop. Main handles
 * COM registration switches, the -Embedding and -lib arguments, and then either runs the COM
 * server or builds this application context. The constructor passes managed delegates to the
 * engine as callbacks, creates a hidden form and starts the engine on its own thread. The engine
 * writes output through JOutput and reads lines through JInput, and both move their work onto the
 * UI thread of _ijx when it is set, or otherwise onto tedit. The static theApp and the static
 * input buffer are shared by these callbacks.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using WebSocketSharp;
using ExecutionContext = System.Threading.ExecutionContext;
using System.Globalization;

namespace J.Net
{
    [DesignerCategory("Code")]
    class RenvoRioApp : ApplicationContext
    {
        /// <summary>
        /// Set by the constructor; the static callbacks reach the forms and the engine interface
        /// through it, so it must be assigned before the engine can call back.
        /// </summary>
        public static RenvoRioApp           theApp;
        public Wd                       theWd;
        public JForm                    _ijx;
        public Tedit                    tedit;
        public JInterface               jInterface;
        public bool                     asyncj;
        public static bool              embedding = false;
        /// <summary>
        /// Starting size in bytes of the reusable input buffer; JInput grows it when a line encodes
        /// to more bytes than this.
        /// </summary>
        private const int               _maxInput = 30000;
        /// <summary>
        /// Unmanaged copy of the current input line, allocated on the first JInput call and reused;
        /// it stays one byte longer than _byteInput to hold the terminator.
        /// </summary>
        private static nint             _ptrInput = IntPtr.Zero;
        private static byte[]           _byteInput;

        /// <summary>
        /// Pointer size in bytes: 4 in a 32-bit process and 8 in a 64-bit one.
        /// </summary>
        public static readonly int  SZI   = IntPtr.Size;
        public static readonly bool isWin = Path.DirectorySeparatorChar == '\\';
        public static readonly bool isMono= Type.GetType ("Mono.Runtime") != null;

        // for callbacks
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void JOutputDelgateType ([In] nint jt, [In] int n, [In] nint s);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int  JWdDelgateType     ([In] nint jt, [In] int t, [In] nint w, ref nint z);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate nint JWdresultDelgateType ([In] nint jt, [In] int t, [In] int rc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate nint JInputDelgateType  ([In] nint jt, [In] nint s);

        /// <summary>
        /// The delegates are kept in fields so the garbage collector does not reclaim them while
        /// native code still holds the function pointers made from them.
        /// </summary>
        private JOutputDelgateType   JOutputCallback;
        private JInputDelgateType    JInputCallback;
        private JWdDelgateType       JWdCallback;
        private JWdresultDelgateType JWdresultCallback;

        /// <summary>
        /// Field order follows the native record, and the pointer-sized fields use nint, so one
        /// definition fits both 32-bit and 64-bit processes.
        /// </summary>
        private struct SYSTEM_INFO
        {
            public short wProcessorArchitecture;
            public short wReserved;
            public int dwPageSize;
            public nint lpMinimumApplicationAddress;
            public nint lpMaximumApplicationAddress;
            public nint dwActiveProcessorMask;
            public int dwNumberOfProcessors;
            public int dwProcessorType;
            public int dwAllocationGranularity;
            public short wProcessorLevel;
            public short wProcessorRevision;
        }
        private const int PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const int PROCESSOR_ARCHITECTURE_IA64 = 6;
        private const int PROCESSOR_ARCHITECTURE_ARM = 5;
        private const int PROCESSOR_ARCHITECTURE_ARM64 = 12;
        private const int PROCESSOR_ARCHITECTURE_X86 = 0;
        private const int PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;
        [DllImport("kernel32.dll")]
        static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        [DllImport("kernel32.dll")]
        static extern long GetEnabledXStateFeatures();

        /// <summary>
        /// On Windows it asks for the native system info, which reports the real hardware even
        /// under 32-bit emulation; elsewhere it only knows the process bitness, so a 64-bit process
        /// reports Amd64 whatever the CPU.
        /// </summary>
        public static ProcessorArchitecture GetProcessorArchitecture()
        {
            SYSTEM_INFO systemInfo = new SYSTEM_INFO();
            if (!isWin) {
                if (Environment.Is64BitProcess) return ProcessorArchitecture.Amd64;
                else                            return ProcessorArchitecture.X86;
            }

            GetNativeSystemInfo(ref systemInfo);

            switch (systemInfo.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return ProcessorArchitecture.Amd64;

                case PROCESSOR_ARCHITECTURE_IA64:
                    return ProcessorArchitecture.IA64;

                case PROCESSOR_ARCHITECTURE_X86:
                    return ProcessorArchitecture.X86;

                // Every value other than the three matched above returns None.
                default:
                    return ProcessorArchitecture.None;
            }
        }

        public RenvoRioApp (string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.ApplicationExit += new EventHandler(OnApplicationExit);

            theApp = this;
            theApp.theWd = new Wd();
            jInterface = new JInterface();

            // The five slots are passed by position: output, wd, input, then two null pointers.
            IntPtr[] callbacks = new IntPtr[]{IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero};

            JOutputCallback = new JOutputDelgateType(JOutput);
            JInputCallback  = new JInputDelgateType(JInput);
            JWdCallback     = new JWdDelgateType(theApp.theWd.wd);
            JWdresultCallback = new JWdresultDelgateType(theApp.theWd.wdresult);

            callbacks [0] = Marshal.GetFunctionPointerForDelegate (JOutputCallback);
            callbacks [1] = Marshal.GetFunctionPointerForDelegate (JWdCallback);
            callbacks [2] = Marshal.GetFunctionPointerForDelegate (JInputCallback);
            callbacks [3] = IntPtr.Zero;
            callbacks [4] = new IntPtr (0);

            // Hands the callback table to the engine instance identified by jInterface._jt; this
            // has to happen before JeFirst starts, so output and input have somewhere to go.
            JInterface.JSM(jInterface._jt, callbacks);

            // create hidden Session form/object
            tedit = new Tedit ();
            tedit.Closed += new EventHandler (OnFormClosed);
            // Reading Handle creates the window handle now, so that InvokeRequired and Invoke work
            // from the engine thread even though the form is never shown.
            IntPtr h = tedit.Handle;

            // The culture is cloned because the current one may be read-only. Only this thread
            // gets "." as decimal separator and "," as group separator, so 1234.5 formatted with N
            // gives "1,234.5".
            CultureInfo c = (CultureInfo) Thread.CurrentThread.CurrentCulture.Clone();
            c.NumberFormat.NumberDecimalSeparator = ".";
            c.NumberFormat.NumberGroupSeparator = ",";
            Thread.CurrentThread.CurrentCulture = c;

            // The engine starts on its own thread; as a foreground thread it keeps the process
            // alive until it ends.
            Thread th = new Thread(() => jInterface.JeFirst (args));
            th.IsBackground = false;
            th.Start ();

            // If a form is already attached, its handle is created here for the same reason as the
            // hidden form's, before text is appended to it.
            if (_ijx != null) {
                IntPtr hx = _ijx.Handle;
                theApp._ijx.append_smoutput ("   ");
            }
        }

        //---------------------------------------------------------
        private void OnApplicationExit (object sender, EventArgs e)
        {
        }

        //---------------------------------------------------------
        private void OnFormClosed (object sender, EventArgs e)
        {
            // Ends the message loop, which lets Application.Run in Main return.
            ExitThread ();
        }

        //---------------------------------------------------------
        [STAThread]
        static void Main (string[] args)
        {
            // The arguments are replaced with the full command line, so index 0 is the program
            // path and the switches begin at index 1.
            args = System.Environment.GetCommandLineArgs();

            // The register and unregister switches are accepted with "-" or "/" in any letter
            // case, but only as the first argument.
            if (isWin && args.Length > 1) {      // args [0] is app name
                if ("-regserver".Equals (args [1], StringComparison.OrdinalIgnoreCase) ||
                    "/regserver".Equals (args [1], StringComparison.OrdinalIgnoreCase)) {
                    regcomserver(true);
                    Application.Exit();
                    return;
                }
            }

            if (isWin && args.Length > 1) {      // args [0] is app name
                if ("-unregserver".Equals (args [1], StringComparison.OrdinalIgnoreCase) ||
                    "/unregserver".Equals (args [1], StringComparison.OrdinalIgnoreCase)) {
                    regcomserver(false); //unreg
                    Application.Exit();
                    return;
                }
            }

            // Unlike the registration switches, this match is exact and case-sensitive.
            if (isWin && args.Length > 1 && args[1]=="-Embedding") {
                embedding = true;
            }

            // A value after -lib counts as its argument only when it does not begin with "-".
            bool secondargislib = false;
            if (args.Length>2 && "-lib"==args[1] && !args[2].StartsWith("-")) secondargislib = true;

            // Removes -lib and its argument while keeping the program path: {app, -lib, x, y}
            // becomes {app, y}, {app, -lib, -q} becomes {app, -q}, and {app, -lib} becomes {app}.
            if (args.Length>1 && "-lib"==args[1]) {
                int offset = secondargislib ? 2 : 1;
                string[] na = new string[args.Length-offset];
                na[0] = args[0];
                for(int i=1; i<args.Length-offset; i++) na[i] = args[i+offset];
                args = na;
            }

            // excel needs this -- will block while server in use
            if (embedding) {
                // In embedded mode no forms are built; the COM server runs here and Main returns
                // when it finishes.
                ExeCOMServer.Instance.Run();
                return;
            }

            // run normal app (blocking)
            RenvoRioApp j = new RenvoRioApp (args);
            Application.Run (j);
            return;
         }

        // register/unregister dll(s) for Interop
        private static void regcomserver(bool register)
        {
            // Registering writes the assembly's COM entries and also registers each registrable
            // type as a multiple-use local-server class object in this process; unregistering only
            // removes the assembly entries.
            Assembly assembly = Assembly.GetExecutingAssembly ();
            RegistrationServices rs = new RegistrationServices();

            if (register) {
               rs.RegisterAssembly (assembly, AssemblyRegistrationFlags.None);

               // exe may need also to register types in assembly for clients
               Type [] tr = rs.GetRegistrableTypesInAssembly(assembly);
               foreach (Type ct in tr) {
                   rs.RegisterTypeForComClients(ct, RegistrationClassContext.LocalServer, RegistrationConnectionType.MultipleUse);
               }
            } else {
               rs.UnregisterAssembly (assembly);
            }
        }

        //---------------------------------------------------------
        private static void JOutput (nint jt, int type, nint output) {
            if (type==5) {                          // 5 is exit
                // need free before exit so that dll unloads and files close
                theApp.jInterface.Free();

                // The message loops are ended before the process exits, and the output argument is
                // used as the numeric exit code rather than as a text pointer.
                theApp.ExitThread();

                Application.Exit ();

                // exit
                Environment.Exit ((int)output);
                return;
            }

            string s = null;
            // The engine's UTF-8 bytes are decoded into a string; a null pointer produces no
            // output at all.
            if (IntPtr.Zero != output && 5 != type) {
                 s = System.Text.Encoding.UTF8.GetString (JInterface.ByteFromPtr(output));
            }
            if (s == null) return;

            // Output goes to _ijx when one is set and to tedit otherwise. A call from another
            // thread re-runs itself through the synchronous Invoke, which keeps the engine thread
            // blocked while the raw pointer is still in use. Each "\n" becomes Environment.NewLine
            // before the text is appended.
            if (theApp._ijx != null) {
                 if (theApp._ijx.InvokeRequired) {
                     theApp._ijx.Invoke(new MethodInvoker(() => JOutput(jt, type, output)));
                     return;
                 }
                 theApp._ijx.append_smoutput (s.Replace("\n",Environment.NewLine));
            } else if (theApp.tedit != null) {
                if (theApp.tedit.InvokeRequired) {
                    theApp.tedit.Invoke (new MethodInvoker(() => JOutput(jt, type, output)));
                    return;
                }
                theApp.tedit.append_smoutput (s.Replace("\n",Environment.NewLine));
            }
        }

        //---------------------------------------------------------
        private static nint JInput (nint jt, nint prompt) {

            string s = null;
            if (IntPtr.Zero != prompt)
                 s = System.Text.Encoding.UTF8.GetString (JInterface.ByteFromPtr(prompt));

            if (theApp._ijx != null) {
                // The call is moved to the UI thread and blocks there, so the engine thread gets
                // the buffer pointer back only once a line is ready.
                if (theApp._ijx.InvokeRequired)
                    return (nint)theApp._ijx.Invoke(new Func<nint>(() => JInput(jt, prompt)));
                if (s != null)
                    theApp._ijx.append_smoutput (s.Replace("\n",Environment.NewLine));
                // Sets waiting and then pumps messages every millisecond until other code clears
                // it; the line is then read from jInterface._input. With neither form present,
                // whatever _input already holds is returned at once.
                theApp._ijx.waiting = true;
                while (theApp._ijx.waiting) {
                   Application.DoEvents ();
                   Thread.Sleep (1);
                }
            } else if (theApp.tedit != null) {
                if (theApp.tedit.InvokeRequired)
                    return (nint)theApp.tedit.Invoke(new Func<nint>(() => JInput(jt, prompt)));
                if (s != null)
                   theApp.tedit.append_smoutput (s.Replace("\n",Environment.NewLine));
                theApp.tedit.waiting = true;
                while (theApp.tedit.waiting) {
                   Application.DoEvents ();
                   Thread.Sleep (1);
                }
            }

            // The buffer is reused for every line, so the engine must use the returned text before
            // asking for input again.
            if (IntPtr.Zero == _ptrInput) {
                // Allocated once with one extra native byte for the terminating zero.
                _byteInput = new byte[_maxInput];
                _ptrInput = Marshal.AllocHGlobal (_maxInput + 1);
            }

            // Input that encodes to more than the buffer holds gets a buffer of its size.
            int len = Encoding.UTF8.GetByteCount (theApp.jInterface._input);
            // For example, a 40000-byte line makes a 40000-byte array and a 40001-byte native
            // block, which keeps the one-byte gap for the terminator.
            if (len > _byteInput.Length) {
                _byteInput = new byte[len];
                _ptrInput = Marshal.ReAllocHGlobal (_ptrInput, (IntPtr)(len + 1));
            }
            len = Encoding.UTF8.GetBytes (theApp.jInterface._input, 0, theApp.jInterface._input.Length, _byteInput, 0);
            Marshal.Copy (_byteInput, 0, _ptrInput, len);
            // The zero goes right after the text: "abc" gives len 3, bytes at offsets 0 to 2 and
            // the zero at offset 3.
            Marshal.WriteByte (_ptrInput, len, 0);
            return _ptrInput;
        }

        //---------------------------------------------------------
        // do a sentence on the main thread
        public void JDo(string sentence, bool addprompt)
        {
            // From another thread the sentence is queued with BeginInvoke and JDo returns before
            // it runs; on the UI thread it runs inline before JDo returns.
            if (_ijx != null) {
                if (_ijx.InvokeRequired) {
                    _ijx.BeginInvoke(
                       new MethodInvoker(() => jInterface.callJ(sentence, addprompt)));
                } else {
                     jInterface.callJ(sentence, addprompt);
                }
            } else {
                // For Linux, sentence must be executed on thread that created J - main thread
                if (tedit.InvokeRequired) {
                    tedit.BeginInvoke (
                       new MethodInvoker(() => jInterface.callJ(sentence, addprompt)));
                } else {
                    jInterface.callJ(sentence, addprompt);
                }
            }
        }
    }
}
