/*
 * Checks the opengl child from J scripts. Make defines the gl verbs, builds a form holding a
 * 100x80 opengl child and returns that child; the tests then drive it with a.Do, a.W and raised
 * events. Version reads the GL version string on the UI thread by making the child's context
 * current. It calls glGetString from libGL for a GLX context, or a pointer from eglGetProcAddress
 * for an EGL one. Each test closes its form and selects start again, so later tests in the shared
 * fixture find the same selection.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace J.Net.Tests
{
	/// <summary>
	/// The opengl child and the gl commands (issue 8).
	/// </summary>
	[Collection("app")]
	public class OpenGLTests
	{
		readonly App a;
		public OpenGLTests(App a) { this.a = a; }

		/// <summary>
		/// Binds J names to the foreign verbs the gl tests call; scripts must define them before
		/// any gl call, which Make does by putting them first.
		/// </summary>
		const string Verbs = "glrgb=: 11!:2032\nglbrush=: 11!:2004\nglrect=: 11!:2031\nglpen=: 11!:2022\n" +
			"gllines=: 11!:2015\ngltextxy=: 11!:2056\ngltext=: 11!:2038\ngltextcolor=: 11!:2040\nglqwh=: 11!:2059\n" +
			"glcapture=: 11!:2062\nglcaret=: 11!:2065\nglpaintx=: 11!:2021\nglnodblbuf=: 11!:2070\nglsel=: 11!:2035\n";

		/// <summary>
		/// Has the same shape as glGetString, so a pointer looked up through EGL can be called as a
		/// delegate.
		/// </summary>
		delegate IntPtr GetString(int name);
		/// <summary>
		/// A GLX context uses the libGL import directly, while an EGL context looks the function up
		/// by name at run time.
		/// </summary>
		[DllImport("libGL.so.1")] static extern IntPtr glGetString(int name);
		[DllImport("libEGL.so.1")] static extern IntPtr eglGetProcAddress(string name);

		/// <summary>Makes form f with an opengl child g (opts) of 100x80, as a script does.</summary>
		JOpengl Make(string f, string opts, string handlers = "")
		{
			// The script ends with one wd line that builds form f, so the options in opts follow
			// cc g opengl.
			string o = a.Script(Verbs + handlers + "wd 'pc " + f + ";xywh 0 0 100 80;cc g opengl " + opts + ";pshow'\n");
			// J error replies begin with a bar, so any | in the output means the script failed.
			Assert.DoesNotContain("|", o);
			return (JOpengl)a.Child(f, "g");
		}

		/// <summary>GL_VERSION of the child's context, made current for the call.</summary>
		string Version(JOpengl g)
		{
			return a.Ui(() => {
				// For EGL, glGetString is resolved through eglGetProcAddress; for GLX, the libGL
				// import is called.
				GetString gs = g.egl_gl == null ? glGetString : (GetString)Marshal.GetDelegateForFunctionPointer(eglGetProcAddress("glGetString"), typeof(GetString));
				// glGetString needs a current context on the calling thread, and the context is
				// released afterwards so the child's own drawing can make it current again.
				if (g.egl_gl != null) g.egl_gl.MakeCurrent(); else g.glx_gl.MakeCurrent();
				string v = Marshal.PtrToStringAnsi(gs(0x1F02));
				if (g.egl_gl != null) g.egl_gl.MakeNonCurrent(); else g.glx_gl.MakeNonCurrent();
				return v;
			});
		}

		[Fact]
		public void GlxContextAndInitializeEvent()
		{
			// version 3.3 without es asks for a desktop GLX context; the initialize handler runs
			// during pshow and echoes its event name.
			string o = a.Script("ox_g_initialize=: 3 : 'echo ''init '', sysevent'\nwd 'pc ox;xywh 0 0 100 80;cc g opengl version 3.3;pshow'\n");
			Assert.Equal("init ox_g_initialize\n", o);
			JOpengl g = (JOpengl)a.Child("ox", "g");
			Assert.True(g.glx_gl != null && g.egl_gl == null);
			// The version string starts with a dotted number such as 3.3 or 4.6, which is cut at
			// the first space and compared as a Version.
			Assert.True(new Version(Version(g).Split(' ')[0]) >= new Version(3, 3));
			a.W("psel ox;pclose;psel start");
		}

		[Fact]
		public void EglContextForEsAndInitializeEvent()
		{
			// es selects EGL, and the ES version string begins with "OpenGL ES" and the major
			// version.
			string o = a.Script("oe_g_initialize=: 3 : 'echo ''init '', sysevent'\nwd 'pc oe;xywh 0 0 100 80;cc g opengl es version 3.0;pshow'\n");
			Assert.Equal("init oe_g_initialize\n", o);
			JOpengl g = (JOpengl)a.Child("oe", "g");
			Assert.True(g.egl_gl != null && g.glx_gl == null);
			Assert.StartsWith("OpenGL ES 3.", Version(g));
			a.W("psel oe;pclose;psel start");
		}

		[Fact]
		public void VersionBelow2IsAnError()
		{
			// A version under 2 is refused, and the child is not added.
			Assert.Contains("|wd: opengl version less than 2", a.W("pc ov;cc g opengl version 1.5"));
			Assert.Null(a.Child("ov", "g"));
			a.W("pclose;psel start");
		}

		[Fact]
		public void EventsReachHandlersWithSysdata()
		{
			// oh_default catches every event of g, echoing sysevent and sysdata.
			JOpengl g = Make("oh", "", "oh_default=: 3 : 'echo sysevent, '' '', sysdata'\n");
			Control w = g.widget;
			// sysdata holds x, y, the child width and height, then flags; a left button press sets
			// the fifth field.
			Assert.Equal("oh_g_mbldown 5 6 100 80 1 0 0 0 0 0 0 0\n", a.Event(() => App.Raise(g, "OnMouseDown", w, new MouseEventArgs(MouseButtons.Left, 1, 5, 6, 0))));
			Assert.Equal("oh_g_mblup 5 6 100 80 1 0 0 0 0 0 0 0\n", a.Event(() => App.Raise(g, "OnMouseUp", w, new MouseEventArgs(MouseButtons.Left, 1, 5, 6, 0))));
			// The right button sets the ninth field instead of the fifth.
			Assert.Equal("oh_g_mbrdown 7 8 100 80 0 0 0 0 1 0 0 0\n", a.Event(() => App.Raise(g, "OnMouseDown", w, new MouseEventArgs(MouseButtons.Right, 1, 7, 8, 0))));
			Assert.Equal("oh_g_mmove 9 10 100 80 0 0 0 0 0 0 0 0\n", a.Event(() => App.Raise(g, "OnMouseMove", w, new MouseEventArgs(MouseButtons.None, 0, 9, 10, 0))));
			// A wheel delta of 240 comes out as 2 in the last field.
			Assert.Equal("oh_g_mwheel 9 10 100 80 0 0 0 0 0 0 0 2\n", a.Event(() => App.Raise(g, "OnMouseWheel", w, new MouseEventArgs(MouseButtons.None, 0, 9, 10, 240))));
			Assert.Equal("oh_g_mbldbl 1 2 100 80 1 0 0 0 0 0 0 0\n", a.Event(() => App.Raise(g, "OnMouseDoubleClick", w, new MouseEventArgs(MouseButtons.Left, 2, 1, 2, 0))));
			Assert.Equal("oh_g_char a\n", a.Event(() => App.Raise(g, "OnKeyPress", w, new KeyPressEventArgs('a'))));
			// Focus events have empty sysdata, which leaves only the separating space.
			Assert.Equal("oh_g_focus \n", a.Event(() => App.Raise(g, "OnGotFocus", w, EventArgs.Empty)));
			Assert.Equal("oh_g_focuslost \n", a.Event(() => App.Raise(g, "OnLostFocus", w, EventArgs.Empty)));
			// Setting the size raises resize, and Refresh raises paint.
			Assert.Equal("oh_g_resize \n", a.Event(() => w.Size = new Size(120, 90)));
			Assert.Equal("oh_g_paint \n", a.Event(() => w.Refresh()));
			a.W("pclose;psel start");
		}

		[Fact]
		public void PaintHandlerDrawsOnTheLayerAndGlqwhAnswersSize()
		{
			// The paint handler fills a red square from 10 10 to 29 29, draws a blue line along y
			// 50, writes green text at 40 0, then echoes glqwh.
			JOpengl g = Make("op", "", "op_g_paint=: 3 : 0\nglrgb 255 0 0\nglbrush ''\nglrect 10 10 20 20\n" +
				"glrgb 0 0 255\nglpen 1 0\ngllines 0 50 99 50\nglrgb 0 128 0\ngltextcolor ''\ngltextxy 40 0\ngltext 'Hi'\necho glqwh ''\n)\n");
			Assert.Equal("100 80\n", a.Event(() => g.widget.Refresh()));
			// Drawing lands on g.bitmap, so pixels are read back from it; 15 15 lies inside the
			// square and 50 50 on the line.
			Assert.Equal(Color.Red.ToArgb(), a.Ui(() => g.bitmap.GetPixel(15, 15).ToArgb()));
			Assert.Equal(Color.Blue.ToArgb(), a.Ui(() => g.bitmap.GetPixel(50, 50).ToArgb()));
			// A pixel nothing touched keeps alpha 0, so the layer starts transparent.
			Assert.Equal(0, a.Ui(() => g.bitmap.GetPixel(50, 40).A));
			// Text pixels have no fixed position, so any green in the 20x20 area from 40 0 is
			// enough.
			Assert.True(a.Ui(() => {
				for (int x = 40; x < 60; x++) for (int y = 0; y < 20; y++) if (g.bitmap.GetPixel(x, y).G > 0) return true;
				return false;
			}));
			// glqwh also answers the child's size outside the paint handler.
			Assert.Equal("100 80\n", a.Do("glqwh ''"));
			a.W("pclose;psel start");
		}

		[Fact]
		public void CaptureCaretPaintxAndNodblbufSetFields()
		{
			JOpengl g = Make("of", "");
			// These verbs act on the opengl child that Make's script left as the target.
			a.Do("glcapture 3");
			a.Do("glcaret 1 2 3 4");
			Assert.Equal(3, a.Ui(() => g.capture));
			Assert.Equal(new Rectangle(1, 2, 3, 4), a.Ui(() => g.caret));
			// The glpaintx call and the read of paintx run together on the UI thread.
			Assert.True(a.Ui(() => { a.Do("glpaintx $0"); return g.paintx; }));
			a.Do("glnodblbuf 1");
			// glnodblbuf 1 drops the backing bitmap, and glnodblbuf 0 makes one again.
			Assert.True(a.Ui(() => g.nodblbuf && g.bitmap == null));
			a.Do("glnodblbuf 0");
			Assert.True(a.Ui(() => !g.nodblbuf && g.bitmap != null));
			a.W("pclose;psel start");
		}

		[Fact]
		public void GlCommandWithoutOpenglChildIsAnError()
		{
			// Once the form is closed, gl commands have no opengl child, and glsel cannot find one
			// under the closed form's name.
			Make("on", "");
			a.W("psel on;pclose");
			Assert.Contains("|wd: no opengl child selected", a.Do(Verbs + "glrect 1 2 3 4"));
			Assert.Contains("|wd: glsel: opengl child not found: on", a.Do("glsel 'on'"));
			// ES 9 is refused: the child is not made, and gl commands still have no target.
			Assert.Contains("|wd: JGLView create failed", a.W("pc on;cc g opengl es version 9.0"));
			Assert.Contains("|wd: no opengl child selected", a.Do("glrect 1 2 3 4"));
			a.W("pclose;psel start");
		}
	}
}
