/*
 * Wraps a WinForms DataGridView as a Child control that acts as a typed table. The ColumnType
 * array runs parallel to the columns and marks each one as integer (1), floating (2), date (3) or
 * text (any other code). set uses these codes to convert incoming strings, and get and state write
 * dates back as yyyy-MM-dd. The grid selects whole rows, one at a time. Double-click reports
 * "button" and a change of selection reports "select" through pform.signalevent. Columns are
 * created with the columncount command, which also resizes ColumnType to match.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;


namespace J.Net
{
    [System.ComponentModel.DesignerCategory("Code")]
    internal class JDataGrid : Child
    {
        public override void Dispose() {
            if (!disposed)
            {
                disposed = true;
                ((DataGridView)widget).Dispose();
            }
        }

        /// <summary>
        /// Holds one type code per column, index for index with the grid's columns. It starts empty
        /// and only the columncount command resizes it. Code 1 stores long, 2 stores double, 3
        /// stores a DateTime parsed as yyyy-MM-dd, and any other code stores the string.
        /// </summary>
        private int[] ColumnType = new int[0];

        public JDataGrid(string n, string s, JForm f, Pane p):base(n,s,f,p)
        {
            type = "datagrid";
            DataGridView dgv = new DataGridView();
            if (RenvoRioApp.theApp.theWd.fontdef != null) {
                dgv.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            }
            widget = dgv;
            string name = n;
            string[] av = Cmd.qsplit(s);

            // The allowed-option list is empty. On rejection the constructor returns before the
            // styles, name, layout and handlers are set.
            if (RenvoRioApp.theApp.theWd.invalidopt(n, av, "")) {
                return;
            }

            childStyle(av);
            dgv.Name = name;

            // Row headers are hidden and row heights follow the displayed cell content. A click
            // selects a whole row, and with MultiSelect off SelectedRows holds at most one row.
            dgv.RowHeadersVisible = false;
            dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.MultiSelect = false; // default is true

            dgv.DoubleClick += new EventHandler(itemActivated);
            dgv.SelectionChanged += new EventHandler(itemSelectionChanged);
        }

        void itemActivated(object sender, EventArgs e)
        {
            cevent = "button";
            pform.signalevent(this);
        }

        /// <summary>
        /// No event is raised when the selection is empty or holds only the blank new-entry row at
        /// the bottom, so moving onto that row is not reported.
        /// </summary>
        void itemSelectionChanged(object sender, EventArgs e)
        {
            DataGridView dgv = (DataGridView)widget;

            DataGridViewSelectedRowCollection rows = dgv.SelectedRows;
            if (rows.Count == 0 || (rows.Count == 1 && rows[0].IsNewRow)) {
                return;
            }
            cevent = "select";
            pform.signalevent(this);
        }

        /// <summary>
        /// Answers a query. "columncount" returns the column count, "value" returns one cell's
        /// text, and "property" lists caption and text before the base list. Other names go to the
        /// base.
        /// </summary>
        public override byte[] get(string p, string v)
        {
            DataGridView dgv = (DataGridView)widget;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream)) {
                    if (p == "property")
                    {
                        writer.Write("caption\ntext\n");
                        writer.Write(Util.ba2s(base.get(p, v)));
                    }
                    else if (p == "columncount") {
                        writer.Write(Util.i2s(dgv.ColumnCount));
                    }
                    else if (p == "value") {
                        // Arguments come row first, then column, while the DataGridView indexer
                        // takes the column first. Dates are written as yyyy-MM-dd in the invariant
                        // culture, the form set expects for type-3 columns, and a null cell gives
                        // an empty string. On an argument error only theWd.error is called, and
                        // empty bytes are returned.
                        string[] av = Cmd.qsplit(v);
                        int r = 0, c = 0;
                        if (av.Length >= 2) {
                            r = Util.c_strtoi(av[0]);
                            c = Util.c_strtoi(av[1]);
                            if (r >= 0 && r < dgv.RowCount && c >= 0 && c < dgv.ColumnCount) {
                                if (dgv[c, r].Value != null) {
                                    if (dgv[c, r].Value.GetType() == typeof(DateTime)) {
                                        writer.Write(((DateTime)dgv[c,r].Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                                    }
                                    else
                                        writer.Write(dgv[c, r].Value.ToString());
                                }
                                else
                                    writer.Write("");
                            }
                            else {
                                RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                            }
                        }
                        else {
                            RenvoRioApp.theApp.theWd.error("require 2 numbers "+p + " " +v);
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
        /// Dispatches on the property name, with the value split once into av for every command.
        /// Each handled branch returns, so only unknown names reach base.set.
        /// </summary>
        public override void set(string p, string v)
        {
            DataGridView dgv = (DataGridView)widget;
            string pp = p;
            string[] av = Cmd.qsplit(v);
            int r=0,c=0;
            // "value row column [text]" stores the text converted by the column's type code.
            // Without the third token, the cell gets that type's empty value: 0, 0.0, null or an
            // empty string. For example, on a type-2 column "0 1 2.5" stores the double 2.5 in row
            // 0, column 1. long.Parse and double.Parse use the current culture, so the decimal
            // separator follows system settings.
            if (pp == "value") {
                if (av.Length >= 2) {
                    r = Util.c_strtoi(av[0]);
                    c = Util.c_strtoi(av[1]);
                    if (r >= 0 && r < dgv.RowCount && c >= 0 && c < dgv.ColumnCount) {
                        if (ColumnType[c] == 1) {
                            if (av.Length > 2) {
                                dgv[c, r].Value = long.Parse(av[2]);
                            }
                            else {
                                dgv[c, r].Value = 0;
                            }
                        }
                        else if (ColumnType[c] == 2) {
                            if (av.Length > 2) {
                                dgv[c, r].Value = double.Parse(av[2]);
                            }
                            else {
                                dgv[c, r].Value = 0.0;
                            }
                        }
                        else if (ColumnType[c] == 3) {
                            if (av.Length > 2) {
                                dgv[c, r].Value = DateTime.ParseExact(av[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            }
                            else {
                                dgv[c, r].Value = null;
                            }
                        }
                        else {
                            if (av.Length > 2) {
                                dgv[c, r].Value = av[2];
                            }
                            else {
                                dgv[c, r].Value = "";
                            }
                        }
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " +v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 numbers " + p + " " + v);
                }
                return;
            }

            if (pp == "columncount") {
                if (av.Length >= 1) {
                    r = Util.c_strtoi(av[0]);
                    if (r>= 0) {
                        // Array.Resize keeps the codes of the columns that remain and gives new
                        // columns code 0, which means text. For example, going from 2 to 4 columns
                        // keeps the codes of columns 0 and 1 and makes columns 2 and 3 text.
                        dgv.ColumnCount = Util.c_strtoi(av[0]);
                        Array.Resize<int>(ref ColumnType, dgv.ColumnCount);
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 1 number " + p + " " + v);
                }
                return;
            }
            if (pp == "columntype") {
                if (av.Length >= 2) {
                    r = Util.c_strtoi(av[0]);
                    if (r >= 0 && r < dgv.ColumnCount) {
                        // "columntype column code" only affects later value and rowsadd
                        // conversions; existing cells keep the objects they already hold.
                        ColumnType[r] = Util.c_strtoi(av[1]);
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 numbers " + p + " " + v);
                }
                return;
            }
            if (pp == "columnalignment") {
                if (av.Length >= 2) {
                    r = Util.c_strtoi(av[0]);
                    if (r >= 0 && r < dgv.ColumnCount) {
                        try {
                            // The alignment name is matched case-insensitively against
                            // DataGridViewContentAlignment, for example "middleright". An unknown
                            // name is reported as an argument error.
                            dgv.Columns[r].DefaultCellStyle.Alignment = (DataGridViewContentAlignment)Enum.Parse(typeof(DataGridViewContentAlignment), av[1], true);
                        } catch (Exception) {
                        RenvoRioApp.theApp.theWd.error("argument error " + p + " " + v);
                        }
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 arguments " + p + " " + v);
                }
                return;
            }

            if (pp == "columnformat") {
                if (av.Length >= 2) {
                    r = Util.c_strtoi(av[0]);
                    if (r >= 0 && r < dgv.ColumnCount) {
                        // The format is a .NET format string applied when cells are displayed, for
                        // example "N2" for two decimals on a numeric column.
                        dgv.Columns[r].DefaultCellStyle.Format = av[1];
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 arguments " + p + " " + v);
                }
                return;
            }

            if (pp == "columnname") {
                if (av.Length >= 1) {
                    r = Util.c_strtoi(av[0]);
                    if (r >= 0 && r < dgv.ColumnCount) {
                        // The second token is optional; without it the column name becomes empty.
                        if (av.Length >= 2) {
                            dgv.Columns[r].Name = av[1];
                        }
                        else {
                            dgv.Columns[r].Name = "";
                        }
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 arguments " + p + " " + v);
                }
                return;
            }

            if (pp == "columnwidth") {
                if (av.Length >= 2) {
                    r = Util.c_strtoi(av[0]);
                    if (r >= 0 && r < dgv.ColumnCount) {
                        dgv.Columns[r].Width = Util.c_strtoi(av[1]);
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 2 numbers " + p + " " + v);
                }
                return;
            }

            if (pp == "editmode") {
                if (av.Length >= 1) {
                    try {
                        // The name is matched case-insensitively against DataGridViewEditMode, for
                        // example "EditOnEnter". Unknown names are reported.
                        dgv.EditMode = (DataGridViewEditMode)Enum.Parse(typeof(DataGridViewEditMode), av[0], true);
                    } catch (Exception) {
                        RenvoRioApp.theApp.theWd.error("argument error " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 1 argument " + p + " " + v);
                }
                return;
            }
            if (pp == "readonly") {
                // Any value except "0", after quotes are removed, makes the whole grid read-only.
                dgv.ReadOnly = (Util.remquotes(v) != "0");
                return;
            }
            if (pp == "rowsadd") {
                // "rowsadd" needs exactly one token per column. Each token is converted by its
                // column's code, and a token that fails to parse is stored as the raw string
                // instead. For example, with codes 1, 0, 2 the tokens "7 abc 12" become 7L, "abc"
                // and 12.0, while "x abc 12" stores "x" in the first column.
                if (av.Length == dgv.ColumnCount) {
                    object[] o = new Object[dgv.ColumnCount];
                    for (r = 0; r < dgv.ColumnCount; r++) {
                        try {
                            if (this.ColumnType[r] == 1) {
                                o[r]=long.Parse(av[r]);
                            }
                            else if (ColumnType[r] == 2) {
                                o[r] =double.Parse(av[r]);
                            }
                        else if (ColumnType[r] == 3) {
                            o[r]=DateTime.ParseExact(av[r], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        else {
                            o[r]=av[r];
                        }
                        } catch (Exception) {
                            o[r]=av[r];
                        }
                    }
                    dgv.Rows.Add(o);
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require " + dgv.ColumnCount + " argument " + p + " " + v);
                }
                return;
            }
            if (pp == "rowsclear") {
                // Removes all data rows; Refresh repaints the grid right away.
                dgv.Rows.Clear();
                dgv.Refresh();
                return;
            }
            if (pp == "rowsremove") {
                if (av.Length >= 1) {
                    r = Util.c_strtoi(av[0]);
                    // The new-entry row is excluded because it holds no data and the grid does not
                    // allow it to be removed.
                    if (r >= 0 && r < dgv.RowCount && r != dgv.NewRowIndex) {
                        dgv.Rows.RemoveAt(r);
                    }
                    else {
                        RenvoRioApp.theApp.theWd.error("index out of range " + p + " " + v);
                    }
                }
                else {
                    RenvoRioApp.theApp.theWd.error("require 1 number " + p + " " + v);
                }
                return;
            }
            base.set(p, v);
        }

        /// <summary>
        /// For each selected data row, writes every cell value on its own line, with rows joined
        /// one after another. Dates use yyyy-MM-dd and null cells leave an empty line. For example,
        /// a row with cells 7, "abc" and null gives "7\nabc\n\n".
        /// </summary>
        string getselection()
        {
            DataGridView dgv = (DataGridView)widget;
            DataGridViewSelectedRowCollection rows = dgv.SelectedRows;
            string s = "";
            for (int i = 0; i < rows.Count; i++) {
                if (rows[i].IsNewRow) {
                    continue;
                }
                for (int j = 0; j < rows[i].Cells.Count; j++) {
                    if (rows[i].Cells[j].Value != null) {
                        if (rows[i].Cells[j].Value.GetType() == typeof(DateTime)) {
                            s += ((DateTime)rows[i].Cells[j].Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        else {
                            s += rows[i].Cells[j].Value.ToString();
                        }
                    }
                    else {
                        s = s ?? "";
                    }
                    s += "\n";
                }
            }
            return s;
        }

        /// <summary>
        /// Returns the row indices of the selected data rows, each followed by a space; the
        /// new-entry row is skipped.
        /// </summary>
        string getselectionindex()
        {
            DataGridView dgv = (DataGridView)widget;
            DataGridViewSelectedRowCollection rows = dgv.SelectedRows;
            string s ="";
            for (int i = 0; i < rows.Count; i++) {
                if (rows[i].IsNewRow) {
                    continue;
                }
                s += Util.i2s(rows[i].Index);
                s += " ";
            }
            return s;
        }


        /// <summary>
        /// Writes two pairs with Util.spair: id with the selected row's cell values and
        /// id+"_select" with its index. Both are empty when nothing is selected, and also when only
        /// the new-entry row is selected, since both getters skip it.
        /// </summary>
        public override byte[] state()
        {
            DataGridView dgv = (DataGridView)widget;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream)) {
                    DataGridViewSelectedRowCollection rows = dgv.SelectedRows;
                    if (rows.Count == 0) {
                        writer.Write(Util.spair(id, ""));
                        writer.Write(Util.spair(id + "_select", ""));
                    }
                    else {
                        writer.Write(Util.spair(id, getselection()));
                        writer.Write(Util.spair(id + "_select", getselectionindex()));
                    }
                    writer.Close();
                }
                return stream.ToArray();
            }
        }
    }
}
