/*
 * Wraps a horizontal WinForms scroll bar as a child control, configured from up to four numeric
 * options and driven by named properties. The constructor builds the bar and hooks value changes
 * to the form's event signal. get and set translate max, min and pos or value to the bar's limits,
 * and get also reports pagesize. state reports the current position, and position writes are
 * clamped into the current Minimum to Maximum range.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
namespace J.Net {

	[DesignerCategory ("Code")]
	internal class JHScrollBar : Child {
		bool Vertical;
		public override void Dispose() {
			if (! disposed) {
				disposed = true;
				((HScrollBar)widget).Dispose();
			}
			}

		public JHScrollBar (string n, string s, JForm f, Pane p)
		 : base (n, s, f, p)
		{
			type = "scrollbar";
			
			// Process optional arguments minimum, value, maximum, large_change
			string[] tok = Cmd.qsplit(s);
			tok = Util.strip (tok, "sbs_");
			string o = Util.strip (Wd.sbs_style, "sbs_");
			if (RenvoRioApp.theApp.theWd.invalidopt (n, tok, o != null ? o : ""))
				return;
			
			childStyle (tok);
			
			int i = 0;
			HScrollBar o1 = new HScrollBar();
			if (RenvoRioApp.theApp.theWd.fontdef != null)
				o1.Font  = RenvoRioApp.theApp.theWd.fontdef.font;
			widget = o1;
			
			// Numeric options are read by position as minimum, value, maximum and large change;
			// the first non-numeric token ends the sequence.
			if (i < tok.Length && Util.isNumber(tok[i])) {
				o1.Minimum  = Util.c_strtoi(tok[i]);
				i++;
			}
			if (i < tok.Length && Util.isNumber(tok[i])) {
				o1.Value   = Math.Min(o1.Maximum, Math.Max(o1.Minimum, Util.c_strtoi(tok[i])));
				i++;
			}
			if (i < tok.Length && Util.isNumber(tok[i])) {
				o1.Maximum  = Util.c_strtoi(tok[i]);
				// The value was clamped against the default maximum before the real one was known,
				// so it is re-read from the previous token. Example: options 0 150 200 first clamp
				// 150 to the bar's default maximum of 100, then after Maximum becomes 200 the
				// value is set to 150.
				o1.Value   = Math.Min(o1.Maximum, Math.Max(o1.Minimum, Util.c_strtoi(tok[i-1])));
				i++;
			}
			if (i < tok.Length && Util.isNumber(tok[i])) {
				o1.LargeChange = Util.c_strtoi(tok[i]);
				i++;
			}
			
			// Each change of position marks the event as button and signals the owning form.
			o1.ValueChanged += delegate (object source, EventArgs e) {
				cevent = "button";
				pform.signalevent (this);
			};
		}

		public override byte[] get (string p, string v) {
			HScrollBar o = (HScrollBar)widget;;
			MemoryStream ret = new MemoryStream();
			using (StreamWriter w = new StreamWriter(ret)) {
				if (p == "property") {
					w.Write("max\nmin\npos\nvalue\n");
					w.Write(Util.ba2s (base.get(p, v)));
				} else if (p == "max") {
					w.Write(Util.i2s(o.Maximum ));
				} else if (p == "min") {
					w.Write(Util.i2s(o.Minimum ));
				} else if (p == "pos" || p == "value") {
					w.Write(Util.i2s(o.Value ));
				} else if (p == "pagesize") {
					w.Write(Util.i2s(o.LargeChange));
				} else {  // Must be at end
					w.Write(Util.ba2s (base.get(p, v)));
				}
				w.Close();
			}
			return ret.ToArray();
		}
		
		public override void set (string p, string v) {
			HScrollBar o = (HScrollBar)widget;;
			string key = p;
			string[] operand = Cmd.qsplit(v);
			if (operand.Length == 0) {
				base.set (p, v);
			} else if (key == "max") {
				o.Maximum  = Math.Max(o.Minimum, Util.c_strtoi(operand[0]));
			} else if (key == "min") {
				o.Minimum  = Math.Min(o.Maximum, Util.c_strtoi(operand[0]));
			} else if (key == "pos") {
				o.Value  = Math.Min(o.Maximum, Math.Max(o.Minimum, Util.c_strtoi(operand[0])));
			} else if (key == "value") {
				if (operand.Length == 1) {
					o.Value  = Math.Min(o.Maximum, Math.Max(o.Minimum, Util.c_strtoi(operand[0])));
				} else if (operand.Length == 4) {
					o.Minimum    = Math.Min(o.Maximum, Util.c_strtoi(operand[0]));
					o.Maximum    = Math.Max(o.Minimum, Util.c_strtoi(operand[2]));
					o.Value      = Math.Min(o.Maximum, Math.Max(o.Minimum, Util.c_strtoi(operand[1])));
					o.LargeChange = Math.Max(o.Minimum, Util.c_strtoi(operand[3]));
				}
			} else {  // Must be at end
				base.set (p, v);
			}
		}

		public override byte[] state() {
			HScrollBar h = (HScrollBar)widget;
			MemoryStream ret = new MemoryStream();
			using (StreamWriter w = new StreamWriter(ret)) {
				w.Write(Util.spair(id, Util.i2s(h.Value)));
				w.Close();
			}
			return ret.ToArray();
		}
	}
}
