/*
 * Puts a single control inside its own Form and keeps the two in step. The constructor hooks the
 * control's text, size, dock, menu and dispose events, mirrors its caption and size, and lists it
 * in a static registry of hosted controls. Disposal of the control unhooks everything, drops it
 * from the registry and disposes the wrapper. Closing defers to FormsApp.CheckControlForClosing
 * and caches the window placement. CreateLoader later packs that placement with the control's
 * persisted state into a nested restorer, whose Load rebuilds the control and a new wrapper.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography;
using EPO;
using EPO.Framework;
using EPO.Framework.Objects;
using EPO.Interfaces;
using EPO.Interfaces.WinForms;
using EPO.Framework.Security;
using EPO.Database.Sql;

namespace BrareTia
{
	/// <summary>
	/// Hosts a control or an mdi form inside a MDI window
	/// </summary>
	public class FormWrapper : System.Windows.Forms.Form
    {
        #region Fields for MDI tracking
        /// <summary>
        /// Shared by every wrapper: a control is added when a wrapper attaches to it and removed
        /// when that control is disposed.
        /// </summary>
        public static readonly ArrayList AllMDIControls = new ArrayList(); // containing hosted forms
        private Control hosting; // the hosted form
        private IFormHasMainMenu hostingHasMainMenu;
        /// <summary>
        /// True between attaching in the constructor and the first hosting_Disposed, so the event
        /// handlers are unhooked only once.
        /// </summary>
        private bool attached = false;
        /// <summary>
        /// Null until Closing or CreateLoader captures it while the window handle still exists.
        /// </summary>
        private WindowPlacement lastWindowPlacement = null;
        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Constructor for FormWrapper
        /// </summary>
        /// <param name="hosting">Window or control that will be hosted inside the MDI window</param>
        /// <param name="formParameters">Info regarding size and type of MDI window</param>
		public FormWrapper(Control hosting, FormParameters formParameters)
        {
            this.hosting = hosting; // store this for reference

            // create the form components
            InitializeComponent();

            // default - use icon from main form
            this.Icon = FormsApp.Application.MainForm.Icon;

            // Without parameters, the designer's border and window state and the main form's icon
            // are kept.
            if (formParameters != null)
            {
                // initialize MDI window appearance
                this.FormBorderStyle = formParameters.Border;
                this.WindowState = formParameters.WindowState;
                if (formParameters.Icon != null)
                    this.Icon = formParameters.Icon;
            }

			// A null or already disposed control is not attached; FormWrapper_Load then disposes
			// the empty wrapper.
			if(this.hosting!=null
				&& !this.hosting.IsDisposed)
			{
                this.hosting.Disposed += new EventHandler(hosting_Disposed);
                this.hosting.TextChanged += new EventHandler(hosting_TextChanged);
                this.hosting.SizeChanged += new EventHandler(hosting_SizeChanged);
                this.hosting.DockChanged += new EventHandler(hosting_DockChanged);

                hostingHasMainMenu = this.hosting as IFormHasMainMenu;
                if (hostingHasMainMenu != null)
                {
                    hostingHasMainMenu.MainMenuChanged += new EventHandler(hostingHasMainMenu_MainMenuChanged);
                }

                this.attached = true;

                // The client area is sized to the control before the control is added. A
                // Fill-docked control is then laid out into an area of its own size and keeps that
                // size, rather than taking the designer's 292 x 273.
                UpdateSize(true);
                UpdateText();

				// Copy the control reference to the wrapping form
				this.hosting.SetBounds(0, 0, hosting.Width, hosting.Height, BoundsSpecified.Location);
				this.Controls.Add(this.hosting);
				AllMDIControls.Add(this.hosting);

				
			}
		}

        private void FormWrapper_Load(object sender, EventArgs e)
        {
            ISplashProgress splashProgress = FormsApp.SplashProgress;
            if (splashProgress != null)
            {
                try
                {
                    splashProgress.HideSplashNow();
                }
                catch { }
            }

            // Checked again at load time because the control may have been disposed between
            // construction and showing.
            if (hosting == null || hosting.IsDisposed)
            {
                base.Dispose();
            }
            else
            {
                // Synchronize forms main menu with loaded form, if available
                if (hostingHasMainMenu != null)
                {
                    // Shows the hosted control's main menu on the wrapper; later changes arrive
                    // through hostingHasMainMenu_MainMenuChanged.
                    Menu = hostingHasMainMenu.MainMenu;
                }

                FormsApp.FireFormLoadHandler(this, hosting);
            }
        }

        /// <summary>
        /// With always false, a Fill-docked control is skipped because it takes its size from the
        /// wrapper; controls with other dock styles push their new size onto the wrapper's client
        /// area.
        /// </summary>
        private void UpdateSize(bool always)
        {
            if (hosting != null
                && (always || hosting.Dock != DockStyle.Fill))
            {
                SetClientSizeCore(hosting.Width, hosting.Height);
            }
        }

        private void UpdateText()
        {
            if (hosting != null)
            {
                Text = hosting.Text;

            }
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
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Name = "FormWrapper";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "FormWrapper";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormWrapper_Closing);
            this.Load += new System.EventHandler(this.FormWrapper_Load);
            this.Closed += new System.EventHandler(this.FormWrapper_Closed);
        }
        #endregion

        #region Methods and event handlers
        /// <summary>
        /// IsDisposed guards the case where the menu changes after the wrapper has gone.
        /// </summary>
        private void hostingHasMainMenu_MainMenuChanged(object sender, EventArgs e)
        {
            if (!IsDisposed && hostingHasMainMenu != null)
            {
                Menu = hostingHasMainMenu.MainMenu;
            }
        }

        private void hosting_TextChanged(object sender, EventArgs e)
        {
            UpdateText();
        }

        private void hosting_SizeChanged(object sender, EventArgs e)
        {
            UpdateSize(false);
        }

        private void hosting_DockChanged(object sender, EventArgs e)
        {
            UpdateSize(false);
        }

        /// <summary>
        /// Runs when the hosted control is disposed, from any cause. The new delegates match the
        /// subscribed ones by target and method, so the -= calls remove them.
        /// </summary>
        private void hosting_Disposed(object sender, EventArgs e)
        {
            if (attached)
            {
                hosting.TextChanged -= new EventHandler(hosting_TextChanged);
                hosting.SizeChanged -= new EventHandler(hosting_SizeChanged);
                hosting.DockChanged -= new EventHandler(hosting_DockChanged);
                if (hostingHasMainMenu != null)
                {
                    hostingHasMainMenu.MainMenuChanged -= new EventHandler(hostingHasMainMenu_MainMenuChanged);
                }
                FormWrapper.AllMDIControls.Remove(hosting);
                attached = false;
            }
            hostingHasMainMenu = null;
            // Mono's Dispose is not guarded: when the wrapper is disposing its own control, don't start again
            if (!Disposing && !IsDisposed)
                base.Dispose();
        }
        #endregion

        #region Things to do when form is closed or disposed
        private void FormWrapper_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // For now, we never cancel form closing
            e.Cancel = false;

            // If the incoming args already are MainFormClosingEventArgs, they go to the control
            // unchanged. Otherwise new ones are built with the close reason (when
            // FormClosingEventArgs carries one), and the control's Cancel answer is copied back.
            MainFormClosingEventArgs args = e as MainFormClosingEventArgs;
            if (args != null)
            {
                FormsApp.CheckControlForClosing(this, hosting, args);
            }
            else
            {
                // Compile event args for the control being "closed"
                CloseReason reason = CloseReason.None;
                FormClosingEventArgs args2 = e as FormClosingEventArgs;
                if (args2 != null)
                    reason = args2.CloseReason;

                args = new MainFormClosingEventArgs(true, reason, e.Cancel);
                // Let the control do its own special work
                try
                {
                    FormsApp.CheckControlForClosing(this, hosting, args);
                }
                finally
                {
                    // Placed in finally so a cancel set by the control is still copied onto e when
                    // the check throws.
                    e.Cancel = args.Cancel;
                }
            }

            // Placement is taken only for a close that goes ahead and while the handle exists, so
            // CreateLoader can still report where the window was after the handle is gone.
            if (!e.Cancel && !IsDisposed && IsHandleCreated)
            {
                // Grab the size of he wrapper so we can save it away later
                lastWindowPlacement = WindowPlacement.Create(this);
            }

        }

        private void FormWrapper_Closed(object sender, System.EventArgs e)
        {
            // Passes both the wrapper and the hosted control, as FireFormLoadHandler does on load.
            FormsApp.FireFormClosedHandler(this, hosting);
        }
        #endregion

        #region Things to do to persist the hosted form
        /// <summary>
        /// The wrapped control; null if the wrapper was built without one.
        /// </summary>
        public Control Hosting
        {
            get { return hosting; }
        }

        /// <summary>
        /// Returns null when the control is not an IPersistableForm, when no placement can be had,
        /// or when the control's Persist returns null; otherwise it returns a restorer carrying
        /// both parts.
        /// </summary>
        public IPersistedPluginLoader CreateLoader()
        {
            IPersistableForm persistableHosting = hosting as IPersistableForm;
            if (persistableHosting == null)
                return null;

            // A window that is still open has no placement cached by Closing, so it is taken now
            // if the handle exists.
            if (lastWindowPlacement == null && !IsDisposed && IsHandleCreated)
            {
                // Grab the size of he wrapper so we can save it away later
                lastWindowPlacement = WindowPlacement.Create(this);
            }
            if (lastWindowPlacement == null)
            {
                return null;
            }

            IPersistedControlCreator ctrlContents = persistableHosting.Persist();
            if (ctrlContents == null)
                return null;

			FormWrapperRestorer restorer = new FormWrapperRestorer();
			restorer.FormContents = ctrlContents;
			restorer.WindowPlacement = lastWindowPlacement;

			return restorer;
		}

        /// <summary>
        /// Holds what is needed to rebuild one wrapper; the two [Field] properties are the state
        /// saved for it.
        /// </summary>
        [ShortTypeName("FormWrapperRestorer")]
        private class FormWrapperRestorer : IPersistedPluginLoader
        {
            #region "Persisted" properties

            [Field]
            public IPersistedControlCreator FormContents
            {
                get { return this.formContents; }
                set { this.formContents = value; }
            }

            [Field]
            public WindowPlacement WindowPlacement
            {
                get { return this.windowPlacement; }
                set { this.windowPlacement = value; }
            }

            #endregion

            #region EPO.Interfaces.WinForms.IPersistedPluginLoader implementation
            /// <summary>
            /// Rebuilds the control through its creator, wraps it via
            /// FormsApp.Application.CreateForm and restores the saved placement before Show. It
            /// does nothing if the creator or the created control is null.
            /// </summary>
            public void Load()
            {
                if (FormContents != null)
                {
                    Control ctrl = FormContents.CreateControl();
                    if (ctrl != null)
                    {
                        Form wrapper = FormsApp.Application.CreateForm(ctrl);
                        if (WindowPlacement != null)
                            WindowPlacement.Restore(wrapper);
                        wrapper.Show(); // This is primary to restore the windows appearance upon restore
                    }
                }
            }

            #endregion

            #region Things to do to restore the control from a persisted state
            // Informaton used to restore the form
            // (Filled in upon deserialization)
            private IPersistedControlCreator formContents = null; // Creates the hosted form when asked to
            private WindowPlacement windowPlacement = null;
            #endregion
        }

        #endregion

    }
}
