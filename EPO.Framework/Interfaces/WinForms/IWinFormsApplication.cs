using System.Drawing;
using System.Windows.Forms;

namespace EPO.Interfaces.WinForms
{
	/// <summary>
	/// The main window of the client as plugins see it (<see cref="FormsApp.Application"/>).
	/// </summary>
	public interface IWinFormsApplication
	{
		Form MainForm { get; }
		MainMenu MainMenu { get; }
		MenuItem GetKnownMenuItem(KnownMenuItems knownMenuItem);

		/// <summary>Raised once, after the main window is first visible.</summary>
		event System.EventHandler LoadCompleted;
		/// <summary>Raised when the main window is about to close; a handler may cancel.</summary>
		event MainFormClosingEventHandler Closing;
		event System.EventHandler Closed;

		bool IsLoading { get; }
		bool IsClosing { get; }
		bool IsClosingEventBusy { get; }

		FormParameters CreateDefaultFormParameters();
		/// <summary>A top-level window hosting the control.</summary>
		Form CreateForm(Control c);
		Form CreateForm(Control c, FormParameters formParameters);
		DialogResult ShowDialog(Control c, IWin32Window owner, FormParameters formParameters);
		DialogResult ShowDialog(Control c, IWin32Window owner, FormBorderStyle formBorder);

		Color GetColorFor(Status status);
		Pen GetPenFor(Status status);
		Brush GetBrushFor(Status status);

		void ShowWaitCursor();
		void HideWaitCursor();

		/// <summary>Closes the main window; the client ends with the given code.</summary>
		void Shutdown(ReturnCodes exitCode);
	}
}
