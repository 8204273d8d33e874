/*
 * Provides the "editnum" child, a numeric text box built on ParsableTextBox<double> that parses
 * with double.TryParse and keeps its text at a fixed number of decimals. Key handling has two
 * modes, tracked by NowInput. Outside input mode, the first digit or minus clears the old value,
 * while Insert starts editing without clearing. Inside input mode, only number keys pass.
 * adjustprecision reformats the text on Return, on validation, on focus loss and when the value is
 * set. Grouping commas are shown only while the box is unfocused. get, set and state exchange
 * values with minus written as underscore and commas removed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;

namespace J.Net {

[DesignerCategory("Code")]
internal class JEditNum: Child {
      private bool focusSelect;
      /// <summary>
      /// When on, commas are added while the box lacks focus and removed when it gains focus.
      /// </summary>
      private bool GroupSep;
      /// <summary>
      /// Set on focus gain and cleared on focus loss, so formatting code can tell whether to show
      /// separators.
      /// </summary>
      private bool InFocus;

      /// <summary>
      /// The number of decimals used by adjustprecision. The default of 2 matches the initial
      /// "0.00".
      /// </summary>
      private int Precision = 2;
      /// <summary>
      /// True while the user is typing a value. False means the next digit replaces the whole text.
      /// </summary>
      private bool NowInput;

      public override void Dispose() {
          if (!this.disposed) {
              this.disposed = true;
              // The disposed flag makes repeated calls do nothing.
              ParsableTextBox<double> ed = (ParsableTextBox<double>)widget;
              ed.Dispose();
          }
      }

      public JEditNum(string n, string s, JForm f, Pane p)
          : base(n, s, f, p)
      {
        type = "editnum";

        ParsableTextBox<double> tb = new ParsableTextBox<double>(new ParsableTextBox<double>.TryParser(double.TryParse));
        if(RenvoRioApp.theApp.theWd.fontdef!=null)
            tb.Font = RenvoRioApp.theApp.theWd.fontdef.font;
        tb.Multiline = false;
        tb.Precision = Precision;
        // The initial text matches the default precision.
        tb.Text = "0.00";
        tb.CausesValidation = true;

        widget = tb;

        string[] a = Cmd.qsplit(s);

        // ::IMPLEMENTATION:: we strip the "es_" on all options, even those which are tied to the more primitive properties
        a = Util.strip(a, "es_");

        if (RenvoRioApp.theApp.theWd.invalidopt(n, a, "left center " + Util.strip(Wd.es_style, "es_"))) return;

        // More than one alignment option, such as "left center", is a conflict.
        int c = 0;
        if (Util.sacontains(a, "left")) ++c;
        if (Util.sacontains(a, "right")) ++c;
        if (Util.sacontains(a, "center")) ++c;
        if (1 < c) {
            RenvoRioApp.theApp.theWd.error("conflicting child style: " + n + " " + Util.sajoinstr(a, " "));
            return;
        }

        childStyle(a);

        if (Util.sacontains(a, "readonly")) this.setreadonly(true);

        // Numbers are right-aligned unless a style option overrides this.
        tb.TextAlign = HorizontalAlignment.Right;
        if (Util.sacontains(a, "left"))
            tb.TextAlign = HorizontalAlignment.Left;
        else if (Util.sacontains(a, "right"))
            tb.TextAlign = HorizontalAlignment.Right;
        else if (Util.sacontains(a, "center"))
            tb.TextAlign = HorizontalAlignment.Center;

        tb.Validating           += new System.ComponentModel.CancelEventHandler(this.OnValidating);
        tb.KeyDown              += new KeyEventHandler(this.OnKeyDown);
        tb.PreviewKeyDown       += new PreviewKeyDownEventHandler(this.OnPreviewKeyDown);
        tb.GotFocus             += new System.EventHandler(this.OnGotFocus);
        tb.LostFocus            += new System.EventHandler(this.OnLostFocus);
      }
      void OnGotFocus(object sender, System.EventArgs e) {
          ParsableTextBox<double> nw = ((ParsableTextBox<double>)widget);
          this.InFocus = true;
          // Separators are removed on entry so the user edits the plain number.
          if(this.GroupSep) nw.Text = Util.remchars(nw.Text, ",");
          if(this.focusSelect) nw.SelectAll();
      }
      void OnLostFocus(object sender, System.EventArgs e) {
          ParsableTextBox<double> nw = ((ParsableTextBox<double>)widget);
          this.InFocus = false;
          // Leaving the box ends input mode, so the next entry replaces the value again.
          this.NowInput = false;
          // InFocus is cleared before this call so that adjustprecision formats for display.
          this.adjustprecision();
          if(this.GroupSep) nw.Text = Util.groupsepstr(nw.Text);
          nw.SelectionStart = 0;
          nw.SelectionLength = 0;
      }

      void OnValidating(object sender, CancelEventArgs e) {
         // Validation reformats the text so it carries exactly Precision decimals.
         this.adjustprecision();
      }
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
          ParsableTextBox<double> nw = ((ParsableTextBox<double>)widget);
          Keys k = e.KeyCode;

          switch(k) {
              case Keys.Return:
              case Keys.Up: 
              case Keys.Down: 
              case Keys.PageUp:
              case Keys.PageDown:
                  if(!e.Control && !e.Shift) {
                      e.Handled=true;
                      e.SuppressKeyPress=true;
                      if(k == Keys.Return)
                      {
                        // The value is reformatted before the "button" event, so a handler reading
                        // value sees the rounded number.
                        this.adjustprecision();
                        cevent = "button";
                        sysdata = "";
                      }
                      else
                      {
                        int n = Wd.translateKey(k);
                        sysdata = Convert.ToString((char)n);
                        cevent = "char";
                      }
                      pform.signalevent(this);
                      // Forwarded keys return here, so none of the input filtering below applies
                      // to them.
                      return;
                  }
                  break;
          }

          // Insert outside input mode starts editing the existing value instead of replacing it,
          // and the key itself is swallowed.
          if(!this.NowInput && !e.Control && !e.Shift && k==Keys.Insert) {
              this.NowInput = true;
              e.Handled=true;
              e.SuppressKeyPress=true;
              return;
          }

          // The comma key is always swallowed, since commas appear only as display separators.
          if (k == Keys.Oemcomma) { e.Handled = true; e.SuppressKeyPress = true; return; }

          if(!this.NowInput && !e.Control && !e.Shift) {
              // Outside input mode, Delete and Backspace clear the whole value rather than one
              // character.
              if(k==Keys.Delete || k==Keys.Back) {
                  nw.Clear();
                  e.SuppressKeyPress=true;
                  return;
              }
          }

          // Control combinations and navigation or editing keys pass through without changing the
          // mode.
          if ( e.Control || k == Keys.Return || k == Keys.Home  || k == Keys.End   || k == Keys.Capital || 
               k==Keys.Capital   || k==Keys.NumLock || k == Keys.Up    || k == Keys.Down  || k == Keys.Prior ||
               k == Keys.Next    || k == Keys.Back  || k == Keys.Delete || k == Keys.Left  || k == Keys.Right)
              return;

          // Outside input mode, a digit or minus from the main row or keypad clears the box,
          // starts input and lets the key type the first character. Any other key is swallowed.
          if(!this.NowInput) {
           // An initial number may start with a digit or a minus sign (not '.')
              if((!e.Control && !e.Shift && ((k >= Keys.D0 && k <= Keys.D9) || k == Keys.OemMinus)) ||
                 ((e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) || k == Keys.Subtract)) {
                  nw.Clear(); this.NowInput=true;
                  return;
              }
              e.Handled = true;
              e.SuppressKeyPress = true;
              return;
          }

            if(this.NowInput) {
                // In input mode, only digits, period, minus and their keypad forms reach the box.
                // Other keys, and main-row keys pressed with Shift, are swallowed.
                if(e.Control || e.Shift || ((k < Keys.D0 || k > Keys.D9) && (k != Keys.OemPeriod && k != Keys.OemMinus)))
                    if(!(e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9))
                        if (!(k == Keys.Decimal || k == Keys.Subtract)) {
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            return;
                        }
            }
      }

      public override byte[] get(string p, string v) {
          ParsableTextBox<double> tb = ((ParsableTextBox<double>)widget);
          using (MemoryStream t = new MemoryStream()) {
              using (StreamWriter o = new StreamWriter(t)) {
if (p == "property") { 
    // Lists this class's property names, one per line, followed by the base class list.
    o.Write("alignment\nfocusselect\nlimit\nprecision\nselect\ntext\nuseseparator\nvalue\n"); 
    o.Write(Util.ba2s(base.get(p, v))); 
} else
if (p == "alignment") { 
    if(tb.TextAlign == HorizontalAlignment.Right)
        o.Write("right");
    else 
        if(tb.TextAlign == HorizontalAlignment.Center)
            o.Write("center");
        else 
            o.Write("left"); 
} else 
if (p == "focusselect")
    o.Write(Util.i2s(this.focusSelect ? 1 : 0));
else 
if (p == "limit")
    o.Write(Util.i2s(tb.MaxLength));
else 
if (p == "useseparator")
    o.Write(this.GroupSep ? "1" : "0"); 
else 
if (p == "precision")
    o.Write(Util.i2s(this.Precision));
else 
if (p == "text" || p == "value")
{
    // The value is reformatted before it is read, then minus becomes underscore and commas are
    // dropped. For example, "-1,234.50" is returned as "_1234.50".
    this.adjustprecision();
    o.Write(Util.remchars(tb.Text.Replace("-", "_"), ","));
}
else
if (p == "select")
{
    int n = tb.SelectionStart;
    int m = tb.SelectionLength+n;
    o.Write(Util.i2s(n)+" "+Util.i2s(m));
} else 
    o.Write(Util.ba2s(base.get(p, v))); 
o.Close(); 
return t.ToArray(); 

}}}

      public override void set(string p, string v) {
          ParsableTextBox<double> tb = ((ParsableTextBox<double>)widget);
          string[] a = Cmd.qsplit(v);

if (p == "text" || p == "value") 
{ 
    // Underscore is read as minus, reversing the encoding used by get.
    tb.Text = Util.remquotes(v).Replace("_", "-");
    this.adjustprecision();
    if(this.GroupSep && !this.InFocus)
        tb.Text = Util.groupsepstr(Util.remquotes(tb.Text)).Replace("_", "-");

    // The caret is reset to the start with nothing selected.
    tb.SelectionStart = 0;
    tb.SelectionLength = 0;
    return;
}

if (p == "cursorposition")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set cursorposition requires 1 number: " + id + " " + p); return; }
    int i = Util.c_strtoi(a[0]);
    // The position is clamped to the text length and to a minimum of 0.
    i = Math.Max(0, Math.Min(i, tb.Text.Length));
    tb.SelectionStart = i;
    // adjustprecision keeps the caret, shifting it left by as much as the text shrinks.
    this.adjustprecision();
    return;
} else
if (p == "focusselect") this.focusSelect = Util.remquotes(v) != "0"; else
if (p == "limit")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set limit requires 1 number: " + id + " " + p); return; }
    tb.MaxLength = Util.c_strtoi(a[0]); return;
} else
if (p == "useseparator")
{
    bool NewGroupSep = Util.remquotes(v) != "0";
    // The text changes only when the setting changes. Separators are added if grouping is now on
    // and the box is unfocused; otherwise commas are removed.
    if(NewGroupSep!=this.GroupSep) {
        this.GroupSep = NewGroupSep;
        if(GroupSep && !InFocus)
            tb.Text = Util.groupsepstr(Util.remquotes(tb.Text)).Replace("_", "-");
        else
            tb.Text = Util.remchars(Util.remquotes(tb.Text), ",").Replace("_", "-");
    }
return;} else
if (p == "precision")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set precision requires 1 number: " + id + " " + p); return; }
    // Negative counts are rejected. An accepted count reaches the text box, but the text is not
    // reformatted until adjustprecision next runs.
    if(Util.c_strtoi(a[0])<0) { RenvoRioApp.theApp.theWd.error("set precision requires positive number: " + id + " " + p); return; }

    this.Precision = Util.c_strtoi(a[0]);
    tb.Precision = this.Precision;
    return;
}else

if (p == "readonly") { this.setreadonly(Util.remquotes(v) != "0"); return; } else
if (p == "select")
{
    bool scroll = true;
    int t,i,j;
    if(a.Length == 0) { tb.SelectAll(); return; }
    i = j = Util.c_strtoi(a[0]);
    if(a.Length>1) j = Util.c_strtoi(a[1]);
    // An optional third argument of 0 stops the box from scrolling to the caret.
    if(a.Length>2) scroll = Util.remquotes(a[2]) != "0";

    // Start and end are swapped if given in reverse, so "5 2" selects the same range as "2 5".
    if(j<i) { t=i; i=j; j=t; }

    try
    {
        tb.SelectionStart=i;
        tb.SelectionLength=j-i;
        if(scroll)
            tb.ScrollToCaret();
    }
    catch (Exception)
    {
        RenvoRioApp.theApp.theWd.error("set select argument exception: " + id + " " + p);
    }
} else
if (p == "alignment")
{
    if(a.Length == 0) { RenvoRioApp.theApp.theWd.error("set alignment requires 1 argument: " + id + " " + p); return; }

    if(a[0]=="left")        tb.TextAlign = HorizontalAlignment.Left; else
    if(a[0]=="right")       tb.TextAlign = HorizontalAlignment.Right; else
    if(a[0]=="center")      tb.TextAlign = HorizontalAlignment.Center; else
    RenvoRioApp.theApp.theWd.error("set alignment requires left, right or center: " + id + " " + p);
} else
if (p == "replace")
{
    // Overwrites the current selection, or inserts at the caret when nothing is selected, without
    // reformatting.
    tb.SelectedText = Util.remquotes(v);
    return;
} else base.set(p, v); }

      private void setreadonly(bool d) {
          ParsableTextBox<double> tb = ((ParsableTextBox<double>)widget);
          tb.ReadOnly = d;
      }

      public override byte[] state() {
          ParsableTextBox<double> tb = ((ParsableTextBox<double>)widget);

          using (MemoryStream g = new MemoryStream()) {
              using (StreamWriter f = new StreamWriter(g)) {
                  int s = 0, e = 0;
                  {
                      s = tb.SelectionStart;
                      e = tb.SelectionLength+s;
                  }

                  // The value is stored in the same encoding as get, but without reformatting
                  // first.
                  f.Write(Util.spair(id, Util.remchars(tb.Text.Replace("-", "_"), ",")));
                  f.Write(Util.spair(id+ "_select", Util.i2s(s)+" "+Util.i2s(e)));

                  f.Close(); return g.ToArray();
              }
          }
      }

      /// <summary>
      /// Rewrites the text as the parsed number with exactly Precision decimals in invariant
      /// culture. Separators are added when grouping is on and the box is unfocused. If parsing
      /// fails, s keeps the old text, or "0" when the text was empty. For example, "3.14159" with
      /// precision 2 becomes "3.14".
      /// </summary>
      public void adjustprecision() {
          ParsableTextBox<double> tb = ((ParsableTextBox<double>)widget);
          string s = tb.Text;
          if (string.IsNullOrEmpty(s)) s = "0";

          try {
              s = Double.Parse(Util.remchars(tb.Text,",")).ToString("0." + new string('0', tb.Precision), CultureInfo.InvariantCulture);
              if (this.GroupSep && !this.InFocus)
                  s = Util.groupsepstr(s);
          }
          catch (Exception) {
          }

          // The caret moves left by the drop in length, and never below 0. For example, "3.14159"
          // with the caret at 7 becomes "3.14" with the caret at 4, while "5" with the caret at 1
          // becomes "5.00" with the caret at 4.
          int di = tb.Text.Length - s.Length;
          int ni = Math.Max(0, tb.SelectionStart - di);

          // PreviousText is assigned the same value as Text.
          tb.PreviousText = tb.Text = s;
          tb.SelectionStart = ni;
          tb.SelectionLength = 0;
      }
  }
}
