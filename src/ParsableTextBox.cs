using System;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// A TextBox whose text must parse as T: text that does not parse (group commas aside) falls
	/// back to PreviousText, the last text that did. Empty text and a lone minus are let through
	/// while typing.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class ParsableTextBox<T> : TextBox
	{
		public delegate bool TryParser(string s, out T v);

		private TryParser parser;
		public int Precision;
		public string PreviousText = "";

		public ParsableTextBox(TryParser p)
		{
			parser = p;
		}

		protected override void OnTextChanged(EventArgs e)
		{
			T v;
			string s = Util.remchars(Text, ",");
			if (s == "" || s == "-" || parser(s, out v)) PreviousText = Text;
			else {
				int i = Math.Max(0, SelectionStart - 1);
				Text = PreviousText;
				SelectionStart = Math.Min(i, Text.Length);
				return;
			}
			base.OnTextChanged(e);
		}
	}
}
