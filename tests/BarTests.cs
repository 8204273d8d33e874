/*
 * Checks through the running app that wd commands build a menu bar, toolbar and status bar as
 * WinForms controls, that clicks on them come back as button events, that set and get reach their
 * state, and that bars frame the child pane as the form resizes. Each test makes its own form and
 * closes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace J.Net.Tests
{
	/// <summary>
	/// Menus, toolbar and status bar (issue 6).
	/// </summary>
	[Collection("app")]
	public class BarTests
	{
		/// <summary>
		/// The shared app fixture, injected by xUnit through the app collection.
		/// </summary>
		readonly App a;
		public BarTests(App a) { this.a = a; }

		[Fact]
		public void MenusBuildAndClickAsButtonEvents()
		{
			// The handler echoes sysevent and syschild, so clicking item copy on form mb prints
			// mb_copy_button copy.
			a.Do("mb_default=: 3 : 'echo sysevent,'' '',syschild'");
			a.W("pc mb;menupop \"File\";menu new \"New\" \"Ctrl+N\";menusep;menupop \"More\";menu deep \"Deep\";menupopz;menupopz;menupop \"Edit\";menu copy \"Copy\";menupopz;pshow");
			MainMenu m = a.Ui(() => a.Form("mb").Menu);
			Assert.Equal("File Edit", a.Ui(() => m.MenuItems[0].Text + " " + m.MenuItems[1].Text));
			Assert.Equal("New - More", a.Ui(() => string.Join(" ", new[] { 0, 1, 2 }.Select(i => m.MenuItems[0].MenuItems[i].Text))));
			Assert.Equal(Shortcut.CtrlN, a.Ui(() => m.MenuItems[0].MenuItems[0].Shortcut));
			Assert.Equal("mb_copy_button copy\n", a.Event(() => m.MenuItems[1].MenuItems[0].PerformClick()));
			// Index 2 under File is More, since New is 0 and the separator 1.
			Assert.Equal("mb_deep_button deep\n", a.Event(() => m.MenuItems[0].MenuItems[2].MenuItems[0].PerformClick()));
			a.W("psel mb;set copy enable 0;set new checked 1");
			Assert.False(a.Ui(() => m.MenuItems[1].MenuItems[0].Enabled));
			Assert.Equal("1\n", a.W("psel mb;get new checked"));
			Assert.Contains("bad child id", a.W("psel mb;set nomenu enable 0"));
			a.W("psel mb;pclose");
		}

		[Fact]
		public void ToolbarButtonsClickAndEnable()
		{
			a.Do("tb_default=: 3 : 'echo sysevent,'' '',syschild'");
			// The 48 by 16 strip yields the 3 images asserted below, one per 16 pixels of width.
			a.W("pc tb;tbar \"" + App.Png("renvorio_strip.png", 48, 16) + "\";set tbar add b1 0 0 \"first\";set tbar addsep;set tbar add b2 0 2 \"third\";pshow");
			JToolBar t = (JToolBar)a.Child("tb", "tbar");
			ToolBar w = (ToolBar)t.widget;
			Assert.Equal(3, a.Ui(() => w.ImageList.Images.Count));
			Assert.Equal("b1 - b2", a.Ui(() => string.Join(" ", new[] { 0, 1, 2 }.Select(i => w.Buttons[i].Style == ToolBarButtonStyle.Separator ? "-" : w.Buttons[i].ToolTipText == "first" ? "b1" : "b2"))));
			// Raise calls the protected OnButtonClick by reflection, as a real click would.
			Assert.Equal("tb_b2_button b2\n", a.Event(() => App.Raise(w, "OnButtonClick", new ToolBarButtonClickEventArgs(w.Buttons[2]))));
			a.W("psel tb;set b2 enable 0");
			Assert.False(a.Ui(() => w.Buttons[2].Enabled));
			Assert.Contains("tbar set requires 4 to 5 arguments", a.W("psel tb;set tbar add b3 0"));
			a.W("psel tb;pclose");
			Assert.Contains("tbar bitmap file not found", a.W("pc tn;tbar \"nothere.png\""));
			// A failed tbar leaves the form without a toolbar, yet the form exists and still needs
			// closing.
			Assert.Null(a.Ui(() => a.Form("tn").tbar));
			a.W("psel tn;pclose");
		}

		[Fact]
		public void StatusBarTextSetAndGet()
		{
			a.W("pc sb;sbar \"ready\";pshow");
			Assert.Equal("ready\n", a.W("psel sb;get sbar text"));
			a.W("psel sb;set sbar text \"all done\"");
			Assert.Equal("all done", a.Ui(() => a.Form("sb").sbar.widget.Text));
			Assert.Equal("all done\n", a.W("psel sb;get sbar text"));
			a.W("psel sb;pclose");
		}

		[Fact]
		public void BarsFrameThePaneAndWidenWithTheForm()
		{
			a.W("pc bb;tbar \"" + App.Png("renvorio_strip.png", 48, 16) + "\";sbar;cc e editijs rightmove bottommove;pshow");
			JForm f = a.Form("bb");
			Child e = a.Child("bb", "e");
			Assert.Equal(a.Ui(() => f.tbar.widget.Height), a.Ui(() => f.pane.Top));
			// The child's bottom is put in form coordinates by adding the pane's top, and must
			// stay above the status bar.
			Assert.True(a.Ui(() => f.pane.Top + e.widget.Bottom <= f.sbar.widget.Top));
			int w = a.Ui(() => f.ClientSize.Width);
			a.Ui(() => f.ClientSize = new Size(w + 60, f.ClientSize.Height + 30));
			// After widening by 60 pixels, all three must match the new client width, and the pane
			// must still end at the status bar's top.
			Assert.Equal(new[] { w + 60, w + 60, w + 60 }, a.Ui(() => new[] { f.tbar.widget.Width, f.sbar.widget.Width, f.pane.Width }));
			Assert.Equal(a.Ui(() => f.sbar.widget.Top), a.Ui(() => f.pane.Bottom));
			a.W("psel bb;pclose");
		}
	}
}
