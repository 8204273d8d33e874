/*
 * Hosts a child's drawing surface as a bare WinForms control: on Windows its window class gets a
 * private device context, and background painting is suppressed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace J.Net {
	[DesignerCategory ("Code")]
	internal class JGLControl : Control {
		private const int CS_OWNDC = 0x0020;
		protected bool disposed = false;
		Child pchild;

		protected override CreateParams CreateParams {
			get {
				CreateParams handleParam = base.CreateParams;
				if (RenvoRioApp.isWin) {
					handleParam.ClassStyle |= CS_OWNDC;
				}
				return handleParam;
			}
		}
		
		public new void Dispose() {
			if (! disposed) {
				disposed = true;
			}
			base.Dispose ();
			}
		public JGLControl (Child pchild) {
			this.pchild = pchild;

			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor  = Color.Transparent;
			}
		
		/// <summary>
		/// Left empty so the base class never erases the background before a frame is drawn.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e) {
		}
	}
}
