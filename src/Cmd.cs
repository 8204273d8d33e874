using System.Collections.Generic;
using System.Text;

namespace J.Net
{
	/// <summary>
	/// Reader of a wd command string: commands are separated by ; and words by blanks; a
	/// "double quoted" word is kept whole, blanks and ; included.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class Cmd
	{
		private string s;
		private int pos;

		public Cmd(string s)
		{
			this.s = s;
		}

		/// <summary>
		/// Steps to the start of the next command and tells whether there is one.
		/// </summary>
		public bool more()
		{
			while (pos < s.Length && (s[pos] == ';' || char.IsWhiteSpace(s[pos]))) pos++;
			return pos < s.Length;
		}

		/// <summary>
		/// The next word of the current command, quotes removed; "" at its end.
		/// </summary>
		public string getword()
		{
			while (pos < s.Length && s[pos] != ';' && char.IsWhiteSpace(s[pos])) pos++;
			StringBuilder sb = new StringBuilder();
			bool q = false;
			for (; pos < s.Length; pos++) {
				char c = s[pos];
				if (c == '"') q = !q;
				else if (!q && (c == ';' || char.IsWhiteSpace(c))) break;
				else sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The rest of the current command as written, quotes kept, blanks trimmed.
		/// </summary>
		public string getparms()
		{
			int b = pos;
			bool q = false;
			for (; pos < s.Length; pos++) {
				if (s[pos] == '"') q = !q;
				else if (!q && s[pos] == ';') break;
			}
			return s.Substring(b, pos - b).Trim();
		}

		/// <summary>
		/// The words of s, quotes removed: "\"a b\" c" gives {"a b", "c"}.
		/// </summary>
		public static string[] qsplit(string s)
		{
			List<string> r = new List<string>();
			if (s == null) return r.ToArray();
			StringBuilder sb = new StringBuilder();
			bool q = false, inword = false;
			foreach (char c in s) {
				if (c == '"') { q = !q; inword = true; }
				else if (!q && char.IsWhiteSpace(c)) {
					if (inword) r.Add(sb.ToString());
					sb.Clear();
					inword = false;
				} else { sb.Append(c); inword = true; }
			}
			if (inword) r.Add(sb.ToString());
			return r.ToArray();
		}
	}
}
