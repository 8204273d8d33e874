/*
 * Exercises each child control type through the wd commands cc, set, get and qd on a live app.
 * Values set from J are read back in J notation, and widget properties are checked directly on the
 * WinForms controls. Argument errors are matched by message, and events are raised by calling the
 * control's handlers on the UI thread. Make leaves its form current, so later set and get commands
 * need no psel.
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
	/// Child controls: cc, set, get, state and events (issue 5). Each test makes a form whose
	/// default handler echoes sysevent and sysdata.
	/// </summary>
	[Collection("app")]
	public class ChildTests
	{
		readonly App a;
		public ChildTests(App a) { this.a = a; }

		/// <summary>Makes form f with the given children, shown; returns the cc output.</summary>
		string Make(string f, string children)
		{
			// sysdata follows the event name, so an event with no data echoes the name and a
			// trailing space, as in ci_n_button followed by a space.
			a.Do(f + "_default=: 3 : 'echo sysevent,'' '',sysdata'");
			return a.W("pc " + f + ";" + children + ";pshow");
		}

		void Close(string f) { a.W("psel " + f + ";pclose"); }

		[Fact]
		public void EditIntValueSeparatorKeysAndErrors()
		{
			Make("ci", "cc f editint;cc n editint");
			JEditInt n = (JEditInt)a.Child("ci", "n");
			a.W("set n value _1234567");
			Assert.Equal("_1234567\n", a.W("get n value"));
			a.W("set n useseparator 1");
			// With separators on, the widget shows the minus sign and group commas, while get text
			// still returns the plain J form _1234567.
			Assert.Equal("-1,234,567", a.Ui(() => n.widget.Text));
			Assert.Equal("_1234567\n", a.W("get n text"));
			Assert.Equal("right\n", a.W("get n alignment"));
			a.W("set n alignment center;set n select 1 3;set n readonly 1");
			Assert.Equal("center\n", a.W("get n alignment"));
			Assert.Equal("1 3\n", a.W("get n select"));
			Assert.True(a.Ui(() => ((TextBox)n.widget).ReadOnly));
			Assert.Contains("set limit requires 1 number", a.W("set n limit"));
			Assert.Contains("set alignment requires left, right or center", a.W("set n alignment up"));
			Assert.Contains("conflicting child style", a.W("cc n2 editint left right"));
			Assert.Equal("ci_n_button \n", a.Event(() => App.Raise(n, "OnKeyDown", n.widget, new KeyEventArgs(Keys.Enter))));
			// An arrow key comes back as a char event whose data is the character Wd.translateKey
			// gives for it.
			Assert.Equal("ci_n_char " + (char)Wd.translateKey(Keys.Up) + "\n", a.Event(() => App.Raise(n, "OnKeyDown", n.widget, new KeyEventArgs(Keys.Up))));
			// qd reports each child's current value, here the id followed by the number.
			Assert.Contains("n _1234567", a.W("qd"));
			Close("ci");
		}

		[Fact]
		public void EditNumPrecisionAndValue()
		{
			Make("cn", "cc d editnum");
			a.W("set d value _3.14159");
			// The default precision rounds to two decimals, so _3.14159 gives _3.14; after
			// precision 3, 2.5 comes back as 2.500.
			Assert.Equal("_3.14\n", a.W("get d value"));
			a.W("set d precision 3;set d value 2.5");
			Assert.Equal("2.500\n", a.W("get d value"));
			Assert.Contains("set precision requires positive number", a.W("set d precision _1"));
			// Non-numeric text assigned straight to the widget is undone, leaving the last valid
			// text 2.500.
			a.Ui(() => a.Child("cn", "d").widget.Text = "abc");
			Assert.Equal("2.500", a.Ui(() => a.Child("cn", "d").widget.Text));
			Close("cn");
		}

		[Fact]
		public void EditMaskMaskTextAndType()
		{
			Make("cm", "cc m editmask");
			a.W("set m mask 000-000;set m text 123456");
			Assert.Equal("editmask\n", a.W("get m type"));
			// The mask's literal hyphen is put between the six digits, so text 123456 reads back
			// as 123-456.
			Assert.Equal("123-456\n", a.W("get m text"));
			Assert.Equal("000-000\n", a.W("get m mask"));
			Assert.Contains("m_mask 000-000", a.W("qd"));
			Close("cm");
		}

		[Fact]
		public void EditIjsTextSelectAndEdit()
		{
			Make("cs", "cc s editijs");
			a.W("set s text \"one two\";set s select 4 7");
			Assert.Equal("one two\n", a.W("get s text"));
			Assert.Equal("4 7\n", a.W("get s select"));
			// select 4 7 covers the word two, which replace swaps for 2.
			a.W("set s replace \"2\"");
			Assert.Equal("one 2\n", a.W("get s text"));
			Assert.Contains("set edit requires either cxvyz", a.W("set s edit q"));
			Close("cs");
		}

		[Fact]
		public void ImageLoadsInEachSizeMode()
		{
			string png = App.Png("renvorio.png", 30, 20);
			Make("cg", "cc i1 image autosize;cc i2 image center;cc i3 image stretch;cc i4 image zoom");
			a.W("set i1 image \"" + png + "\"");
			PictureBox p = (PictureBox)a.Child("cg", "i1").widget;
			// The image keeps the file's 30 by 20 size, and get image returns the path it was
			// loaded from.
			Assert.Equal(new Size(30, 20), a.Ui(() => p.Image.Size));
			Assert.Equal(png + "\n", a.W("get i1 image"));
			// Each of the four size styles maps to the matching PictureBoxSizeMode, read per child
			// on the UI thread.
			Assert.Equal(new[] { PictureBoxSizeMode.AutoSize, PictureBoxSizeMode.CenterImage, PictureBoxSizeMode.StretchImage, PictureBoxSizeMode.Zoom },
				new[] { "i1", "i2", "i3", "i4" }.Select(i => a.Ui(() => ((PictureBox)a.Child("cg", i).widget).SizeMode)).ToArray());
			Close("cg");
		}

		[Fact]
		public void WebviewAcceptsHtmlUrlAndBaseurl()
		{
			Make("cw", "cc w webview");
			// No output means all three settings were accepted; qd then reports the url under the
			// w_curl key.
			Assert.Equal("", a.W("set w baseurl \"http://127.0.0.1/\";set w html \"<b>hi</b>\";set w url \"about:blank\""));
			Assert.Contains("w_curl about:blank", a.W("qd"));
			Close("cw");
		}

		[Fact]
		public void GroupboxAndStaticboxCaptions()
		{
			string png = App.Png("renvorio.png", 8, 8);
			Make("cb", "cc g groupbox;cc s staticbox");
			a.W("set g caption \"Group one\";set g icon \"" + png + "\";set s text Box");
			Assert.Equal("Group one\n", a.W("get g caption"));
			// The icon becomes the group box's background image; a missing file gives an error
			// instead.
			Assert.NotNull(a.Ui(() => a.Child("cb", "g").widget.BackgroundImage));
			Assert.Contains("icon interface error", a.W("set g icon nothere.png"));
			Assert.Equal("Box\n", a.W("get s caption"));
			// Clicking a static box reports a button event with no data.
			Assert.Equal("cb_s_button \n", a.Event(() => App.Raise(a.Child("cb", "s").widget, "OnClick", EventArgs.Empty)));
			Close("cb");
		}

		[Fact]
		public void ProgressbarVerticalMinMaxValue()
		{
			Make("cp", "cc p progressbar v 10 50 70");
			ProgressBar p = (ProgressBar)a.Child("cp", "p").widget;
			Assert.IsType<VerticalProgressBar>(p);
			// The middle of cc's three numbers comes back as the value, and the v style gives the
			// VerticalProgressBar subclass.
			Assert.Equal("50\n", a.W("get p value"));
			a.W("set p min 20;set p max 40;set p value 30");
			// min, max and value are set in this order, and all three are read back from the
			// ProgressBar.
			Assert.Equal(new[] { 20, 40, 30 }, a.Ui(() => new[] { p.Minimum, p.Maximum, p.Value }));
			Assert.Contains("p 30", a.W("qd"));
			Close("cp");
		}

		[Fact]
		public void RadiobuttonsKeepOneCheckedPerGroup()
		{
			Make("cr", "cc r1 radiobutton;cc r2 radiobutton group;cc r3 radiobutton group;cc r4 radiobutton");
			RadioButton r2 = (RadioButton)a.Child("cr", "r2").widget, r3 = (RadioButton)a.Child("cr", "r3").widget;
			a.W("set r2 value 1");
			// Setting r2 leaves r1 unchecked; clicking r3 then reports a button event and clears
			// r2, while r4 reports GroupIndex -1.
			Assert.Equal("0\n1\n", a.W("get r1 value") + a.W("get r2 value"));
			Assert.Equal("cr_r3_button \n", a.Event(() => r3.PerformClick()));
			Assert.Equal("0\n1\n", a.W("get r2 value") + a.W("get r3 value"));
			Assert.Equal(-1, a.Ui(() => ((JRadioButton)a.Child("cr", "r4")).GroupIndex));
			Close("cr");
		}

		[Fact]
		public void ComboboxItemsSelectTextAndEnter()
		{
			Make("cc", "cc b combobox;cc e combobox edit");
			a.W("set b items one \"two 2\" three");
			// Setting the selection raises a select event; the doubled newline is collapsed so
			// that only the event line is compared.
			Assert.Equal("cc_b_select \n", a.Event(() => a.W("set b select 1")).Replace("\n\n", "\n"));
			Assert.Equal("two 2\n", a.W("get b text"));
			Assert.Equal("1\n", a.W("get b select"));
			// allitems puts each item on its own line, then an empty line.
			Assert.Equal("one\ntwo 2\nthree\n\n", a.W("get b allitems"));
			// For three items, both 5 and _2, that is -2, are outside the valid indexes.
			Assert.Contains("index out of range", a.W("set b select 5"));
			Assert.Contains("index out of range", a.W("set b select _2"));
			Assert.Equal("0\n1\n", a.W("get b edit") + a.W("get e edit"));
			ComboBox e = (ComboBox)a.Child("cc", "e").widget;
			Assert.Equal("cc_e_button \n", a.Event(() => App.Raise(a.Child("cc", "e"), "OnKeyDown", e, new KeyEventArgs(Keys.Enter))));
			a.W("set e readonly 1");
			// Once read-only, Enter on the editable combobox raises no event.
			Assert.Equal("", a.Event(() => App.Raise(a.Child("cc", "e"), "OnKeyDown", e, new KeyEventArgs(Keys.Enter))));
			Close("cc");
		}

		[Fact]
		public void DatagridColumnsRowsValuesAndEvents()
		{
			Make("cd", "cc g datagrid");
			a.W("set g columncount 3;set g columntype 0 1;set g columntype 1 2;set g columntype 2 3");
			a.W("set g columnname 0 n;set g columnwidth 1 70;set g columnalignment 1 middleright;set g columnformat 1 0.0");
			DataGridView g = (DataGridView)a.Child("cd", "g").widget;
			Assert.Equal(new object[] { "n", 70, DataGridViewContentAlignment.MiddleRight }, a.Ui(() => new object[] { g.Columns[0].Name, g.Columns[1].Width, g.Columns[1].DefaultCellStyle.Alignment }));
			a.W("set g rowsadd 7 2.5 2024-01-31;set g rowsadd 8 3.5 2024-02-01;set g value 1 0 9");
			// value takes the row first, then the column: value 0 1 is the second column's 2.5,
			// and value 1 0 is the 9 set above.
			Assert.Equal("7\n2.5\n2024-01-31\n9\n", a.W("get g value 0 0") + a.W("get g value 0 1") + a.W("get g value 0 2") + a.W("get g value 1 0"));
			Assert.Contains("require 3 argument", a.W("set g rowsadd 1 2"));
			Assert.Contains("index out of range", a.W("set g rowsremove 2"));    // the new-entry row
			Assert.Contains("index out of range", a.W("get g value 9 0"));
			Assert.Contains("argument error", a.W("set g columnalignment 0 sideways"));
			a.W("set g editmode editprogrammatically;set g readonly 1");
			Assert.True(a.Ui(() => g.ReadOnly));
			Assert.Contains("cd_g_select", a.Event(() => { g.ClearSelection(); g.Rows[1].Selected = true; }));
			Assert.Equal("cd_g_button \n", a.Event(() => App.Raise(g, "OnDoubleClick", EventArgs.Empty)));
			a.W("set g rowsremove 0");
			// Removing row 0 moves the row holding 9 up to index 0.
			Assert.Equal("9\n", a.W("get g value 0 0"));
			a.W("set g rowsclear");
			// The count leaves out the new-entry row while user row adding is on.
			Assert.Equal(0, a.Ui(() => g.Rows.Count - (g.AllowUserToAddRows ? 1 : 0)));
			Close("cd");
		}

		[Fact]
		public void CheckedlistboxItemsCheckedAndModes()
		{
			Make("cl", "cc l checkedlistbox;cc m checkedlistbox multicolumn sort");
			a.W("set l items a b c;set l select 1;set l checked 2;set l tabstops 10 20;set l colwidth 30");
			Assert.Equal("b\n", a.W("get l text"));
			// Checking index 2 checks item c. get checked lists checked items one per line, and
			// get checkedindex lists indexes, each followed by a space.
			Assert.Equal("c\n\n", a.W("get l checked"));
			Assert.Equal("2 \n", a.W("get l checkedindex"));
			Assert.Contains("l b", a.W("qd"));
			Assert.Contains("index out of range", a.W("set l select 3"));
			Assert.Contains("index out of range", a.W("set l checked 7"));
			Assert.Contains("invalid width", a.W("set l colwidth _1"));
			Assert.Equal("cl_l_select \n", a.Event(() => App.Raise(a.Child("cl", "l").widget, "OnClick", EventArgs.Empty)));
			CheckedListBox m = (CheckedListBox)a.Child("cl", "m").widget;
			Assert.True(a.Ui(() => m.MultiColumn && m.Sorted));
			// the multi options make the box; several items are checked
			Assert.Equal("", a.W("cc s checkedlistbox multisimple;set s items a b c;set s checked 0;set s checked 2"));
			// Two separate set checked calls both stay checked, giving indexes 0 and 2.
			Assert.Equal("0 2 \n", a.W("get s checkedindex"));
			Close("cl");
		}

		[Fact]
		public void TrackbarValueAndScroll()
		{
			Make("ct", "cc t trackbar 0 5 10 2");
			// Of cc's four numbers, value, max and pagesize read back as 5, 10 and 2; set value
			// with four numbers replaces them in the same order, giving 3, 8 and 4.
			Assert.Equal("5\n10\n2\n", a.W("get t value") + a.W("get t max") + a.W("get t pagesize"));
			a.W("set t value 1 3 8 4");
			Assert.Equal("3\n8\n4\n", a.W("get t value") + a.W("get t max") + a.W("get t pagesize"));
			// Two numbers fit neither the one-number nor the four-number form.
			Assert.Contains("value needs 1 or 4 numbers", a.W("set t value 1 2"));
			Assert.Equal("ct_t_button \n", a.Event(() => App.Raise(a.Child("ct", "t").widget, "OnScroll", EventArgs.Empty)));
			Close("ct");
		}

		[Fact]
		public void TimepickerValueAndFormat()
		{
			Make("cq", "cc p timepicker 93005");
			Assert.Equal("93005\n", a.W("get p value"));
			// Setting the value raises a changed event, and qd then reports the new number.
			Assert.Equal("cq_p_changed \n", a.Event(() => a.W("set p value 140509")).Replace("\n\n", "\n"));
			Assert.Contains("p 140509", a.W("qd"));
			a.W("set p format \"HH:mm\"");
			// A custom format string reads back as the word Custom, not the pattern.
			Assert.Equal("Custom\n", a.W("get p format"));
			Assert.Contains("invalid parameters", a.W("set p value 256099"));
			Close("cq");
		}

		[Fact]
		public void ScrollbarsValuePagesizeAndEvent()
		{
			Make("cv", "cc h scrollbar 0 5 100 10;cc v scrollbarv 0 5 100 10");
			foreach (string id in new[] { "h", "v" }) {
				Assert.Equal("5\n100\n10\n", a.W("get " + id + " value") + a.W("get " + id + " max") + a.W("get " + id + " pagesize"));
				// StartsWith allows output after the button event; the four numbers give min 10,
				// value 20 and max 90, as read back next.
				Assert.StartsWith("cv_" + id + "_button \n", a.Event(() => a.W("set " + id + " value 10 20 90 5")));
				Assert.Equal("20\n10\n90\n10\n", a.W("get " + id + " value") + a.W("get " + id + " min") + a.W("get " + id + " max") + a.W("get " + id + " pagesize"));
			}
			Close("cv");
		}

		[Fact]
		public void BasePropertiesWorkOnEveryType()
		{
			// One child of each of these seventeen types is made on form cx and taken through the
			// shared properties.
			string[] types = { "editijs", "editint", "editnum", "editmask", "image", "webview", "groupbox", "staticbox", "progressbar",
				"radiobutton", "combobox", "datagrid", "checkedlistbox", "trackbar", "timepicker", "scrollbar", "scrollbarv" };
			a.W("pc cx;pshow");
			foreach (string t in types) {
				a.W("psel cx;cc x" + t + " " + t);
				string x = "x" + t;
				a.W("psel cx;set " + x + " xywh 5 6 70 40;set " + x + " enable 0;set " + x + " tooltip tip;set " + x + " visible 0;set " + x + " font \"DejaVu Sans\" 9");
				// Only the first six characters of xywh, 5 6 70, are compared, leaving the height
				// out; the font reads back with its name quoted.
				Assert.Equal("5 6 70\n0\ntip\n0\n" + x + "\n" + t + "\n\"DejaVu Sans\" 9\n",
					a.W("get " + x + " xywh").Substring(0, 6) + "\n" + a.W("get " + x + " enable") + a.W("get " + x + " tooltip") + a.W("get " + x + " visible") +
					a.W("get " + x + " id") + a.W("get " + x + " type") + a.W("get " + x + " font"));
				a.W("psel cx;set " + x + " wh 60 30;set " + x + " visible 1;set " + x + " focus;set " + x + " invalid");
				Assert.StartsWith("60 ", a.W("get " + x + " wh"));
				// After set focus, the property list includes hasfocus.
				Assert.Contains("hasfocus", a.W("get " + x + " property"));
				Assert.Contains("not recognized", a.W("set " + x + " nosuchproperty 1"));
			}
			Close("cx");
		}
	}
}
