using System.Windows.Forms;

namespace J.Net
{
	/// <summary>
	/// The picker JTimePicker shows.
	/// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
	class JDateTimePicker : DateTimePicker
	{
	}
}
