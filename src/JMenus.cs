using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// The form's menu bar, built by menupop, menu, menusep and menupopz. A click on an item is a
	/// button event whose eid is the item id; set and get take the item as "id value".
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class JMenus : Child
	{
		private MainMenu mainmenu;
		private List<Menu> pops = new List<Menu>();          // open popups, innermost last
		private Dictionary<string, MenuItem> items = new Dictionary<string, MenuItem>();

		public JMenus(string n, string s, JForm f, Pane p) : base(n, s, f, p)
		{
			type = "menu";
		}

		public void initmenu()
		{
			mainmenu = new MainMenu();
			pform.Menu = mainmenu;
			pops.Add(mainmenu);
		}

		public override void Dispose()
		{
			if (!disposed) {
				disposed = true;
				mainmenu.Dispose();
			}
		}

		public MenuItem getValue(string id)
		{
			return items.ContainsKey(id) ? items[id] : null;
		}

		public void menupop(string text)
		{
			MenuItem m = new MenuItem(text);
			pops[pops.Count - 1].MenuItems.Add(m);
			pops.Add(m);
		}

		public void menupopz()
		{
			if (pops.Count > 1) pops.RemoveAt(pops.Count - 1);
		}

		public void menusep()
		{
			pops[pops.Count - 1].MenuItems.Add("-");
		}

		/// <summary>
		/// Adds item id; a shortcut such as Ctrl+N is given as a Shortcut name without the +.
		/// </summary>
		public void menu(string id, string text, string key)
		{
			MenuItem m = new MenuItem(text);
			Shortcut sc;
			if (key != "" && Enum.TryParse(key.Replace("+", ""), true, out sc)) m.Shortcut = sc;
			m.Click += (source, e) => {
				eid = id;
				cevent = "button";
				pform.signalevent(this);
			};
			items[id] = m;
			pops[pops.Count - 1].MenuItems.Add(m);
		}

		public override byte[] get(string p, string v)
		{
			string[] a = Cmd.qsplit(v);
			MenuItem m = a.Length > 0 ? getValue(a[0]) : null;
			string t = "";
			if (m == null) RenvoRioApp.theApp.theWd.error("menu item not found: " + v);
			else if (p == "checked" || p == "value") t = m.Checked ? "1" : "0";
			else if (p == "enable") t = m.Enabled ? "1" : "0";
			else if (p == "caption" || p == "text") t = m.Text;
			else RenvoRioApp.theApp.theWd.error("get command not recognized: " + p + " " + v);
			return Util.s2ba(t);
		}

		public override void set(string p, string v)
		{
			string[] a = Cmd.qsplit(v);
			MenuItem m = a.Length > 0 ? getValue(a[0]) : null;
			bool b = a.Length < 2 || a[1] != "0";
			if (m == null) RenvoRioApp.theApp.theWd.error("menu item not found: " + v);
			else if (p == "checked" || p == "value") m.Checked = b;
			else if (p == "enable") m.Enabled = b;
			else if (p == "caption" || p == "text") m.Text = a.Length > 1 ? a[1] : "";
			else RenvoRioApp.theApp.theWd.error("set command not recognized: " + p + " " + v);
		}
	}
}
