/*
 * Wraps a slider control as a form child, configured from positional words and read back as
 * integers. The constructor takes, in order, an optional "v" for vertical, up to four numbers
 * (minimum, value, maximum, page size) and then tick placement words. set adjusts the same fields
 * later, keeps the minimum no higher than the maximum and the value inside both, and recomputes
 * tick spacing when the range changes. A user move of the slider signals "button" to the owning
 * form, and state reports the current value under the child's id.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace J.Net {
    [System.ComponentModel.DesignerCategory("Code")]
    //=========================================================================================================
    internal class JTrackBar : Child
    {
        override public void Dispose() {
            ((TrackBar)this.widget).Dispose();
        }
        bool Vertical;
        public JTrackBar(String n, String s, JForm f, Pane p) : base(n, s, f, p) {
            type = "trackbar";

            // pull off options
            String[] parms = Cmd.qsplit(s);

            // The "tbs_" prefix is removed so option words work with or without it; "v" is
            // accepted in addition to the stripped style names.
            parms = Util.strip(parms, "tbs_");
            if (RenvoRioApp.theApp.theWd.invalidopt(n, parms, "v " + Util.strip(Wd.tbs_style, "tbs_"))) return;
            childStyle(parms);
            int index = 0;

            TrackBar widget = new TrackBar();
            if (RenvoRioApp.theApp.theWd.fontdef != null) widget.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            this.widget = widget;
            widget.TickStyle = TickStyle.BottomRight;
            widget.AutoSize = false;
            // Each option is checked only at the current index, so words must come in the order
            // tested below; a word out of place is not consumed.
            if (index < parms.Length && parms[index] == "v") {
                widget.Orientation = Orientation.Vertical;
                index++;
            }

            if (index < parms.Length && Util.isNumber(parms[index])) {
                widget.Minimum = Util.c_strtoi(parms[index]); // min is first numeric parm
                index++;
            }
            if (index < parms.Length && Util.isNumber(parms[index])) {
                // The value is first clamped to the default range of 0 to 10, so for "0 50 100"
                // this step sets 10 and the next one restores 50.
                widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[index]))); // current if second
                index++;
            }

            if (index < parms.Length && Util.isNumber(parms[index])) {
                widget.Maximum = Util.c_strtoi(parms[index]); // max is third
                // index-1 is the value word, clamped again against the new maximum, so "0 50 100"
                // ends at 50.
                widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[index-1])));
                index++;
            }

            if (index < parms.Length && Util.isNumber(parms[index])) {
                widget.LargeChange = Util.c_strtoi(parms[index]); // pagesize is fourth
                index++;
            }

            // Tick words are tested in this order and each overrides the last, so "both noticks"
            // leaves no ticks.
            if (index < parms.Length && parms[index] == "both") {
                widget.TickStyle = TickStyle.Both; // both sides have ticks
                index++;
            }
            if (index < parms.Length) {
                if (parms[index] == "left" || parms[index] == "top") {
                    widget.TickStyle = TickStyle.TopLeft; // on left or top
                    index++;
                }
            }
            if (index < parms.Length && parms[index] == "noticks") {
                widget.TickStyle = TickStyle.None; 
                index++;
            }

            // Sets one tick per twentieth of the range, with a minimum of 1: a range of 100 gives
            // 5, and a range of 10 gives 1 because 10/20 rounds down to 0.
            widget.TickFrequency = Math.Max(1, (widget.Maximum - widget.Minimum) / 20);

            // Scroll is raised for mouse and keyboard moves but not when Value is set in code, so
            // calls to set send no event.
            widget.Scroll += (object source, EventArgs e) => { cevent = "button"; pform.signalevent(this); };
        }

        public override byte[] get(String p, String v) {
            TrackBar widget = (TrackBar)this.widget;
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
            TrackBar widget = (TrackBar)this.widget;

            String mp = p;
            String[] parms = Cmd.qsplit(v);
            // With no words the property is passed to the base class, even for max, min, pos or
            // value.
            if (parms.Length == 0) { base.set(p, v); return; }
            if (mp == "max") {
                // A maximum below the minimum is raised to the minimum; for example, min 10 with
                // "max 5" gives max 10.
                widget.Maximum = Math.Max(widget.Minimum, Util.c_strtoi(parms[0]));
                widget.TickFrequency = Math.Max(1, (widget.Maximum - widget.Minimum) / 20);
            } else if (mp == "min") {
                widget.Minimum = Math.Min(widget.Maximum, Util.c_strtoi(parms[0]));
                widget.TickFrequency = Math.Max(1, (widget.Maximum - widget.Minimum) / 20);
            } else if (mp == "pos") {
                widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[0])));
            } else if (mp == "value") { // two ways: p v1 or p v1 v2 v3 v4
                if (parms.Length == 1) {
                    // An out-of-range number is clamped; for example, 150 on a 0..100 bar gives
                    // 100.
                    widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[0])));
                } else if (parms.Length == 4) {
                    // Four words are min, value, max and page size; min is set first against the
                    // old max, then max against the new min.
                    widget.Minimum = Math.Min(widget.Maximum, Util.c_strtoi(parms[0]));
                    widget.Maximum = Math.Max(widget.Minimum, Util.c_strtoi(parms[2]));
                    widget.Value = Math.Min(widget.Maximum, Math.Max(widget.Minimum, Util.c_strtoi(parms[1])));
                    widget.LargeChange = Math.Max(widget.Minimum, Util.c_strtoi(parms[3]));
                } else RenvoRioApp.theApp.theWd.error("value needs 1 or 4 numbers");
            } else base.set(p,v);
        }

        public override byte[] state() {
            TrackBar widget = (TrackBar)this.widget;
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
