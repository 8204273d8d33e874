using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// The panel a form shows its children on. cc makes children here; each widget goes at the
	/// pending xywh rectangle, or into the open bin layout, and fini lays the layouts out.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class Pane : Panel
	{
		public int buttongroup = -1;           // radio button group of the current run, -1 none
		public string lasttype = "";           // type of the child made last
		private JForm pform;
		private List<Layout> open = new List<Layout>();     // open layouts, innermost last
		private List<Layout> done = new List<Layout>();     // closed top layouts not yet laid out
		private Dictionary<Control, Layout> bins = new Dictionary<Control, Layout>();
		private Dictionary<Control, Child> kids = new Dictionary<Control, Child>();
		private int[] xywh;                    // pending rectangle for the next child
		private int nexty;                     // top of the next top layout

		public Pane(int n, JForm f)
		{
			pform = f;
			f.Resize += (s, e) => fit();
			f.Layout += (s, e) => fit();
		}

		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			fit();
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			base.OnLocationChanged(e);
			fit();
		}

		/// <summary>
		/// Fills the form's client area below the toolbar and above the status bar.
		/// </summary>
		private void fit()
		{
			if (Parent != pform) return;
			if (pform.tbar != null && pform.tbar.widget != null) Top = pform.tbar.widget.Height;
			int sh = pform.sbar != null && pform.sbar.widget != null ? pform.sbar.widget.Height : 0;
			Size = new Size(pform.ClientSize.Width, Math.Max(0, pform.ClientSize.Height - Top - sh));
		}

		public void setxywh(int[] r)
		{
			xywh = r;
		}

		public Child addchild(string id, string type, string opts)
		{
			Child c;
			if (type == "editijx" || type == "editijs") c = new JEditIjs(id, opts, pform, this, type);
			else if (type == "editint") c = new JEditInt(id, opts, pform, this);
			else if (type == "editnum") c = new JEditNum(id, opts, pform, this);
			else if (type == "editmask") c = new JEditMask(id, opts, pform, this);
			else if (type == "image") c = new JImage(id, opts, pform, this);
			else if (type == "webview") c = new JWebBrowser(id, opts, pform, this);
			else if (type == "groupbox") c = new JGroupBox(id, opts, pform, this);
			else if (type == "staticbox") c = new JStaticBox(id, opts, pform, this);
			else if (type == "progressbar") c = new JProgressBar(id, opts, pform, this);
			else if (type == "radiobutton") c = new JRadioButton(id, opts, pform, this);
			else if (type == "combobox") c = new JComboBox(id, opts, pform, this);
			else if (type == "datagrid") c = new JDataGrid(id, opts, pform, this);
			else if (type == "checkedlistbox") c = new JCheckedListBox(id, opts, pform, this);
			else if (type == "trackbar") c = new JTrackBar(id, opts, pform, this);
			else if (type == "timepicker") c = new JTimePicker(id, opts, pform, this);
			else if (type == "scrollbar") c = new JHScrollBar(id, opts, pform, this);
			else if (type == "scrollbarv") c = new JVScrollBar(id, opts, pform, this);
			else if (type == "opengl") c = new JOpengl(id, opts, pform, this);
			else {
				RenvoRioApp.theApp.theWd.error("child not supported: " + id + " " + type);
				return null;
			}
			if (RenvoRioApp.theApp.theWd.failed() || c.widget == null) {
				if (c.widget != null) c.widget.Dispose();
				xywh = null;
				return null;
			}
			pform.addchild(c);
			lasttype = c.type;
			kids[c.widget] = c;
			if (xywh != null) {
				c.locx = xywh[0];
				c.locy = xywh[1];
				c.sizew = xywh[2];
				c.sizeh = xywh[3];
				c.widget.Location = new Point(c.locx, c.locy);
				c.widget.Size = new Size(Math.Abs(c.sizew), Math.Abs(c.sizeh));
				Controls.Add(c.widget);
				xywh = null;
			} else {
				if (open.Count == 0) bin("v");
				Layout l = open.FindLast(x => x.bin != null);
				if (l == null) Controls.Add(c.widget);
				else l.addWidget(c.widget);
			}
			if (pform.shown) pform.autosize();    // autosize lays out the panes (fini)
			return c;
		}

		/// <summary>
		/// bin letters: h v g u l open a layout, s adds a stretch, p spacing and m margins (each
		/// with an optional number), z closes the innermost layout.
		/// </summary>
		public void bin(string s)
		{
			for (int i = 0; i < s.Length; i++) {
				char c = s[i];
				int j = i;
				while (j + 1 < s.Length && char.IsDigit(s[j + 1])) j++;
				int num = j > i ? Util.c_strtoi(s.Substring(i + 1, j - i)) : 0;
				i = j;
				Layout top = open.Count > 0 ? open[open.Count - 1] : null;
				if ("hvgul".IndexOf(c) >= 0) {
					Layout l = new Layout(c, 0, this);
					if (l.bin != null) bins[l.bin] = l;
					if (top != null) top.addLayout(l);
					open.Add(l);
				} else if (c == 's' && top != null) {
					top.addStretch(num);
				} else if (c == 'p' && top != null) {
					top.setSpacing(num);
				} else if (c == 'm' && top != null) {
					top.setContentsMargins(num, num, num, num);
				} else if (c == 'z' && top != null) {
					close();
				}
			}
		}

		private void close()
		{
			Layout l = open[open.Count - 1];
			open.RemoveAt(open.Count - 1);
			if (open.Count == 0) done.Add(l);
		}

		/// <summary>
		/// Closes the open layouts and lays out each finished top layout below the last: a v
		/// layout puts its items in a column, an h layout in a row, each widget at its own size.
		/// Every child's placed rectangle is recorded in locx locy sizew sizeh.
		/// </summary>
		public void fini()
		{
			while (open.Count > 0) close();
			foreach (Layout l in done) {
				if (l.bin == null) continue;
				Size z = place(l, 0, nexty);
				nexty += z.Height;
				l.Dispose();
			}
			done.Clear();
		}

		private Size place(Layout l, int x0, int y0)
		{
			Control box = l.box;
			int x = x0, y = y0, w = 0, h = 0;
			foreach (Control item in new List<Control>(box.Controls.Cast<Control>())) {
				Size z;
				if (bins.ContainsKey(item)) {
					z = place(bins[item], x, y);
				} else if (kids.ContainsKey(item)) {
					Child c = kids[item];
					z = item.Size;
					Controls.Add(item);
					item.Location = new Point(x, y);
					c.locx = x;
					c.locy = y;
					c.sizew = z.Width;
					c.sizeh = z.Height;
				} else continue;
				if (l.type == 'h') {
					x += z.Width;
					h = Math.Max(h, z.Height);
				} else {
					y += z.Height;
					w = Math.Max(w, z.Width);
				}
			}
			return l.type == 'h' ? new Size(x - x0, h) : new Size(w, y - y0);
		}
	}
}
