/*
 * Wraps a Windows Forms MaskedTextBox as the "editmask" child of a form. The constructor reads the
 * style string, applies alignment, password and read-only options, and hooks the key and focus
 * handlers. Return and the vertical navigation keys are swallowed and passed to the form through
 * signalevent, with cevent and sysdata set first. get and set handle named properties by string
 * and fall back to the base class for any other name. state reports the text, mask and selection
 * as id-keyed pairs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;

namespace J.Net {

[DesignerCategory("Code")]
internal class JEditMask: Child {
      /// <summary>
      /// When on, set through the focusselect property, the whole text is selected each time the
      /// box gains focus.
      /// </summary>
      private bool focusSelect;

      /// <summary>
      /// The disposed flag makes repeated calls do nothing, so the widget is disposed only once.
      /// </summary>
      public override void Dispose() {
          if (!this.disposed) {
              this.disposed = true;
              MaskedTextBox maskEdit = (MaskedTextBox)widget;
              maskEdit.Dispose();
          }
      }
      public JEditMask(string n, string s, JForm f, Pane p)
          : base(n, s, f, p)
      {
        type = "editmask";

        MaskedTextBox e = new MaskedTextBox();
        if(RenvoRioApp.theApp.theWd.fontdef!=null)
            e.Font = RenvoRioApp.theApp.theWd.fontdef.font;
        e.Multiline = false;

        widget = e;

        string[] a = Cmd.qsplit(s);

        // ::IMPLEMENTATION:: we strip the "es_" on all options, even those which are tied to the more primitive properties
        a = Util.strip(a, "es_");

        // Construction stops here on an invalid option, after widget has already been assigned.
        if(RenvoRioApp.theApp.theWd.invalidopt(n, a, "left center "+Util.strip(Wd.es_style,"es_"))) return;

        // Counts the alignment options given. For example "left right" gives 2 and is rejected as
        // a conflict.
        int c = 0;
        if (Util.sacontains(a,"left")) ++c;
        if (Util.sacontains(a, "right")) ++c;
        if (Util.sacontains(a, "center")) ++c;
        if (1 < c) {
            RenvoRioApp.theApp.theWd.error("conflicting child style: " + n + " " + Util.sajoinstr(a, " "));
            return;
        }

        childStyle(a);

        if (Util.sacontains(a,"password"))
            e.PasswordChar = '*';

        if (Util.sacontains(a,"readonly"))
            this.setreadonly(true);

        if (Util.sacontains(a,"left"))
            e.TextAlign = HorizontalAlignment.Left;
        else if (Util.sacontains(a, "right"))
            e.TextAlign = HorizontalAlignment.Right;
        else if (Util.sacontains(a, "center"))
            e.TextAlign = HorizontalAlignment.Center;

        e.KeyDown += new KeyEventHandler(this.OnKeyDown);
        // PreviewKeyDown must be wired so that Return and the arrow keys reach OnKeyDown.
        e.PreviewKeyDown += new PreviewKeyDownEventHandler(this.OnPreviewKeyDown);
        e.GotFocus += new System.EventHandler(this.OnGotFocus);
      }
      void OnGotFocus(object sender, System.EventArgs e) {
          MaskedTextBox nw = ((MaskedTextBox)widget);
          if (this.focusSelect)
              nw.SelectAll();
      }
      /// <summary>
      /// Marking these keys as input keys keeps the form from using them to move focus, so
      /// OnKeyDown receives them.
      /// </summary>
      private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
          switch (e.KeyCode) {
              case Keys.Return:
              case Keys.Left: 
              case Keys.Up: 
              case Keys.Right: 
              case Keys.Down: 
                  e.IsInputKey=true;
                  return;
          }
      }

      private void OnKeyDown(object sender, KeyEventArgs e) {
          MaskedTextBox nw = ((MaskedTextBox)widget);
          Keys k = e.KeyCode;

          switch(k) {
              case Keys.Return:
              case Keys.Up: 
              case Keys.Down: 
              case Keys.PageUp:
              case Keys.PageDown:
                  // Only plain presses are forwarded. With Ctrl or Shift held, the key falls
                  // through to the control's normal handling.
                  if(!e.Control && !e.Shift) {
                      e.Handled= true;
                      e.SuppressKeyPress=true;
                      // Return raises a "button" event with empty data. The other keys raise a
                      // "char" event whose data is the translated key code as a one-character
                      // string.
                      if(k == Keys.Return)
                      {
                        cevent = "button";
                        sysdata = "";
                      }
                      else
                      {
                        int n = Wd.translateKey(k);
                        sysdata = Convert.ToString((char)n);
                        cevent = "char";
                      }
                      // cevent and sysdata must be set before this call, because the form receives
                      // this child as the event source.
                      pform.signalevent(this);
                  }
                  break;
          }
      }

      public override byte[] get(string p, string v) {
          MaskedTextBox e = ((MaskedTextBox)widget);
          using (MemoryStream t = new MemoryStream()) {
              using (StreamWriter o = new StreamWriter(t)) {
// Lists this class's property names, one per line, followed by the base class list.
if (p == "property") {
    o.Write("alignment\nfocusselect\nlimit\nmask\nselect\ntext\n");
    o.Write(Util.ba2s(base.get(p, v)));
} else
if (p == "alignment") {
    if (e.TextAlign == HorizontalAlignment.Right)
        o.Write("right");
    else 
        if(e.TextAlign == HorizontalAlignment.Center)
            o.Write("center");
        else
            o.Write("left");   // HorizontalAlignment.Left
} else
if (p == "focusselect")
    o.Write(Util.i2s(this.focusSelect ? 1 : 0));
else
if (p == "limit")
    o.Write(Util.i2s(e.MaxLength));
else
if (p == "mask")
    o.Write(e.Mask);
else
if (p == "text")
    o.Write(e.Text);
else
if (p == "select")
{
    // The selection is reported as start and end, not start and length. For example, start 2 with
    // length 3 gives "2 5".
    int n = e.SelectionStart;
    int m = e.SelectionLength+n;
    o.Write(Util.i2s(n)+" "+Util.i2s(m));
} else 
    o.Write(Util.ba2s(base.get(p, v))); 

// Closing the writer flushes it into the stream, and ToArray still works on the closed
// MemoryStream.
o.Close(); 
return t.ToArray(); 

}}}

      public override void set(string p, string v) {
          MaskedTextBox nw = ((MaskedTextBox)widget);
          string[] a = Cmd.qsplit(v);
          int i, j;

if (p == "text" || p == "value") { nw.Text = Util.remquotes(v); return; } else

if (p == "cursorposition")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set cursorposition requires 1 number: " + id + " " + p); return; }
    i = Util.c_strtoi(a[0]);
    // The position is clamped to the text. For example, 9 on a 4-character text becomes 4, and -2
    // becomes 0.
    i = Math.Max(0, Math.Min(i, nw.Text.Length));
    nw.SelectionStart = i;
} else 
if (p == "focusselect") this.focusSelect = Util.remquotes(v) != "0"; else
if (p == "limit")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set limit requires 1 number: " + id + " " + p); return; }
    nw.MaxLength = Util.c_strtoi(a[0]);
} else
if (p == "mask") nw.Mask = Util.remquotes(v); else
if (p == "readonly") this.setreadonly(Util.remquotes(v) != "0"); else
if (p == "select")
{
    // With no arguments the whole text is selected. One argument gives an empty selection at that
    // position, and two give a start and an end.
    if(a.Length == 0) { nw.SelectAll(); return; }
    i = j = Util.c_strtoi(a[0]);
    if(a.Length>1) j = Util.c_strtoi(a[1]);
    // An end before the start gives a negative length, which the control rejects with an
    // exception. That exception is reported as an error here.
    try
    {
        nw.SelectionStart=i;
        nw.SelectionLength=j-i;
    }
    catch (Exception)
    {
        RenvoRioApp.theApp.theWd.error("set select argument exception: " + id + " " + p);
    }
} else
if (p == "alignment")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set alignment requires 1 argument: " + id + " " + p); return; }

    if(a[0]=="left")        nw.TextAlign = HorizontalAlignment.Left; else
    if(a[0]=="right")       nw.TextAlign = HorizontalAlignment.Right; else
    if(a[0]=="center")      nw.TextAlign = HorizontalAlignment.Center; else
    RenvoRioApp.theApp.theWd.error("set alignment requires left, right or center: " + id + " " + p);
} else base.set(p, v); }

      private void setreadonly(bool d) {
          MaskedTextBox nw = ((MaskedTextBox)widget);
          nw.ReadOnly = d;
      }

      public override byte[] state() {
          MaskedTextBox nw = ((MaskedTextBox)widget);
          using (MemoryStream g = new MemoryStream()) {
              using (StreamWriter f = new StreamWriter(g)) {
                  // The selection is stored as start and end, matching the select property of get.
                  int s = 0, e = 0;
                  {
                      s = nw.SelectionStart;
                      e = nw.SelectionLength + s;
                  }

                  // Three pairs are written: the text under the bare id, then the mask and the
                  // selection under suffixed ids.
                  f.Write(Util.spair(id, nw.Text));
                  f.Write(Util.spair(id+ "_mask", nw.Mask));
                  f.Write(Util.spair(id + "_select", Util.i2s(s)+" "+Util.i2s(e)));

                  f.Close(); return g.ToArray();
              }
          }
      }
    }
}
