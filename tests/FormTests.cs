/*
 * Drives the form commands of the wd interpreter end to end. Each test sends semicolon-separated
 * commands through a.W, which returns the reply or error text, and reads the resulting JForm and
 * Child objects back on the UI thread through a.Ui. Every test shares one App fixture through the
 * "app" collection, so each one closes the forms it opens to keep later lookups by id and the
 * selected form predictable. Event tests define J handlers with a.Script and compare the session
 * text that a.Event captures while the action runs.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace J.Net.Tests
{
	/// <summary>
	/// Forms through wd commands (issue 4).
	/// </summary>
	[Collection("app")]
	public class FormTests
	{
		/// <summary>
		/// The fixture injected for the "app" collection; its wd state, including the selected
		/// form, outlives each test.
		/// </summary>
		readonly App a;
		public FormTests(App a) { this.a = a; }

		[Fact]
		public void FormOptionsShowMoveSelectAndClose()
		{
			// An empty reply means every command on the line succeeded; closeok, nomin, nomax and
			// nosize set the options checked below.
			Assert.Equal("", a.W("pc fa closeok nomin nomax nosize;pn \"Title A\";pmove 10 20 200 100;pshow"));
			JForm fa = a.Form("fa");
			Assert.Equal("Title A", a.Ui(() => fa.Text));
			Assert.False(a.Ui(() => fa.MinimizeBox || fa.MaximizeBox));
			// The code expects nosize to give a fixed single border rather than a resizable one.
			Assert.Equal(FormBorderStyle.FixedSingle, a.Ui(() => fa.FormBorderStyle));
			// qform answers x y width height with a trailing newline, matching the pmove
			// arguments.
			Assert.Equal("10 20 200 100\n", a.W("qform"));
			a.W("pmove 30 40 220 110");
			Assert.Equal("30 40 220 110\n", a.W("qform"));
			// pc switches the selection to fb, so ptop, pshow and the later pclose act on fb until
			// psel picks another form.
			a.W("pc fb dialog owner ptop;pshow sw_shownoactivate");
			JForm fb = a.Form("fb");
			Assert.Same(fa, a.Ui(() => fb.Owner));
			Assert.True(a.Ui(() => fb.TopMost));
			Assert.Equal(FormBorderStyle.FixedDialog, a.Ui(() => fb.FormBorderStyle));
			// ptop 0 clears TopMost and sw_hide hides the form; both are checked in one assertion.
			a.W("ptop 0;pshow sw_hide");
			Assert.False(a.Ui(() => fb.Visible || fb.TopMost));
			a.W("pshow sw_showmaximized");
			Assert.True(a.Ui(() => fb.Visible));
			// parsewindowstate takes the words and the index of the state word; the expected pairs
			// cover a maximized state at index 0 and a minimized no-activate state at index 1.
			Assert.Equal(new[] { 1, 0 }, a.wd.parsewindowstate(new[] { "sw_showmaximized" }, 0));
			Assert.Equal(new[] { 2, 1 }, a.wd.parsewindowstate(new[] { "x", "sw_showminnoactive" }, 1));
			// psel fa makes fa the selected form again, which a.wd.form reflects.
			a.W("pcenter;pactive;psel fa");
			Assert.Same(fa, a.Ui(() => a.wd.form));
			// pclose acts on the selected form, so fb is selected before the second pclose; a
			// closed form is no longer found by id.
			a.W("pclose;psel fb;pclose");
			Assert.Null(a.Form("fa"));
			Assert.Null(a.Form("fb"));
		}

		[Fact]
		public void PiconSetsTheIcon()
		{
			// The icon is written to the temp folder so picon can load it by full path.
			string ico = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renvorio.ico");
			// A 16x16 bitmap is turned into an icon handle and saved, so the loaded icon's width
			// can be checked as 16.
			using (var bm = new Bitmap(16, 16))
			using (var fs = System.IO.File.Create(ico))
				Icon.FromHandle(bm.GetHicon()).Save(fs);
			a.W("pc fi;picon \"" + ico + "\"");
			Assert.Equal(16, a.Ui(() => a.Form("fi").Icon.Width));
			// A missing file answers with an error text instead of throwing, and the form stays
			// selected for pclose.
			Assert.Contains("icon not found", a.W("picon nothere.ico"));
			a.W("pclose");
		}

		[Fact]
		public void PlacementBinsPaddingAndResizeRules()
		{
			// pas 5 5 sets the form padding and xywh fixes x's bounds; bin h starts a horizontal
			// group holding y and z, and bin z closes it, so z sits right of y on the same top.
			a.W("pc fp;pas 5 5;xywh 10 10 50 20;cc x editint rightmove;bin h;cc y editint;cc z editint;bin z;pshow");
			Child x = a.Child("fp", "x"), y = a.Child("fp", "y"), z = a.Child("fp", "z");
			Assert.Equal(new Rectangle(10, 10, 50, 20), a.Ui(() => x.widget.Bounds));
			Assert.Equal(a.Ui(() => y.widget.Right), a.Ui(() => z.widget.Left));
			Assert.Equal(a.Ui(() => y.widget.Top), a.Ui(() => z.widget.Top));
			JForm f = a.Form("fp");
			int w = a.Ui(() => f.ClientSize.Width);
			// The client width is z's right edge plus the 5-pixel padding from pas.
			Assert.Equal(a.Ui(() => z.widget.Right + 5), w);
			a.Ui(() => f.ClientSize = new Size(w + 40, f.ClientSize.Height));
			// x was made with rightmove, so widening the client by 40 stretches it from 50 to 90
			// pixels.
			Assert.Equal(90, a.Ui(() => x.widget.Width));
			Assert.Equal(a.Ui(() => y.locx), a.Ui(() => y.widget.Left));
			// locx, locy, sizew and sizeh hold the unscaled layout that the scale check compares
			// against.
			Rectangle r = a.Ui(() => new Rectangle(y.locx, y.locy, y.sizew, y.sizeh));
			a.W("setp scale 200");
			// setp scale 200 doubles position and size, so a locx of 10 becomes a Left of 20;
			// height is left out by putting 0 on both sides.
			Assert.Equal(new Rectangle(2 * r.X, 2 * r.Y, 2 * r.Width, 0), a.Ui(() => new Rectangle(y.widget.Left, y.widget.Top, y.widget.Width, 0)));
			float size = a.Ui(() => x.widget.Font.Size);
			a.W("setp scalefont 150");
			// setp scalefont 150 multiplies the font size by 1.5; the comparison allows for
			// rounding at one decimal place.
			Assert.Equal(size * 1.5f, a.Ui(() => x.widget.Font.Size), 1);
			a.W("pclose");
			// a u layout takes a stretch, and the child after it is still on the form
			a.W("pc fu;bin us;cc u editint;bin z;pshow");
			Assert.Same(a.Form("fu"), a.Ui(() => a.Child("fu", "u").widget.FindForm()));
			a.W("pclose");
		}

		[Fact]
		public void SetpAndGetpProperties()
		{
			a.W("pc fs;pn \"Props\";cc e editint;pshow");
			Assert.Equal("Props\n", a.W("getp caption"));
			// getp children answers each child id on its own line followed by an empty line, so
			// one child gives "e\n\n".
			Assert.Equal("e\n\n", a.W("getp children"));
			Assert.Equal("fs\n", a.W("getp id"));
			Assert.Equal("base\n", a.W("getp locale"));
			Assert.Equal("1 1\n", a.W("getp extent x"));
			Assert.Equal("0 0\n", a.W("getp minwh"));
			// Only the shape of the reply, four integers, is checked, since the actual bounds
			// depend on the layout.
			Assert.Matches(@"^\d+ \d+ \d+ \d+\n$", a.W("getp xywh"));
			Assert.Contains("sysmodifiers", a.W("getp property"));
			Assert.Contains("syslocalep base\n", a.W("getp state"));
			// get on a child answers its state lines, starting with the child's value and then its
			// select field.
			Assert.StartsWith("e 0\ne_select 0 ", a.W("get e state"));
			// The code expects this numeric cursor id to map to WaitCursor; an unknown id such as
			// 1 answers an error.
			a.W("setp cursor 32514");
			Assert.Equal(Cursors.WaitCursor, a.Ui(() => a.Form("fs").Cursor));
			Assert.Contains("set cursor invalid argument", a.W("setp cursor 1"));
			a.W("setp font \"DejaVu Sans\" 14 bold");
			// The font reply quotes the face name and keeps the size and style words in the order
			// they were given.
			Assert.Equal("\"DejaVu Sans\" 14 bold\n", a.W("getp font"));
			// The failing setp invalid does not undo the setp enable 0 that ran before it.
			a.W("setp enable 0;setp invalid");
			Assert.Equal("0\n", a.W("getp enable"));
			a.W("setp visible 0");
			Assert.Equal("0\n", a.W("getp visible"));
			// getp id takes no arguments, so an extra word is an error.
			Assert.Contains("extra parameters", a.W("getp id x"));
			Assert.Contains("view not found", a.W("setp viewshow v"));
			a.W("pclose");
		}

		[Fact]
		public void FormEventsRunTheHandlers()
		{
			// Handlers are J verbs named form_event. fe_timer turns its own timer off with ptimer
			// 0, so each start echoes tick once, and escclose lets Escape reach fe_close.
			a.Script(@"
fe_close=: 3 : 'echo ''close '',sysevent'
fe_cancel=: 3 : 'echo ''cancel '',syshandler,'' '',sysdefault,'' '',sysparent,'' '',systype'
fe_enter=: 3 : 'echo ''enter '',systype'
fe_default=: 3 : 'echo ''default '',sysevent,'' '',syschild'
fe_timer=: 3 : 0
echo 'tick'
wd 'psel fe;ptimer 0'
)
wd 'pc fe escclose;cc s staticbox;pshow'
");
			JForm f = a.Form("fe");
			// Closing the form runs fe_close, which echoes the handler name passed in sysevent.
			Assert.Equal("close fe_close\n", a.Event(() => f.Close()));
			// App.Raise invokes the named On method directly; with escclose, Escape goes to the
			// close handler.
			Assert.Equal("close fe_close\n", a.Event(() => App.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Escape))));
			Assert.Equal("enter enter\n", a.Event(() => App.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Enter))));
			// Keys without a handler of their own fall to fe_default, which gets an event named
			// form_key_fkey and the key name in syschild; F5 gives fe_f5_fkey and f5.
			Assert.Equal("default fe_f5_fkey f5\n", a.Event(() => App.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.F5))));
			// Control+B is named bctrl.
			Assert.Equal("default fe_bctrl_fkey bctrl\n", a.Event(() => App.Raise(f, "OnKeyDown", new KeyEventArgs(Keys.B | Keys.Control))));
			// Only session text added after this point is searched, so an earlier tick cannot
			// satisfy the wait.
			string before = a.Session;
			a.W("psel fe;ptimer 20");
			a.Until(() => a.Session.Substring(before.Length).Contains("tick"));
			a.W("pc fc closeok;pshow");
			// fc has closeok but no escclose and no cancel handler yet, so Escape produces no
			// output.
			Assert.Equal("", a.Event(() => App.Raise(a.Form("fc"), "OnKeyDown", new KeyEventArgs(Keys.Escape))));
			a.Script("fc_cancel=: 3 : 'echo ''cancel '',syshandler,'' '',sysdefault,'' '',sysparent,'' '',systype'");
			// Once fc_cancel exists, Escape runs it, with syshandler, sysdefault and sysparent
			// naming fc and systype set to cancel.
			Assert.Equal("cancel fc_handler fc_default fc cancel\n", a.Event(() => App.Raise(a.Form("fc"), "OnKeyDown", new KeyEventArgs(Keys.Escape))));
			a.W("pc fd escclose closeok;pshow");
			// With both escclose and closeok, Escape closes fd without any handler, so it can no
			// longer be found.
			a.Event(() => App.Raise(a.Form("fd"), "OnKeyDown", new KeyEventArgs(Keys.Escape)));
			Assert.Null(a.Form("fd"));
			a.W("psel fc;pclose;psel fe;pclose");
			Assert.Null(a.Form("fe"));
		}

		[Fact]
		public void QueriesFontdefAndHash()
		{
			// fontdef sets the default font for children made afterwards, so e gets size 11.
			a.W("fontdef \"DejaVu Sans\" 11;pc fq;cc e editint;pshow");
			Assert.Equal(11, a.Ui(() => a.Child("fq", "e").widget.Font.Size), 1);
			// fontdef is cleared directly so later tests in the shared fixture get the standard
			// font.
			a.Ui(() => a.wd.fontdef = null);
			string qd = a.W("qd");
			Assert.Contains("syslocalep base", qd);
			Assert.Contains("e 0", qd);
			Assert.Contains("e_select", qd);
			// qhash answers the lowercase hex digest of the text after the algorithm name, plus a
			// newline; MD5 and SHA1 of abc are checked by value.
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72\n", a.W("qhash MD5 abc"));
			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d\n", a.W("qhash SHA1 abc"));
			// For longer digests only the length is checked: 64 hex digits plus the newline give
			// 65, 96 give 97, and 128 give 129.
			Assert.Equal(65, a.W("qhash SHA256 abc").Length);
			Assert.Equal(97, a.W("qhash SHA384 abc").Length);
			Assert.Equal(129, a.W("qhash SHA512 abc").Length);
			Assert.Equal("8eb208f7e05d987a9b044a8e98c6b087f15a0bfc\n", a.W("qhash RIPEMD160Hash abc"));
			Assert.Contains("unknown algorithm", a.W("qhash CRC abc"));
			// After the error, qer returns its text prefixed with the command name.
			Assert.Equal("qhash: unknown algorithm: CRC\n", a.W("qer"));
			a.W("pclose");
		}

		[Fact]
		public void ErrorsAnswerThroughQerAndLeaveTheFormUsable()
		{
			// There is no pshow here; commands act on the form as soon as pc selects it.
			a.W("pc fz;cc e editint");
			Assert.Contains("command not found: bogus", a.W("bogus"));
			// An unknown option after the child type is reported with the child id and the option.
			Assert.Contains("invalid option: e2 sideways", a.W("cc e2 editint sideways"));
			Assert.Contains("bad child id: nochild", a.W("set nochild text abc"));
			Assert.Contains("child not supported", a.W("cc w wobble"));
			// The failing cc is repeated so that qer reports it as the last error; e2 is still not
			// added.
			a.W("cc e2 editint sideways");
			Assert.Equal("invalid option: e2 sideways\n", a.W("qer"));
			Assert.Null(a.Child("fz", "e2"));
			// After the errors, the form and its child e still accept set and get.
			a.W("set e value 5");
			Assert.Equal("5\n", a.W("get e value"));
			a.W("pclose");
			// After pclose no form is selected, so cc has no parent.
			Assert.Contains("no parent selected", a.W("cc x editint"));
		}
	}
}
