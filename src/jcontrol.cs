/*
 * Implements four Windows Forms child controls: an OpenGL view, a titled panel, a progress bar and
 * a radio button. Each constructor splits its option string with Cmd.qsplit, rejects unknown
 * options through invalidopt, applies childStyle and stores its widget. User actions set cevent,
 * and sysdata where there is data, before calling pform.signalevent. Properties are read back as
 * bytes by get and changed by set, with unknown names handed to the base class. The OpenGL view
 * also writes itself into the application's shared gltarget and opengl fields so that later GL
 * commands reach the active view.
 */
namespace J.Net
{
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[System.ComponentModel.DesignerCategory("Code")]
class JOpengl : Child
{
 public bool isOpenGLES ;
 public EglOpenGL egl_gl;
 public WglOpenGL wgl_gl;
 public GlxOpenGL glx_gl;
 public  Glcmds glcmds;
 public bool nodblbuf;
 public Bitmap bitmap;
 public System.Drawing.Graphics graphics;
 public bool oldisigraphMode=false;
 public bool nopaintevent=false;
 public bool paintx=false;
 public Point capxy0=new Point(0,0);
 public Point capxy1=new Point(0,0);
 public int capture=0;
 /// <summary>
 /// Rectangles that capture modes 7 and 8 redraw, either shifted or resized by the current drag
 /// offset.
 /// </summary>
 public Rectangle [] caprect=new Rectangle[0];
 public Rectangle caret=new Rectangle(0,0,0,0);
 public int difx,dify;
 private bool mousedown=false;
 /// <summary>
 /// Set only for desktop OpenGL off Windows, so that the first paint performs one extra GLX buffer
 /// swap.
 /// </summary>
 private bool initialpaint=false;

 public JOpengl(string n,string s,JForm f,Pane p):base(n,s,f,p)
 {
  type="opengl";
  string [] a=Cmd.qsplit(s);
  if(RenvoRioApp.theApp.theWd.invalidopt(n,a,"es version"))return;
  isOpenGLES=Util.sacontains(a,"es");
  // Default versions are 2.0 for "es" and 3.0 otherwise. For example, "es version 3.1" finds
  // "version" at index 1 and parses "3.1" as major 3, minor 1, while "version 4" gives 4.0.
  int v_major=isOpenGLES?2:3;
  int v_minor=0;
  if(1<a.Length&&Util.sacontains(a,"version")&&"version"!=a[a.Length-1]) //in case "version" is last item
  {
   int i;
   for(i=0;i<a.Length-1;i++)if(a[i]=="version")break;
   string v=a[i+1];
   int p0=v.IndexOf(".");
   if(p0==-1) {v_major=Util.c_strtoi(v);v_minor=0;}
   else
   {
    v_major=Util.c_strtoi(v.Substring(0,p0));
    v_minor=Util.c_strtoi(v.Substring(p0+1));
   }
  }
  // A requested major version below 2 stops construction before any widget is created.
  if(v_major<2)
  {
   RenvoRioApp.theApp.theWd.error("opengl version less than 2");
   return;
  }
  if(!RenvoRioApp.isWin && !isOpenGLES) initialpaint=true;
  JGLView w=new JGLView(this,new int[]{v_major,v_minor});
  widget=w;
  // The view is painted by GL, so WinForms double buffering is turned off. Any 2D overlay is
  // buffered by this class's own bitmap instead.
  doublebuffered(false);
  childStyle(a);
  glcmds=new Glcmds(this);
  if(!nodblbuf)
  {
   // A 1x1 placeholder gives Glcmds a valid bitmap and Graphics before the first resize replaces
   // them with full-size ones.
   bitmap=new Bitmap(1,1,PixelFormat.Format32bppArgb);
   graphics=System.Drawing.Graphics.FromImage(bitmap);
   glcmds.graphics = graphics;
   glcmds.bitmap = bitmap;
   glcmds.glclear2(false);
  }
  RenvoRioApp.theApp.theWd.gltarget=1;
  RenvoRioApp.theApp.theWd.opengl=this;
  glcmds.glclear2(false);
  w.Paint += this.OnPaint;
  w.Resize += this.OnResize;
  w.GotFocus += this.OnGotFocus;
  w.LostFocus += this.OnLostFocus;
  w.KeyDown += this.OnKeyDown;
  w.KeyPress += this.OnKeyPress;
  w.PreviewKeyDown += this.OnPreviewKeyDown;
  w.MouseUp += this.OnMouseUp;
  w.MouseMove += this.OnMouseMove;
  w.MouseDown += this.OnMouseDown;
  w.MouseDoubleClick += this.OnMouseDoubleClick;
  w.MouseWheel += this.OnMouseWheel;
 }

 public void doublebuffered(bool b)
 {
   // DoubleBuffered is a protected property of Control, so it is set by reflection on the widget.
   typeof(Control).InvokeMember("DoubleBuffered",
       BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
       null, widget, new object[] { b });
 }
 public void onInitialize()
 {
  cevent="initialize";
  pform.signalevent(this);
 }

 public void OnPaint(object sender,PaintEventArgs e)
 {
  // nopaintevent stays true for the whole paint handling and resets afterwards.
  nopaintevent=true;
  paintEvent_opengl(e.Graphics);
  nopaintevent=false;
 }

 public void OnResize(object sender, EventArgs e)
 {
  int w=widget.Width;
  int h=widget.Height;
  if(!nodblbuf)
  {
   if(bitmap!=null)
   {
    // The bitmap only grows and is never shrunk, with a 128 pixel margin. Going from 1x1 to
    // 500x300 gives a 628x428 bitmap with the old pixels copied at the origin, and a later shrink
    // keeps it.
    if(w>bitmap.Width || h>bitmap.Height)
    {
     Bitmap tmp=new Bitmap(w+128,h+128,PixelFormat.Format32bppArgb);
     if(graphics!=null)graphics.Dispose();
     graphics=System.Drawing.Graphics.FromImage(tmp);
     graphics.Clear(Color.Transparent);
     graphics.DrawImage(bitmap,0,0);
     bitmap.Dispose();
     bitmap=tmp;
    }
   }
   else
   {
    bitmap=new Bitmap(w+128,h+128,PixelFormat.Format32bppArgb);
    if(graphics!=null)graphics.Dispose();
    graphics=System.Drawing.Graphics.FromImage(bitmap);
    graphics.Clear(Color.Transparent);
   }
   // Glcmds must be handed the new objects because the old Graphics and bitmap have just been
   // disposed.
   glcmds.graphics=graphics;
   glcmds.bitmap=bitmap;
  }
  cevent="resize";
  pform.signalevent(this);
 }

 public override void setform()
 {
  // For these frequent events base.setform is skipped, but the GL target is still switched to this
  // view.
  if(!(cevent=="paint"||
     cevent=="resize"||
     cevent=="mmove"||
     cevent=="mwheel"||
     cevent=="focus"||
     cevent=="focuslost"))
    base.setform();
  RenvoRioApp.theApp.theWd.gltarget=1;
  RenvoRioApp.theApp.theWd.opengl=this;
 }

 public override void Dispose()
 {
  if(!disposed)
  {
   disposed=true;
   // Clearing the shared reference stops later GL commands from being routed to a disposed view.
   if(this==RenvoRioApp.theApp.theWd.opengl)RenvoRioApp.theApp.theWd.opengl=null;
   glcmds.Dispose();
   if(graphics!=null)graphics.Dispose();
   if(bitmap!=null)bitmap.Dispose();
   ((JGLView)widget).Dispose();
  }
 }

 public override byte[] get(string p,string v)
 {
  return base.get(p,v);
 }

 public override void set(string p,string v)
 {
  base.set(p,v);
 }

 public Bitmap getbitmap()
 {
  // The snapshot is sized to the widget at call time; the caller owns the returned bitmap.
  Bitmap bm=new Bitmap(widget.Width,widget.Height,PixelFormat.Format32bppArgb);
  widget.DrawToBitmap(
  bm,new Rectangle(0,0,widget.Width,widget.Height));
  return bm;
 }
 public void WaitGL()
 {
  if(wgl_gl!=null)wgl_gl.WaitGL();
  else if(glx_gl!=null)glx_gl.WaitGL();
  else if(egl_gl!=null)egl_gl.WaitGL();
 }
 public void WaitNative()
 {
  if(wgl_gl!=null)wgl_gl.WaitNative();
  else if(glx_gl!=null)glx_gl.WaitNative();
  else if(egl_gl!=null)egl_gl.WaitNative();
 }
 void paintEvent_opengl(System.Drawing.Graphics g)
 {
  if(initialpaint && !RenvoRioApp.isWin && !isOpenGLES)
  {
   if(null!=glx_gl)glx_gl.SwapBuffers();
   initialpaint=false;
  }
  // Without an offscreen bitmap, buffered 2D commands are drawn directly onto the paint event's
  // Graphics.
  if(nodblbuf)
  {
   graphics=g;
   glcmds.graphics=graphics;
  }
  if(0<glcmds.sbuf.Length)glcmds.commitsbuf();
  // In async mode the paint Graphics is released straight after the commit, so the paint event
  // handlers run without it.
  if(nodblbuf && RenvoRioApp.theApp.asyncj)
  {
   graphics=null;
   glcmds.graphics=null;
  }
  // A set paintx skips one GL render and paint signal and is cleared here, though the overlay is
  // still drawn.
  if(!paintx)
  {
   if(null!=wgl_gl)
   {
    wgl_gl.MakeCurrent();
    // The viewport tracks the current widget size on every paint, so handlers need not set it
    // after a resize.
    wgl_gl.SetViewport(0,0,widget.Width,widget.Height);
   }
   else if(null!=glx_gl)
   {
    glx_gl.MakeCurrent();
    glx_gl.SetViewport(0,0,widget.Width,widget.Height);
   }
   else if(null!=egl_gl)
   {
    egl_gl.MakeCurrent();
    egl_gl.SetViewport(0,0,widget.Width,widget.Height);
   }
   RenvoRioApp.theApp.theWd.gltarget=1;
   RenvoRioApp.theApp.theWd.opengl=this;
   cevent="paint";
   // The paint event is signalled while the context is current, so GL calls made by handlers land
   // in this view before the swap.
   pform.signalevent(this);
   if(null!=wgl_gl)
   {
    wgl_gl.SwapBuffers();
    wgl_gl.MakeNonCurrent();
   }
   else if(null!=glx_gl)
   {
    glx_gl.SwapBuffers();
    glx_gl.MakeNonCurrent();
   }
   else if(null!=egl_gl)
   {
    egl_gl.SwapBuffers();
    egl_gl.MakeNonCurrent();
   }
  }
  else paintx=false;
  // The overlay is drawn after the swap, so it sits on top of the freshly presented frame.
  mousecapture(g);
  if(nodblbuf)
  {
   graphics=null;
   glcmds.graphics=null;
  }
 }

 void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
 {
  mousedown=false;
  MouseEvents(sender,e,"up");
  // Every capture redraw creates a temporary Graphics and disposes it once the overlay is drawn.
  if(0!=capture && widget!=null && !pform.closed)
  {
   System.Drawing.Graphics g=widget.CreateGraphics();
   mousecapture(g);
   g.Dispose();
  }
 }

 void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
 {
  MouseEvents(sender,e,"move");
  // A drag endpoint is tracked only while a button is held.
  if(mousedown)
  {
   capxy1=e.Location;
   if(0!=capture && widget!=null && !pform.closed)
   {
    System.Drawing.Graphics g=widget.CreateGraphics();
    mousecapture(g);
    g.Dispose();
   }
  }
 }

 void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
 {
  MouseEvents(sender,e,"down");
  // The anchor is recorded only on the first press, so pressing a second button during a drag
  // keeps the original start point.
  if(!mousedown)capxy0=e.Location;
  mousedown=true;
  capxy1=e.Location;
  if(0!=capture && widget!=null && !pform.closed)
  {
   System.Drawing.Graphics g=widget.CreateGraphics();
   mousecapture(g);
   g.Dispose();
  }
 }

 void OnMouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
 {
  MouseEvents(sender,e,"dbl");
 }

 void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
 {
  MouseEvents(sender,e,"wheel");
 }

 void MouseEvents(object sender, System.Windows.Forms.MouseEventArgs e,string type)
 {
  JGLView w=(JGLView)widget;
  // Moves do not retarget GL, so motion over one view does not steal the target from another.
  if(type!="move")
  {
   RenvoRioApp.theApp.theWd.gltarget=1;
   RenvoRioApp.theApp.theWd.opengl=this;
  }
  string l="unknown";
  switch(e.Button)
  {
   case MouseButtons.Left: l="l";break;
   case MouseButtons.Middle: l="m";break;
   case MouseButtons.Right: l="r";break;
   case MouseButtons.XButton1: l="x1";break;
   case MouseButtons.XButton2: l="x2";break;
  }
  if(type=="move")cevent="mmove";
  else if(type=="wheel")cevent="mwheel";
  else cevent="mb"+l+type;
  // One wheel notch of 120 gives 1 and -240 gives -2. Integer division truncates, so a partial
  // delta of 60 gives 0.
  int delta=e.Delta/120;
  // The fields are x, y, width, height, left, middle, ctrl, shift, right, two zeros and the wheel
  // delta. For example, a left press at (10,20) in a 300x200 view with no modifiers gives "10 20
  // 300 200 1 0 0 0 0 0 0 0".
  sysdata=
   e.Location.X + " " + e.Location.Y + " "+
   w.Width + " " + w.Height + " "+
   ( l=="l"?"1":"0") + " "+
   ( l=="m"?"1":"0") + " "+
   ((Control.ModifierKeys&Keys.Control)!=0?"1":"0")+ " "+
   ((Control.ModifierKeys&Keys.Shift)!=0?"1":"0")+ " "+
   ( l=="r"?"1":"0") + " 0 0 "+ Util.i2s(delta);
  pform.signalevent(this);
 }

 void OnGotFocus(object sender,EventArgs e)
 {
  cevent="focus";
  sysdata="";
  pform.signalevent(this);
 }

 void OnLostFocus(object sender,EventArgs e)
 {
  cevent="focuslost";
  sysdata="";
  pform.signalevent(this);
 }

 //detect events that should NOT be ignored and set IsInputKey true
 //https://msdn.microsoft.com/library/system.windows.forms.control.previewkeydown.aspx
 void OnPreviewKeyDown(object sender,PreviewKeyDownEventArgs e)
 {
  switch(e.KeyCode)
  {
   case Keys.Tab:
   case Keys.Return:
   case Keys.Left:
   case Keys.Up:
   case Keys.Right:
   case Keys.Down:
    e.IsInputKey=true;
    break;
  }
 }

 void OnKeyPress(object sender, KeyPressEventArgs e)
 {
  JGLView w=(JGLView)widget;
  char c=e.KeyChar;
  sysdata=System.Convert.ToString(c);
  // Marking the key press handled keeps the typed character from any further default processing.
  e.Handled=true;
  cevent="char";
  pform.signalevent(this);
 }

 void OnKeyDown(object sender, KeyEventArgs e)
 {
  JGLView w=(JGLView)widget;
  Keys code=e.KeyCode;
  // F2 through F24 return without signalling a char event.
  if(Keys.F1<code && code<=Keys.F24)return;
  int ch=Wd.translateKey(code);
  if(ch==-1)return;
  e.Handled=true;
  // SuppressKeyPress stops KeyPress from also firing for this key, so a translated key yields one
  // char event and not two.
  e.SuppressKeyPress=true;
  sysdata=System.Convert.ToString((char)ch);
  cevent="char";
  pform.signalevent(this);
 }

 void mousecapture(System.Drawing.Graphics g)
 {
  JGLView w=(JGLView)widget;
  if(bitmap!=null)
  {
   g.DrawImage(bitmap,0,0);
  }
  if(0!=caret.Width&&0!=caret.Height)
  {
   g.FillRectangle(Brushes.Black,caret);
  }
  switch(capture)
  {
   case 2: //line
    g.DrawLine(Pens.Black,capxy0.X,capxy0.Y,capxy1.X,capxy1.Y);
    break;
   case 3: //box
    // Min and Abs give a non-negative size in any drag direction. Dragging from (50,40) to (20,10)
    // draws a 30x30 box at (20,10).
    g.DrawRectangle(Pens.Black,
     Math.Min(capxy0.X,capxy1.X),Math.Min(capxy0.Y,capxy1.Y),
     Math.Abs(capxy1.X-capxy0.X),Math.Abs(capxy1.Y-capxy0.Y));
    break;
   case 4: //oval
    g.DrawEllipse(Pens.Black,
     Math.Min(capxy0.X,capxy1.X),Math.Min(capxy0.Y,capxy1.Y),
     Math.Abs(capxy1.X-capxy0.X),Math.Abs(capxy1.Y-capxy0.Y));
    break;
   case 5: //hline
    g.DrawLine(Pens.Black,0,capxy1.Y,w.Width,capxy1.Y);
    break;
   case 6: //vline
    g.DrawLine(Pens.Black,capxy1.X,0,capxy1.X,w.Height);
    break;
   case 7://rect
    // Dragging from (10,10) to (30,15) gives an offset of (20,5), which draws a rectangle at
    // (0,0,50,50) at (20,5).
    difx=capxy1.X-capxy0.X;
    dify=capxy1.Y-capxy0.Y;
    foreach(Rectangle r in caprect)
    {
     g.DrawRectangle(Pens.Black,difx+ r.X,dify + r.Y,r.Width,r.Height);
    }
    break;
   case 8://rectsize
    // With the same (20,5) offset, a rectangle at (0,0,50,50) is drawn as 70x55 with its origin
    // fixed.
    difx=capxy1.X-capxy0.X;
    dify=capxy1.Y-capxy0.Y;
    foreach(Rectangle r in caprect)
    {
     g.DrawRectangle(Pens.Black,r.X,r.Y,difx+ r.Width,dify+r.Height);
    }
    break;
   case 10: //crosshair
    g.DrawLine(Pens.Black,0,capxy1.Y,w.Width,capxy1.Y);
    g.DrawLine(Pens.Black,capxy1.X,0,capxy1.X,w.Height);
    break;
  }
 }
}

////////////////////////////////////////////////////////
[System.ComponentModel.DesignerCategory("Code")]
class JStaticBox: Child
{
 public JStaticBox(string n,string s,JForm f,Pane p):base(n,s,f,p)
 {
  type="staticbox";
  Panel w=new Panel();
  if(RenvoRioApp.theApp.theWd.fontdef!=null)w.Font=RenvoRioApp.theApp.theWd.fontdef.font;
  widget=w;
  // The caption is the child's name, not a value taken from the options.
  string title=n;
  string [] a=Cmd.qsplit(s);
  // Options may be written with or without the "ss_" prefix, because the options and the allowed
  // list are both stripped before validation.
  a=Util.strip(a,"ss_");
  if(RenvoRioApp.theApp.theWd.invalidopt(n,a,""+Util.strip(Wd.ss_style,"ss_")))return;
  childStyle(a);
  w.Text=title;
  w.Click += 
  delegate(System.Object source, System.EventArgs e)
  {
   cevent="button";
   pform.signalevent(this);
  };
 }

 public override void Dispose()
 {
  if(!disposed)
  {
   disposed=true;
   ((System.Windows.Forms.Panel)widget).Dispose();
  }
 }

 public override byte[] get(string p,string v)
 {
  Panel w=(Panel)widget;
  using (MemoryStream s=new MemoryStream())
  {
   using (StreamWriter tw = new StreamWriter(s))
   {
    if(p=="property")
    {
     // The "property" reply lists this control's names first and then appends the base class list.
     tw.Write("caption\ntext\n");
     tw.Write(Util.ba2s(base.get(p,v)));
    }
    else if(p=="caption" || p=="text")
    {
     tw.Write(w.Text);
    }
    else tw.Write(Util.ba2s(base.get(p,v)));
    // Closing flushes the writer into the memory stream; ToArray still works on a closed
    // MemoryStream.
    tw.Close();
   }
   return s.ToArray();
  }
 }
 public override void set(string p,string v)
 {
  Panel w=(Panel)widget;
  if(p=="caption" || p=="text") w.Text=Util.remquotes(v);
  else base.set(p,v);
 }
}

[System.ComponentModel.DesignerCategory("Code")]
class JProgressBar : Child
{
 bool Vertical;
 public JProgressBar(string n,string s,JForm f,Pane p):base(n,s,f,p)
 {
  type="progressbar";
  string [] a=Cmd.qsplit(s);
  if(RenvoRioApp.theApp.theWd.invalidopt(n,a,"v"))return;
  childStyle(a);
  int k=0;
  ProgressBar w;
  // "v" is recognised only as the first item. It must come before the numbers, which are read in
  // the order minimum, maximum, value.
  if(k<a.Length && a[k]=="v")
  {
   k++;
   w=new VerticalProgressBar();
   Vertical=true;
  }
  else w=new ProgressBar();
  if(RenvoRioApp.theApp.theWd.fontdef!=null)w.Font=RenvoRioApp.theApp.theWd.fontdef.font;
  w.Minimum=0;
  w.Maximum=100;
  widget=w;
  // For example, "v 10 50 20" builds a vertical bar with range 10 to 50 and value 20, and with no
  // numbers the range stays 0 to 100.
  if(k<a.Length && Util.isNumber(a[k]))
  {
   w.Minimum=Util.c_strtoi(a[k]);
   k++;
  }
  if(k<a.Length && Util.isNumber(a[k]))
  {
   w.Maximum=Util.c_strtoi(a[k]);
   k++;
  }
  if(k<a.Length && Util.isNumber(a[k]))
  {
   // The initial value is clamped into the range, so 150 against a maximum of 100 becomes 100.
   w.Value=Math.Min(w.Maximum,Math.Max(w.Minimum,Util.c_strtoi(a[k])));
   k++;
  }
 }

 public override void Dispose()
 {
  if(!disposed)
  {
   disposed=true;
   if(Vertical)((VerticalProgressBar)widget).Dispose();
   else ((System.Windows.Forms.ProgressBar)widget).Dispose();
  }
 }

 public override byte[] get(string p,string v)
 {
  ProgressBar w=(ProgressBar)widget;
  using (MemoryStream s=new MemoryStream())
  {
   using (StreamWriter tw = new StreamWriter(s))
   {
    if(p=="property")
    {
     tw.Write("max\npos\nvalue\n");
     tw.Write(Util.ba2s(base.get(p,v)));
    }
    else if(p=="max")
    {
     tw.Write(Util.i2s(w.Maximum));
    }
    else if(p=="pos" || p=="value")
    {
     tw.Write(Util.i2s(w.Value));
    }
    else tw.Write(Util.ba2s(base.get(p,v)));
    tw.Close();
   }
   return s.ToArray();
  }
 }
 public override void set(string p,string v)
 {
  ProgressBar w=(ProgressBar)widget;
  string socket=p;
  string[] val=Cmd.qsplit(v);
  // An empty value is passed to the base class unchanged.
  if(val.Length==0)
  {
   base.set(p,v);
   return;
  }
  // Each bound is clamped against the other, so a new maximum below the current minimum is raised
  // to the minimum.
  if(socket=="max")
   w.Maximum=Math.Max(w.Minimum,Util.c_strtoi(val[0]));
  else if(socket=="min")
   w.Minimum=Math.Min(w.Maximum,Util.c_strtoi(val[0]));
  else if(socket=="pos" || socket=="value")
   w.Value=Math.Min(w.Maximum,Math.Max(w.Minimum,Util.c_strtoi(val[0])));
  else base.set(p,v);
 }

 public override byte[] state()
 {
  ProgressBar w=(ProgressBar)widget;
  using (MemoryStream s=new MemoryStream())
  {
   using (StreamWriter tw = new StreamWriter(s))
   {
    // State reports only the current value, paired with the child id.
    tw.Write(Util.spair(id,Util.i2s(w.Value)));
    tw.Close();
   }
   return s.ToArray();
  }
 }
}

[System.ComponentModel.DesignerCategory("Code")]
class JRadioButton: Child
{
 string iconFile="";             // icon file
 public int GroupIndex=-1;       // radio group id
 public JRadioButton(string n,string s,JForm f,Pane p):base(n,s,f,p)
 {
  type="radiobutton";
  RadioButton w=new RadioButton();
  if(RenvoRioApp.theApp.theWd.fontdef!=null)w.Font=RenvoRioApp.theApp.theWd.fontdef.font;
  w.Checked=false;
  // With AutoCheck off, the click handler alone decides the checked state.
  w.AutoCheck=false;
  widget=w;
  string title=n;
  string [] a=Cmd.qsplit(s);
  a=Util.strip(a,"bs_");
  if(RenvoRioApp.theApp.theWd.invalidopt(n,a,"left "+Util.strip(Wd.bs_style,"bs_")))
    return;
  childStyle(a);
  if(Util.sacontains(a,"left")||Util.sacontains(a,"lefttext"))w.CheckAlign=ContentAlignment.MiddleLeft;
  w.Text=title;
  iconFile="";
  if(Util.sacontains(a,"group"))
  {
   // The first "group" button on a pane allocates a new index from the form's counter. If the
   // form's last added child is a radio button made just before, it is pulled into the same group.
   if(-1==ppane.buttongroup)
   {
    ppane.buttongroup=pform.nextGroupIndex++;
    if(ppane.lasttype=="radiobutton")
    {
     Child q=pform.children.Last();
     ((JRadioButton)q).GroupIndex=ppane.buttongroup;
     q.grouped=true;
    }
   }
   GroupIndex=ppane.buttongroup;
   grouped=true;
  }
  else
  {
   grouped=false;
   // A button without "group" resets the pane's group, so a later "group" button starts a fresh
   // index.
   ppane.buttongroup=-1;
  }
  w.Click += 
  delegate(System.Object sender, System.EventArgs e)
  {
   bool r=((System.Windows.Forms.RadioButton)widget).Checked;
   // On Mono the read state is inverted before use.
   if(RenvoRioApp.isMono)r=!r;
   if(!r)
   {
    foreach(Child c in pform.children)
    {
     // Every radio button on the form with the same GroupIndex is cleared. Ungrouped buttons all
     // keep -1, so they clear one another too.
     if(c.type=="radiobutton" && ((JRadioButton)c).GroupIndex==GroupIndex)
      ((System.Windows.Forms.RadioButton)(c.widget)).Checked=false;
    }
    ((System.Windows.Forms.RadioButton)widget).Checked=true;
   }
   // Grouped buttons signal only while checked, and ungrouped ones signal on every click.
   if(grouped && !((System.Windows.Forms.RadioButton)widget).Checked)return;
   cevent="button";
   pform.signalevent(this);
  };
 }

 public override void Dispose()
 {
  if(!disposed)
  {
   disposed=true;
   // The icon image belongs to this control and is released along with the widget.
   if(((System.Windows.Forms.RadioButton)widget).BackgroundImage!=null)
    ((System.Windows.Forms.RadioButton)widget).BackgroundImage.Dispose();
   ((System.Windows.Forms.RadioButton)widget).Dispose();
  }
 }

 public override byte[] get(string p,string v)
 {
  RadioButton w=(RadioButton)widget;
  using (MemoryStream s=new MemoryStream())
  {
   using (StreamWriter tw = new StreamWriter(s))
   {
    if(p=="property")
    {
     tw.Write("caption\nicon\ntext\nvalue\n");
     tw.Write(Util.ba2s(base.get(p,v)));
    }
    else if(p=="caption" || p=="text")
    {
     tw.Write(w.Text);
    }
    else if(p=="icon")
    {
     tw.Write(iconFile);
    }
    else if(p=="value")
    {
     tw.Write(w.Checked?"1":"0");
    }
    else tw.Write(Util.ba2s(base.get(p,v)));
    tw.Close();
   }
   return s.ToArray();
  }
 }

 public override void set(string p,string v)
 {
  RadioButton w=(RadioButton)widget;
  if(p=="caption" || p=="text")
  {
   w.Text=Util.remquotes(v);
  }
  else if(p=="icon")
  {
   iconFile=Util.remquotes(v).Trim();
   try
   {
    Image im;
    // Copying into a new Bitmap lets the temporary file-backed bitmap be disposed straight away,
    // so the file is not held open.
    using (Bitmap bm=new Bitmap(iconFile))
    {
     im=new Bitmap(bm);
    }
    Image old=w.BackgroundImage;
    w.BackgroundImage=im;
    // The old image is disposed only after the new one is assigned, so the widget never points at
    // a disposed image.
    if(old!=null)old.Dispose();
   }
   catch (Exception)
   {
    RenvoRioApp.theApp.theWd.error("set: icon interface error "+v);
   }
  }
  else if(p=="value")
  {
   // A value other than "0" clears the same group, then checks this button; "0" unchecks it.
   bool b=v!="0";
   // Setting a non-zero value on an already checked button changes nothing.
   if(b && !w.Checked)
   {
    foreach(Child c in pform.children)
    {
     if(c.type=="radiobutton" && ((JRadioButton)c).GroupIndex==GroupIndex)
      ((System.Windows.Forms.RadioButton)(c.widget)).Checked=false;
    }
    w.Checked=true;
    return;
   }
   if(!b)w.Checked=false;
  }
  else base.set(p,v);
 }

 public override byte[] state()
 {
  RadioButton w=(RadioButton)widget;
  using (MemoryStream s=new MemoryStream())
  {
   using (StreamWriter tw = new StreamWriter(s))
   {
    // State reports "1" when checked and "0" otherwise, paired with the child id.
    tw.Write(Util.spair(id,w.Checked?"1":"0"));
    tw.Close();
   }
   return s.ToArray();
  }
 }
}

}//namespace
