using System.Windows.Forms;

namespace EPO.Interfaces.WinForms
{
	public delegate void MainFormClosingEventHandler(object sender, MainFormClosingEventArgs e);

	/// <summary>
	/// A window is about to close; set Cancel to keep it open.
	/// </summary>
	public class MainFormClosingEventArgs : FormClosingEventArgs
	{
		/// <param name="canCancel">Whether a handler may cancel; no handler asks, so it is not kept.</param>
		public MainFormClosingEventArgs(bool canCancel, CloseReason closeReason, bool cancel)
			: base(closeReason, cancel)
		{
		}
	}
}
