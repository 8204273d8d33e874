/*
 * Wraps a vertical scroll bar as a form child, configured from positional numbers and read back as
 * integers. The constructor takes up to four numbers in the order minimum, value, maximum, page
 * size. set changes these later and keeps the value inside the range, and state reports the value
 * under the child's id. Every change of value, whether made by the user or by set, signals
 * "button" to the owning form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace J.Net {
    [System.ComponentModel.DesignerCategory("Code")]
    //=========================================================================================================
    internal class JVScrollBar : Child {
        override public void Dispose() {
            if (!disposed) {disposed = true;
                ((VScrollBar)widget).Dispose();
            }
        }
        bool Vertical;
        public JVScrollBar(String n, String s, JForm f, Pane p) : base(n, s, f, p) {
            type = "scrollbarv";
            String[] parms = Cmd.qsplit(s);
            parms = Util.strip(parms, "sbs_");
            // The "sbs_" prefix is removed so option words work with or without it; a null style
            // list is replaced by an empty one before the check.
            if (RenvoRioApp.theApp.theWd.invalidopt(n, parms, Util.strip(Wd.sbs_style, "sbs_")??"")) return;
            childStyle(parms);
            int index = 0;

            VScrollBar widget = new VScrollBar();
            if (RenvoRioApp.theApp.theWd.fontdef != null) widget.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            this.widget = widget;

            // Numbers are read only from the front and in this order, so the first non-number
            // stops all later numeric parsing.
            if (index < parms.Length && Util.isNumber(parms[index])) {
                widget.Minimum = Util.c_strtoi(parms[index]); // min is first numeric parm
                index++;
            }
            if (index < parms.Length && Util.isNumber(parms[index])) {
                // Clamped first to the default range of 0 to 100, then clamped again below once a
                // maximum is read; for example, "0 150 200" ends at 150.
                widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[index]))); // current if second
                index++;
            }

            if (index < parms.Length && Util.isNumber(parms[index])) {
                widget.Maximum = Util.c_strtoi(parms[index]); // max is third
                widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[index-1])));
                index++;
            }

            if (index < parms.Length && Util.isNumber(parms[index])) {
                // The page size is how far the value moves for a click in the track.
                widget.LargeChange = Util.c_strtoi(parms[index]); // pagesize is fourth
                index++;
            }
            // ValueChanged fires for user scrolling and for Value set in code, so set "pos" or
            // "value" also signals the form when the value changes.
            widget.ValueChanged += (object source, EventArgs e) => { cevent = "button"; pform.signalevent(this); };
        }

        public override byte[] get(String p, String v) {
            VScrollBar widget = (VScrollBar)this.widget;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms)) {
                    if (p == "property") { sw.Write("max\nmin\npos\nvalue\n"); sw.Write(Util.ba2s(base.get(p, v))); }
                    else if (p == "max") sw.Write(Util.i2s(widget.Maximum));
                    else if (p == "min") sw.Write(Util.i2s(widget.Minimum));
                    else if (p == "pos"||p=="value") sw.Write(Util.i2s(widget.Value));
                    else if (p == "pagesize") sw.Write(Util.i2s(widget.LargeChange));
                    else sw.Write(Util.ba2s(base.get(p, v)));
                    sw.Close();
                }
                return ms.ToArray();
            }
        }

        public override void set(String p, String v) {
            VScrollBar widget = (VScrollBar)this.widget;
            String mp = p;
            String[] parms = Cmd.qsplit(v);
            // With no words the request falls through to the base class.
            if (parms.Length == 0) { base.set(p, v); return; }
            // The minimum and maximum are kept in order; for example, min 20 with "max 10" gives
            // max 20.
            if (mp == "max") widget.Maximum = Math.Max(widget.Minimum, Util.c_strtoi(parms[0]));
            else if (mp == "min") widget.Minimum = Math.Min(widget.Maximum, Util.c_strtoi(parms[0]));
            else if (mp == "pos") widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[0])));
            else if (mp == "value") { // value can have 1 or 4 words                
                // Any word count other than 1 or 4 leaves the bar unchanged and reports no error.
                if (parms.Length == 1) {
                    widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[0])));
                } else if (parms.Length == 4) {
                    // The minimum is clamped against the old maximum, then the maximum against the
                    // new minimum, and finally the value against both.
                    widget.Minimum = Math.Min(widget.Maximum, Util.c_strtoi(parms[0]));
                    widget.Maximum = Math.Max(widget.Minimum, Util.c_strtoi(parms[2]));
                    widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[1])));
                    widget.LargeChange = Math.Max(widget.Minimum, Util.c_strtoi(parms[3]));
                }
            } else base.set(p,v);
        }

        public override byte[] state() {
            VScrollBar widget = (VScrollBar)this.widget;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms)) {
                    // Reports the value only, not the range or page size.
                    sw.Write(Util.spair(id, Util.i2s(widget.Value)));
                    sw.Close();
                }
                return ms.ToArray();
            }
        }
    }
}
