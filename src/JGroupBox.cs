/*
 * Wraps a WinForms GroupBox as a child control whose caption and background icon are read and
 * written by property name. Properties it does not handle go to the base Child class. The icon is
 * kept as a copied bitmap so the image file stays unlocked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace J.Net {

	[DesignerCategory ("Code")]
	internal class JGroupBox : Child {
		public override void Dispose() {
			if (! disposed) {
				disposed = true;
				if (((GroupBox)widget).BackgroundImage != null) {
					((GroupBox)widget).BackgroundImage.Dispose();
				}
				((GroupBox)widget).Dispose();
			}
			}
		private string iconFile = "";

		/// <summary>
		/// The font comes from the window driver's default when one is set; if invalidopt rejects
		/// the options, the constructor returns before childStyle is applied.
		/// </summary>
		public JGroupBox (string n, string s, JForm f, Pane p)
		 : base (n, s, f, p)
		{
			type = "groupbox";
			
			GroupBox o = new GroupBox();
			if (RenvoRioApp.theApp.theWd.fontdef != null)
				o.Font  = RenvoRioApp.theApp.theWd.fontdef.font;
			widget = o;
			
			string[] tok = Cmd.qsplit(s);
			if (RenvoRioApp.theApp.theWd.invalidopt (n, tok, ""))
				return;
			childStyle(tok);
		}

		public override byte[] get (string p, string v) {
			GroupBox o = (GroupBox)widget;
			MemoryStream ret = new MemoryStream();
			using (StreamWriter w = new StreamWriter(ret)) {
				if (p == "property") {
					w.Write("caption\nicon\ntext\n");
					w.Write(Util.ba2s(base.get(p, v)));
				} else if (p == "caption" || p == "text") {
					w.Write(o.Text);
				} else if (p == "icon") {
					w.Write(iconFile);
				} else {  // Must be at end
					w.Write(Util.ba2s(base.get(p, v)));
				}
				w.Close();
			}
			return ret.ToArray();
		}
		
		public override void set (string p, string v) {
			GroupBox o = (GroupBox)widget;
			if (p == "caption" || p == "text") {
				o.Text  = Util.remquotes(v);
			} else if (p == "icon") {
				// The path is stored before loading, so a later get of icon returns it even when
				// the load below fails.
				iconFile = Util.remquotes(v).Trim();
				try {
					Bitmap im = new Bitmap(iconFile);
					Image old = o.BackgroundImage;
					o.BackgroundImage = new Bitmap(im);  // load so the file can be deleted
					im.Dispose();  // release the file's resource
					if (old != null) old.Dispose();
				} catch (Exception ) {
					RenvoRioApp.theApp.theWd.error ("set: icon interface error " + v);
				}
			} else {  // Must be at end
				base.set (p, v);
			}
		}
	}
}
