/*
 * Two edit controls for J.Net forms are defined here. JEditIjs wraps a RichTextBox used as a
 * multi-line input area, and JEditInt wraps a ParsableTextBox<long> for whole-number entry. Each
 * constructor builds its widget from a style string, and each class then answers text requests
 * through get (which returns bytes), set and state. In an "editijx" JEditIjs, Enter on the last
 * line either hands the line over as pending input or logs it and passes it to jInterface.callJ.
 * JEditInt filters keystrokes so that only digits and minus are typed, and adjustprecision
 * reformats the number on validation, on focus loss and on reads, adding or removing comma
 * separators depending on focus.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.ComponentModel;

namespace J.Net {

    // ------------------------------------------------------ JEditIjs
    [DesignerCategory ("Code")]
    class JEditIjs : Child {
        /// <summary>
        /// When true, OnGotFocus selects the whole text; it is set through the "focusselect"
        /// property and starts false.
        /// </summary>
        bool focusSelect;
        /// <summary>
        /// Starts true, and this class only ever sets it to true: after text changes, scrolling,
        /// the mouse wheel, navigation keys, any KeyDown, most edit commands and read-only changes.
        /// </summary>
        public bool forcecheck = true;

        /// <summary>
        /// Created only when type is "editijx", and stays null otherwise. Each line handed to callJ
        /// is appended here followed by '\n'.
        /// </summary>
        public StringBuilder inputlog;

        /// <summary>
        /// The disposed flag makes repeated calls dispose the RichTextBox only once.
        /// </summary>
        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                ((RichTextBox)widget).Dispose();

            }
        }
        /// <summary>
        /// n is the control id and s the style string. On invalid or conflicting styles the
        /// constructor returns early with the widget already assigned, but without scrollbars,
        /// colours or event handlers.
        /// </summary>
        public JEditIjs(string n, string s, JForm f, Pane p, string type)
        : base(n, s, f, p) {
            RichTextBox w;
            int i;
            string[] t;
            Font f1;

            this.type = type;
            w = new RichTextBox();
            if (RenvoRioApp.theApp.theWd.fontdef != null)
                w.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            w.WordWrap = true;
            w.Multiline = true;
            this.widget = w;

            t = Cmd.qsplit(s);
            t = Util.strip(t, "es_");   // gContainer - ignore gcontainer styles
            // When invalidopt returns true, construction stops here. The accepted words are
            // "left", "center" and the es_style words with their prefix stripped.
            if (RenvoRioApp.theApp.theWd.invalidopt(n, t, "left center " + Util.strip(Wd.es_style, "es_")))
                return;

            // Counts how many of left, right and center appear. For example "left right" gives 2,
            // which is reported as a conflict and ends the constructor.
            if (1 < (Util.sacontains(t, "left") ? 1 : 0) + (Util.sacontains(t, "right") ? 1 : 0) + (Util.sacontains(t, "center") ? 1 : 0)) {
                    RenvoRioApp.theApp.theWd.error ("conflicting child style: " + n + " " + Util.sajoinstr (t, " "));
                    return;
                }
            // child styles
            childStyle (t);
            // setreadonly also picks the background colour from row 8 of smcolor, which the colour
            // block below keeps for a readonly console.
            if (Util.sacontains (t, "readonly"))
                setreadonly (true);

            // alignment styles
            if (Util.sacontains (t, "left"))   w.SelectionAlignment = HorizontalAlignment.Left;
            else if (Util.sacontains (t, "right"))  w.SelectionAlignment = HorizontalAlignment.Right;
            else if (Util.sacontains (t, "center"))  w.SelectionAlignment = HorizontalAlignment.Center;
            
            // scroll and wordwrap styles
            if ((Util.sacontains (t, "autohscroll") || Util.sacontains (t, "ws_hscroll") || Util.sacontains (t, "autohscroll"))
                && (Util.sacontains (t, "autovscroll") || Util.sacontains (t, "ws_vscroll") || Util.sacontains (t, "autovscroll"))) {
                    // When both scroll directions are requested, word wrap is turned off so long
                    // lines stay on one line and can scroll sideways.
                    w.ScrollBars= RichTextBoxScrollBars.Both;
                    w.WordWrap = false;
            }
            else if (Util.sacontains (t, "autohscroll") || Util.sacontains (t, "ws_hscroll") || Util.sacontains (t, "autohscroll")) {
                    // Horizontal scrolling alone also disables word wrap.
                    w.ScrollBars= RichTextBoxScrollBars.Horizontal;
                    w.WordWrap = false;
            }
            else if (Util.sacontains (t, "autovscroll") || Util.sacontains (t, "ws_vscroll") || Util.sacontains (t, "autovscroll")) {
                    // Vertical scrolling alone leaves WordWrap true, as set earlier.
                    w.ScrollBars= RichTextBoxScrollBars.Vertical;
            }   

            // register as currentinput

                pform.editijx = this;

                // The background is set again here because setreadonly may already have run above.
                // Both pick the same row, so the result matches.
                i = w.ReadOnly ? 8 : 0;  // ijxbgcolor or ijxrocolor
                // Row 0 of smcolor holds the background colour (row 8 when readonly) and row 1 the
                // foreground colour.
                // Columns 0 to 2 are red, green and blue.
                w.BackColor = Color.FromArgb(RenvoRioApp.theApp.theWd.smcolor[i,0],RenvoRioApp.theApp.theWd.smcolor[i,1],RenvoRioApp.theApp.theWd.smcolor[i,2]);

                // Columns 3 to 6 of the foreground row act as flags for italic, underline, bold
                // and strikeout.
                i = 1;  // ijxfgcolor
                w.ForeColor = Color.FromArgb(RenvoRioApp.theApp.theWd.smcolor[i,0],RenvoRioApp.theApp.theWd.smcolor[i,1],RenvoRioApp.theApp.theWd.smcolor[i,2]);

                // The font is rebuilt from Regular and each style is XORed in. Since no style bit
                // starts set, each XOR only adds its style: for example, columns 3 and 5 non-zero
                // give Italic and Bold.
                f1 = new Font(w.Font.FontFamily,w.Font.Size, FontStyle.Regular);
                if (RenvoRioApp.theApp.theWd.smcolor[i,3] != 0) f1 = new Font (f1, f1.Style ^ FontStyle.Italic);
                if (RenvoRioApp.theApp.theWd.smcolor[i,4] != 0) f1 = new Font (f1, f1.Style ^ FontStyle.Underline);
                if (RenvoRioApp.theApp.theWd.smcolor[i,5] != 0) f1 = new Font (f1, f1.Style ^ FontStyle.Bold);
                if (RenvoRioApp.theApp.theWd.smcolor[i,6] != 0) f1 = new Font (f1, f1.Style ^ FontStyle.Strikeout);
                w.Font = f1;
            
            // Only the "editijx" type gets an input log and the Enter handling. Other types are
            // plain rich-text editors.
            if (type == "editijx") {
                inputlog = new StringBuilder();

                w.KeyDown += new KeyEventHandler(OnKeyDown);
            }
            
            // Content changes, scrolling and wheel movement each flag the control for a visibility
            // recheck.
            w.TextChanged += (source, e) => forcecheck = true;
            w.VScroll += (source, e) => forcecheck = true;
            w.MouseWheel += (source, e) => forcecheck = true;

            // PreviewKeyDown flags only the keys that move the view; the scroll events above cover
            // changes made by the scrollbars.
            w.PreviewKeyDown += (source, e) => {
                switch (e.KeyCode) {
                    case Keys.Up:
                    case Keys.Down:
                    case Keys.PageUp:
                    case Keys.PageDown:
                        forcecheck = true;
                        break;
                }
            };
            
            w.GotFocus += new EventHandler(OnGotFocus);
            }

        /// <summary>
        /// Selects the whole text on focus only when focusSelect is set by the "focusselect"
        /// property.
        /// </summary>
        void OnGotFocus(object sender, EventArgs e)
        {
            RichTextBox w = (RichTextBox) widget;

            if (focusSelect)
                w.SelectAll();
        }

        /// <summary>
        /// Acts only while the application's _ijx is this control's form; any other form leaves the
        /// keys to the RichTextBox. Enter with Control or Shift falls through to the default
        /// newline behaviour.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            int ln;

            RichTextBox w = (RichTextBox) widget;
            if (RenvoRioApp.theApp._ijx != pform) return;

            switch (e.KeyCode) {
                case Keys.Enter:
                    if (!e.Control && !e.Shift) {
                        e.Handled = true;           // handled here
                        e.SuppressKeyPress=true;    // handled here
                        // ln is the index of the line holding the caret.
                        ln = w.GetLineFromCharIndex(w.SelectionStart);
                        // Enter on an earlier line copies that line onto a new last line and puts
                        // the caret at its end, so the line can be edited and sent; nothing is
                        // sent here.
                        if (ln != (w.Lines.Length - 1))    // insert new line if we are not at end
                            {
                                w.AppendText(Environment.NewLine);
                                w.AppendText(w.Lines[ln]);
                                w.Select(w.Text.Length, 0);
                            }
                        else {
                            w.AppendText(Environment.NewLine);
                            // While the form is waiting, the line becomes jInterface._input and
                            // waiting is cleared; it is neither logged nor passed to callJ.
                            if (pform.waiting) {
                                RenvoRioApp.theApp.jInterface._input = String.Copy(w.Lines[ln]);
                                pform.waiting = false;
                            } else {
                                inputlog.Append(w.Lines[ln]);
                                inputlog.Append('\n');

                                // Off the UI thread, the call and the padding are posted to the
                                // widget's thread with BeginInvoke. The delegate captures ln and
                                // reads the line when it runs.
                                if (widget.InvokeRequired) {
                                    widget.BeginInvoke((MethodInvoker) delegate {
                                        RenvoRioApp.theApp.jInterface.callJ(w.Lines[ln], false);
                                        // Three spaces follow each call, so the next input line
                                        // starts indented by three.
                                        w.AppendText ("   ");
                                    });
                                }
                                else {
                                    RenvoRioApp.theApp.jInterface.callJ(w.Lines[ln], false);

                                    // leave carret at end
                                    w.AppendText ("   ");
                                }
                            }
                        }
                        
                    }
                    break;
            }
            forcecheck = true;      // checkvisible check after key to see if anything need repaint
        }

        // ------------------------------------------------------ get section
        public override byte[] get(string p, string v) {

            RichTextBox w = (RichTextBox)widget;

            // The reply is written as text into a MemoryStream and returned as its bytes. Names
            // not handled here go to base.get.
            using (MemoryStream ms = new MemoryStream ())
                {
                using (StreamWriter sw = new StreamWriter(ms))
                    {
                    if (p == "property") {
                        // "property" lists this class's names one per line, followed by the base
                        // class's list.
                        sw.Write ("focusselect\nlimit\nmodified\nselect\ntext\n");
                        sw.Write (Util.ba2s(base.get(p,v)));
                        }

                    else if (p == "focusselect") { 
                        sw.Write (Util.i2s(focusSelect ? 1 : 0)); 
                        }

                    else if (p == "limit") { 
                        // limit reports MaxLength unchanged.
                        sw.Write (Util.i2s(w.MaxLength));
                        }

                    else if (p == "modified") { 
                        // modified reports the RichTextBox Modified flag as 1 or 0.
                        sw.Write (Util.i2s(w.Modified ? 1 : 0));
                        }

                    else if (p == "text")   { 
                        sw.Write (w.Text); 
                        }

                    else if (p == "select") {
                        // select reports start and exclusive end. For example, start 4 with length
                        // 3 gives "4 7".
                        int start = w.SelectionStart;
                        int end = w.SelectionLength + start;
                        sw.Write (Util.i2s(start) + " " + Util.i2s(end));
                        }
                        
                    else 
                        sw.Write (Util.ba2s(base.get(p,v)));

                    // Closing the writer flushes its buffer into ms. MemoryStream.ToArray still
                    // works after the stream is closed.
                    sw.Close();
                    }
                return ms.ToArray();
                }
            }

        // ------------------------------------------------------ set section
        public override void set(string p, string v) {
            int a;
            RichTextBox w = (RichTextBox)widget;
            // Numeric settings use these space-split tokens, while text-valued settings take v
            // whole with its quotes removed.
            string[] t = Cmd.qsplit(v);

            if (p == "text") {
                // Replaces all the text; quotes are removed from v first.
                w.Text = Util.remquotes(v);
                forcecheck = true;
                }

            else if (p == "cursorposition") {
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set cursorposition requires 1 number: " + id + " " + p);
                    return;
                    }
                // The position is clamped to [0, Text.Length]. For example, -5 becomes 0, and 100
                // on ten characters becomes 10.
                a = Util.c_strtoi(t[0]);
                a = Math.Max (0, Math.Min (a, w.Text.Length));
                w.SelectionStart = a;
                }

            else if (p == "focusselect") {
                    // Any value other than "0" after quote removal turns it on, an empty value
                    // included.
                    focusSelect = (Util.remquotes (v) != "0");
                }

            else if (p == "limit") {
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set limit requires 1 number: " + id + " " + p);
                    return;
                    }
                // The limit is passed to MaxLength without clamping.
                w.MaxLength = Util.c_strtoi(t[0]);
                }

            else if (p == "modified") {
                w.Modified = (Util.remquotes(v) != "0");
            }

            else if (p == "edit") {
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set edit requires 1 argument: " + id + " " + p);
                    return;
                    }
                // Each edit command is a single letter. Copy leaves the text unchanged, so it
                // alone does not set forcecheck.
                if ("c" == t[0]) {
                    w.Copy ();
                    return;
                    }
                if ("x" == t[0]) {
                    w.Cut ();
                    forcecheck = true;
                    return;
                    }
                else if ("v" == t[0]) {
                    w.Paste ();
                    forcecheck = true;
                    return;
                    }
                else if ("y" == t[0]) {
                    w.Redo();
                    forcecheck = true;
                    return;
                    }
                else if ("z" == t[0]) {
                    w.Undo ();
                    forcecheck = true;
                    return;
                    }
                // Reached only when the first token is none of c, x, v, y or z.
                RenvoRioApp.theApp.theWd.error ("set edit requires either cxvyz: " + id + " " + p);
                }

            else if (p == "readonly")
                setreadonly (Util.remquotes (v) != "0");

            else if (p == "select") {
                bool scroll = true;
                int beg, end, sv;
                // With no arguments, select selects all the text and does not scroll.
                if (t.Length == 0) {
                    w.SelectAll ();
                    return;
                    }
                // A single argument gives an empty selection at that position, which just places
                // the caret.
                beg = end = Util.c_strtoi(t[0]);
                if (t.Length > 1) end = Util.c_strtoi(t[1]);
                
                // The optional third argument is read as a scroll flag, defaulting to 1.
                // ScrollToCaret is called unless that flag is given as "0".
                if (t.Length > 2) scroll = Util.remquotes(t[2]) != "0";
                
                // A reversed range is swapped first. For example, "9 3" becomes start 3 and length
                // 6, so SelectionLength is never negative here.
                if (beg > end) {
                    sv = beg;
                    beg = end;
                    end = sv;
                    }

                // A negative start throws in SelectionStart. The exception is caught and reported
                // through theWd.error instead of escaping.
                try {
                    w.SelectionStart = beg;
                    w.SelectionLength = end - beg;
                    if (scroll) w.ScrollToCaret();
                    }
                catch (Exception) {
                    RenvoRioApp.theApp.theWd.error ("set select argument exception: " + id + " " + p);
                    }
                }

            else if (p == "replace") {
                // Replaces the current selection, or inserts at the caret when nothing is
                // selected.
                w.SelectedText = Util.remquotes(v);
                forcecheck = true;
                }

            else if (p == "scroll") {
                int os, n;
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set scroll requires 1 number: " + id + " " + p);
                    return;
                    }
                // Works only while the box is visible. The caret is moved to the first character
                // of the target line so that ScrollToCaret brings that line into view, and then
                // the old selection is restored.
                if (w.Visible) {
                    os = w.SelectionStart;
                    n = w.SelectionLength;
                    a = Util.c_strtoi(t[0]);
                    a = Math.Max (0, Math.Min (a, w.Lines.Length - 1));
                    w.SelectionStart = w.GetFirstCharIndexFromLine (a);
                    w.ScrollToCaret ();
                    w.SelectionStart = os;
                    w.SelectionLength = n;
                    return;
                    }
                }
            else 
                base.set (p, v);
            }

        /// <summary>
        /// Changes the background together with the read-only state: row 8 of smcolor when
        /// read-only, row 0 otherwise.
        /// </summary>
        private void setreadonly (bool isreadonly) {
            RichTextBox w = (RichTextBox)widget;
            int i;
            Color c;

            w.ReadOnly = isreadonly;
            if (w.ReadOnly) i = 8; else i = 0;  // ijxbgcolor or ijxrocolor
            c = Color.FromArgb (RenvoRioApp.theApp.theWd.smcolor [i, 0], RenvoRioApp.theApp.theWd.smcolor [i, 1], RenvoRioApp.theApp.theWd.smcolor [i, 2]);
            w.BackColor = c;
            forcecheck = true;      // checkvisible check after key to see if anything need repaint
            }

        // ------------------------------------------------------ state
        public override byte[] state() {

            // The saved state is two pairs: id with the full text, and id_select with "start end"
            // as reported by get select.
            RichTextBox w = (RichTextBox) widget;

            using (MemoryStream ms = new MemoryStream ())
                {
                using (StreamWriter sw = new StreamWriter(ms))
                    {
                    int start = 0;
                    int end = 0;

                        start = w.SelectionStart;
                        end = w.SelectionLength + start;
                        
                        sw.Write (Util.spair (id, w.Text));
                        sw.Write (Util.spair (id + "_select" , Util.i2s(start) + " " + Util.i2s(end)));
                        
                        sw.Close();
                    }
                return ms.ToArray();
                }
            }
        }

    // ------------------------------------------------------ JEditInt

    [DesignerCategory ("Code")]
    class JEditInt : Child {

        /// <summary>
        /// False until typing begins with a digit, a minus or Insert. While false, the first digit
        /// clears the old text and Back or Delete clear everything. OnLostFocus resets it.
        /// </summary>
        bool NowInput;
        bool InFocus;	// set when has focus to allow raw 1234567890 to be enterred with format and set
        /// <summary>
        /// When true, commas are shown while the box is unfocused and removed while it has focus.
        /// </summary>
        bool GroupSep;
        /// <summary>
        /// When true, OnGotFocus selects the whole text; it is set through "focusselect".
        /// </summary>
        bool focusSelect;

        /// <summary>
        /// The disposed flag makes repeated calls dispose the widget only once.
        /// </summary>
        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                ((ParsableTextBox<long>)widget).Dispose();

            }
        }
        // ------------------------------------------------------ constructor
        public JEditInt(string n, string s, JForm f, Pane p)
            : base(n, s, f, p)  {
            ParsableTextBox<long> w;
            string[] t;

            type = "editint";

            // long.TryParse is the parse routine handed to the ParsableTextBox.
            w = new ParsableTextBox<long>(long.TryParse);

            if (RenvoRioApp.theApp.theWd.fontdef != null)
                w.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            w.Multiline = false;
            // The box starts at "0", which adjustprecision leaves unchanged.
            w.Text = "0";
            w.CausesValidation = true;  //validating event will adjust format
            this.widget = w;

            t = Cmd.qsplit(s);
            t = Util.strip(t, "es_");   // gContainer - ignore gcontainer styles
            if (RenvoRioApp.theApp.theWd.invalidopt(n, t, "left center " + Util.strip(Wd.es_style, "es_")))
                return;

            if (1 < (Util.sacontains(t, "left") ? 1 : 0) + (Util.sacontains(t, "right") ? 1 : 0) + (Util.sacontains(t, "center") ? 1 : 0)) {
                    RenvoRioApp.theApp.theWd.error ("conflicting child style: " + n + " " + Util.sajoinstr (t, " "));
                    return;
                }

            childStyle (t);

            if (Util.sacontains (t, "readonly"))
                setreadonly (true);

            // Right alignment is the default for numbers; a style word overrides it.
            w.TextAlign = HorizontalAlignment.Right;
            if      (Util.sacontains (t,"left"))   w.TextAlign = HorizontalAlignment.Left;
            else if (Util.sacontains (t,"right"))  w.TextAlign = HorizontalAlignment.Right;
            else if (Util.sacontains (t,"center")) w.TextAlign = HorizontalAlignment.Center;

            w.Validating += new CancelEventHandler(OnValidating);
            w.KeyDown   += new KeyEventHandler(OnKeyDown);
            w.PreviewKeyDown += new PreviewKeyDownEventHandler(OnPreviewKeyDown);
            w.GotFocus += new EventHandler(OnGotFocus);
            w.LostFocus += new EventHandler(OnLostFocus);
        }


        /// <summary>
        /// With separators on, commas are stripped on entry so the raw digits are edited.
        /// </summary>
        void OnGotFocus (object sender, EventArgs e) {
            ParsableTextBox<long> w = (ParsableTextBox<long>)widget;

            InFocus = true;
            
            if (GroupSep) w.Text = Util.remchars(w.Text, ",");

            if (focusSelect) w.SelectAll();

            }

        /// <summary>
        /// Leaving the box ends typing mode, normalises the number through adjustprecision, applies
        /// groupsepstr when GroupSep is set and moves the caret to the start.
        /// </summary>
        void OnLostFocus (object sender, EventArgs e) {
            ParsableTextBox<long> w = (ParsableTextBox<long>)widget;

            InFocus = false;
            NowInput = false;

            adjustprecision();
            if (GroupSep) w.Text = Util.groupsepstr(w.Text);
            
            w.SelectionStart = 0;
            w.SelectionLength = 0;
            }

        /// <summary>
        /// Validation runs the same normalisation, so an unparsable entry is kept unchanged and an
        /// empty one becomes "0".
        /// </summary>
        void OnValidating(object sender, CancelEventArgs e) {
            adjustprecision();
        }


        // ------------------------------------------------------ OnPreviewKeyDown

        void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {

          // Marking Return and the arrow keys as input keys makes them reach OnKeyDown instead of
          // being used for dialog navigation.
          switch (e.KeyCode) {
            case Keys.Return:
            case Keys.Left:
            case Keys.Up:
            case Keys.Right:
            case Keys.Down:
              e.IsInputKey = true;
              break;
          }
        }

        // ------------------------------------------------------ OnKeyDown
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            ParsableTextBox<long> w = (ParsableTextBox<long>) widget;

            switch (e.KeyCode) {
                // Plain Enter acts like a default button: it signals a "button" event with empty
                // sysdata and the key is not typed.
                case Keys.Enter:                    // report enter if not ctrl
                if (!e.Control && !e.Shift) {
                    e.Handled = true;               // this handles the event
                    e.SuppressKeyPress=true;        // for Key Up event also
                    cevent = "button";
                    sysdata = "";
                    pform.signalevent (this);       // this acts as a default push button
                    return;
                }
                    break;

                // Prior and Next are the same keys as PageUp and PageDown. Unmodified, these four
                // keys send a "char" event whose sysdata is the translated key as one character.
                case Keys.Up: case Keys.Down:
                case Keys.Prior: case Keys.Next:
                    if (!e.Control && !e.Shift) {
                        e.Handled = true;               // this handles the event
                        e.SuppressKeyPress=true;        // for Key Up event also
                        int ch = Wd.translateKey( e.KeyCode );                
                        sysdata = Convert.ToString((char)ch);
                        cevent = "char";
                        pform.signalevent (this);
                        return;
                    }
                break;
            }

			// can control be entered
            if (!NowInput && !e.Control && !e.Shift && e.KeyCode == Keys.Insert) {   // insert forces input
                NowInput = true;                       // ok for modifiers to be pressed
                e.Handled = true;
                e.SuppressKeyPress=true;
                return;
            }

			// block . and , if not decimal placing
            if ((e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal || e.KeyCode == Keys.Oemcomma)) {
                e.Handled = true;
                e.SuppressKeyPress=true;
                return;
            }

            // backspace or delete before input clears the content
            if ( !NowInput && !e.Control && !e.Shift ) {
              if( e.KeyCode == Keys.Back ||
                  e.KeyCode == Keys.Delete ) {
                w.Clear();
                e.SuppressKeyPress=true;
                return;
              }
            }
            // Navigation keys, Control combinations, and Back or Delete during input pass through
            // unfiltered.
            if (e.Control || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Home || e.KeyCode == Keys.End ||
                    e.KeyCode == Keys.CapsLock || e.KeyCode == Keys.CapsLock || e.KeyCode == Keys.NumLock
                    || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown
                    || e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
                return;                     // for interactive behavior - OnValidating and Validated will act
            }

            // input now if first key pressed is a digit
            if (!NowInput ) {
                if ( ((!e.Control) && (!e.Shift))
                        && ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) || e.KeyCode == Keys.OemMinus)
                     || (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) || e.KeyCode == Keys.Subtract ) {
                    w.Clear();
                    NowInput = true;                        // ok for modifiers to be pressed
                    return;
                    }
                }

            // block all other input
            if (!NowInput) {
                e.Handled = true;
                e.SuppressKeyPress=true;
                return;
                }

            // block control key combination
            if (NowInput) {
                if (!((e.Control) || (e.Shift))
                    && ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) || e.KeyCode == Keys.OemMinus)
                    || (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)|| e.KeyCode == Keys.Subtract) {
                    return;
                     }
                e.Handled = true;
                e.SuppressKeyPress=true;
                return;
                }
        }
        
        // ------------------------------------------------------ get section

        public override byte [] get (string p, string v) {

            // The reply is written as text into a MemoryStream; names not handled here go to
            // base.get.
            ParsableTextBox<long> w = (ParsableTextBox<long>) widget;

            using(MemoryStream ms = new MemoryStream())
                {
                using (StreamWriter sw = new StreamWriter(ms))
                    {
                    if (p == "property") {
                        // "property" lists this class's names one per line, then the base class's
                        // list.
                        sw.Write ("alignment\nfocusselect\nlimit\nselect\ntext\nuseseparator\nvalue\n");
                        sw.Write (Util.ba2s(base.get(p,v)));
                        }

                    else if (p == "alignment") {
                        // Any alignment other than Right or Center is reported as "left".
                        if (w.TextAlign == HorizontalAlignment.Right) sw.Write ("right");
                        else if (w.TextAlign == HorizontalAlignment.Center) sw.Write ("center");
                        else sw.Write ("left");
                        }

                    else if (p == "focusselect")   { 
                        sw.Write (Util.i2s(focusSelect ? 1 : 0)); 
                        }

                    else if (p == "limit") { 
                        sw.Write (Util.i2s(w.MaxLength));
                        }

                    else if (p == "useseparator") {
                        sw.Write (GroupSep ? "1" : "0");
                        }

                    else if (p == "text" || p == "value") {
                        // Text and value normalise first, then are reported with minus written as
                        // underscore and commas removed. For example, "-1,234" is returned as
                        // "_1234".
                        adjustprecision();
                        sw.Write (Util.remchars (w.Text.Replace("-", "_"), ","));
                        }
                

                    else if (p == "select") {
                        int start = w.SelectionStart;
                        int end = w.SelectionLength + start;
                        sw.Write (Util.i2s(start) + " " + Util.i2s(end));
                        }
                
                    else 
                        sw.Write (Util.ba2s(base.get(p,v)));

                    sw.Close();
                    }
                return ms.ToArray();
                }
            }

        // ------------------------------------------------------ set section
        public override void set(string p, string v) {
            // Numeric settings use these space-split tokens, while text-valued settings take v
            // whole with its quotes removed.
            ParsableTextBox<long> w = (ParsableTextBox<long>)widget;
            string[] t = Cmd.qsplit(v);

            // Incoming underscores become minus signs, so "_1234" is set as "-1234". The text is
            // then normalised, regrouped when separators are on and the box is unfocused, and the
            // caret goes back to the start.
            if (p == "text" || p == "value") {
                w.Text = Util.remquotes(v).Replace("_", "-");
                adjustprecision();
                if (GroupSep && !InFocus)  w.Text = Util.groupsepstr (Util.remquotes(w.Text)).Replace("_", "-");
                w.SelectionStart =0;
                w.SelectionLength = 0;
                }

            else if (p == "cursorposition") {
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set cursorposition requires 1 number: " + id + " " + p);
                    return;
                }
                // The position is clamped to [0, Text.Length], as in JEditIjs.
                int a = Util.c_strtoi(t[0]);
                a = Math.Max (0, Math.Min (a, w.Text.Length));
                w.SelectionStart = a;
            }

            else if (p == "focusselect") {
                    focusSelect = (Util.remquotes (v) != "0");
                }

            else if (p == "limit") {
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set limit requires 1 number: " + id + " " + p);
                    return;
                }
                w.MaxLength = Util.c_strtoi(t[0]);
                }

            else if (p == "readonly") {
                setreadonly (Util.remquotes (v) != "0");
                }

            else if (p == "useseparator") {
                // Nothing happens when the value is unchanged. Otherwise the text is regrouped
                // when separators are turned on while unfocused, and stripped of commas in every
                // other case.
                bool groupsep = Util.remquotes(v) != "0";
                if (groupsep != GroupSep) {
                    GroupSep = groupsep;
                    if (GroupSep  && !InFocus) {
                        w.Text = Util.groupsepstr (Util.remquotes(w.Text)).Replace("_", "-");
                        }
                    else {
                        w.Text = Util.remchars(Util.remquotes(w.Text), ",").Replace("_", "-");
                        }
                }
                }

            else if (p == "select") {
                bool scroll = true;
                int beg, end, sv;
                if (t.Length == 0) {
                    w.SelectAll ();
                    return;
                    }
                // instances where 2 separate argument or a single string
                beg = end = Util.c_strtoi(t[0]);
                // A second argument sets the end; without it the selection is empty at the first
                // position.
                if (t.Length > 1) end = Util.c_strtoi(t[1]);
                
                // scroll caret into view
                if (t.Length > 2) scroll = Util.remquotes(t[2]) != "0";

                // A reversed range is swapped. For example, "5 2" selects from 2 with length 3.
                if (beg > end) {
                    sv = beg;
                    beg = end;
                    end = sv;
                    }
                
                // A negative start throws and is reported through theWd.error instead of escaping.
                try {
                    w.SelectionStart = beg;
                    w.SelectionLength = end - beg;
                    if (scroll) w.ScrollToCaret();
                    }
                catch (Exception) {
                    RenvoRioApp.theApp.theWd.error ("set select argument exception: " + id + " " + p);
                    }
                }

            
            else if (p == "alignment") {
                // Accepts only "left", "right" or "center"; anything else is reported as an error
                // and alignment stays as it was.
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error ("set alignment requires 1 argument: " + id + " " + p);
                    return;
                    }
                if      (t[0] == "left")   { w.TextAlign = HorizontalAlignment.Left; return; }
                else if (t[0] == "right")  { w.TextAlign = HorizontalAlignment.Right; return; }
                else if (t[0] == "center") { w.TextAlign = HorizontalAlignment.Center ; return; }
                RenvoRioApp.theApp.theWd.error ("set alignment requires left, right or center: " + id + " " + p);
                }

            else if (p == "replace") {
                // Replaces the selection with the text as given; no normalisation runs until the
                // next validation or focus loss.
                w.SelectedText = Util.remquotes(v);
                }

            else 
                base.set (p, v);
            }

        /// <summary>
        /// Unlike JEditIjs, only the ReadOnly flag changes here, not the background colour.
        /// </summary>
        private void setreadonly (bool isreadonly) {
            ParsableTextBox<long> w = (ParsableTextBox<long>)widget;
            
            w.ReadOnly = isreadonly;
            }


        // ------------------------------------------------------ state
        public override byte[] state() {

            // The saved state is id with the number written using underscore for minus and no
            // commas, then id_select with "start end".
            ParsableTextBox<long> w = (ParsableTextBox<long>) widget;

            using (MemoryStream ms = new MemoryStream ())
                {
                using (StreamWriter sw = new StreamWriter(ms))
                    {
                    int start = 0;
                    int end = 0;

                        start = w.SelectionStart;
                        end = w.SelectionLength + start;
                        
                        sw.Write (Util.spair (id, Util.remchars (w.Text.Replace("-", "_"), ",")));
                        sw.Write (Util.spair (id + "_select" , Util.i2s(start) + " " + Util.i2s(end)));
                        
                        sw.Close();
                    }
                return ms.ToArray();
                }
            }
        /// <summary>
        /// Parses the text without commas as a long and writes it back in invariant form, so "007"
        /// becomes "7". When parsing fails, for example on "12a" or a value beyond the long range,
        /// the original text is kept. Empty text throws inside the try and becomes "0".
        /// </summary>
        public void adjustprecision() {
            ParsableTextBox<long> w = (ParsableTextBox<long>)widget;
            string n = w.Text;


            if (String.IsNullOrEmpty(n)) n = "0";
            try {n = long.Parse(Util.remchars(w.Text, ",")).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                 if (GroupSep && !InFocus) n = Util.groupsepstr (n); }
            catch (Exception) {}

            // adjust selection for the reformatted text
            int delta = w.Text.Length - n.Length;
            int selstart = Math.Max(0, w.SelectionStart - delta);

            // PreviousText on the box is given the same reformatted text as Text.
            w.PreviousText = w.Text = n;
            w.SelectionStart = selstart;
            w.SelectionLength = 0;
            }
        }
    }
