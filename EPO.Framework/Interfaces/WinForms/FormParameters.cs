using System.Drawing;
using System.Windows.Forms;

namespace EPO.Interfaces.WinForms
{
	/// <summary>
	/// How a plugin window looks: border, state, and icon (null = the main window's).
	/// </summary>
	public class FormParameters
	{
		public FormBorderStyle Border { get; set; } = FormBorderStyle.Sizable;
		public FormWindowState WindowState { get; set; } = FormWindowState.Normal;
		public Icon Icon { get; set; }
	}
}
