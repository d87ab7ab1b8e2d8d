/*
 * Shows an exception in a modal dialog with a plain description tab and a details tab listing
 * message, time, user, type and stack for the exception and each inner exception. ShowException is
 * the only entry point: it builds the private form, fills both tabs, chooses which of the three
 * buttons to show and lays them out, then returns the pressed button's DialogResult. A static
 * counter, raised in the constructor and lowered when the form closes, lets other code ask whether
 * such a dialog is open.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Principal;
using EPO;
using EPO.Framework;
using EPO.Framework.Objects;
using EPO.Interfaces;
using EPO.Interfaces.WinForms;
using EPO.Framework.Security;

namespace BrareTia
{
	/// <summary>
	/// Dialog showing an exception with its description and details.
	/// </summary>
	public class ExceptionForm : System.Windows.Forms.Form
	{
        private TabControl tabControl1;
        private Label labelDescription;
        private Panel panel1;
        private TextBox textBoxDetails;
        private Button buttonExit;
        private Button buttonIgnore;
        private Button btnCopyToClipboard;
        private Button buttonOK;
        private Label labelErrorDescription;
        private TabPage tabPageDescription;
        private TabPage tabPageDetails;
        private Label labelErrorDetails;

        /// <summary>
        /// Incremented by each constructor and decremented by each Closing event, so
        /// ExceptionDialogIsShown stays true until every open dialog has closed.
        /// </summary>
        private static int exceptionDialogShowCount = 0;
        public static bool ExceptionDialogIsShown
        {
            get { return ExceptionForm.exceptionDialogShowCount != 0; }
        }

        /// <summary>
        /// These write-only setters each route a localized string into one control's text; they
        /// have no getters, so the text can only be read back from the control.
        /// </summary>
        [Localize]
        string Title
        {
            set { Text = value; }
        }
        [Localize]
        string ButtonOKText
        {
            set { this.buttonOK.Text = value; }
        }
        [Localize]
        string ButtonIgnoreText
        {
            set { this.buttonIgnore.Text = value; }
        }
        [Localize]
        string ButtonExitText
        {
            set { this.buttonExit.Text = value; }
        }
        [Localize]
        string LabelErrorDescription
        {
            set { this.labelErrorDescription.Text = value; }
        }
        [Localize]
        string LabelErrorDetails
        {
            set { this.labelErrorDetails.Text = value; }
        }
        [Localize]
        string TabDescription
        {
            set { this.tabPageDescription.Text = value; }
        }
        [Localize]
        string TabDetails
        {
            set { this.tabPageDetails.Text = value; }
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        private ExceptionForm()
		{
			InitializeComponent();
            // Localization failures are swallowed so an error dialog can still be shown with the
            // designer's default texts.
            try
            {
                EPOApp.Localize(this);
            }
            catch { }

            ++exceptionDialogShowCount;
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ExceptionForm));
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageDescription = new System.Windows.Forms.TabPage();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelErrorDescription = new System.Windows.Forms.Label();
            this.tabPageDetails = new System.Windows.Forms.TabPage();
            this.textBoxDetails = new System.Windows.Forms.TextBox();
            this.labelErrorDetails = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.buttonOK = new System.Windows.Forms.Button();
            this.btnCopyToClipboard = new System.Windows.Forms.Button();
            this.buttonIgnore = new System.Windows.Forms.Button();
            this.buttonExit = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabPageDescription.SuspendLayout();
            this.tabPageDetails.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.tabControl1.Controls.Add(this.tabPageDescription);
            this.tabControl1.Controls.Add(this.tabPageDetails);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(498, 263);
            this.tabControl1.TabIndex = 4;
            // 
            // tabPageDescription
            // 
            this.tabPageDescription.Controls.Add(this.labelDescription);
            this.tabPageDescription.Controls.Add(this.labelErrorDescription);
            this.tabPageDescription.Location = new System.Drawing.Point(4, 25);
            this.tabPageDescription.Name = "tabPageDescription";
            this.tabPageDescription.Size = new System.Drawing.Size(490, 234);
            this.tabPageDescription.TabIndex = 0;
            this.tabPageDescription.Text = "Description";
            // 
            // labelDescription
            // 
            this.labelDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top 
				| System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
            this.labelDescription.Location = new System.Drawing.Point(12, 32);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(470, 162);
            this.labelDescription.TabIndex = 5;
            this.labelDescription.Text = "labelDescription";
            // 
            // labelErrorDescription
            // 
            this.labelErrorDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.labelErrorDescription.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.labelErrorDescription.Location = new System.Drawing.Point(4, 8);
            this.labelErrorDescription.Name = "labelErrorDescription";
            this.labelErrorDescription.Size = new System.Drawing.Size(200, 23);
            this.labelErrorDescription.TabIndex = 4;
            this.labelErrorDescription.Text = "Error description:";
            // 
            // tabPageDetails
            // 
            this.tabPageDetails.Controls.Add(this.textBoxDetails);
            this.tabPageDetails.Controls.Add(this.labelErrorDetails);
            this.tabPageDetails.Location = new System.Drawing.Point(4, 25);
            this.tabPageDetails.Name = "tabPageDetails";
            this.tabPageDetails.Size = new System.Drawing.Size(490, 234);
            this.tabPageDetails.TabIndex = 1;
            this.tabPageDetails.Text = "Details";
            // 
            // textBoxDetails
            // 
            this.textBoxDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top 
				| System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDetails.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.textBoxDetails.Location = new System.Drawing.Point(12, 32);
            this.textBoxDetails.Multiline = true;
            this.textBoxDetails.Name = "textBoxDetails";
            this.textBoxDetails.ReadOnly = true;
            this.textBoxDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxDetails.Size = new System.Drawing.Size(474, 162);
            this.textBoxDetails.TabIndex = 7;
            this.textBoxDetails.Text = "textBoxDetails";
            // 
            // labelErrorDetails
            // 
            this.labelErrorDetails.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.labelErrorDetails.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(192)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.labelErrorDetails.Location = new System.Drawing.Point(4, 8);
            this.labelErrorDetails.Name = "labelErrorDetails";
            this.labelErrorDetails.Size = new System.Drawing.Size(200, 23);
            this.labelErrorDetails.TabIndex = 6;
            this.labelErrorDetails.Text = "Error details:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonOK);
            this.panel1.Controls.Add(this.btnCopyToClipboard);
            this.panel1.Controls.Add(this.buttonIgnore);
            this.panel1.Controls.Add(this.buttonExit);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 223);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(498, 40);
            this.panel1.TabIndex = 5;
            this.panel1.VisibleChanged += new System.EventHandler(this.panel1_VisibleChanged);
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.buttonOK.Location = new System.Drawing.Point(8, 8);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.TabIndex = 21;
            this.buttonOK.Text = "Ok";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // btnCopyToClipboard
            // 
            this.btnCopyToClipboard.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCopyToClipboard.Image = ((System.Drawing.Image)(resources.GetObject("btnCopyToClipboard.Image")));
            this.btnCopyToClipboard.Location = new System.Drawing.Point(456, 8);
            this.btnCopyToClipboard.Name = "btnCopyToClipboard";
            this.btnCopyToClipboard.Size = new System.Drawing.Size(32, 24);
            this.btnCopyToClipboard.TabIndex = 20;
            this.btnCopyToClipboard.Click += new System.EventHandler(this.btnCopyToClipboard_Click);
            // 
            // buttonIgnore
            // 
            this.buttonIgnore.DialogResult = System.Windows.Forms.DialogResult.Ignore;
            this.buttonIgnore.Location = new System.Drawing.Point(136, 8);
            this.buttonIgnore.Name = "buttonIgnore";
            this.buttonIgnore.TabIndex = 1;
            this.buttonIgnore.Text = "Ignore";
            // 
            // buttonExit
            // 
            this.buttonExit.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.buttonExit.Location = new System.Drawing.Point(8, 8);
            this.buttonExit.Name = "buttonExit";
            this.buttonExit.Size = new System.Drawing.Size(104, 23);
            this.buttonExit.TabIndex = 0;
            this.buttonExit.Text = "Exit application";
            // 
            // ExceptionForm
            // 
            this.AcceptButton = this.buttonExit;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonExit;
            this.ClientSize = new System.Drawing.Size(498, 263);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.tabControl1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ExceptionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "An error occurred...";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ExceptionForm_Closing);
            this.tabControl1.ResumeLayout(false);
            this.tabPageDescription.ResumeLayout(false);
            this.tabPageDetails.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

		public static DialogResult ShowException(DateTime when, Exception ex, ExceptionButtons buttons)
		{
			using(ExceptionForm dlg = new ExceptionForm())
			{
				dlg.labelDescription.Text = ex.Message;

				WindowsIdentity ident = WindowsIdentity.GetCurrent();

                string stackTrace = ex.StackTrace;
                // StackTrace is null for an exception that was never thrown, so a placeholder
                // keeps the Replace calls below from failing.
                if (stackTrace == null)
                {
                    stackTrace = "<N/A>";
                }
                // Each \r is dropped and each \n becomes Environment.NewLine, so the multiline
                // TextBox breaks lines the same way for both kinds of input; for example "a\r\nb"
                // turns into "a", a newline, then "b".
                dlg.textBoxDetails.Text =
					"Message:" +
					Environment.NewLine +
                    ex.Message.Replace("\r","").Replace("\n",Environment.NewLine) +
					Environment.NewLine +
					Environment.NewLine +
					"When: " +
					when.ToLongDateString() +
					" " +
					when.ToLongTimeString() +
					Environment.NewLine +
					"User: " +
					((ident != null && ident.Name!=null && ident.Name.Length>0) ? ident.Name : "<unknown>") +
					Environment.NewLine +
					Environment.NewLine +
					"Type: " +
					ex.GetType() +
					Environment.NewLine +
					"Stack:" +
					Environment.NewLine +
                    stackTrace.Replace("\r","").Replace("\n",Environment.NewLine) +
					Environment.NewLine;
				if(ident!=null)
					ident.Dispose();
				// Keeps the outermost exception for the security check below, since ex is moved
				// down the InnerException chain.
				Exception shownException = ex;
				while(ex.InnerException!=null)
				{
					ex = ex.InnerException;

                    stackTrace = ex.StackTrace;
                    if (stackTrace == null)
                    {
                        stackTrace = "<N/A>";
                    }
                    // An inner exception with a null Message adds no section, but the walk still
                    // continues to its own inner exception.
                    if (ex.Message != null)
                    { 
					dlg.textBoxDetails.Text +=
						"Inner exception:" +
						Environment.NewLine +
						Environment.NewLine +
						"Message:" +
						Environment.NewLine +
                        ex.Message.Replace("\r","").Replace("\n",Environment.NewLine) +
						Environment.NewLine +
						"Type: " +
						ex.GetType() +
						Environment.NewLine +
						"Stack:" +
						Environment.NewLine +
                        stackTrace.Replace("\r", "").Replace("\n", Environment.NewLine) +
						Environment.NewLine;
				}
				}

				dlg.buttonOK.Visible = false;
				dlg.buttonIgnore.Visible = false;
				dlg.buttonExit.Visible = false;

				ArrayList alButtons = new ArrayList();
				
				// While the application is shutting down, only the OK button is offered, whatever
				// the caller asked for.
				if(ClientApplication.ShuttingDown)
				{
					alButtons.Add(dlg.buttonOK);
				}
				else
				{
					// The else binds to the inner if. With None, a SecurityException gets OK and
					// any other exception gets ExitApplication plus Ignore. Any other buttons
					// value is used as given.
					if(buttons==ExceptionButtons.None)
						if(shownException is System.Security.SecurityException)
							buttons=ExceptionButtons.OK;
					else
						buttons=ExceptionButtons.ExitApplication | ExceptionButtons.Ignore;

					if((buttons & ExceptionButtons.OK)!=0)
						alButtons.Add(dlg.buttonOK);
					if((buttons & ExceptionButtons.ExitApplication)!=0)
						alButtons.Add(dlg.buttonExit);
					if((buttons & ExceptionButtons.Ignore)!=0)
						alButtons.Add(dlg.buttonIgnore);
				}

				// Shown buttons are packed from x = 8 with an 8-pixel gap, in the order OK, Exit,
				// Ignore. For the default Exit plus Ignore, Exit (104 wide) sits at 8 and Ignore
				// at 8 + 104 + 8 = 120, with tab indexes 11 and 12.
				int left = 8;
				int nTabIndex = 10;
				foreach(Button button in alButtons)
				{
					button.Visible = true;
					button.Left = left;
					try
					{
						button.TabIndex = ++nTabIndex;
						button.TabStop = true;
					}
					catch {}
					left += button.Width + 8;
				}

				try
				{
					// The splash screen is hidden before the modal dialog opens; errors from the
					// splash are ignored so the exception is still shown.
					ISplashProgress splashProgress = FormsApp.SplashProgress;
					if(splashProgress!=null)
						splashProgress.HideSplashNow();
				}
				catch{}
				// Returns Retry for OK, Abort for Exit and Ignore for Ignore, as set on the
				// buttons' DialogResult.
				return dlg.ShowDialog();
			}
		}

		/// <summary>
		/// Selects the whole details text first so Copy puts all of it on the clipboard; the
		/// selection stays afterwards.
		/// </summary>
		private void btnCopyToClipboard_Click(object sender, System.EventArgs e)
		{
			textBoxDetails.SelectAll();
			textBoxDetails.Copy();
		}

        private void panel1_VisibleChanged(object sender, System.EventArgs e)
        {
            // The handle check keeps BringToFront and Activate from acting on a window that does
            // not exist yet.
            if (IsHandleCreated)
            {
                BringToFront();
                Activate();
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {

        }

        private void ExceptionForm_Closing(object sender, CancelEventArgs e)
        {
            // Balances the constructor's increment so ExceptionDialogIsShown turns false once the
            // last dialog closes.
            --exceptionDialogShowCount;
        }
	}
}
