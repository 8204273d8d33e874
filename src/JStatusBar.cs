using System.IO;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// The form's status bar (sbar), docked at the bottom by JForm.autosize; its text is set and
	/// read as the text property.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class JStatusBar : Child
	{
		public JStatusBar(string n, string s, JForm f, Pane p) : base(n, s, f, p)
		{
			type = "sbar";
			StatusBar w = new StatusBar();
			if (RenvoRioApp.theApp.theWd.fontdef != null) w.Font = RenvoRioApp.theApp.theWd.fontdef.font;
			w.Text = Util.remquotes(s);
			widget = w;
		}

		public override byte[] get(string p, string v)
		{
			using (MemoryStream ms = new MemoryStream()) {
				using (StreamWriter sw = new StreamWriter(ms)) {
					if (p == "property") {
						sw.Write("text\n");
						sw.Write(Util.ba2s(base.get(p, v)));
					} else if (p == "text") {
						sw.Write(widget.Text);
					} else sw.Write(Util.ba2s(base.get(p, v)));
					sw.Close();
				}
				return ms.ToArray();
			}
		}

		public override void set(string p, string v)
		{
			if (p == "text") widget.Text = Util.remquotes(v);
			else base.set(p, v);
		}
	}
}
