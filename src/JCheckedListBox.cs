/*
 * Wraps a WinForms CheckedListBox as a Child control that is driven by string commands. The
 * constructor parses the option string and validates it. It then sets the selection mode, columns,
 * sorting and check-on-click, and hooks mouse and key events. Each of those events sets cevent to
 * "button" or "select" and then calls pform.signalevent. Callers read values through get, which
 * writes text into a stream and returns its bytes. They change the list through set and take a
 * name/value snapshot through state. Property names this class does not handle go to the Child
 * base in both directions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using System.IO;
using System.Collections.Generic;

namespace J.Net
{
    [System.ComponentModel.DesignerCategory("Code")]
    internal class JCheckedListBox : Child
    {
        /// <summary>
        /// The disposed flag lets the widget be disposed at most once, so later calls do nothing.
        /// </summary>
        public override void Dispose() {
            if (!disposed)
            {
                disposed = true;
                ((CheckedListBox)widget).Dispose();
            }
        }

        /// <summary>
        /// n becomes the control name and s holds the options. If invalidopt rejects the options,
        /// the constructor returns early: the widget exists and has its font, but no name, styles
        /// or event handlers.
        /// </summary>
        public JCheckedListBox(string n, string s, JForm f, Pane p):base(n,s,f,p)
        {
            type = "checkedlistbox";
            CheckedListBox rb = new CheckedListBox();
            // fontdef is optional; without it the control keeps the default WinForms font.
            if (RenvoRioApp.theApp.theWd.fontdef != null) {
                rb.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            }
            rb.HorizontalScrollbar = true;
            widget = rb;
            string name = n;
            string[] av = Cmd.qsplit(s);
            av = Util.strip(av, "lbs_");

            // The options and the allowed list built from Wd.lbs_style both pass through
            // Util.strip with "lbs_", so both are compared in the same form.
            if (RenvoRioApp.theApp.theWd.invalidopt(n, av, "checkonclick multiple multiextended multisimple " + Util.strip(Wd.lbs_style,"lbs_")))
            {
                return;
            }

            rb.Name = name;
            childStyle(av);

            // A CheckedListBox refuses the multi selection modes, so with those options it keeps
            // One; several items can still be checked.
            rb.SelectionMode = SelectionMode.One;
            // If both a multiple-style option and a multisimple-style option are given, the second
            // test runs last, so MultiSimple is the mode tried.
            try
            {
                if (Util.sacontains(av, "multiple")
                    || Util.sacontains(av, "extendedsel")
                    || Util.sacontains(av, "multiextended"))
                {
                    rb.SelectionMode = SelectionMode.MultiExtended;
                }
                if (Util.sacontains(av, "multisimple") || Util.sacontains(av, "multiplesel"))
                {
                    rb.SelectionMode = SelectionMode.MultiSimple;
                }
            }
            catch (ArgumentException)
            {}

            if (Util.sacontains(av, "multicolumn"))
            {
                rb.MultiColumn = true;
            }

            if (Util.sacontains(av, "sort"))
            {
                rb.Sorted = true;
            }
            if (Util.sacontains(av, "checkonclick"))
            {
                rb.CheckOnClick = true;
            }

            // Double-click and Enter report "button". Any single click in the control reports
            // "select", including a click that only toggles a check box.
            rb.DoubleClick += new EventHandler(itemActivated);
            rb.Click += new EventHandler(itemSelectionChanged);
            rb.KeyDown += new KeyEventHandler(OnKeyDown);
            rb.PreviewKeyDown += new PreviewKeyDownEventHandler(OnPreviewKeyDown);
        }

        /// <summary>
        /// Return without Ctrl or Shift is consumed here, so the control does not act on it, and it
        /// is reported to the form as a "button" event. Alt is not tested, so Alt+Return counts
        /// too. Other keys pass through untouched.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e) {
            CheckedListBox tb = (CheckedListBox)widget;
            Keys key = e.KeyCode;
            if (key == Keys.Return && !e.Control && !e.Shift) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                cevent = "button";
                pform.signalevent(this);
            }
        }

        /// <summary>
        /// Marking Return as an input key makes it reach OnKeyDown instead of being taken by the
        /// form's dialog-key processing, such as an accept button.
        /// </summary>
        private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            Keys key = e.KeyCode;
            if (key != Keys.Return)
                return;
            e.IsInputKey = true;
        }

        /// <summary>
        /// Answers one property query. "property" lists the names handled here, one per line,
        /// followed by the base list. allitems, items and checked return item texts, each ending in
        /// a newline. checkedindex returns indices, each followed by a space. For unknown names,
        /// the base result bytes are turned back into text by Util.ba2s and rewritten.
        /// </summary>
        public override byte[] get(string p, string v)
        {
            CheckedListBox lb = (CheckedListBox)widget;
            using (MemoryStream stream = new MemoryStream()) {
                using (StreamWriter writer = new StreamWriter(stream)) {
                    if (p == "property")
                    {
                        writer.Write("allitems\nitems\nchecked\ncheckedindex\nselect\ntext\n");
                        writer.Write(Util.ba2s(base.get(p, v)));
                    }
                    else if (p == "allitems")
                    {
                        writer.Write(getitems());
                    }
                    else if (p == "items")
                    {
                        writer.Write(getselection());
                    }
                    else if (p == "checked") {
                        writer.Write(getchecked());
                    }
                    else if (p == "checkedindex") {
                        writer.Write(getcheckedindex());
                    }
                    else if (p == "text" || p == "select")
                    {
                        // With no selection, text gives an empty string and select gives "-1".
                        if (lb.SelectedIndex == -1) {
                            if (p == "text")
                                writer.Write("");
                            else
                                writer.Write(Util.i2s(-1));
                        }
                        else {
                            ListBox.SelectedObjectCollection SC = lb.SelectedItems;
                            if (SC.Count == 0) {
                                if (p == "text")
                                    writer.Write("");
                                else
                                    writer.Write(Util.i2s(-1));
                            }
                            else if (lb.SelectionMode != SelectionMode.One) {
                                if (p == "text")
                                    writer.Write(getselection());
                                else
                                    writer.Write(getselectionindex());
                            }
                            else {
                                int i = lb.SelectedIndex;
                                if (p == "text")
                                    writer.Write(lb.Items[i].ToString());
                                else
                                    writer.Write(Util.i2s(i));
                            }
                        }
                    }
                    else
                    {
                        writer.Write(Util.ba2s(base.get(p, v)));
                    }
                    // Closing the writer flushes it before the bytes are copied out;
                    // MemoryStream.ToArray still works after the stream is closed.
                    writer.Close();
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns every item's text in list order, each ending in a newline; an empty list gives
        /// an empty string.
        /// </summary>
        string getitems()
        {
            CheckedListBox lb = (CheckedListBox)widget;
            string s = "";
            for (int i = 0; i < lb.Items.Count; i++)
            {
                s += lb.Items[i].ToString();
                s += "\n";
            }
            return s;
        }

        string getselection()
        {
            CheckedListBox lb = (CheckedListBox)widget;
            ListBox.SelectedObjectCollection SC = lb.SelectedItems; ;
            string s = "";
            for (int i = 0; i < SC.Count; i++)
            {
                s += SC[i].ToString();
                s += "\n";
            }
            return s;
        }

        string getselectionindex()
        {
            CheckedListBox lb = (CheckedListBox)widget;
            ListBox.SelectedIndexCollection SIC = lb.SelectedIndices;
            string s = "";
            for (int i = 0; i < SIC.Count; i++)
            {
                s += Util.i2s(SIC[i]);
                s += " ";
            }
            return s;
        }

        /// <summary>
        /// Lists the texts of the checked items, each ending in a newline. Being checked is tracked
        /// apart from being selected, so this can differ from getselection.
        /// </summary>
        string getchecked() {
            CheckedListBox lb = (CheckedListBox)widget;
            CheckedListBox.CheckedItemCollection SC = lb.CheckedItems;
            string s = "";
            for (int i = 0; i < SC.Count; i++) {
                s += SC[i].ToString();
                s += "\n";
            }
            return s;
        }

        /// <summary>
        /// Returns the indices of checked items, each followed by a space. For example, items 0 and
        /// 2 checked give "0 2 ".
        /// </summary>
        string getcheckedindex() {
            CheckedListBox lb = (CheckedListBox)widget;
            CheckedListBox.CheckedIndexCollection SIC = lb.CheckedIndices;
            string s = "";
            for (int i = 0; i < SIC.Count; i++) {
                s += Util.i2s(SIC[i]);
                s += " ";
            }
            return s;
        }

        void itemActivated(object sender, EventArgs e)
        {
            cevent = "button";
            pform.signalevent(this);
        }

        void itemSelectionChanged(object sender, EventArgs e)
        {
            cevent = "select";
            pform.signalevent(this);
        }

        /// <summary>
        /// Applies one property change. Index values are parsed with Util.c_strtoi, and
        /// out-of-range ones are reported through theWd.error without touching the control. Names
        /// not handled here go to the base.
        /// </summary>
        public override void set(string p, string v)
        {
            CheckedListBox lb = (CheckedListBox)widget;
            if (p == "items")
            {
                // When pform.pc6j is set, a leading '*' is dropped before the list is split.
                if (pform.pc6j && v.Length > 0 && v[0] == '*')
                {
                    v = v.Substring(1);
                }
                string[] items = Cmd.qsplit(v);
                // The whole list is replaced and every item starts unchecked. BeginUpdate and
                // EndUpdate hold back repainting until all items are added.
                lb.BeginUpdate();
                lb.Items.Clear();
                for (int i = 0; i < items.Length; i++)
                {
                    lb.Items.Add(items[i], CheckState.Unchecked);
                }
                lb.EndUpdate();
            }
            else if (p == "select")
            {
                int j = Util.c_strtoi(v);
                // -1 clears the selection; other negative values are out of range.
                if (j == -1 || (j >= 0 && j < lb.Items.Count))
                {
                    lb.SelectedIndex = Util.c_strtoi(v);
                }
                else {
                    RenvoRioApp.theApp.theWd.error("index out of range " + v);
                }
            }
            else if (p == "checked") {
                // The value is "index [flag]", split on single spaces. If no tokens remain after
                // Util.qsless, every item is unchecked. Otherwise the first token is the index.
                // The flag unchecks only when it is "0" after quotes are removed, and a missing
                // flag checks. For example, "2 0" unchecks item 2 and "2" checks it; tokens after
                // the second are ignored.
                string[] av = v.Split(new[] { ' ' });
                string[] xx = Util.qsless(av, "");
                if (xx.Length == 0) {
                    for (int j = 0; j < lb.Items.Count; j++)
                        lb.SetItemChecked(j, false);
                }
                else {
                    int k = Util.c_strtoi(xx[0]);
                    bool t = true;
                    if (xx.Length > 1) {
                        t = Util.remquotes(xx[1]) != "0";
                    }
                    if (k >= 0 && k < lb.Items.Count) {
                        lb.SetItemChecked(k, t);
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + v);
                    }
                }
            }
            else if (p == "tabstops") {
                string[] av = v.Split(new[] { ' ' });
                string[] zz = Util.qsless(av, "");
                // An empty token list is reported and leaves the current tab settings as they are.
                if (zz.Length == 0) {
                    RenvoRioApp.theApp.theWd.error("set tabstop requires 1 or more numbers: " + v);
                    return;
                }
                int[] ii = new int[zz.Length];
                for (int i = 0; i < zz.Length; i++) {
                    ii[i] = (pform.pc6j ? 1 : 1) * Util.c_strtoi(zz[i]);
                }
                // Switches to custom tab offsets. AddRange appends to any offsets set by earlier
                // calls.
                lb.UseTabStops = false;
                lb.UseCompatibleTextRendering = true;
                lb.UseCustomTabOffsets = true;
                lb.CustomTabOffsets.AddRange(ii);
            }
            else if (p == "colwidth") {
                // ColumnWidth sets the width of the columns when the box is multi-column; zero and
                // up are accepted.
                int j = Util.c_strtoi(v);
                if (j >= 0) {
                    lb.ColumnWidth = j;
                }
                else {
                    RenvoRioApp.theApp.theWd.error("invalid width " + v);
                }
            }
            else
            {
                base.set(p, v);
            }
        }

        /// <summary>
        /// Writes two pairs with Util.spair. id gets the selected text or texts and id+"_select"
        /// gets the index or indices, in the same forms that get uses for text and select. With
        /// nothing selected, id gets an empty string and id+"_select" gets "_1".
        /// </summary>
        public override byte[] state()
        {
            CheckedListBox lb = (CheckedListBox)widget;
            using (MemoryStream stream = new MemoryStream()) {
                using (StreamWriter writer = new StreamWriter(stream)) {
                    ListBox.SelectedObjectCollection SC = lb.SelectedItems;
                    if (SC.Count == 0) {
                        writer.Write(Util.spair(id, ""));
                        writer.Write(Util.spair(id + "_select", "_1"));
                    }
                    else if (lb.SelectionMode != SelectionMode.One) {
                        writer.Write(Util.spair(id, getselection()));
                        writer.Write(Util.spair(id + "_select", getselectionindex()));
                    }
                    else {
                        int i = lb.SelectedIndex;
                        writer.Write(Util.spair(id, lb.Items[i].ToString()));
                        writer.Write(Util.spair(id + "_select", Util.i2s(i)));
                    }
                    writer.Close();
                }
                return stream.ToArray();
            }
        }
    }
}
