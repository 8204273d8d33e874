/*
 * Wraps a WinForms PictureBox as a child control that shows an image file. The constructor picks
 * the sizing mode from the options. set loads an image by path into a copied bitmap, and get
 * returns the path of the last image that loaded. Other properties pass to the base Child class.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace J.Net {

	[DesignerCategory ("Code")]
	internal class JImage : Child {
		public override void Dispose() {
			if (((PictureBox)widget).Image != null) {
				((PictureBox)widget).Image.Dispose();
			}
			((PictureBox)widget).Dispose ();
		}
		private string imageFile = "";

		public JImage (string n, string s, JForm f, Pane p)
		 : base (n, s, f, p)
		{
			type = "image";
			
			PictureBox o = new PictureBox();
			if (RenvoRioApp.theApp.theWd.fontdef != null)
				o.Font  = RenvoRioApp.theApp.theWd.fontdef.font;
			
			widget = o;
			
			string[] tok = Cmd.qsplit(s);
			if (RenvoRioApp.theApp.theWd.invalidopt (n, tok, "autosize center normal stretch zoom"))
				return;
			childStyle(tok);
			
			// Only one mode is applied, tested in the order autosize, center, stretch, zoom, so
			// the options zoom center give CenterImage; normal or no mode leaves the PictureBox
			// default of Normal.
			if (Util.sacontains (tok, "autosize")) o.SizeMode  = PictureBoxSizeMode.AutoSize;
			else if (Util.sacontains (tok, "center")) o.SizeMode  = PictureBoxSizeMode.CenterImage;
			else if (Util.sacontains (tok, "stretch")) o.SizeMode  = PictureBoxSizeMode.StretchImage;
			else if (Util.sacontains (tok, "zoom")) o.SizeMode  = PictureBoxSizeMode.Zoom;
		}

		public override byte[] get (string p, string v) {
			PictureBox o = (PictureBox)widget;
			MemoryStream ret = new MemoryStream();
			using (StreamWriter w = new StreamWriter(ret)) {
				if (p == "property") {
					w.Write("image\n");
					w.Write(Util.ba2s (base.get(p, v)));
				} else if (p == "image") {
					w.Write(imageFile);
				} else {  // Must be at end
					w.Write(Util.ba2s (base.get(p, v)));
				}
				w.Close();
			}
			return ret.ToArray();
		}
		
		public override void set (string p, string v) {
			PictureBox o = (PictureBox)widget;
			if (p == "image") {
				string fn = Util.remquotes(v).Trim();
				try {
					Bitmap im = new Bitmap(fn);
					Image old = o.Image;
					o.Image = new Bitmap(im);  // load so the file can be deleted
					im.Dispose();  // release the file's resource
					if (old != null) old.Dispose();
					// The path is recorded only after a successful load, so a failed set keeps the
					// previous path.
					imageFile = fn;
				} catch (Exception ) {
					RenvoRioApp.theApp.theWd.error("set: image interface error " + v);
				}
			} else {  // Must be at end
				base.set (p, v);
			}
		}
	}
}
