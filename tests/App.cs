using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace J.Net.Tests
{
	[CollectionDefinition("app")]
	public class AppCollection : ICollectionFixture<App> { }

	/// <summary>
	/// The one RenvoRioApp of the test run, started as Main starts it on a -jprofile script that
	/// opens the session as profile.ijs does and then a form with a child; its message loop runs
	/// on a thread of its own.
	/// </summary>
	public class App
	{
		public static readonly string Dir = Path.GetDirectoryName(typeof(RenvoRioApp).Assembly.Location);
		internal RenvoRioApp app;
		internal Wd wd => app.theWd;

		public App()
		{
			string start = Path.Combine(Path.GetTempPath(), "renvorio_start.ijs");
			File.WriteAllText(start, File.ReadAllText(Path.Combine(Dir, "profile.ijs")) + "\nwd 'pc start;cc e editint;pshow'\n");
			var ready = new ManualResetEvent(false);
			var t = new Thread(() => {
				app = new RenvoRioApp(new[] { Path.Combine(Dir, "RenvoRio.exe"), "-jprofile", start });
				ready.Set();
				Application.Run(app);
			});
			t.SetApartmentState(ApartmentState.STA);
			t.IsBackground = true;
			t.Start();
			ready.WaitOne();
			Until(() => app._ijx != null && app._ijx.Visible && wd.Forms.Exists(f => f.id == "start"));
		}

		/// <summary>Runs f on the UI thread.</summary>
		public T Ui<T>(Func<T> f) { return (T)app.tedit.Invoke(f); }
		public void Ui(Action f) { app.tedit.Invoke(f); }

		public void Until(Func<bool> cond, int ms = 10000)
		{
			for (int i = 0; i < ms / 20; i++) {
				if (Ui(cond)) return;
				Thread.Sleep(20);
			}
			throw new TimeoutException("condition not met");
		}

		internal string Session => Ui(() => app._ijx.editijx.widget.Text);

		/// <summary>
		/// Runs a sentence as the session sends a typed line, and returns the output it adds.
		/// </summary>
		public string Do(string sentence)
		{
			return Ui(() => {
				string before = app._ijx.editijx.widget.Text;
				app.jInterface.callJ(sentence);
				return app._ijx.editijx.widget.Text.Substring(before.Length).Replace("\r", "");
			});
		}

		/// <summary>Runs wd commands (a J string: ' doubled) as the session would, and returns the output.</summary>
		public string W(string cmds)
		{
			string r = Do("wd '" + cmds.Replace("'", "''") + "'");
			// let the window system's activation of the shown or remaining form come in now, as
			// it makes that form current
			if (cmds.Contains("pshow") || cmds.Contains("pclose"))
				for (int i = 0; i < 3; i++) {
					Thread.Sleep(20);
					Ui(() => Application.DoEvents());
				}
			return r;
		}

		/// <summary>Runs a script written to a temporary file.</summary>
		public string Script(string text)
		{
			string f = Path.Combine(Path.GetTempPath(), "renvorio_test.ijs");
			File.WriteAllText(f, text.Replace("\r", ""));
			return Do("0!:0 <'" + f + "'");
		}

		/// <summary>The output of an event raised on the UI thread by f.</summary>
		public string Event(Action f)
		{
			return Ui(() => {
				string before = app._ijx.editijx.widget.Text;
				f();
				return app._ijx.editijx.widget.Text.Substring(before.Length).Replace("\r", "");
			});
		}

		internal JForm Form(string id) => Ui(() => wd.Forms.Find(f => f.id == id));
		internal Child Child(string form, string id) => Ui(() => Form(form).id2child(id));

		/// <summary>A w by h PNG made for the run; returns its path.</summary>
		public static string Png(string name, int w, int h)
		{
			string f = Path.Combine(Path.GetTempPath(), name);
			using (var bm = new System.Drawing.Bitmap(w, h)) bm.Save(f, System.Drawing.Imaging.ImageFormat.Png);
			return f;
		}

		/// <summary>Calls a private handler of a control, as its event would.</summary>
		public static void Raise(object target, string method, params object[] args)
		{
			target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
				.Invoke(target, args);
		}
	}
}
