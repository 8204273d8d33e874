namespace J.Net
{
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

// The gl commands of an opengl child. They draw on the 2D layer, graphics (on bitmap, or on the
// paint's Graphics without a double buffer), which JOpengl shows over the GL frame.
[System.ComponentModel.DesignerCategory("Code")]
class Glcmds
{
 // Commands (number, integers, text) kept while there is no Graphics, in order.
 public class Buffer : List<Tuple<int,int[],string>> {public int Length{get{return Count;}}}
 public System.Drawing.Graphics graphics;
 public Bitmap bitmap;
 public Buffer sbuf=new Buffer();
 JOpengl jo;
 Color rgb,textcolor;
 Pen pen;
 SolidBrush brush;
 JFont jfont;
 Font font;
 Point textxy;

 public Glcmds(JOpengl o){jo=o;}

 public void Dispose()
 {
  sbuf.Clear();
  setpen(null);
  setbrush(null);
  setfont(null);
 }

 // Drawing commands given while graphics is null run here, at the next paint, on its Graphics.
 public void commitsbuf()
 {
  if(graphics==null)return;
  Tuple<int,int[],string>[] b=sbuf.ToArray();
  sbuf.Clear();
  foreach(Tuple<int,int[],string> c in b)run(c.Item1,c.Item2,c.Item3);
 }

 // Clears the layer to transparent, drops kept commands, and resets colour (black), pen (black,
 // 1), brush (none), font (the widget's), text colour (black) and text position (0 0).
 public void glclear2(bool repaint)
 {
  sbuf.Clear();
  if(graphics!=null)graphics.Clear(Color.Transparent);
  rgb=textcolor=Color.Black;
  setpen(new Pen(rgb));
  setbrush(null);
  setfont(null);
  textxy=Point.Empty;
  if(repaint)paint();
 }

 // t: command number; a: integers, or null when the argument is text s. Returns 0, -1 with
 // Wd.iresult set, or 1 after Wd.glerror.
 public int glcmd(int t,int[] a,string s)
 {
  string n;
  int lo=0,hi=int.MaxValue,step=1;
  bool keep=true,text=false;
  switch(t)
  {
   case 2004: n="glbrush";break;
   case 2005: n="glbrushnull";break;
   case 2007: n="glclear";keep=false;break;
   case 2008: n="glellipse";lo=step=4;break;
   case 2012: n="glfont";text=true;break;
   case 2015: n="gllines";lo=4;step=2;break;
   case 2020: n="glpaint";keep=false;break;
   case 2021: n="glpaintx";keep=false;break;
   case 2022: n="glpen";lo=1;hi=2;break;
   case 2024: n="glpixel";lo=step=2;break;
   case 2029: n="glpolygon";lo=6;step=2;break;
   case 2031: n="glrect";lo=step=4;break;
   case 2032: n="glrgb";lo=hi=3;break;
   case 2038: n="gltext";text=true;break;
   case 2040: n="gltextcolor";break;
   case 2056: n="gltextxy";lo=hi=2;break;
   case 2059: n="glqwh";keep=false;break;
   case 2062: n="glcapture";lo=hi=1;keep=false;break;
   case 2065: n="glcaret";lo=hi=4;keep=false;break;
   case 2070: n="glnodblbuf";lo=hi=1;keep=false;break;
   default: return err(t,"gl command not supported: "+t);
  }
  if(text)
  {
   if(s==null)s=new string(Array.ConvertAll(a??new int[0],x=>(char)x));
   if(t==2012)
   {
    JFont f=new JFont(s);
    if(f.error)return err(t,n+": bad font: "+s);
    if(f.font!=null)f.font.Dispose();
   }
  }
  else
  {
   if(a==null&&null==(a=numbers(s)))return err(t,n+": bad argument: "+s);
   if(a.Length<lo||a.Length>hi||0!=a.Length%step)return err(t,n+": bad argument count");
  }
  if(keep&&graphics==null)
  {
   sbuf.Add(Tuple.Create(t,a,s));
   return 0;
  }
  return run(t,a,s);
 }

 int run(int t,int[] a,string s)
 {
  System.Drawing.Graphics g=graphics;
  int i;
  switch(t)
  {
   case 2004: setbrush(new SolidBrush(rgb));break;
   case 2005: setbrush(null);break;
   case 2007: glclear2(false);break;
   case 2008:
    for(i=0;i<a.Length;i+=4)
    {
     if(brush!=null)g.FillEllipse(brush,a[i],a[i+1],a[i+2],a[i+3]);
     if(pen!=null)g.DrawEllipse(pen,a[i],a[i+1],a[i+2]-1,a[i+3]-1);
    }
    break;
   case 2012: setfont(new JFont(s));break;
   case 2015: if(pen!=null)g.DrawLines(pen,points(a));break;
   case 2020: paint();break;
   case 2021: jo.paintx=true;paint();break;
   case 2022:
    // Styles as the Windows pen styles: 0 solid 1 dash 2 dot 3 dashdot 4 dashdotdot, 5 none.
    i=a.Length>1?a[1]:0;
    setpen(i==5?null:new Pen(rgb,Math.Max(1,a[0])));
    if(pen!=null&&0<i&&i<5)pen.DashStyle=(DashStyle)i;
    break;
   case 2024:
    using(SolidBrush b=new SolidBrush(rgb))for(i=0;i<a.Length;i+=2)g.FillRectangle(b,a[i],a[i+1],1,1);
    break;
   case 2029:
    Point[] p=points(a);
    if(brush!=null)g.FillPolygon(brush,p);
    if(pen!=null)g.DrawPolygon(pen,p);
    break;
   case 2031:
    // A w by h rectangle covers w by h pixels, outline included.
    for(i=0;i<a.Length;i+=4)
    {
     if(brush!=null)g.FillRectangle(brush,a[i],a[i+1],a[i+2],a[i+3]);
     if(pen!=null)g.DrawRectangle(pen,a[i],a[i+1],a[i+2]-1,a[i+3]-1);
    }
    break;
   case 2032: rgb=Color.FromArgb(byt(a[0]),byt(a[1]),byt(a[2]));break;
   case 2038: using(SolidBrush b=new SolidBrush(textcolor))g.DrawString(s,font,b,textxy);break;
   case 2040: textcolor=rgb;break;
   case 2056: textxy=new Point(a[0],a[1]);break;
   case 2059:
    RenvoRioApp.theApp.theWd.iresult=new int[]{jo.widget.Width,jo.widget.Height};
    return -1;
   case 2062: jo.capture=a[0];break;
   case 2065: jo.caret=new Rectangle(a[0],a[1],a[2],a[3]);break;
   case 2070: nodblbuf(a[0]!=0);break;
  }
  return 0;
 }

 // Without a double buffer the layer bitmap goes (drawing then reaches only the paint's Graphics);
 // back on, a new transparent one is made at the widget's size, 128 pixels spare as OnResize does.
 void nodblbuf(bool b)
 {
  if(b==jo.nodblbuf)return;
  jo.nodblbuf=b;
  if(b)
  {
   // Still false before, so jo.graphics is the bitmap's, never a paint's.
   if(jo.graphics!=null)jo.graphics.Dispose();
   if(jo.bitmap!=null)jo.bitmap.Dispose();
   jo.graphics=null;
   jo.bitmap=null;
  }
  else
  {
   jo.bitmap=new Bitmap(jo.widget.Width+128,jo.widget.Height+128,PixelFormat.Format32bppArgb);
   jo.graphics=System.Drawing.Graphics.FromImage(jo.bitmap);
   jo.graphics.Clear(Color.Transparent);
  }
  graphics=jo.graphics;
  bitmap=jo.bitmap;
 }

 // Inside a paint the layer is shown when the paint ends, and invalidating would paint again.
 void paint(){if(jo.widget!=null&&!jo.nopaintevent)jo.widget.Invalidate();}

 void setpen(Pen p){if(pen!=null)pen.Dispose();pen=p;}
 void setbrush(SolidBrush b){if(brush!=null)brush.Dispose();brush=b;}
 // The layer owns the fonts glfont makes; none gives the widget's font.
 void setfont(JFont f)
 {
  if(jfont!=null&&jfont.font!=null)jfont.font.Dispose();
  jfont=f;
  font=f!=null?f.font:jo.widget!=null?jo.widget.Font:System.Windows.Forms.Control.DefaultFont;
 }
 static int byt(int v){return Math.Max(0,Math.Min(255,v));}
 static int err(int t,string m){RenvoRioApp.theApp.theWd.glerror(t,m);return 1;}

 static Point[] points(int[] a)
 {
  Point[] p=new Point[a.Length/2];
  for(int i=0;i<p.Length;i++)p[i]=new Point(a[2*i],a[2*i+1]);
  return p;
 }

 // Integers written as text ("_" for minus); null when a word is not one.
 static int[] numbers(string s)
 {
  string[] w=(s??"").Split(new char[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
  int[] r=new int[w.Length];
  for(int i=0;i<w.Length;i++)if(!int.TryParse(w[i].Replace('_','-'),out r[i]))return null;
  return r;
 }
}

}//namespace
