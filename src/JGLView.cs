/*
 * Creates an OpenGL drawing control with one rendering backend: EGL for OpenGL ES children, WGL on
 * Windows and GLX elsewhere. The constructor shares that backend with the JOpengl child. init then
 * creates the context for the requested version, lets the child initialize, and releases the
 * context.
 */
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
namespace J.Net {
	[DesignerCategory ("Code")]
	internal class JGLView : Control {
		private const int CS_OWNDC = 0x0020;
		protected bool disposed = false;
		JOpengl pchild;
		int[] version;
		public EglOpenGL egl_gl;
		public WglOpenGL wgl_gl;
		public GlxOpenGL glx_gl;

		protected override CreateParams CreateParams {
			get {
				CreateParams handleParam = base.CreateParams;
				if (RenvoRioApp.isWin) {
					handleParam.ClassStyle |= CS_OWNDC;
				}
				return handleParam;
			}
		}
		
		/// <summary>
		/// Disposes only the backend the constructor created; the disposed flag stops a second call
		/// from freeing it again, though base Dispose still runs each time.
		/// </summary>
		public new void Dispose() {
			if (! disposed) {
				disposed = true;
				if (wgl_gl != null) {
					wgl_gl.Dispose ();
				}
				if (glx_gl != null) {
					glx_gl.Dispose ();
				}
				if (egl_gl != null) {
					egl_gl.Dispose ();
				}
			}
			base.Dispose ();
			}
		public JGLView (JOpengl pchild, int[] version) {
			this.pchild = pchild;
			this.version = version;
				
			if (pchild.isOpenGLES) {
				this.egl_gl = new EglOpenGL();
			} else if (RenvoRioApp.isWin) {
				this.wgl_gl = new WglOpenGL();
			} else {
				this.glx_gl = new GlxOpenGL();
			}
			// The backends are handed to the child before init, whose context the child's
			// onInitialize uses through them.
			pchild.egl_gl = this.egl_gl;
			pchild.wgl_gl = this.wgl_gl;
			pchild.glx_gl = this.glx_gl;
			init (version);

			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor  = Color.Transparent;
			}
		
		/// <summary>
		/// Only one backend field is non-null, so the order of the checks doesn't matter; if Create
		/// fails, onInitialize is skipped and an error is reported.
		/// </summary>
		public void init (int[] version) {
			bool isOk = false;
			if (wgl_gl != null) {
				isOk = wgl_gl.Create(this, version);
			} else if (glx_gl != null) {
				isOk = glx_gl.Create(this, version);
			} else if (egl_gl != null) {
				isOk = egl_gl.Create(this, version);
			}
			if (isOk) {
				pchild.onInitialize();
				if (wgl_gl != null) {
					wgl_gl.MakeNonCurrent();
				} else if (glx_gl != null) {
					glx_gl.MakeNonCurrent();
				} else if (egl_gl != null) {
					egl_gl.MakeNonCurrent();
				}
			} else {
				RenvoRioApp.theApp.theWd.error ("JGLView create failed");
			}
		}
		
		protected override void OnPaintBackground(PaintEventArgs e) {
		}
	}
}
