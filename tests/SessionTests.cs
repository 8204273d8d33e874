using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace J.Net.Tests
{
	/// <summary>
	/// The start (issue 2) and the session window (issue 3).
	/// </summary>
	[Collection("app")]
	public class SessionTests
	{
		readonly App a;
		public SessionTests(App a) { this.a = a; }

		[Fact]
		public void StartScriptMakesShownFormWithChild()
		{
			JForm f = a.Form("start");
			Assert.NotNull(f);
			Assert.True(a.Ui(() => f.Visible));
			Assert.IsType<JEditInt>(a.Child("start", "e"));
			Assert.Same(a.app._ijx, a.Form("ijx"));
		}

		/// <summary>Types a line at the end of the session and presses Enter.</summary>
		string Type(string line, int at = -1)
		{
			return a.Event(() => {
				RichTextBox w = (RichTextBox)a.app._ijx.editijx.widget;
				w.AppendText(line);
				w.Select(at < 0 ? w.Text.Length : w.GetFirstCharIndexFromLine(at), 0);
				App.Raise(a.app._ijx.editijx, "OnKeyDown", w, new KeyEventArgs(Keys.Enter));
			});
		}

		[Fact]
		public void EnterSendsLastLineAndShowsOutputThenPrompt()
		{
			Assert.Equal("'abc'\nabc\n   ", Type("'abc'"));
			Assert.Equal("echo 'x'\nx\n   ", Type("echo 'x'"));
			Assert.Matches(@"^wd 'psel ijx;qform'\n\d+ \d+ \d+ \d+\n   $", Type("wd 'psel ijx;qform'"));
		}

		[Fact]
		public void EngineErrorsShowAndSessionGoesOn()
		{
			Assert.Contains("not understood", Type("nonsense sentence ("));
			Assert.Contains("|wd: command not found: nosuchcommand", Type("wd 'nosuchcommand'"));
			Assert.Equal("7\n7\n   ", Type("7"));
		}

		[Fact]
		public void EnterOnEarlierLineCopiesItToTheEnd()
		{
			Type("'first'");
			RichTextBox w = (RichTextBox)a.app._ijx.editijx.widget;
			int ln = a.Ui(() => w.Lines.Length - 3);
			string added = Type("", ln);
			Assert.Equal("\n'first'", added.Replace("   ", ""));
		}

		[Fact]
		public void InputRequestTakesTheNextLine()
		{
			RichTextBox w = (RichTextBox)a.app._ijx.editijx.widget;
			string before = a.Session;
			a.app.tedit.BeginInvoke(new MethodInvoker(() => a.app.jInterface.callJ("echo 1!:1 ]1")));
			a.Until(() => a.app._ijx.waiting);
			Type("typed answer");
			// the line as typed, then as echoed
			a.Until(() => !a.app._ijx.waiting && a.Session.EndsWith("typed answer\ntyped answer\n"));
			Assert.DoesNotContain("not understood", a.Session.Substring(before.Length));

			// a line longer than the 30000-byte input buffer comes through whole (set as Enter
			// sets it: typing 40000 characters into the box takes minutes under Mono)
			a.app.tedit.BeginInvoke(new MethodInvoker(() => a.app.jInterface.callJ("echo $ 1!:1 ]1")));
			a.Until(() => a.app._ijx.waiting);
			a.Ui(() => { a.app.jInterface._input = new string('a', 40000); a.app._ijx.waiting = false; });
			a.Until(() => a.Session.EndsWith("40000\n"));

			// a request from the engine's worker thread (a profile script) is served on the UI thread
			Exception err = null;
			var t = new Thread(() => { try { a.app.jInterface.callJ("echo 1!:1 ]1"); } catch (Exception e) { err = e; } });
			Control.CheckForIllegalCrossThreadCalls = true;
			try {
				t.Start();
				a.Until(() => a.app._ijx.waiting);
				Type("worker answer");
				Assert.True(t.Join(10000));
			} finally {
				Control.CheckForIllegalCrossThreadCalls = false;
			}
			Assert.Null(err);
			Assert.EndsWith("worker answer\nworker answer\n", a.Session);
		}

		[Fact]
		public void CtrlJRunsLabOnlyWhenDefined()
		{
			Action ctrlj = () => App.Raise(a.app._ijx, "OnKeyDown", new KeyEventArgs(Keys.J | Keys.Control));
			Assert.Equal("", a.Event(ctrlj));
			a.Do("lab=: 3 : 'echo ''lab ran'''");
			Assert.Equal("lab ran\n", a.Event(ctrlj));
		}

		[Fact]
		public void OutputWithoutSessionGoesToTedit()
		{
			JForm ijx = a.app._ijx;
			try {
				a.app._ijx = null;
				a.Ui(() => a.app.jInterface.callJ("echo 'to tedit'"));
			} finally {
				a.app._ijx = ijx;
			}
			Assert.Contains("to tedit", a.Ui(() => a.app.tedit.Controls[0].Text));
		}

		/// <summary>Runs the program as a user does and returns its exit code.</summary>
		static int Run(params string[] args)
		{
			var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(App.Dir, "RenvoRio.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false });
			if (!p.WaitForExit(30000)) { p.Kill(); return -1; }
			return p.ExitCode;
		}

		static string Ijs(string name, string text)
		{
			string f = Path.Combine(Path.GetTempPath(), name);
			File.WriteAllText(f, text);
			return f;
		}

		[Fact]
		public void ExitSentenceEndsProgramWithItsCode()
		{
			// the start sentence holds the script's name; one of these lengths fills whole words,
			// which the engine reads only up to a NUL
			for (int n = 1; n <= 8; n++)
				Assert.Equal(3, Run("-jprofile", Ijs(new string('x', n) + ".ijs", "2!:55 ]3\n")));
		}

		[Theory]
		[InlineData("-regserver")]
		[InlineData("-unregserver")]
		[InlineData("-Embedding")]
		public void ComSwitchesAreIgnoredOffWindows(string flag)
		{
			Assert.Equal(3, Run(flag, "-jprofile", Ijs("exit3.ijs", "2!:55 ]3\n")));
		}

		[Fact]
		public void ClosingSessionWindowEndsProgram()
		{
			string s = File.ReadAllText(Path.Combine(App.Dir, "profile.ijs")) + "\nwd 'psel ijx;pclose'\n";
			Assert.Equal(0, Run("-jprofile", Ijs("closeijx.ijs", s)));
		}

		[Theory]
		[InlineData("-lib libj.so")]
		[InlineData("-lib")]
		public void LibIsDroppedAndArgvHoldsTheRest(string lib)
		{
			// a.ijs runs the script named by ARGV item 3, which exits with IFJIJX
			string b = Ijs("argv_b.ijs", "2!:55 ]IFJIJX\n");
			string s = Ijs("argv_a.ijs", "0!:0 (3 { ARGV)\n");
			Assert.Equal(1, Run(lib, "-jprofile", s, b, "-jijx"));
		}
	}
}
