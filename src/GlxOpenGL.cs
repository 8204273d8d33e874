namespace J.Net
{
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Desktop OpenGL through GLX (libGL) on the X window that Mono's X11 driver made for the control.
[System.ComponentModel.DesignerCategory("Code")]
class GlxOpenGL
{
 const string GL="libGL.so.1",X11="libX11.so.6";
 IntPtr dpy,win,ctx;
 [DllImport(X11)] static extern int XGetWindowAttributes(IntPtr d,IntPtr w,IntPtr attr);
 [DllImport(X11)] static extern IntPtr XVisualIDFromVisual(IntPtr v);
 [DllImport(X11)] static extern int XFree(IntPtr p);
 [DllImport(X11)] static extern int XSync(IntPtr d,bool discard);
 [DllImport(X11)] static extern IntPtr XSetErrorHandler(IntPtr h);
 [DllImport(GL)] static extern IntPtr glXChooseFBConfig(IntPtr d,int s,int[] at,out int n);
 [DllImport(GL)] static extern int glXGetFBConfigAttrib(IntPtr d,IntPtr c,int at,out int v);
 [DllImport(GL)] static extern IntPtr glXQueryExtensionsString(IntPtr d,int s);
 [DllImport(GL)] static extern IntPtr glXGetProcAddressARB(string name);
 [DllImport(GL)] static extern IntPtr glXCreateNewContext(IntPtr d,IntPtr c,int type,IntPtr share,bool direct);
 [DllImport(GL)] static extern bool glXMakeCurrent(IntPtr d,IntPtr w,IntPtr c);
 [DllImport(GL)] static extern IntPtr glXGetCurrentContext();
 [DllImport(GL)] static extern void glXDestroyContext(IntPtr d,IntPtr c);
 [DllImport(GL)] static extern void glXSwapBuffers(IntPtr d,IntPtr w);
 [DllImport(GL)] static extern void glXWaitGL();
 [DllImport(GL)] static extern void glXWaitX();
 [DllImport(GL)] static extern void glViewport(int x,int y,int w,int h);
 delegate IntPtr CreateContextAttribs(IntPtr d,IntPtr c,IntPtr share,bool direct,int[] at);
 delegate int XErrorHandler(IntPtr d,IntPtr e);
 // Swallows the X error a refused context version raises (Mono's own handler would print it); static
 // so the delegate outlives the pointer X holds.
 static XErrorHandler quiet=delegate(IntPtr d,IntPtr e){return 0;};

 // Mono's X11 driver keeps the display and screen in private statics of XplatUIX11, and the
 // control's drawing window in its Hwnd; vid is the id of the visual that window was made with.
 internal static bool XWindow(Control c,out IntPtr d,out int s,out IntPtr w,out int vid)
 {
  d=w=IntPtr.Zero;s=vid=0;
  try
  {
   Assembly a=typeof(Control).Assembly;
   BindingFlags sf=BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
   Type x=a.GetType("System.Windows.Forms.XplatUIX11",true),h=a.GetType("System.Windows.Forms.Hwnd",true);
   d=(IntPtr)x.GetField("DisplayHandle",sf).GetValue(null);
   s=(int)x.GetField("ScreenNo",sf).GetValue(null);
   object hw=h.GetMethod("ObjectFromHandle",sf).Invoke(null,new object[]{c.Handle});
   w=(IntPtr)h.GetProperty("ClientWindow",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).GetValue(hw,null);
   if(d==IntPtr.Zero||w==IntPtr.Zero)return false;
   // XWindowAttributes: six ints (x y width height border_width depth), then Visual*.
   IntPtr at=Marshal.AllocHGlobal(256);
   bool ok=0!=XGetWindowAttributes(d,w,at);
   if(ok)vid=(int)XVisualIDFromVisual(Marshal.ReadIntPtr(at,24));
   Marshal.FreeHGlobal(at);
   return ok;
  }
  catch(Exception){return false;}
 }

 // The first config glXChooseFBConfig gives (best first) for the window's own visual.
 IntPtr fbconfig(int scr,int vid,int[] at)
 {
  int n,v;
  IntPtr r=IntPtr.Zero,p=glXChooseFBConfig(dpy,scr,at,out n);
  for(int i=0;i<n&&r==IntPtr.Zero;i++)
  {
   IntPtr c=Marshal.ReadIntPtr(p,i*IntPtr.Size);
   if(0==glXGetFBConfigAttrib(dpy,c,0x800B,out v)&&v==vid)r=c; // GLX_VISUAL_ID
  }
  if(p!=IntPtr.Zero)XFree(p);
  return r;
 }

 // False when the context cannot be made, or the library is missing.
 public bool Create(Control c,int[] version)
 {
  try{return create(c,version);}
  catch(Exception){Dispose();return false;}
 }

 bool create(Control c,int[] version)
 {
  int scr,vid;
  if(!XWindow(c,out dpy,out scr,out win,out vid))return false;
  // GLX_DRAWABLE_TYPE window, GLX_RENDER_TYPE rgba, GLX_DOUBLEBUFFER, GLX_DEPTH_SIZE 16; else any
  // config that can draw to a window of that visual.
  IntPtr fbc=fbconfig(scr,vid,new int[]{0x8010,1,0x8011,1,5,1,12,16,0});
  if(fbc==IntPtr.Zero)fbc=fbconfig(scr,vid,new int[]{0x8010,1,0});
  if(fbc==IntPtr.Zero)return false;
  IntPtr old=XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(quiet));
  string ext=Marshal.PtrToStringAnsi(glXQueryExtensionsString(dpy,scr))??"";
  if(ext.Contains("GLX_ARB_create_context"))
  {
   CreateContextAttribs f=(CreateContextAttribs)Marshal.GetDelegateForFunctionPointer(
    glXGetProcAddressARB("glXCreateContextAttribsARB"),typeof(CreateContextAttribs));
   // GLX_CONTEXT_MAJOR_VERSION_ARB, GLX_CONTEXT_MINOR_VERSION_ARB; from 3.2 on the profile is core.
   ctx=f(dpy,fbc,IntPtr.Zero,true,new int[]{0x2091,version[0],0x2092,version[1],0});
   XSync(dpy,false);
  }
  // Without the extension, or when the version is refused: the driver's default context.
  if(ctx==IntPtr.Zero)ctx=glXCreateNewContext(dpy,fbc,0x8014,IntPtr.Zero,true);
  XSync(dpy,false);
  XSetErrorHandler(old);
  return ctx!=IntPtr.Zero&&glXMakeCurrent(dpy,win,ctx);
 }

 public void MakeCurrent(){if(ctx!=IntPtr.Zero)glXMakeCurrent(dpy,win,ctx);}
 public void MakeNonCurrent(){if(ctx!=IntPtr.Zero)glXMakeCurrent(dpy,IntPtr.Zero,IntPtr.Zero);}

 // The context is made current around the swap when it is not (JOpengl's first paint swaps so).
 public void SwapBuffers()
 {
  if(ctx==IntPtr.Zero)return;
  bool cur=glXGetCurrentContext()==ctx;
  if(!cur)MakeCurrent();
  glXSwapBuffers(dpy,win);
  if(!cur)MakeNonCurrent();
 }

 public void SetViewport(int x,int y,int w,int h){if(ctx!=IntPtr.Zero)glViewport(x,y,w,h);}
 public void WaitGL(){if(ctx!=IntPtr.Zero)glXWaitGL();}
 public void WaitNative(){if(ctx!=IntPtr.Zero)glXWaitX();}

 public void Dispose()
 {
  if(ctx==IntPtr.Zero)return;
  if(glXGetCurrentContext()==ctx)MakeNonCurrent();
  glXDestroyContext(dpy,ctx);
  ctx=IntPtr.Zero;
 }
}

}//namespace
