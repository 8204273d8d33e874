namespace J.Net
{
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// OpenGL ES through EGL (libEGL) on the X window that Mono's X11 driver made for the control.
// glViewport comes through eglGetProcAddress: libGLESv2 is not among the packages the project
// installs (libegl1 and libegl-mesa0 do not pull it in).
[System.ComponentModel.DesignerCategory("Code")]
class EglOpenGL
{
 const string EGL="libEGL.so.1";
 const int EGL_NONE=0x3038;
 IntPtr dpy,surf,ctx;
 bool first;
 delegate void Viewport(int x,int y,int w,int h);
 Viewport glViewport;
 [DllImport(EGL)] static extern IntPtr eglGetDisplay(IntPtr d);
 [DllImport(EGL)] static extern bool eglInitialize(IntPtr d,out int major,out int minor);
 [DllImport(EGL)] static extern bool eglBindAPI(int api);
 [DllImport(EGL)] static extern bool eglChooseConfig(IntPtr d,int[] at,IntPtr[] cfg,int size,out int n);
 [DllImport(EGL)] static extern bool eglGetConfigAttrib(IntPtr d,IntPtr c,int at,out int v);
 [DllImport(EGL)] static extern IntPtr eglCreateWindowSurface(IntPtr d,IntPtr c,IntPtr w,int[] at);
 [DllImport(EGL)] static extern IntPtr eglCreateContext(IntPtr d,IntPtr c,IntPtr share,int[] at);
 [DllImport(EGL)] static extern bool eglMakeCurrent(IntPtr d,IntPtr draw,IntPtr read,IntPtr c);
 [DllImport(EGL)] static extern IntPtr eglGetCurrentContext();
 [DllImport(EGL)] static extern bool eglSwapBuffers(IntPtr d,IntPtr s);
 [DllImport(EGL)] static extern bool eglDestroySurface(IntPtr d,IntPtr s);
 [DllImport(EGL)] static extern bool eglDestroyContext(IntPtr d,IntPtr c);
 [DllImport(EGL)] static extern bool eglWaitGL();
 [DllImport(EGL)] static extern bool eglWaitNative(int engine);
 [DllImport(EGL)] static extern IntPtr eglGetProcAddress(string name);

 // False when the context cannot be made, or the library is missing.
 public bool Create(Control c,int[] version)
 {
  try{return create(c,version);}
  catch(Exception){Dispose();return false;}
 }

 bool create(Control c,int[] version)
 {
  IntPtr xd,win;
  int scr,vid,major,minor,n,v;
  if(!GlxOpenGL.XWindow(c,out xd,out scr,out win,out vid))return false;
  dpy=eglGetDisplay(xd);
  if(dpy==IntPtr.Zero||!eglInitialize(dpy,out major,out minor)||!eglBindAPI(0x30A0))return false; // EGL_OPENGL_ES_API
  // EGL_SURFACE_TYPE window, EGL_RENDERABLE_TYPE ES2 or ES3, EGL_DEPTH_SIZE 16; the config must be
  // of the window's visual (EGL_NATIVE_VISUAL_ID), else the first one.
  IntPtr[] cf=new IntPtr[256];
  if(!eglChooseConfig(dpy,new int[]{0x3033,4,0x3040,version[0]<3?4:0x40,0x3025,16,EGL_NONE},cf,cf.Length,out n)||n<1)return false;
  IntPtr cfg=cf[0];
  for(int i=0;i<n;i++)if(eglGetConfigAttrib(dpy,cf[i],0x302E,out v)&&v==vid){cfg=cf[i];break;}
  surf=eglCreateWindowSurface(dpy,cfg,win,null);
  if(surf==IntPtr.Zero)return false;
  // EGL_CONTEXT_CLIENT_VERSION, EGL_CONTEXT_MINOR_VERSION (EGL 1.5); without the minor when refused.
  ctx=eglCreateContext(dpy,cfg,IntPtr.Zero,new int[]{0x3098,version[0],0x30FB,version[1],EGL_NONE});
  if(ctx==IntPtr.Zero)ctx=eglCreateContext(dpy,cfg,IntPtr.Zero,new int[]{0x3098,version[0],EGL_NONE});
  IntPtr vp=eglGetProcAddress("glViewport");
  if(vp!=IntPtr.Zero)glViewport=(Viewport)Marshal.GetDelegateForFunctionPointer(vp,typeof(Viewport));
  if(ctx!=IntPtr.Zero&&glViewport!=null&&eglMakeCurrent(dpy,surf,surf,ctx))return first=true;
  Dispose();
  return false;
 }

 public void MakeCurrent()
 {
  if(ctx==IntPtr.Zero)return;
  eglMakeCurrent(dpy,surf,surf,ctx);
  // Mesa's X11 EGL reads the window size again only after a swap, so the first frame would keep
  // the size the window had at Create (before layout): one swap first, as JOpengl does for GLX.
  if(first){first=false;eglSwapBuffers(dpy,surf);}
 }
 public void MakeNonCurrent(){if(ctx!=IntPtr.Zero)eglMakeCurrent(dpy,IntPtr.Zero,IntPtr.Zero,IntPtr.Zero);}

 // eglSwapBuffers needs the surface current, so the context is made current around it when it is not.
 public void SwapBuffers()
 {
  if(ctx==IntPtr.Zero)return;
  bool cur=eglGetCurrentContext()==ctx;
  if(!cur)MakeCurrent();
  eglSwapBuffers(dpy,surf);
  if(!cur)MakeNonCurrent();
 }

 public void SetViewport(int x,int y,int w,int h){if(ctx!=IntPtr.Zero)glViewport(x,y,w,h);}
 public void WaitGL(){if(ctx!=IntPtr.Zero)eglWaitGL();}
 public void WaitNative(){if(ctx!=IntPtr.Zero)eglWaitNative(0x305B);} // EGL_CORE_NATIVE_ENGINE

 // The display stays initialized: every EglOpenGL shares it.
 public void Dispose()
 {
  if(ctx!=IntPtr.Zero)
  {
   if(eglGetCurrentContext()==ctx)MakeNonCurrent();
   eglDestroyContext(dpy,ctx);
   ctx=IntPtr.Zero;
  }
  if(surf!=IntPtr.Zero)eglDestroySurface(dpy,surf);
  surf=IntPtr.Zero;
 }
}

}//namespace
