/*
 * Hosts the application's main window, builds a main menu that plugin menus merge into, and serves
 * plugins through IWinFormsApplication: form and dialog factories, a pen and brush for each
 * Status, and a shared wait cursor. A System.Timers.Timer, marshalled onto the UI thread, polls
 * the window. If the server connection is lost and no shutdown is under way, it saves a screenshot
 * of the client area and calls Shutdown(Restart). Once the form has loaded and is visible, it
 * raises LoadCompleted once and runs the queued startup actions. Startup actions are read from
 * StartupActions.xml during construction, and the file is deleted so they run once; Shutdown
 * writes any still-pending actions back to that file. Closing passes through FireOnClosing, where
 * subscribers and FormsApp can veto, and it records the window placement that Persist later
 * bundles with loaders for wrapped MDI controls.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using EPO.Database.Sql.Plugin;
using EPO.Framework;
using EPO.Framework.Actions;
using EPO.Framework.Objects;
using EPO.Framework.Threading;
using EPO.Interfaces.Server;
using EPO.Interfaces.WinForms;

namespace BrareTia
{
	public class MainForm : System.Windows.Forms.Form, IWinFormsApplication, IPersistablePlugin, IWantCommandLineArguments
	{
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Backing delegates for the explicit IWinFormsApplication events; each is copied to a
		/// local before it is invoked.
		/// </summary>
		private System.EventHandler realLoadCompleted;
		private MainFormClosingEventHandler realClosing;
		private System.EventHandler realClosed;
		/// <summary>
		/// Write-only; assigning it replaces the whole caption, including any version or connection
		/// suffix added later.
		/// </summary>
		[Localize]
		private string Title
		{
			set
			{
				this.Text = value;
			}
		}

		/// <summary>
		/// Enabled in InitializeComponent with SynchronizingObject = this, so Elapsed runs on the
		/// UI thread at the timer's default interval.
		/// </summary>
		private System.Timers.Timer timer;

		/// <summary>
		/// Reloads the AutoConnect check mark from the registry entry for this connection, then
		/// appends " - name" to the caption when the name is non-null.
		/// </summary>
		public string ConnectionName
		{
			set
			{
				connectionName = value;
				miOptionsAutomaticallyConnectToServer.Checked = ConnectionInfo.ReadFromRegistry( value).AutoConnect;
				if( value != null)
					this.Text += string.Format(" - {0}", value);
			}
		}

		/// <summary>
		/// Null until ConnectionName is set; passed unchanged to every ConnectionInfo registry read
		/// and write.
		/// </summary>
		private string connectionName = null;
		/// <summary>
		/// Stays true until the Load handlers have run; while true, the timer cannot raise
		/// LoadCompleted.
		/// </summary>
		private bool isLoading = true;
		private bool isClosing = false;
		/// <summary>
		/// True only while FireOnClosing is running, including when a handler throws.
		/// </summary>
		private bool isClosingEventBusy = false;

		/// <summary>
		/// Both tables get one entry per Status value in the constructor; a key that is not present
		/// yields null.
		/// </summary>
		private System.Collections.Hashtable statusPens = new System.Collections.Hashtable();
		private System.Collections.Hashtable statusBrushes = new System.Collections.Hashtable();
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem miFile;
		private System.Windows.Forms.MenuItem miFileExit;
		private System.Windows.Forms.MenuItem miHelp;
		private System.Windows.Forms.MenuItem miHelpAbout;
		private System.Windows.Forms.MenuItem miView;
		private System.Windows.Forms.MenuItem miOptions;
		private System.Windows.Forms.MenuItem miOptionsAutomaticallyConnectToServer;
		private System.Windows.Forms.MenuItem miEdit;
		private System.Windows.Forms.MenuItem miTools;
		private System.Windows.Forms.MenuItem miAdministration;
		/// <summary>
		/// Makes sure LoadCompleted and the first startup-action run happen only once.
		/// </summary>
		private bool realLoadCompletedFired = false;
		/// <summary>
		/// Non-null once a restart has been triggered, so later timer ticks do not capture or shut
		/// down again.
		/// </summary>
		private System.Drawing.Bitmap windowPicture = null;

		[Localize]
		private string txtRestartToActivateSettings = "txtRestartToActivateSettings";
		[Localize]
		private string txtRestartToActivateSettingsCaption = "txtRestartToActivateSettingsCaption";
		/// <summary>
		/// Captured when a close is not cancelled; Persist falls back to capturing it live.
		/// </summary>
		WindowPlacement lastWindowPlacement = null;

		/// <summary>
		/// Order matters: localize first, then override menu texts from resource keys
		/// "MenuItem.&lt;enum name&gt;" (for example "MenuItem.FileExit") when non-empty, append
		/// the version, build the status drawing objects, read AutoConnect for the null connection
		/// and queue startup actions.
		/// </summary>
		public MainForm()
		{
			InitializeComponent();

			EPOApp.Localize( this);

			System.Resources.ResourceManager rm = Translation.Resources.GetManager( typeof( MainForm));

			if( rm != null)
			{
				foreach( KnownMenuItems knownMenuItem in Enum.GetValues( typeof( KnownMenuItems)))
				{
					System.Windows.Forms.MenuItem mi = GetKnownMenuItem( knownMenuItem);

					if( mi != null)
					{
						string t = rm.GetString( "MenuItem." + knownMenuItem.ToString());

						if(( t != null) && ( t != ""))
							mi.Text = t;
					}
				}
			}

			this.Text += " " + VersionInformation.VersionString;
			if( VersionInformation.SpecialVersionInfo != null)
				this.Text += " " + VersionInformation.SpecialVersionInfo;

			foreach( Status st in System.Enum.GetValues( typeof( Status)))
			{
				statusBrushes[ st] = new System.Drawing.SolidBrush( GetColorFor( st));
				statusPens[ st] = new System.Drawing.Pen( GetColorFor( st));
			}

			ConnectionInfo ci = ConnectionInfo.ReadFromRegistry( null);

			miOptionsAutomaticallyConnectToServer.Checked = ci.AutoConnect;

			PrepareStartupActions();

			// The form starts hidden, and the timer's LoadCompleted check requires Visible, so it
			// fires only after the form is shown.
			this.Visible = false;
		}

		/// <summary>
		/// Both the item and its parent Options menu are hidden by default in InitializeComponent.
		/// </summary>
		public void ShowOptionAutomaticallyConnectToServer()
		{
			miOptionsAutomaticallyConnectToServer.Visible = true;
			this.miOptions.Visible = true;
		}

		/// <summary>
		/// The timer is not added to components, so it is disposed separately.
		/// </summary>
		protected override void Dispose( bool disposing)
		{
			if( disposing)
			{
				if( components != null)
				{
					components.Dispose();
				}
				timer.Dispose();
			}
			base.Dispose( disposing);
		}

		/// <summary>
		/// The MergeType and MergeOrder values (200 to 1000) place merged plugin menus among these
		/// top-level items; Edit, View, Options, Tools and Administration start hidden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MainForm));
			this.timer = new System.Timers.Timer();
			this.mainMenu = new System.Windows.Forms.MainMenu( this.components);
			this.miFile = new System.Windows.Forms.MenuItem();
			this.miFileExit = new System.Windows.Forms.MenuItem();
			this.miEdit = new System.Windows.Forms.MenuItem();
			this.miView = new System.Windows.Forms.MenuItem();
			this.miOptions = new System.Windows.Forms.MenuItem();
			this.miOptionsAutomaticallyConnectToServer = new System.Windows.Forms.MenuItem();
			this.miTools = new System.Windows.Forms.MenuItem();
			this.miHelp = new System.Windows.Forms.MenuItem();
			this.miHelpAbout = new System.Windows.Forms.MenuItem();
			this.miAdministration = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)( this.timer)).BeginInit();
			this.SuspendLayout();
			// 
			// timer
			// 
			this.timer.Enabled = true;
			this.timer.SynchronizingObject = this;
			this.timer.Elapsed += new System.Timers.ElapsedEventHandler( this.timer_Elapsed);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
																					  this.miFile,
																					  this.miEdit,
																					  this.miView,
																					  this.miOptions,
																					  this.miTools,
																					  this.miAdministration,
																					  this.miHelp});
			// 
			// miFile
			// 
			this.miFile.Index = 0;
			this.miFile.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
																					this.miFileExit});
			this.miFile.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miFile.Text = "&File";
			// 
			// miFileExit
			// 
			this.miFileExit.Index = 0;
			this.miFileExit.MergeOrder = 1000;
			this.miFileExit.Text = "E&xit";
			this.miFileExit.Click += new System.EventHandler( this.miFileExit_Click);
			// 
			// miEdit
			// 
			this.miEdit.Index = 1;
			this.miEdit.MergeOrder = 200;
			this.miEdit.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miEdit.Text = "&Edit";
			this.miEdit.Visible = false;
			// 
			// miView
			// 
			this.miView.Index = 2;
			this.miView.MergeOrder = 400;
			this.miView.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miView.Text = "&View";
			this.miView.Visible = false;
			// 
			// miOptions
			// 
			this.miOptions.Index = 3;
			this.miOptions.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
																					   this.miOptionsAutomaticallyConnectToServer});
			this.miOptions.MergeOrder = 600;
			this.miOptions.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miOptions.Text = "&Options";
			this.miOptions.Visible = false;
			// 
			// miOptionsAutomaticallyConnectToServer
			// 
			this.miOptionsAutomaticallyConnectToServer.Index = 0;
			this.miOptionsAutomaticallyConnectToServer.MergeOrder = 1000;
			this.miOptionsAutomaticallyConnectToServer.Text = "Automatically connect to server";
			this.miOptionsAutomaticallyConnectToServer.Visible = false;
			this.miOptionsAutomaticallyConnectToServer.Click += new System.EventHandler( this.miOptionsAutomaticallyConnectToServer_Click);
			// 
			// miTools
			// 
			this.miTools.Index = 4;
			this.miTools.MergeOrder = 800;
			this.miTools.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miTools.Text = "&Tools";
			this.miTools.Visible = false;
			// 
			// miHelp
			// 
			this.miHelp.Index = 6;
			this.miHelp.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
																					this.miHelpAbout});
			this.miHelp.MergeOrder = 1000;
			this.miHelp.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miHelp.Text = "&Help";
			// 
			// miHelpAbout
			// 
			this.miHelpAbout.Index = 0;
			this.miHelpAbout.MergeOrder = 1000;
			this.miHelpAbout.Text = "&About...";
			this.miHelpAbout.Click += new System.EventHandler( this.miHelpAbout_Click);
			// 
			// miAdministration
			// 
			this.miAdministration.Index = 5;
			this.miAdministration.MergeOrder = 900;
			this.miAdministration.MergeType = System.Windows.Forms.MenuMerge.MergeItems;
			this.miAdministration.Text = "A&dministration";
			this.miAdministration.Visible = false;
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13);
			this.ClientSize = new System.Drawing.Size( 440, 274);
			this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "EPO-Elements";
			this.Closed += new System.EventHandler( this.MainForm_Closed);
			this.Load += new System.EventHandler( this.MainForm_Load);
			((System.ComponentModel.ISupportInitialize)( this.timer)).EndInit();
			this.ResumeLayout( false);
		}

		System.Windows.Forms.Form IWinFormsApplication.MainForm
		{
			get { return this; }
		}

		System.Windows.Forms.MainMenu IWinFormsApplication.MainMenu
		{
			get { return mainMenu; }
		}

		/// <summary>
		/// Returns null for any enum value not listed; the constructor skips those.
		/// </summary>
		public MenuItem GetKnownMenuItem( KnownMenuItems knownMenuItem)
		{
			switch( knownMenuItem)
			{
				case KnownMenuItems.File:							return miFile;
				case KnownMenuItems.FileExit:					return miFileExit;
				case KnownMenuItems.Edit:							return miEdit;
				case KnownMenuItems.View:							return miView;
				case KnownMenuItems.Options:						return miOptions;
				case KnownMenuItems.OptionAutomaticallyConnectToServer:	return miOptionsAutomaticallyConnectToServer;
				case KnownMenuItems.Tools:						return miTools;
				case KnownMenuItems.Administration:				return miAdministration;
				case KnownMenuItems.Help:						return miHelp;
				case KnownMenuItems.HelpAbout:					return miHelpAbout;
			}

			return null;
		}

		event System.EventHandler IWinFormsApplication.LoadCompleted
		{
			add { realLoadCompleted += value; }
			remove { realLoadCompleted -= value; }
		}

		event MainFormClosingEventHandler IWinFormsApplication.Closing
		{
			add { realClosing += value; }
			remove { realClosing -= value; }
		}

		event System.EventHandler IWinFormsApplication.Closed
		{
			add { realClosed += value; }
			remove { realClosed -= value; }
		}

		public bool IsLoading
		{
			// Reports false as soon as a global shutdown starts, even before Load completes.
			get { return isLoading && !ClientApplication.ShuttingDown; }
		}

		public bool IsClosing
		{
			// Also true during a global client shutdown, even if this form has not begun closing.
			get { return isClosing || ClientApplication.ShuttingDown; }
		}

		public bool IsClosingEventBusy
		{
			get { return isClosingEventBusy; }
		}

		public FormParameters CreateDefaultFormParameters()
		{
			return new FormParameters();
		}

		public Form CreateForm( Control c, FormParameters formParameters)
		{
			// Null parameters fall back to the defaults from CreateDefaultFormParameters.
			if( formParameters == null)
				formParameters = CreateDefaultFormParameters();

			return new FormWrapper( c, formParameters);
		}

		public Form CreateForm( Control c)
		{
			return CreateForm( c, null);
		}

		public DialogResult ShowDialog( Control c, IWin32Window owner, FormParameters formParameters)
		{
			// The wrapper form is disposed as soon as the modal dialog returns.
			using( Form f = CreateForm( c, formParameters))
			{
				return f.ShowDialog( owner);
			}
		}

		public DialogResult ShowDialog( Control c, IWin32Window owner, FormBorderStyle formBorder)
		{
			FormParameters fp = CreateDefaultFormParameters();

			fp.Border = formBorder;
			return ShowDialog( c, owner, fp);
		}

		public Pen GetPenFor( Status status)
		{
			return (Pen)statusPens[ status];
		}

		public Color GetColorFor( Status status)
		{
			switch( status)
			{
				case Status.StandardColor:	 return Color.White;
				case Status.Undefined:				return Color.LightGray;
				case Status.Confirmed:				return Color.LightSeaGreen;
				case Status.InPreparation:			return Color.Lime;
				case Status.Released:				return Color.Yellow;
				case Status.Accepted:				return Color.Blue;
				case Status.Checked:				return Color.Red;
				case Status.Archived:				return Color.Black;
				// Any Status value not listed above is drawn in purple.
				default:							return Color.Purple;
			}
		}

		public Brush GetBrushFor( Status status)
		{
			return (Brush)statusBrushes[ status];
		}

		/// <summary>
		/// Static, so one reference count is shared by every caller: only the first Show saves and
		/// replaces the cursor, and only the Hide that brings the count back to zero restores it.
		/// Example: Show, Show, Hide leaves the count at 1 with the wait cursor still shown; the
		/// next Hide restores the cursor.
		/// </summary>
		static readonly object cursorLock = new object();
		static int waitCursorCount = 0;
		static Cursor savedCursor = Cursors.Default;

		public void ShowWaitCursor()
		{
			lock( cursorLock)
			{
				if( waitCursorCount++ > 0)
					return;

				savedCursor = Cursor.Current;
				Cursor.Current = Cursors.WaitCursor;
			}
		}

		public void HideWaitCursor()
		{
			lock( cursorLock)
			{
				// An unmatched Hide takes the count to -1; it is clamped back to 0 and the saved
				// cursor is restored again.
				if( --waitCursorCount > 0)
					return;

				waitCursorCount = 0;
				Cursor.Current = savedCursor;
			}
		}

		private void MainForm_Load( object sender, System.EventArgs e)
		{
			// Load handlers run before isLoading is cleared, so the timer cannot raise
			// LoadCompleted while they run.
			FormsApp.FireFormLoadHandler( this, this);
			isLoading = false;
		}

		protected override void OnClosing( System.ComponentModel.CancelEventArgs e)
		{
			CloseReason closeReason;
			// Plain CancelEventArgs carry no reason, so CloseReason.None is passed on.
			FormClosingEventArgs me = e as FormClosingEventArgs;

			if( me != null)
				closeReason = me.CloseReason;
			else
				closeReason = System.Windows.Forms.CloseReason.None;

			MainFormClosingEventArgs e2 = new MainFormClosingEventArgs( true, closeReason, e.Cancel);

			try
			{
				FireOnClosing( e2);
			}
			finally
			{
				// Copies the veto back even if a handler throws.
				e.Cancel = e2.Cancel;
			}
		}

		/// <summary>
		/// Subscribers are asked first, and a cancel from them skips the FormsApp check. Only an
		/// uncancelled close marks the form as closing, unregisters the running instance and starts
		/// the watchdog thread.
		/// </summary>
		protected void FireOnClosing( MainFormClosingEventArgs e)
		{
			isClosingEventBusy = true;

			try
			{
				MainFormClosingEventHandler closing = realClosing;

				if( closing != null)
				{
					closing( this, e);
					if( e.Cancel)
						return;
				}

				FormsApp.CheckControlForClosing( this, this, e);

				if( !e.Cancel)
				{
					isClosing = true;
					MainApplication.UnregisterRunningInstance();

					ClientApplication.StartWatchdogThread();
				}

				// Placement is captured only while a window handle exists.
				if( (!e.Cancel) && (!IsDisposed) && IsHandleCreated)
				{
					lastWindowPlacement = WindowPlacement.Create( this);
				}
			}
			finally
			{
				isClosingEventBusy = false;
			}
		}

		private void MainForm_Closed( object sender, System.EventArgs e)
		{
			FormsApp.FireFormClosedHandler( this, this);

			System.EventHandler closed = realClosed;

			if( closed != null)
			{
				closed( this, e);
			}

			// The instance is also unregistered here, because the Closed event can follow a close
			// that did not pass through FireOnClosing.
			MainApplication.UnregisterRunningInstance();
		}

		private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// we must detect the end of our application ourselves
			// and take action ...

			if( ClientApplication.ConnectionClosed &&
				!ClientApplication.ShuttingDown)
			{
				if( this.windowPicture == null)
				{
					try
					{
						EPOApp.LogW( "The EPO client has lost its connection to the server. We will try to restart.");

						windowPicture = new Bitmap(	this.ClientRectangle.Width,
											this.ClientRectangle.Height);

						using( Graphics g = Graphics.FromImage( windowPicture))
						{
							// di is the side border width and dt the caption plus menu height.
							// Example: Width 456 and ClientSize.Width 440 give di = 8; Height 340
							// and ClientSize.Height 274 give dt = 340 - 274 - 16 = 50. The copy
							// then starts at Bounds.X + 8, Bounds.Y + 58.
							int	di		= (Width-ClientSize.Width)/2;
							int	dt		= Height-ClientSize.Height-2*di;

							g.CopyFromScreen( this.Bounds.X+di, this.Bounds.Y+dt+di, 0, 0,
								new Size( this.ClientRectangle.Width, this.ClientRectangle.Height));
						}

						// Deletes earlier captures before saving the new one, named after the
						// window position, for example temp-100-50-.bmp; any failure is swallowed
						// so the restart still happens.
						string[] tempFiles = System.IO.Directory.GetFiles( EPOApp.ApplicationRootPath, "temp-*-*-.bmp");

						foreach( string fileName in tempFiles)
							System.IO.File.Delete( fileName);

						windowPicture.Save( EPOApp.CombinePaths( EPOApp.ApplicationRootPath, string.Format( "temp-{0}-{1}-.bmp",
							this.Left, this.Top)));
					}
					catch
					{
					}

					Shutdown( ReturnCodes.Restart);
				}
			}

			// All five conditions must hold together, so LoadCompleted is raised on the first tick
			// after the form is loaded, has a handle and is shown.
			if( !realLoadCompletedFired &&
				!isLoading &&
				IsHandleCreated &&
				!IsDisposed &&
				Visible)
			{
				realLoadCompletedFired = true;
				System.EventHandler loadCompleted = realLoadCompleted;

				if( loadCompleted != null)
				{
					// Handlers receive the timer's sender and ElapsedEventArgs, not the form.
					loadCompleted( sender, e);
				}

				PerformStartupActions();
			}
		}

		private void miFileExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void miHelpAbout_Click( object sender, System.EventArgs e)
		{
			using( AboutForm about = new AboutForm())
				about.ShowDialog( this);
		}

		/// <summary>
		/// Flips AutoConnect in the registry for the current connection; the restart notice is
		/// shown only when the option is switched off.
		/// </summary>
		private void miOptionsAutomaticallyConnectToServer_Click(object sender, System.EventArgs e)
		{
			ConnectionInfo ci = ConnectionInfo.ReadFromRegistry( connectionName);
			ci.AutoConnect = !ci.AutoConnect;
			ci.SaveToRegistry( connectionName);
			miOptionsAutomaticallyConnectToServer.Checked = ci.AutoConnect;

			if( !miOptionsAutomaticallyConnectToServer.Checked)
			{
				MessageBox.Show(	this,
					txtRestartToActivateSettings,
					txtRestartToActivateSettingsCaption, 
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Serialized through its [Field] properties. Load restores the placement onto whatever
		/// form is then the application's main form, then runs the nested loaders in array order.
		/// </summary>
		[ShortTypeName("MainFormPositionRestorer")]
		class MainFormPositionRestorer: IPersistedPluginLoader
		{
			WindowPlacement windowPlacement = null;
			IPersistedPluginLoader[] loaders = new IPersistedPluginLoader[ 0];

			[Field]
			public WindowPlacement WindowPlacement
			{
				get { return windowPlacement; }
				set { windowPlacement = value; }
			}

			[Field]
			public IPersistedPluginLoader[] Loaders
			{
				get { return loaders; }
				set { loaders = value; }
			}

			public void Load()
			{
				IWinFormsApplication app = FormsApp.Application;

				if( (WindowPlacement != null) && (app != null))
				{
					Form form = app.MainForm;

					if( form != null)
						WindowPlacement.Restore( form);
				}

				foreach( IPersistedPluginLoader loader in Loaders)
					loader.Load();
			}
		}

		public IPersistedPluginLoader Persist()
		{
			if( (lastWindowPlacement == null) && (!IsDisposed) && IsHandleCreated)
				lastWindowPlacement = WindowPlacement.Create( this);

			ArrayList arr = new ArrayList();

			foreach( Control c in FormWrapper.AllMDIControls)
			{
				// Walks up from each MDI control to the nearest FormWrapper and takes one loader
				// per control, skipping nulls.
				for( Control p = c; (p != null); p = p.Parent)
				{
					FormWrapper fw = p as FormWrapper;

					if( fw != null)
					{
						IPersistedPluginLoader loader = fw.CreateLoader();

						if( loader != null)
							arr.Add( loader);

						break;
					}
				}
			}

			// Returns null when there is neither a placement nor any loader to persist.
			if( (lastWindowPlacement == null) && (arr.Count == 0))
				return null;

			MainFormPositionRestorer restorer = new MainFormPositionRestorer();

			restorer.WindowPlacement = lastWindowPlacement;
			restorer.Loaders  = (IPersistedPluginLoader[])arr.ToArray( typeof( IPersistedPluginLoader));

			return restorer;
		}

		public void ProcessCommandLineArguments( string workDirectory, string[] args)
		{
			// A single argument Maximize, Minimize or Restore (any case) only changes the window
			// state.
			if( args.Length == 1)
			{
				if( string.Compare( args[ 0], "Maximize", true) == 0)
				{
					WindowState = FormWindowState.Maximized;
					return;
				}
				else if( string.Compare( args[ 0], "Minimize", true) == 0)
				{
					WindowState = FormWindowState.Minimized;
					return;
				}
				else if( string.Compare( args[ 0], "Restore", true) == 0)
				{
					WindowState = FormWindowState.Normal;
					return;
				}
			}

			// "DBChanged" needs at least one name after it, and each name has all its records
			// marked as changed. For example, args {"dbchanged","A"} marks A. The changes are
			// dropped if no database provider plugin is found.
			if(( args.Length > 1) &&
				( string.Compare( args[ 0], "DBChanged", true) == 0))
			{
				IEPODatabaseProvider databaseProvider = (IEPODatabaseProvider)EPOApp.FindPlugin( typeof( IEPODatabaseProvider));

				if( databaseProvider != null)
				{
					DatabaseChanges changes = new DatabaseChanges();

					for( int i = 1; i < args.Length; i++)
					{
						changes[ args[ i]].MarkAllRecordsAsChanged();
					}

					databaseProvider.RegisterChanges( changes);
				}
			}
			else if(( args.Length == 2) &&
				( string.Compare( args[ 0], "ActionFile", true) == 0))
			{
				// The path is resolved against workDirectory; XmlResolver is null, so external
				// references in the file are not resolved.
				string fn = EPOApp.CombinePaths( workDirectory, args[ 1]);

				XmlDocument solutionDoc = new XmlDocument();
				solutionDoc.XmlResolver = null;
				solutionDoc.Load( fn);
		
				EPOAction action = (EPOAction) XmlBuilder.BuildFromXml( typeof( EPOAction), solutionDoc.DocumentElement);
				action.Execute();
			}
		}

		string GetStartupActionsFileFolder()
		{
			string cfgPath = System.Environment.GetFolderPath( System.Environment.SpecialFolder.LocalApplicationData);
			cfgPath = EPOApp.ExpandFileName( cfgPath);
			cfgPath = EPOApp.CombinePaths( cfgPath, "EPO");

			return cfgPath;
		}

		string GetStartupActionsFile()
		{
			string p = GetStartupActionsFileFolder();
			p = EPOApp.CombinePaths( p, "StartupActions.xml");

			return p;
		}

		/// <summary>
		/// Returns an empty array when the file is missing or empty; otherwise the whole file is
		/// deserialized as an EPOAction array.
		/// </summary>
		EPOAction[] ReadActions( string fn)
		{
			if( File.Exists( fn))
			{
				using( StreamReader reader = new StreamReader( fn))
				{
					string s = reader.ReadToEnd();

					if(( s != null) && ( s != ""))
						return (EPOAction[])XmlBuilder.BuildFromXmlString( null, s);
				}
			}

			return new EPOAction[ 0];
		}

		/// <summary>
		/// Appends the file's actions to any already queued, then deletes the file so they are not
		/// picked up again.
		/// </summary>
		private void PrepareStartupActions()
		{
			string fn = GetStartupActionsFile();

			if( File.Exists( fn))
			{
				System.Collections.Generic.List<EPOAction> actions = new System.Collections.Generic.List<EPOAction>( startupActions);

				EPOAction[] moreActions = ReadActions( fn);

				actions.AddRange( moreActions);
				File.Delete( fn);

				startupActions = actions.ToArray();
			}
		}

		EPOAction[] startupActions = new EPOAction[ 0];

		private void PerformStartupActions()
		{
			// The queue is swapped for an empty one before running, so actions queued during
			// execution are neither lost nor run twice; an action that throws is reported through
			// Application.OnThreadException and the loop continues.
			EPOAction[] actions = startupActions;
			startupActions = new EPOAction[ 0];

			foreach( EPOAction action in actions)
			{
				try
				{
					action.Execute();
				}
				catch( Exception ex)
				{
					Application.OnThreadException( ex);
				}
			}

			IEPOServerClientSession session = EPOApp.FindPlugin<IEPOServerClientSession>();

			// found can only be true when a session exists and its runtime type has a public
			// instance IsEmergencyLogon property. Without that property, the file is re-read only
			// when there is no session plugin. The recursion goes on while the file keeps yielding
			// actions.
			bool found = false;
			if( session != null)
			{
				foreach( System.Reflection.PropertyInfo info in session.GetType().GetProperties( System.Reflection.BindingFlags.Public
					| System.Reflection.BindingFlags.Instance))
				{
					if( info.Name == "IsEmergencyLogon")
					{
						found = true;
					}
				}
			}

			if( found)
			{
				if( (session == null) || (!session.IsEmergencyLogon))
				{
					PrepareStartupActions();

					if( startupActions.Length > 0)
						PerformStartupActions();
				}
			}
			else
			{
				if( session == null)
				{
					PrepareStartupActions();

					if( startupActions.Length > 0)
						PerformStartupActions();
				}
			}
		}

		public void ExecuteActionsOnNextStart( EPOAction[] actions)
		{
			string fn = GetStartupActionsFile();

			// Null or empty input leaves the file untouched; otherwise the file's existing actions
			// come first, then the new ones, and the file is rewritten under the root
			// "startupActions".
			if(( actions != null) && ( actions.Length > 0))
			{
				ArrayList allActions = new ArrayList( ReadActions( fn));
				allActions.AddRange( actions);
				actions = (EPOAction[])allActions.ToArray( typeof( EPOAction));

				string folder = GetStartupActionsFileFolder();

				if( !Directory.Exists( folder))
					Directory.CreateDirectory( folder);

				using( StreamWriter writer = new StreamWriter( fn))
					writer.WriteLine( XmlExporter.ExportToXmlString( "startupActions", actions));
			}
		}

		/// <summary>
		/// Stays false until Shutdown is called; ReturnCode is meaningful only once this is true.
		/// </summary>
		bool haveReturnCode = false;
		ReturnCodes returnCode = ReturnCodes.Continue;

		public bool HaveReturnCode
		{
			get { return haveReturnCode; }
		}

		public ReturnCodes ReturnCode
		{
			get { return returnCode; }
		}

		public void Shutdown( ReturnCodes exitCode)
		{
			// Queued actions that have not run yet are saved so the next start runs them.
			if( startupActions.Length > 0)
			{
				ExecuteActionsOnNextStart( startupActions);
				startupActions = new EPOAction[ 0];
			}


			// The code is recorded before Close, so it stays set even if a closing handler cancels
			// the close.
			haveReturnCode = true;
			this.returnCode = exitCode;
			Close();
		}
	}
}
