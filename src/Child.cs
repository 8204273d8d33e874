using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// Base of every control that cc makes: its id, form, pane, widget, the event fields sent to
	/// the engine, and the placement the form's resize rules work on.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class Child : IDisposable
	{
		public string id;
		public string eid;                   // id sent with an event; menus and toolbars set it per item
		public string type = "";
		public Control widget;
		public JForm pform;
		public Pane ppane;
		public string locale = "";
		public string cevent = "";
		public string sysdata = "";
		public string fakeparent;            // form id to report instead of pform's, when set
		public Child container;              // enclosing groupbox or staticbox, if any
		protected bool disposed;
		public bool grouped;
		public bool nopas;                   // left out of autosize and resize rules

		// placement at creation, in pane coordinates
		public int locx, locy, sizew, sizeh;
		public bool leftmove, rightmove, topmove, bottommove;
		public bool leftscale, rightscale, topscale, bottomscale;

		// extent and padding when this child is a container
		public int bwidth, bheight, pasx, pasy;

		private string tooltip = "";

		public Child(string n, string s, JForm f, Pane p)
		{
			id = n;
			eid = n;
			pform = f;
			ppane = p;
		}

		public virtual void Dispose()
		{
			if (!disposed) {
				disposed = true;
				if (widget != null) widget.Dispose();
			}
		}

		/// <summary>
		/// Makes this child's form the current form.
		/// </summary>
		public virtual void setform()
		{
			RenvoRioApp.theApp.theWd.form = pform;
		}

		public virtual byte[] state()
		{
			return new byte[0];
		}

		/// <summary>
		/// The common child styles: move and scale flags, ws_disabled and ws_border.
		/// </summary>
		public void childStyle(string[] opt)
		{
			leftmove = Util.sacontains(opt, "leftmove");
			rightmove = Util.sacontains(opt, "rightmove");
			topmove = Util.sacontains(opt, "topmove");
			bottommove = Util.sacontains(opt, "bottommove");
			leftscale = Util.sacontains(opt, "leftscale");
			rightscale = Util.sacontains(opt, "rightscale");
			topscale = Util.sacontains(opt, "topscale");
			bottomscale = Util.sacontains(opt, "bottomscale");
			if (widget == null) return;
			if (Util.sacontains(opt, "ws_disabled")) widget.Enabled = false;
			if (Util.sacontains(opt, "ws_border")) {
				var pb = widget.GetType().GetProperty("BorderStyle");
				if (pb != null && pb.PropertyType == typeof(BorderStyle)) pb.SetValue(widget, BorderStyle.FixedSingle, null);
			}
		}

		public void setxy(int x, int y)
		{
			if (widget != null) widget.Location = new Point(x, y);
		}

		public void setwh(int w, int h)
		{
			if (widget != null) widget.Size = new Size(w, h);
		}

		public virtual byte[] get(string p, string v)
		{
			string t = "";
			if (p == "property") {
				t = "enable\nfocus\nfont\nhasfocus\nhwnd\nid\nlocale\nproperty\nstate\nsysdata\ntooltip\ntype\nvisible\nwh\nxywh\n";
			} else if (p == "enable") {
				t = Util.i2s(widget.Enabled ? 1 : 0);
			} else if (p == "focus") {
				Child c = pform.getfocus();
				t = c != null ? c.id : "";
			} else if (p == "font") {
				t = Utils.fontspec(widget.Font);
			} else if (p == "hasfocus") {
				t = Util.i2s(widget.Focused ? 1 : 0);
			} else if (p == "hwnd") {
				t = pform.hschild(this);
			} else if (p == "id") {
				t = id;
			} else if (p == "locale") {
				t = locale;
			} else if (p == "state") {
				return state();
			} else if (p == "sysdata") {
				t = sysdata;
			} else if (p == "tooltip") {
				t = tooltip;
			} else if (p == "type") {
				t = type;
			} else if (p == "visible") {
				t = Util.i2s(widget.Visible ? 1 : 0);
			} else if (p == "wh") {
				t = Util.i2s(widget.Width) + " " + Util.i2s(widget.Height);
			} else if (p == "xywh") {
				t = Util.i2s(widget.Left) + " " + Util.i2s(widget.Top) + " " + Util.i2s(widget.Width) + " " + Util.i2s(widget.Height);
			} else {
				RenvoRioApp.theApp.theWd.error("get command not recognized: " + id + " " + p);
			}
			return Util.s2ba(t);
		}

		public virtual void set(string p, string v)
		{
			string[] a = Cmd.qsplit(v);
			if (p == "enable") {
				widget.Enabled = Util.remquotes(v) != "0";
			} else if (p == "focus") {
				widget.Focus();
			} else if (p == "font") {
				JFont jf = new JFont(v);
				if (jf.error) {
					RenvoRioApp.theApp.theWd.error("set font command failed: " + id + " " + v);
					return;
				}
				widget.Font = jf.font;
			} else if (p == "invalid") {
				widget.Invalidate();
			} else if (p == "show" || p == "visible") {
				widget.Visible = Util.remquotes(v) != "0";
			} else if (p == "tooltip") {
				tooltip = Util.remquotes(v);
				pform.settooltip(widget, tooltip);
			} else if (p == "wh" || p == "xywh") {
				int k = p == "wh" ? 2 : 4;
				if (a.Length != k) {
					RenvoRioApp.theApp.theWd.error("set " + p + " requires " + k + " numbers: " + id + " " + v);
					return;
				}
				if (k == 4) {
					locx = Util.c_strtoi(a[0]);
					locy = Util.c_strtoi(a[1]);
					setxy(locx, locy);
				}
				sizew = Util.c_strtoi(a[k - 2]);
				sizeh = Util.c_strtoi(a[k - 1]);
				setwh(Math.Abs(sizew), Math.Abs(sizeh));
			} else {
				RenvoRioApp.theApp.theWd.error("set command not recognized: " + id + " " + p);
			}
		}
	}
}
