using System.Windows.Forms;

namespace EPO.Interfaces.WinForms
{
	public delegate void MainFormClosingEventHandler(object sender, MainFormClosingEventArgs e);

	/// <summary>
	/// A window is about to close; set Cancel to keep it open.
	/// </summary>
	public class MainFormClosingEventArgs : FormClosingEventArgs
	{
		public MainFormClosingEventArgs(bool canCancel, CloseReason closeReason, bool cancel)
			: base(closeReason, cancel)
		{
			CanCancel = canCancel;
		}

		public bool CanCancel { get; private set; }
	}
}
