/*
 * Hosts one J interpreter instance in the process through P/Invoke to the native "j" library, and
 * wraps its raw entry points for the rest of the application. The constructor creates the instance
 * with JInit and keeps its handle in _jt, which every wrapper checks before calling into the
 * library. JeFirst builds and runs the first sentence, which sets ARGV, BINPATH, LIBFILE and
 * related globals and loads a profile script. callJ runs later sentences as UTF-8 text. The static
 * helpers read fields and character data of J arrays straight from native memory.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.ConstrainedExecution;

namespace J.Net
{
  [System.ComponentModel.DesignerCategory("Code")]
  class JInterface : IDisposable
	{
		public const string jdllver = "9.01";
		public const string JdllName = "j";
		const int _maxInput = 30000;

		public const int SMWIN = 0;
		public const int SMJAVA = 2;
		public const int SMCON = 3;

		public const int MTYOFM = 1;
		public const int MTYOER = 2;
		public const int MTYOLOG = 3;
		public const int MTYOSYS = 4;
		public const int MTYOEXIT = 5;
		public const int MTYOFILE = 6;

		private static Predicate<string> cu;

		#region jdll.dll Functions

		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern IntPtr JInit();

		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern void JSM([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPArray)] IntPtr[] callback);
			
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JDo([In] IntPtr jt, [In] byte[] sentence);

		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern IntPtr JGetA([In] IntPtr jt, [In] int n, [In] [MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern IntPtr JGetLocale([In] IntPtr jt);
			
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JGetM([In] IntPtr jt, [In] [MarshalAs(UnmanagedType.LPStr)] string name, out IntPtr jtype, out IntPtr jrank, out IntPtr[] jshape, [MarshalAs(UnmanagedType.Struct)] out object jdata);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern IntPtr JGetR([In] IntPtr jt);

		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JSetA([In] IntPtr jt, [In] int n, [MarshalAs(UnmanagedType.LPStr)] string name, [In] int dlen, [In] [MarshalAs(UnmanagedType.Struct)] ref object d);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JSetM([In] IntPtr jt, [In] [MarshalAs(UnmanagedType.LPStr)] string name, [In] ref IntPtr jtype, [In] ref IntPtr jrank, [In] ref IntPtr[] jshape, [In] [MarshalAs(UnmanagedType.Struct)] ref object jdata);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JErrorTextM([In] IntPtr jt, [In] int ec, [MarshalAs(UnmanagedType.Struct)] out object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JFree([In] IntPtr jt);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern IntPtr Jga([In] IntPtr jt, [In] IntPtr t, [In] IntPtr n, [In] IntPtr r, [In] IntPtr[] s);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JBreak([In] IntPtr jt);		
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JIsBusy([In] IntPtr jt);		
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JGet([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JSet([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] ref object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JErrorText([In] IntPtr jt, [In] int ec, [MarshalAs(UnmanagedType.Struct)] out object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JClear([In] IntPtr jt);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JTranspose([In] IntPtr jt, [In] int b);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JErrorTextB([In] IntPtr jt, [In] int ec, [MarshalAs(UnmanagedType.Struct)] out object pbstr);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JGetB([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JSetB([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] ref object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JDoR([In] IntPtr jt, [In, MarshalAs(UnmanagedType.LPStr)] string sentence, [MarshalAs(UnmanagedType.Struct)] out object p);
		
		[DllImport("j", CharSet = CharSet.Ansi)]
		public static extern int JInt64R([In] IntPtr jt,[In] int b);

		#endregion

	  /// <summary>
	  /// Set once Dispose has run, so a second Dispose or the finalizer does nothing more.
	  /// </summary>
	  private bool _disposed;
		/// <summary>
		/// Handle returned by JInit; IntPtr.Zero once Free has released it, and every wrapper then
		/// returns an empty result instead of calling the library.
		/// </summary>
		public IntPtr _jt = IntPtr.Zero;
	  public string _input;
	  private IntPtr _ptrInput = IntPtr.Zero;
		/// <summary>
		/// Incremented on entry to callJ and decremented on both exits, so while a sentence runs it
		/// counts how many callJ calls are nested.
		/// </summary>
		public int callDepth;

		public readonly static string ProgramName= Process.GetCurrentProcess().ProcessName ;
    public readonly static string ProgramPath= Process.GetCurrentProcess().MainModule.FileName;

		public JInterface()
		{
	    _disposed = false;
			// On Windows the same handle is also stored in JEXEServer.m_pjst, so that server works
			// on this instance rather than on a separate one.
			_jt = JInit();
			if (RenvoRioApp.isWin)
				JEXEServerLib.JEXEServer.m_pjst = _jt;
		}

		#region for byte* for lit char arrays

		/// <summary>
		/// Reads bytes from ptr up to, but not including, the first zero byte. The caller must pass
		/// a NUL-terminated buffer, because there is no length limit.
		/// </summary>
		public static byte[] ByteFromPtr(IntPtr ptr)
		{
			List<byte> b = new List<byte>();
			int i = 0;
			byte v;
			while ((v = Marshal.ReadByte(ptr, i++)) != (byte)0)
				b.Add(v);
			return b.ToArray();
		}

		/// <summary>
		/// Copies exactly n bytes, zeros included, so it suits counted character data such as the
		/// array data that CAV passes in.
		/// </summary>
		public static byte[] ByteFromPtr(IntPtr ptr, long n)
		{
			List<byte> b = new List<byte>();
			int i = 0;
			for (long j = 0; j < n; j++)
				b.Add(Marshal.ReadByte(ptr, i++));
			return b.ToArray();
		}

		public static IntPtr[] IntFromPtr(IntPtr ptr, long n)
		{
			IntPtr[] i = new IntPtr[n];
			Marshal.Copy(ptr, i, 0, (int)n);
			return i;
		}

		public static IntPtr[] PtrFromPtr(IntPtr ptr, long n)
		{
			IntPtr[] i = new IntPtr[n];
			Marshal.Copy(ptr, i, 0, (int)n);
			return i;
		}

		#endregion

		#region for local values

		/// <summary>
		/// Each accessor reads one pointer-sized word of an array header at index k times SZI,
		/// using ReadInt64 in a 64-bit process and ReadInt32 otherwise. The shape list begins after
		/// seven such words.
		/// </summary>
		public static IntPtr AK(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)Marshal.ReadInt64(a, 0 * RenvoRioApp.SZI) : (IntPtr)Marshal.ReadInt32(a, 0 * RenvoRioApp.SZI); }
		public static IntPtr AFLAG(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)Marshal.ReadInt64(a, 1 * RenvoRioApp.SZI) : (IntPtr)Marshal.ReadInt32(a, 1 * RenvoRioApp.SZI); }
		public static IntPtr AM(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)Marshal.ReadInt64(a, 2 * RenvoRioApp.SZI) : (IntPtr)Marshal.ReadInt32(a, 2 * RenvoRioApp.SZI); }
		/// <summary>
		/// Only the low 21 bits of the type word are kept, so any higher bits stored in that word
		/// are dropped.
		/// </summary>
		public static IntPtr AT(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)(Marshal.ReadInt64(a, 3 * RenvoRioApp.SZI) & 0x1fffff) : (IntPtr)(Marshal.ReadInt32(a, 3 * RenvoRioApp.SZI) & 0x1fffff); }
		public static IntPtr AC(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)Marshal.ReadInt64(a, 4 * RenvoRioApp.SZI) : (IntPtr)Marshal.ReadInt32(a, 4 * RenvoRioApp.SZI); }
		public static IntPtr AN(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)Marshal.ReadInt64(a, 5 * RenvoRioApp.SZI) : (IntPtr)Marshal.ReadInt32(a, 5 * RenvoRioApp.SZI); }
		/// <summary>
		/// Only the low 8 bits are kept as the rank, so 0 to 255.
		/// </summary>
		public static IntPtr AR(IntPtr a) { return Environment.Is64BitProcess ? (IntPtr)(Marshal.ReadInt64(a, 6 * RenvoRioApp.SZI) & 255L) : (IntPtr)(Marshal.ReadInt32(a, 6 * RenvoRioApp.SZI) & 255); }
		public static IntPtr AS(IntPtr a) { return IntPtr.Add(a, 7 * RenvoRioApp.SZI); }
		/// <summary>
		/// The data starts AK bytes after the header start, so AK is a byte offset and not an
		/// index.
		/// </summary>
		public static IntPtr AV(IntPtr a) { return IntPtr.Add(a, (int)AK(a)); }

		/// <summary>
		/// True when the first data byte is nonzero. Only one byte is read, whatever the array's
		/// length.
		/// </summary>
		public static bool BAV(IntPtr a) { return (byte)0 != Marshal.ReadByte(a, (int)AK(a)); }

		/// <summary>
		/// Decodes AN bytes at the data address as UTF-8. With multibyte text the string can be
		/// shorter than AN: the bytes C3 A9 give one character.
		/// </summary>
		public static string CAV(IntPtr a) { return Encoding.UTF8.GetString(ByteFromPtr(AV(a), (long)AN(a))); }

		#endregion

		#region user call

		public int callJ(string sentence)
		{
			return callJ(sentence, false);
		}

		/// <summary>
		/// This attribute lets the catch below handle an AccessViolationException raised inside the
		/// native call, which the runtime would otherwise not pass to managed handlers.
		/// </summary>
		[HandleProcessCorruptedStateExceptions()]
		public int callJ(string sentence, bool addprompt)
		{
			// A released instance and a null sentence both give 0, the same value the catch
			// returns, so callers cannot tell these cases apart by the result.
			if (_jt == IntPtr.Zero)
				return 0;
			if (sentence == null)
				return 0;
			int r;
			try
			{
				callDepth++;
        // JDo takes a byte array and not a string, so the NUL terminator has to be appended before
        // encoding.
        r = JDo(_jt, Encoding.UTF8.GetBytes(sentence + "\0"));
        callDepth--;
        return r;
      }
      catch(AccessViolationException)
      {
				callDepth--;
				return 0;
			}
    }

		/// <summary>
		/// GetLocale and GetR read the NUL-terminated UTF-8 text at the pointer the library
		/// returns, and give "" when there is no instance.
		/// </summary>
		public string GetLocale()
		{
			if (_jt == IntPtr.Zero)
				return "";
			IntPtr p = JGetLocale(_jt);
      return Encoding.UTF8.GetString(ByteFromPtr(p));
    }

		public string GetR()
		{
			if (_jt == IntPtr.Zero)
				return "";
			IntPtr p = JGetR(_jt);
      return Encoding.UTF8.GetString(ByteFromPtr(p));
    }

		/// <summary>
		/// Passes the type, element count, rank and shape straight to Jga and returns its result,
		/// or IntPtr.Zero after Free.
		/// </summary>
		public IntPtr JGA(IntPtr t, IntPtr n, IntPtr r, IntPtr[] s)
		{
			if (_jt == IntPtr.Zero)
				return IntPtr.Zero;
			return Jga(_jt, t, n, r, s);
		}

		[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		public void Free()
		{
			// Clearing _jt after JFree makes a repeated call a no-op and makes the other wrappers
			// return early.
			if (IntPtr.Zero != _jt)
				JFree(_jt);
			_jt = IntPtr.Zero;
		}

		/// <summary>
		/// Treats the first word at _jt as a pointer and increments the byte it points to. As a
		/// byte it wraps from 255 to 0. It has no check against IntPtr.Zero.
		/// </summary>
		public byte IncAdBreak()
		{
			IntPtr jt = _jt;
			IntPtr pjst = Marshal.ReadIntPtr(jt);
			byte v = Marshal.ReadByte(pjst);
			Marshal.WriteByte(pjst, ++v);
			return v;
		}

		/// <summary>
		/// Formats args as a J literal. No arguments give '' and one gives ,&lt;'a', a one-item
		/// boxed list. Several give 'a';'b', for example {"x","it's"} becomes 'x';'it''s'. Doubling
		/// each quote keeps the text inside its literal.
		/// </summary>
		private string AddArgs(string[] args)
		{
			var sb = new StringBuilder();
			if (0 < args.Length)
				args[0] = args[0].Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (0 == args.Length)
				sb.Append("''");
			else if (1 == args.Length)
			{
				sb.Append(",<'");
				sb.Append(args[0].Replace("'", "''"));
				sb.Append('\'');
			}
			else
			{
				sb.Append("'");
				sb.Append(args[0].Replace("'", "''"));
				sb.Append('\'');
				for (int _i = 1; _i < args.Length; _i++)
				{
					sb.Append(";'");
					sb.Append(args[_i].Replace("'", "''"));
					sb.Append('\'');
				}
			}
			return sb.ToString();
		}

		public void JeFirst(string[] v)
		{
			// bsl is set only off Windows, when the assembly directory starts with /usr/bin/ and
			// has no libj.so beside it. The profile is then loaded from the fixed /etc path
			// instead of BINPATH.
			bool bsl = false;
			if (!RenvoRioApp.isWin)
				bsl = (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "libj.so").StartsWith("/usr/bin/") && !File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "libj.so");
			var sb = new StringBuilder();
			bool isJIJX = false;
			List<string> argList = new List<string>(v);
			if (argList.Contains("-jijx"))
				isJIJX = true;
			// J evaluates right to left, so the global assignments appended below run before the
			// profile expression to their left. The leading i.0 0 gives the whole sentence an
			// empty value.
			sb.Append("i.0 0[");
			// With -Embedding as the second argument on Windows, ARGV keeps only the program path.
			if (RenvoRioApp.isWin && 1 < argList.Count && argList[1] == "-Embedding")
			{
				v = new[] { v[0] };
			}
			else if (argList.Contains("-jprofile"))
			{
				int pfi = argList.FindIndex(x => x == "-jprofile");
				// The profile is taken from the next argument only when one exists and does not
				// start with "-". Otherwise an ijx window is built directly with 11!:0.
				if (pfi < argList.Count - 1 && !argList[pfi + 1].StartsWith("-"))
					sb.Append("(3 : '0!:0 y')" + (pfi + 1) + "{ARGV");
				else
				{
					sb.Append("11!:0 'pc ijx closeok;xywh 0 0 300 200;");
					sb.Append("cc e editijx ws_hscroll ws_vscroll es_nohidesel rightmove bottommove;");
					sb.Append("setfont e ',(>(5=9!:12'') { '\"Courier New\" 12';'\"DejaVu Sans Mono\" 12'),';");
					sb.Append("pas 0 0;pgroup jijx;pshow'");
				}
			}
			else if (!bsl)
				sb.Append("(3 : '0!:0 y')<BINPATH,'/profile.ijs'");
			else
				sb.Append("(3 : '0!:0 y')<'/etc/j/9.01/profile.ijs'");
			sb.Append("[ARGV_z_=:");
			sb.Append(AddArgs(v));
			if (isJIJX)
				sb.Append("[IFJIJX_z_=:1");
			sb.Append("[IFJNET_z_=:1[BINPATH_z_=:'");
			// BINPATH is the assembly's directory with forward slashes, which the profile
			// expression can use via BINPATH.
			sb.Append(((Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
			sb.Append('\'');
			sb.Append("[LIBFILE_z_=:'");
			sb.Append(RenvoRioApp.isWin ? "" : "lib");
			sb.Append("j");
			sb.Append(RenvoRioApp.isWin ? ".dll" : ".so");
			sb.Append('\'');
			callJ(sb.ToString());
		}

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only _ptrInput is released here. The interpreter handle is released only by Free.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        if (disposing)
        {
		  Marshal.FreeHGlobal(_ptrInput);  
        }
        _disposed = true;
      }
    }

    ~JInterface() 
    {
      Dispose(false);
    }

		#endregion
	}
}
