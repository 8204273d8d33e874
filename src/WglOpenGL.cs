/*
 * Gives a WinForms control's window a desktop OpenGL context through WGL calls made by P/Invoke.
 * Create gets the window's device context and sets a double-buffered pixel format. It then makes a
 * legacy context current and, when the driver offers wglCreateContextAttribsARB, replaces it with
 * one of the requested major and minor version. The methods share the hwnd, hdc and ctx handles.
 * Dispose releases what Create acquired, and Create also calls it when it throws or cannot set up
 * the first context.
 */
namespace J.Net
{
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Desktop OpenGL through WGL on the control's window (Windows only; JGLView gives the control
// CS_OWNDC, so its device context is kept from Create to Dispose).
[System.ComponentModel.DesignerCategory("Code")]
class WglOpenGL
{
 /// <summary>
 /// The window handle, its device context from GetDC and the GL context. A zero hdc or ctx means
 /// not yet made or already released, which is what the guards below test.
 /// </summary>
 IntPtr hwnd,hdc,ctx;
 [StructLayout(LayoutKind.Sequential)]
 struct PIXELFORMATDESCRIPTOR
 {
  public short nSize,nVersion;
  public int dwFlags;
  public byte iPixelType,cColorBits,cRedBits,cRedShift,cGreenBits,cGreenShift,cBlueBits,cBlueShift,
   cAlphaBits,cAlphaShift,cAccumBits,cAccumRedBits,cAccumGreenBits,cAccumBlueBits,cAccumAlphaBits,
   cDepthBits,cStencilBits,cAuxBuffers,iLayerType,bReserved;
  public int dwLayerMask,dwVisibleMask,dwDamageMask;
 }
 [DllImport("kernel32.dll")] static extern IntPtr LoadLibrary(string name);
 [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
 [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd,IntPtr hdc);
 [DllImport("gdi32.dll")] static extern int ChoosePixelFormat(IntPtr hdc,ref PIXELFORMATDESCRIPTOR pfd);
 [DllImport("gdi32.dll")] static extern bool SetPixelFormat(IntPtr hdc,int format,ref PIXELFORMATDESCRIPTOR pfd);
 [DllImport("gdi32.dll",EntryPoint="SwapBuffers")] static extern bool GdiSwapBuffers(IntPtr hdc);
 [DllImport("gdi32.dll")] static extern bool GdiFlush();
 [DllImport("opengl32.dll")] static extern IntPtr wglCreateContext(IntPtr hdc);
 [DllImport("opengl32.dll")] static extern bool wglMakeCurrent(IntPtr hdc,IntPtr ctx);
 [DllImport("opengl32.dll")] static extern bool wglDeleteContext(IntPtr ctx);
 [DllImport("opengl32.dll")] static extern IntPtr wglGetCurrentContext();
 [DllImport("opengl32.dll",CharSet=CharSet.Ansi)] static extern IntPtr wglGetProcAddress(string name);
 [DllImport("opengl32.dll")] static extern void glViewport(int x,int y,int w,int h);
 [DllImport("opengl32.dll")] static extern void glFinish();
 [UnmanagedFunctionPointer(CallingConvention.StdCall)]
 delegate IntPtr CreateContextAttribs(IntPtr hdc,IntPtr share,int[] at);

 // False when the context cannot be made, or the library is missing.
 public bool Create(Control c,int[] version)
 {
  // Any exception, such as DllNotFoundException when opengl32.dll is absent, releases whatever was
  // acquired before false is returned.
  try{return create(c,version);}
  catch(Exception){Dispose();return false;}
 }

 bool create(Control c,int[] version)
 {
  // ChoosePixelFormat needs opengl32 loaded already.
  LoadLibrary("opengl32.dll");
  hwnd=c.Handle;
  hdc=GetDC(hwnd);
  if(hdc==IntPtr.Zero)return false;
  // PFD_DRAW_TO_WINDOW PFD_SUPPORT_OPENGL PFD_DOUBLEBUFFER, RGBA 32 bits, depth 24, stencil 8.
  PIXELFORMATDESCRIPTOR pfd=new PIXELFORMATDESCRIPTOR();
  // Marshal.SizeOf gives the marshalled size of this layout, 40 bytes, which the pixel format
  // calls expect in nSize.
  pfd.nSize=(short)Marshal.SizeOf(typeof(PIXELFORMATDESCRIPTOR));
  pfd.nVersion=1;
  pfd.dwFlags=0x4|0x20|0x1;
  pfd.cColorBits=32;
  pfd.cDepthBits=24;
  pfd.cStencilBits=8;
  int pf=ChoosePixelFormat(hdc,ref pfd);
  // The tests run left to right and stop at the first failure, so ctx is assigned only after
  // SetPixelFormat succeeded; Dispose then frees whichever handles were set.
  if(pf==0||!SetPixelFormat(hdc,pf,ref pfd)||IntPtr.Zero==(ctx=wglCreateContext(hdc))||!wglMakeCurrent(hdc,ctx))
  {
   Dispose();
   return false;
  }
  // wglCreateContextAttribsARB is found only with a context current; some drivers answer a
  // failed lookup with 1, 2, 3 or -1 instead of null.
  long p=(long)wglGetProcAddress("wglCreateContextAttribsARB");
  // Values from -1 to 3, zero included, count as not found; for example 2 skips the upgrade and
  // keeps the legacy context.
  if(p<-1||p>3)
  {
   CreateContextAttribs f=(CreateContextAttribs)Marshal.GetDelegateForFunctionPointer(new IntPtr(p),typeof(CreateContextAttribs));
   // WGL_CONTEXT_MAJOR_VERSION_ARB, WGL_CONTEXT_MINOR_VERSION_ARB; when refused the first context stays.
   IntPtr n=f(hdc,IntPtr.Zero,new int[]{0x2091,version[0],0x2092,version[1],0});
   if(n!=IntPtr.Zero)
   {
    // The old context is unbound before it is deleted, and the final wglMakeCurrent binds the new
    // one.
    wglMakeCurrent(IntPtr.Zero,IntPtr.Zero);
    wglDeleteContext(ctx);
    ctx=n;
   }
  }
  return wglMakeCurrent(hdc,ctx);
 }

 /// <summary>
 /// These helpers do nothing while the handle they need is zero, so calls before Create or after
 /// Dispose have no effect; WaitNative alone has no guard.
 /// </summary>
 public void MakeCurrent(){if(ctx!=IntPtr.Zero)wglMakeCurrent(hdc,ctx);}
 public void MakeNonCurrent(){if(ctx!=IntPtr.Zero)wglMakeCurrent(IntPtr.Zero,IntPtr.Zero);}
 public void SwapBuffers(){if(hdc!=IntPtr.Zero)GdiSwapBuffers(hdc);}
 public void SetViewport(int x,int y,int w,int h){if(ctx!=IntPtr.Zero)glViewport(x,y,w,h);}
 public void WaitGL(){if(ctx!=IntPtr.Zero)glFinish();}
 public void WaitNative(){GdiFlush();}

 /// <summary>
 /// Unbinds the context only when it is current on the calling thread, since wglGetCurrentContext
 /// answers per thread. A second call finds both handles zero and does nothing. hwnd is kept.
 /// </summary>
 public void Dispose()
 {
  if(ctx!=IntPtr.Zero)
  {
   if(wglGetCurrentContext()==ctx)wglMakeCurrent(IntPtr.Zero,IntPtr.Zero);
   wglDeleteContext(ctx);
   ctx=IntPtr.Zero;
  }
  if(hdc!=IntPtr.Zero)ReleaseDC(hwnd,hdc);
  hdc=IntPtr.Zero;
 }
}

}//namespace
