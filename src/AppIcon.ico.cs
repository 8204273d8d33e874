/*
 * Static UI helpers: formatting a font as text, finding the active form, and showing or hiding the
 * IDE window held by RenvoRioApp.theApp.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace J.Net
{
	[System.ComponentModel.DesignerCategory("Code")]
	class Utils
	{
		public static bool ShowIde = true;


		public static void fontset(Font font){
		
		}

		/// <summary>
		/// Gives the quoted family name, the point size, then any style words in a fixed order; a
		/// 9-point bold italic Arial yields "Arial" 9 bold italic.
		/// </summary>
		public static string fontspec(Font font){
	StringBuilder spec = new StringBuilder();
	spec.Append("\"" + font.Name + "\" " + Convert.ToString(font.SizeInPoints));
	if (font.Bold) spec.Append(" bold");
	if (font.Italic) spec.Append(" italic");
	if (font.Underline) spec.Append(" underline");
	if (font.Strikeout) spec.Append(" strikeout");
	return spec.ToString();
}

		public static int[] Modifiers = { };
		public static Form getmbparent()
		{
			return Form.ActiveForm;
		}

		public static bool gitavailable()
		{
			return false;
		}

		public static void logcat(byte[] s)
		{

		}

		/// <summary>
		/// ShowIde is updated even when no IDE window exists, so the requested state is kept.
		/// </summary>
		public static void showide(bool b){
			if(RenvoRioApp.theApp._ijx!=null){
				if(b){
					RenvoRioApp.theApp._ijx.Show();
				}else{
					RenvoRioApp.theApp._ijx.Hide();
				}
			}
			ShowIde = b;
		}
	}
}
