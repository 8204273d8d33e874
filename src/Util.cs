using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace J.Net
{
	/// <summary>
	/// String, number and byte helpers for the window driver. Text crossing to and from the
	/// engine is UTF-8; numbers may use the engine's _ for minus.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class Util
	{
		/// <summary>
		/// While nonzero, JForm.signalevent drops events.
		/// </summary>
		public static int NoEvents = 0;

		/// <summary>
		/// Leading integer of s, as C strtol reads it; _ or - for minus, 0 when there is none.
		/// Example: "_12px" gives -12.
		/// </summary>
		public static long c_strtol(string s)
		{
			if (s == null) return 0;
			s = remquotes(s).Trim();
			int i = 0;
			bool neg = false;
			if (i < s.Length && (s[i] == '-' || s[i] == '_')) { neg = true; i++; }
			else if (i < s.Length && s[i] == '+') i++;
			long r = 0;
			for (; i < s.Length && char.IsDigit(s[i]); i++) r = unchecked(r * 10 + (s[i] - '0'));
			return neg ? -r : r;
		}

		public static int c_strtoi(string s)
		{
			return unchecked((int)c_strtol(s));
		}

		public static string i2s(int i)
		{
			return i.ToString(CultureInfo.InvariantCulture);
		}

		public static string p2s(IntPtr p)
		{
			return p.ToInt64().ToString(CultureInfo.InvariantCulture);
		}

		public static bool sacontains(string[] a, string s)
		{
			return Array.IndexOf(a, s) >= 0;
		}

		/// <summary>
		/// One name/value pair of a wd state: name NUL value NUL, since values may hold newlines.
		/// </summary>
		public static string spair(string name, string value)
		{
			return name + "\0" + value + "\0";
		}

		/// <summary>
		/// Removes one pair of enclosing double quotes, after trimming blanks: "\"a b\"" gives "a b".
		/// Text that is not quoted is returned as it is.
		/// </summary>
		public static string remquotes(string s)
		{
			if (s == null) return "";
			string t = s.Trim();
			if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') return t.Substring(1, t.Length - 2);
			return s;
		}

		public static string ba2s(byte[] b)
		{
			return Encoding.UTF8.GetString(b);
		}

		public static byte[] s2ba(string s)
		{
			return Encoding.UTF8.GetBytes(s);
		}

		/// <summary>
		/// Removes the prefix from each word that starts with it: es_readonly becomes readonly.
		/// </summary>
		public static string[] strip(string[] a, string prefix)
		{
			return a.Select(w => w.StartsWith(prefix) ? w.Substring(prefix.Length) : w).ToArray();
		}

		public static string strip(string s, string prefix)
		{
			if (s == null) return null;
			return sajoinstr(strip(Cmd.qsplit(s), prefix), " ");
		}

		/// <summary>
		/// An integer or decimal, with - or _ for minus.
		/// </summary>
		public static bool isNumber(string s)
		{
			double d;
			return s != null && s.Length > 0 && double.TryParse(s.Replace('_', '-'), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
		}

		/// <summary>
		/// s without any of the characters in chars.
		/// </summary>
		public static string remchars(string s, string chars)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in s) if (chars.IndexOf(c) < 0) sb.Append(c);
			return sb.ToString();
		}

		/// <summary>
		/// Puts a comma between each group of three digits of the integer part: "_1234567.5" gives
		/// "_1,234,567.5".
		/// </summary>
		public static string groupsepstr(string s)
		{
			s = remchars(s, ",");
			int b = (s.Length > 0 && (s[0] == '-' || s[0] == '_')) ? 1 : 0;
			int e = s.IndexOf('.');
			if (e < 0) e = s.Length;
			StringBuilder sb = new StringBuilder(s.Substring(0, b));
			for (int i = b; i < e; i++) {
				sb.Append(s[i]);
				if (i < e - 1 && (e - 1 - i) % 3 == 0) sb.Append(',');
			}
			sb.Append(s.Substring(e));
			return sb.ToString();
		}

		/// <summary>
		/// a without the words in r.
		/// </summary>
		public static string[] qsless(string[] a, string[] r)
		{
			return a.Where(w => !sacontains(r, w)).ToArray();
		}

		public static string[] qsless(string[] a, string r)
		{
			return qsless(a, new string[] { r });
		}

		public static string sajoinstr(string[] a, string sep)
		{
			return string.Join(sep, a);
		}

		public static bool cfexist(string s)
		{
			return File.Exists(s.Trim());
		}
	}
}
