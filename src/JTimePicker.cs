/*
 * Wraps a spin-style time control as a child of a form, and takes and reports the time of day as
 * one integer in hhmmss form, for example 143005 for 14:30:05. The constructor reads an optional
 * first number as the starting time and otherwise uses the current time. set changes the time or
 * the display format. get and state encode the time with the same arithmetic that toymd reverses.
 * Each change of value marks the event as "changed" and signals the owning form, and any property
 * not handled here goes to the base class.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace J.Net {
    [System.ComponentModel.DesignerCategory("Code")]
    //=========================================================================================================
    internal class JTimePicker : Child
    {
        override public void Dispose() {
            // The disposed flag makes a second call do nothing, so the control is released only
            // once.
            if (!disposed) { disposed = true;
                ((JDateTimePicker)widget).Dispose();
            }
        }
        public JTimePicker(String n, String s, JForm f, Pane p) : base(n, s, f, p) {
            type = "timepicker";

            JDateTimePicker widget = new JDateTimePicker();

            if(RenvoRioApp.theApp.theWd.fontdef!=null)widget.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            this.widget = widget;

            String[] parms = Cmd.qsplit(s);
            if (RenvoRioApp.theApp.theWd.invalidopt(n, parms, "")) return;
            childStyle(parms);

            widget.Format = DateTimePickerFormat.Time;
            widget.ShowUpDown = true;

            int k = 0;

            // k is still 0 here, so only the first word can give the time; with no words or a
            // non-number the picker starts at the current time.
            if (k >= parms.Length || !Util.isNumber(parms[k])) widget.Value = DateTime.Now;
            else {
                int t = Util.c_strtoi(parms[k]);
                int[] hms = toymd(t);
                DateTime dt = DateTime.Now.Date;
                // The date part is today. An hour of 24 or more, or a minute or second of 60 or
                // more, makes the DateTime constructor throw; for example 256000 gives hour 25.
                // The error is reported and construction ends before the change handler below is
                // attached.
                try { widget.Value = new DateTime(dt.Year, dt.Month, dt.Day, hms[0], hms[1], hms[2]); }
                catch (Exception) { RenvoRioApp.theApp.theWd.error("invalid value " + n + " " + s); return; }
                k++;
            }

            widget.ValueChanged += (object source, EventArgs e) => { cevent = "changed"; pform.signalevent(this); };
        }

        public override byte[] get(String p, String v) {
            JDateTimePicker widget = (JDateTimePicker)this.widget;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms)) {
                    if (p == "property") { sw.Write("format\nvalue\n"); sw.Write(Util.ba2s(base.get(p, v))); }
                    else if (p == "value") {
                        // Uses the same encoding as state, so 09:05:30 gives 90530 and the hour
                        // has no leading zero.
                        DateTime dt = widget.Value; sw.Write(Util.i2s( 10000 * dt.Hour + 100 * dt.Minute + dt.Second ));
                    }
                    else if (p == "format") sw.Write(widget.Format.ToString());
                    else sw.Write(Util.ba2s(base.get(p, v)));
                    sw.Close();
                }
                return ms.ToArray();
            }
        }

        public override void set(String p, String v) {
            JDateTimePicker widget = (JDateTimePicker)this.widget;
            String[] parms = Cmd.qsplit(v);
            if(p=="value") {
                if (parms.Length == 0) { RenvoRioApp.theApp.theWd.error("missing parameters: " + p + " " + v); return; }

                int t = Util.c_strtoi(parms[0]);
                int[] hms = toymd(t);
                DateTime dt = DateTime.Now.Date;
                try { widget.Value = new DateTime(dt.Year, dt.Month, dt.Day, hms[0], hms[1], hms[2]); }
                catch (Exception) { RenvoRioApp.theApp.theWd.error("invalid parameters: " + p + " " + v); return; }
            } else if (p == "format") {
                if (parms.Length == 0) { RenvoRioApp.theApp.theWd.error("missing parameters: " + p + " " + v); return; }
                // Quotes are removed from the whole value, not just the first word, so a custom
                // pattern may contain spaces.
                String format = Util.remquotes(v);
                // Parsing ignores case, so "time", "Long" or "short" pick the built-in formats;
                // any other text fails to parse and is used as a custom pattern instead.
                try { widget.Format = (DateTimePickerFormat)Enum.Parse(typeof(DateTimePickerFormat), format, true); }
                catch (Exception) { // assume it's a format string
                    try { widget.CustomFormat = format; widget.Format = DateTimePickerFormat.Custom; }
                    catch (Exception) { RenvoRioApp.theApp.theWd.error("invalid parameters: " + p + " " + v); return; }
                }
            } else base.set(p, v);
        }

        public override byte[] state() {
            JDateTimePicker widget = (JDateTimePicker)this.widget;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms)) {
                    DateTime dt = widget.Value; sw.Write(Util.spair(id, Util.i2s(10000 * dt.Hour + 100 * dt.Minute + dt.Second )));
                    sw.Close();
                }
                return ms.ToArray();
            }
        }

        private int[] toymd(int v) {
            // For 143005: h = 14, leaving 3005, then m = 30 and s = 5; the result holds hours,
            // minutes and seconds in that order.
            int h = (int)Math.Floor(v / 10000f); v %= 10000;
            int m = (int)Math.Floor(v / 100f);
            int s = v % 100;
            return new int[] {h, m, s};
        }
    }
}
