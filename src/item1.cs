/*
 * Sequential-layout structs for the Win32 message record and its point, plus a flags enum of
 * class-object registration options, for native message and COM registration calls.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout (LayoutKind.Sequential)]
internal struct MSG
{
  public IntPtr       hWnd;
  public UInt32       message;
  public IntPtr       wParam;
  public IntPtr       lParam;
  public UInt32       time;
  public POINT        pt;
}

[Flags]
internal enum REGCLS : uint
{
  SINGLEUSE       = 0,

  MULTIPLEUSE     = 1,

  MULTI_SEPARATE  = 2,

  SUSPENDED       = 4,

  SURROGATE       = 8
}

[StructLayout (LayoutKind.Sequential)]
internal struct POINT
{
  public int          x;
  public int          y;
}
