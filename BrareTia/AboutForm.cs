using System.Drawing;
using System.Windows.Forms;
using EPO.Interfaces.WinForms;

namespace BrareTia
{
	/// <summary>
	/// The version of the client and the modules it loaded.
	/// </summary>
	public class AboutForm : Form
	{
		public AboutForm()
		{
			Text = "About EPO-Elements";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 240);

			Label version = new Label();
			version.Text = "EPO-Elements " + VersionInformation.VersionString
				+ (VersionInformation.SpecialVersionInfo != null ? " " + VersionInformation.SpecialVersionInfo : "")
				+ "\nRevision " + VersionInformation.Revision + "\n" + VersionInformation.SiteUrl;
			version.SetBounds(12, 12, 336, 48);

			ListBox modules = new ListBox();
			modules.SetBounds(12, 66, 336, 130);
			foreach (ModuleInfo moduleInfo in SplashControl.AllModuleInfos)
				modules.Items.Add(moduleInfo.Description);

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(273, 206, 75, 23);

			Controls.AddRange(new Control[] { version, modules, ok });
			AcceptButton = ok;
			CancelButton = ok;
		}
	}
}
