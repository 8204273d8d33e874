using System.Drawing;
using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// A ProgressBar drawn by itself, filling from the bottom up, so it shows vertically on every
	/// platform.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class VerticalProgressBar : ProgressBar
	{
		public VerticalProgressBar()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Size = new Size(Height, Width);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle r = ClientRectangle;
			e.Graphics.FillRectangle(SystemBrushes.Control, r);
			int range = Maximum - Minimum;
			int h = range > 0 ? (int)((long)(r.Height - 2) * (Value - Minimum) / range) : 0;
			e.Graphics.FillRectangle(SystemBrushes.Highlight, 1, r.Height - 1 - h, r.Width - 2, h);
			e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, r.Width - 1, r.Height - 1);
		}
	}
}
