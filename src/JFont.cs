using System;
using System.Drawing;
using System.Globalization;

namespace J.Net
{
	/// <summary>
	/// A font from its wd spec, as Utils.fontspec writes it: "face" size [bold] [italic]
	/// [underline] [strikeout]. error is set when the spec has no face or no size.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class JFont : IDisposable
	{
		public Font font;
		public bool error;

		public JFont(string spec)
		{
			string[] a = Cmd.qsplit(spec);
			float size;
			if (a.Length < 2 || !float.TryParse(a[1].Replace('_', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out size) || size <= 0) {
				error = true;
				return;
			}
			FontStyle st = FontStyle.Regular;
			for (int i = 2; i < a.Length; i++) {
				if (a[i] == "bold") st |= FontStyle.Bold;
				else if (a[i] == "italic") st |= FontStyle.Italic;
				else if (a[i] == "underline") st |= FontStyle.Underline;
				else if (a[i] == "strikeout") st |= FontStyle.Strikeout;
				else { error = true; return; }
			}
			try {
				font = new Font(a[0], size, st);
			} catch (Exception) {
				error = true;
			}
		}

		/// <summary>
		/// Lets go of the font without disposing it: the controls given it keep using it.
		/// </summary>
		public void Dispose()
		{
			font = null;
		}
	}
}
