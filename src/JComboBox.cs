/*
 * Wraps a WinForms ComboBox as a Child control. The constructor chooses between an editable box
 * and a fixed drop-down list from the options. It hooks selection and key events, which set cevent
 * and call pform.signalevent. get and state report the selected text and index. set replaces the
 * items, text, selection and a read-only flag, and passes anything else to the Child base. The
 * readOnly field links set and OnKeyDown: set turns it on and the key handler then blocks input.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace J.Net
{
    [System.ComponentModel.DesignerCategory("Code")]
    class JComboBox : Child
    {
        /// <summary>
        /// When true, OnKeyDown swallows every key except Up and Down, so the user can only step
        /// through items. Return is swallowed too, so no "button" event is raised.
        /// </summary>
        bool readOnly;

        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                ((ComboBox)widget).Dispose();
            }
        }

        public JComboBox(string n, string s, JForm f, Pane p)
            : base(n, s, f, p)
        {
            type = "combobox";
            ComboBox cb = new ComboBox();
            if (RenvoRioApp.theApp.theWd.fontdef != null) {
                cb.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            }
            widget = cb;
            string name = n;
            string[] av = Cmd.qsplit(s);
            av = Util.strip(av, "cbs_");

            // The options and the allowed list built from Wd.cbs_style both pass through
            // Util.strip with "cbs_". On rejection the constructor returns before the name, styles
            // or handlers are set.
            if (RenvoRioApp.theApp.theWd.invalidopt(n, av, "edit drop " + Util.strip(Wd.cbs_style, "cbs_"))) {
                return;
            }

            cb.Name = name;
            childStyle(av);

            // "edit" and "drop" both give the editable DropDown style. With neither, the box is a
            // DropDownList and the user can only pick listed items.
            if (av.Contains("edit")) {
                cb.DropDownStyle = ComboBoxStyle.DropDown;
            }
            else if (av.Contains("drop")) {
                cb.DropDownStyle = ComboBoxStyle.DropDown;
            }
            else {
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
            }

            if (Util.sacontains(av, "sort")) {
                cb.Sorted = true;
            }

            // Only a change of selected index reports "select"; typing into an editable box raises
            // no event here.
            cb.SelectedIndexChanged += new EventHandler(itemSelectionChanged);
            cb.KeyDown += new KeyEventHandler(OnKeyDown);
            cb.PreviewKeyDown += new PreviewKeyDownEventHandler(OnPreviewKeyDown);
        }

        private void OnKeyDown(object sender, KeyEventArgs e) {
            ComboBox cb = (ComboBox)widget;
            Keys key = e.KeyCode;
            if (readOnly) {
                if (key != Keys.Up && key != Keys.Down) {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            // Return without Ctrl or Shift is consumed and reported as a "button" event, unless
            // readOnly has already swallowed it.
            if (key == Keys.Return && !e.Control && !e.Shift) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                cevent = "button";
                pform.signalevent(this);
            }
        }

        /// <summary>
        /// Marks Return as an input key so that OnKeyDown receives it instead of the form.
        /// </summary>
        private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            Keys key = e.KeyCode;
            if (key != Keys.Return)
                return;
            e.IsInputKey = true;
        }

        public override byte[] get(string p, string v)
        {
            ComboBox cb = (ComboBox)widget;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream)) {
                    if (p == "property")
                    {
                        writer.Write("edit\nallitems\nselect\ntext\n");
                        writer.Write(Util.ba2s(base.get(p, v)));
                    }
                    else if (p == "edit") {
                        // "edit" reads 0 for a DropDownList and 1 for the editable style.
                        writer.Write(Util.i2s((cb.DropDownStyle == ComboBoxStyle.DropDownList) ? 0 : 1));
                    }
                    else if (p == "allitems") {
                        writer.Write(getitems());
                    }
                    else if (p == "text" || p == "select")
                    {
                        // A negative index gives an empty string for text and "-1" for select.
                        // Otherwise text returns cb.Text and select returns the index.
                        int i = cb.SelectedIndex;
                        if (i < 0) {
                            if (p == "text")
                                writer.Write("");
                            else
                                writer.Write(Util.i2s(-1));
                        }
                        else if (p == "text") {
                            writer.Write(cb.Text);
                        }
                        else {
                            writer.Write(Util.i2s(i));
                        }
                    }
                    else
                    {
                        writer.Write(Util.ba2s(base.get(p, v)));
                    }
                    writer.Close();
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Joins every item's text in list order, each followed by a newline.
        /// </summary>
        string getitems()
        {
            ComboBox cb = (ComboBox)widget;
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < cb.Items.Count; i++) {
                s.Append(cb.Items[i].ToString());
                s.Append("\n");
            }
            return s.ToString();
        }

        void itemSelectionChanged(object sender, EventArgs e) {
            cevent = "select";
            pform.signalevent(this);
        }

        public override void set(string p, string v)
        {
            ComboBox cb = (ComboBox)widget;
            if (p == "items")
            {
                // Replaces the whole list. BeginUpdate and EndUpdate hold back repainting until
                // all items are added.
                string[] items = Cmd.qsplit(v);
                cb.BeginUpdate();
                cb.Items.Clear();
                for (int i = 0; i < items.Length; i++)
                {
                    cb.Items.Add(items[i]);
                }
                cb.EndUpdate();
            }
            else if (p == "text" && cb.DropDownStyle != ComboBoxStyle.DropDownList) {
                cb.Text = v;
            }
            else if (p == "readonly") {
                // Any value except "0", after quotes are removed, turns read-only on.
                readOnly = (Util.remquotes(v) != "0");
            }
            else if (p == "select") {
                int j = Util.c_strtoi(v);
                // -1 clears the selection; any other value must be an existing index or it is
                // reported as an error.
                if (j == -1 || (j >= 0 && j < cb.Items.Count)) {
                    cb.SelectedIndex = Util.c_strtoi(v);
                }
                else {
                    RenvoRioApp.theApp.theWd.error("index out of range " + v);
                }
            }
            else
            {
                base.set(p, v);
            }
        }

        public override byte[] state()
        {
            ComboBox cb = (ComboBox)widget;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream)) {
                    // With no selection, both id and id+"_select" are written empty; otherwise
                    // they get the text and the index.
                    int i = cb.SelectedIndex;
                    if (i < 0) {
                        writer.Write(Util.spair(id, ""));
                        writer.Write(Util.spair(id + "_select", ""));
                    }
                    else {
                        writer.Write(Util.spair(id, cb.Text));
                        writer.Write(Util.spair(id + "_select", Util.i2s(i)));
                    }
                    writer.Close();
                }
                return stream.ToArray();
            }
        }
    }
}
