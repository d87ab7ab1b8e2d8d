using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrareTia
{
	/// <summary>
	/// Asks for the server and the login of a connection.
	/// </summary>
	public class ServerSelectForm : Form
	{
		readonly ConnectionInfo connectionInfo;
		readonly TextBox textServer = new TextBox();
		readonly TextBox textLoginName = new TextBox();
		readonly TextBox textPassword = new TextBox();
		readonly CheckBox checkIntegratedSecurity = new CheckBox();
		readonly CheckBox checkEmergencyLogin = new CheckBox();
		readonly ComboBox comboLanguage = new ComboBox();
		readonly CheckBox checkAutoConnect = new CheckBox();
		readonly Button buttonOK = new Button();
		readonly Button buttonCancel = new Button();
		int nextTop = 12;

		/// <param name="current">The connection shown; it is not changed.</param>
		/// <param name="acceptSavedServerName">False when the server came from the command line: the login gets the focus.</param>
		public ServerSelectForm(ConnectionInfo current, bool acceptSavedServerName)
		{
			connectionInfo = current.Clone();

			Text = "EPO-Elements - Connect to server";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(360, 250);

			AddRow("&Server:", textServer, current.Server);
			AddRow("&Login name:", textLoginName, current.LoginName);
			AddRow("&Password:", textPassword, current.Password);
			textPassword.UseSystemPasswordChar = true;
			AddRow("&Language:", comboLanguage, current.Language);
			comboLanguage.Items.AddRange(new object[] { "", "en" });
			AddCheck("Use &integrated security", checkIntegratedSecurity, current.UseIntegratedSecurity);
			AddCheck("&Emergency login", checkEmergencyLogin, current.EmergencyLogin);
			AddCheck("&Automatically connect to server", checkAutoConnect, current.AutoConnect);
			checkIntegratedSecurity.CheckedChanged += new EventHandler(checkIntegratedSecurity_CheckedChanged);
			checkIntegratedSecurity_CheckedChanged(this, EventArgs.Empty);

			buttonOK.Text = "OK";
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.SetBounds(192, nextTop + 8, 75, 23);
			buttonCancel.Text = "Cancel";
			buttonCancel.DialogResult = DialogResult.Cancel;
			buttonCancel.SetBounds(273, nextTop + 8, 75, 23);
			Controls.Add(buttonOK);
			Controls.Add(buttonCancel);
			AcceptButton = buttonOK;
			CancelButton = buttonCancel;

			ActiveControl = acceptSavedServerName ? textServer : textLoginName;
		}

		void AddRow(string label, Control edit, string value)
		{
			Label l = new Label();
			l.Text = label;
			l.SetBounds(12, nextTop + 3, 100, 20);
			edit.SetBounds(118, nextTop, 230, 20);
			edit.Text = value;
			Controls.Add(l);
			Controls.Add(edit);
			nextTop += 28;
		}

		void AddCheck(string label, CheckBox check, bool value)
		{
			check.Text = label;
			check.Checked = value;
			check.SetBounds(118, nextTop, 230, 22);
			Controls.Add(check);
			nextTop += 24;
		}

		void checkIntegratedSecurity_CheckedChanged(object sender, EventArgs e)
		{
			textLoginName.Enabled = !checkIntegratedSecurity.Checked;
			textPassword.Enabled = !checkIntegratedSecurity.Checked;
		}

		/// <summary>Keeps the server as it is (a server runs in this process).</summary>
		public void DisallowServerSelection()
		{
			textServer.Enabled = false;
		}

		/// <summary>The connection as edited.</summary>
		public ConnectionInfo GetConnectionInfo()
		{
			ConnectionInfo ci = connectionInfo.Clone();
			ci.Server = textServer.Text.Trim();
			ci.LoginName = textLoginName.Text.Trim();
			ci.Password = textPassword.Text;
			ci.Language = comboLanguage.Text.Trim();
			ci.UseIntegratedSecurity = checkIntegratedSecurity.Checked;
			ci.EmergencyLogin = checkEmergencyLogin.Checked;
			ci.AutoConnect = checkAutoConnect.Checked;
			return ci;
		}
	}
}
