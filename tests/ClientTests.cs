// EPO-Elements client (001): start, server dialog, login against the EPO server, the main window and its services,
// the error dialog and the watchdog. The windowed tests need an X display: run them under xvfb-run.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrareTia;
using EPO.Database.Sql;
using EPO.Database.Sql.Plugin;
using EPO.Framework;
using EPO.Framework.Actions;
using EPO.Framework.Objects;
using EPO.Framework.Remoting;
using EPO.Interfaces.Security;
using EPO.Interfaces.WinForms;
using Microsoft.Win32;
using Xunit;

[Serializable] public class ClientTestAction : EPOAction { public static List<string> Runs = new List<string>(); public string Tag { get; set; } public override object Execute() { Runs.Add(Tag); return Tag; } }
[ShortTypeName("ClientTestBoxCreator")] public class ClientTestBoxCreator : IPersistedControlCreator { [Field] public string Text { get; set; } public Control CreateControl() { return new ClientTestBox { Text = Text }; } }
public class ClientTestBox : TextBox, IPersistableForm { public IPersistedControlCreator Persist() { return new ClientTestBoxCreator { Text = Text }; } }
public class ClientTestDatabase : IEPODatabaseProvider
{
	public List<DatabaseChanges> Changes = new List<DatabaseChanges>();
	public SqlConnection CreateSqlConnection(string name) { return null; }
	public void RegisterChanges(DatabaseChanges changes) { Changes.Add(changes); }
	public void RegisterWatcher(IEPODatabaseWatcher watcher) { }
	public void UnRegisterWatcher(IEPODatabaseWatcher watcher) { }
}
// Mono's WinForms is not safe with two UI threads: the client's splash thread drawing while a test's dialogs do
// crashed the test run now and then. The in-process starts get this splash, which shows nothing.
public class ClientTestSplash : ISplashProgress
{
	public string Text { get; set; }
	public void AddModuleInfo(ModuleInfo moduleInfo) { }
	public void HideSplashNow() { }
	public void HideSplashFade() { }
}

public class ClientTests : IDisposable
{
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	readonly string name = "test-" + Guid.NewGuid().ToString("N");
	readonly List<IDisposable> cleanup = new List<IDisposable>();

	// The watchdog ends the process 10 s after a run: keep it from ending the test run
	static ClientTests() { SetStatic("watchDogThreadStarted", true); }

	public ClientTests()
	{
		SetStatic("shuttingDown", false); SetStatic("connectionClosed", false);
		cleanup.Add(new PluginDisposer(EPOApp.RegisterPlugin(new ClientTestSplash())));
	}

	public void Dispose()
	{
		cleanup.ForEach(d => d.Dispose());
		Registry.CurrentUser.DeleteSubKeyTree(@"Software\EPO\EPO-Elements\Connections\" + name, false);
		Configuration.Remoting.StopAll();
	}

	static void SetStatic(string field, object value) { typeof(ClientApplication).GetField(field, Private).SetValue(null, value); }
	static T Field<T>(object o, string field) { return (T)o.GetType().GetField(field, Private).GetValue(o); }

	// Runs act once on the first visible form of type T, from this thread's message loop (modal dialogs pump it).
	IDisposable When<T>(Action<T> act, string text = null) where T : Form
	{
		var timer = new Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (text == null || x.Text == text));
			if (f == null) return;
			timer.Stop();
			act(f);
		};
		timer.Start();
		cleanup.Add(timer);
		return timer;
	}

	static void Pump(Func<bool> until, int ms = 10000)
	{
		var sw = System.Diagnostics.Stopwatch.StartNew();
		while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
		Assert.True(until());
	}

	// The error dialog's description text, closing it with OK
	string errorShown;
	void CloseErrorDialog() { When<ExceptionForm>(f => { errorShown = Field<Label>(f, "labelDescription").Text; Field<Button>(f, "buttonOK").PerformClick(); }); }

	MainForm NewMainForm()
	{
		var mf = new MainForm();
		cleanup.Add(new PluginDisposer(EPOApp.RegisterPlugin(mf)));
		cleanup.Add(mf);
		return mf;
	}

	class PluginDisposer : IDisposable
	{
		readonly EPO.Framework.Plugins.PluginEntry entry;
		public PluginDisposer(EPO.Framework.Plugins.PluginEntry entry) { this.entry = entry; }
		public void Dispose() { EPOApp.UnregisterPlugin(entry); }
	}

	[Fact]
	public void ConnectionInfoRoundTripsThroughTheRegistry()
	{
		new ConnectionInfo { Server = "host1:9000", LoginName = "alice", Password = "secret", AutoConnect = true, Language = "en" }.SaveToRegistry(name);
		var ci = ConnectionInfo.ReadFromRegistry(name);
		Assert.Equal(new object[] { "host1:9000", "alice", "secret", true, false, "en" },
			new object[] { ci.Server, ci.LoginName, ci.Password, ci.AutoConnect, ci.UseIntegratedSecurity, ci.Language });
		Assert.DoesNotContain("secret", (string)Registry.CurrentUser.OpenSubKey(@"Software\EPO\EPO-Elements\Connections\" + name).GetValue("Password"));
		Assert.Equal(new Uri("tcp://host1:9000/"), ci.ServerUri);
		Assert.True(ci.IsComplete(true));
		Assert.Equal(new Uri("tcp://localhost:8737/"), new ConnectionInfo { Server = "." }.ServerUri);
		Assert.False(new ConnectionInfo { Server = "." }.IsComplete(true));
		Assert.True(new ConnectionInfo { UseIntegratedSecurity = true }.IsComplete(false));
		EPOLoginFlags admin = Environment.UserName == "root" ? EPOLoginFlags.OSAdministrator : EPOLoginFlags.None; // the server lets an OS administrator claim admin
		Assert.Equal(EPOLoginFlags.UseIntegratedSecurity | EPOLoginFlags.EmergencyLogin | admin, new ConnectionInfo { UseIntegratedSecurity = true, EmergencyLogin = true }.LoginFlags);
		Assert.Equal(EPOLoginFlags.None, new ConnectionInfo { LoginName = "root" }.LoginFlags);
		Assert.Equal("", ConnectionInfo.ReadFromRegistry(name + "-none").Server);
	}

	// Job 1: no saved connection: the server dialog; Cancel ends the start
	[Fact]
	public void StartWithoutSavedConnectionAsksForServerAndCancelEnds()
	{
		ServerSelectForm asked = null;
		When<ServerSelectForm>(f => { asked = f; f.DialogResult = DialogResult.Cancel; });
		CloseErrorDialog();
		Assert.Equal(ReturnCodes.ReturnCodeOperationCancelled, new ClientApplication().Run(new[] { "-CI", name }));
		Assert.NotNull(asked);
	}

	// Jobs 1 and 2: the dialog's OK connects to a running EPO server; the licence refuses the login
	[Fact]
	public void LoginToRunningServerEndsInInsufficientEPoints()
	{
		var server = new ServerProcess();
		cleanup.Add(server);
		int port = server.Port;
		When<ServerSelectForm>(f =>
		{
			Field<TextBox>(f, "textServer").Text = "127.0.0.1:" + port;
			Field<TextBox>(f, "textLoginName").Text = "alice";
			Field<TextBox>(f, "textPassword").Text = "secret";
			Field<Button>(f, "buttonOK").PerformClick();
		});
		CloseErrorDialog();
		Assert.Equal(ReturnCodes.ReturnCodeError, new ClientApplication().Run(new[] { "-CI", name }));
		Assert.Equal(EPO.Framework.Localize.User_InsufficientEPoints, errorShown);
		Assert.Equal("127.0.0.1:" + port, ConnectionInfo.ReadFromRegistry(name).Server);
	}

	class Ender : IDisposable
	{
		readonly Process p;
		public Ender(Process p) { this.p = p; }
		public void Dispose() { if (!p.HasExited) p.Kill(); p.Dispose(); }
	}

	// Job 2: LoginLocallyIntegrated logs in to this machine's server without asking
	[Fact]
	public void LoginLocallyIntegratedDoesNotAsk()
	{
		bool asked = false;
		When<ServerSelectForm>(f => { asked = true; f.DialogResult = DialogResult.Cancel; });
		CloseErrorDialog();
		Assert.Equal(ReturnCodes.ReturnCodeError, new ClientApplication().Run(new[] { "LoginLocallyIntegrated" }));
		Assert.False(asked);
	}

	// Job 2: Emergency asks for an emergency login
	[Fact]
	public void EmergencyOptionAsksForAnEmergencyLogin()
	{
		bool? emergency = null;
		When<ServerSelectForm>(f => { emergency = Field<CheckBox>(f, "checkEmergencyLogin").Checked; f.DialogResult = DialogResult.Cancel; });
		Assert.Equal(ReturnCodes.ReturnCodeOperationCancelled, new ClientApplication().Run(new[] { "-CI", name, "Emergency" }));
		Assert.True(emergency);
	}

	// Job 2: SilentRecovery starts without asking, auto-connect off too (-CI <name> followed by an option keeps the saved server)
	[Fact]
	public void SilentRecoveryDoesNotAsk()
	{
		new ConnectionInfo { Server = "127.0.0.1:" + BackEnd.Tests.MsgSvcFixture.FreePort(), LoginName = "u" }.SaveToRegistry(name);
		bool asked = false;
		When<ServerSelectForm>(f => { asked = true; f.DialogResult = DialogResult.Cancel; });
		CloseErrorDialog();
		Assert.Equal(ReturnCodes.ReturnCodeError, new ClientApplication().Run(new[] { "-CI", name, "SilentRecovery" }));
		Assert.False(asked);
		Assert.Equal("Unable to connect to the EPO server.", errorShown);
	}

	// Job 2: -CI <name> <server> replaces the saved server; an unreachable server ends in txtErrorUnableToConnect,
	// switches auto-connect off; %TEMP%/EPO is removed
	[Fact]
	public void UnreachableServerShowsUnableToConnectAndStopsAutoConnect()
	{
		new ConnectionInfo { Server = "saved-host", LoginName = "u", AutoConnect = true }.SaveToRegistry(name);
		string temp = Path.Combine(Path.GetTempPath(), "EPO");
		Directory.CreateDirectory(Path.Combine(temp, "x"));
		CloseErrorDialog();
		Assert.Equal(ReturnCodes.ReturnCodeError, new ClientApplication().Run(new[] { "-CI", name, "127.0.0.1:" + BackEnd.Tests.MsgSvcFixture.FreePort() }));
		Assert.Equal("Unable to connect to the EPO server.", errorShown);
		Assert.False(ConnectionInfo.ReadFromRegistry(name).AutoConnect);
		Assert.False(Directory.Exists(temp));
	}

	// Job 3: the main window: title, menus, plugin windows, status colours, wait cursor, About
	[Fact]
	public void MainWindowServesPluginWindows()
	{
		MainForm mf = NewMainForm();
		mf.ConnectionName = "Prod";
		Assert.Equal("EPO-Elements 12.5 - Prod", mf.Text);
		Assert.Equal("&File", mf.GetKnownMenuItem(KnownMenuItems.File).Text);
		Assert.False(mf.GetKnownMenuItem(KnownMenuItems.Options).Visible);
		mf.ShowOptionAutomaticallyConnectToServer();
		Assert.True(mf.GetKnownMenuItem(KnownMenuItems.OptionAutomaticallyConnectToServer).Visible);
		mf.Show();

		IWinFormsApplication app = FormsApp.Application;
		Assert.Same(mf, app.MainForm);
		var box = new TextBox { Text = "Orders", Size = new Size(200, 100) };
		Form w = app.CreateForm(box);
		w.Show();
		Assert.Equal("Orders", w.Text);
		Assert.Same(mf.Icon, w.Icon);
		box.Text = "Orders 2";
		Assert.Equal("Orders 2", w.Text);
		box.Dispose();
		Assert.True(w.IsDisposed);

		When<FormWrapper>(f => f.Close());
		Assert.Equal(DialogResult.Cancel, app.ShowDialog(new Label { Text = "Dialog" }, mf, FormBorderStyle.FixedDialog));

		Assert.Equal(Color.Yellow, app.GetColorFor(Status.Released));
		Assert.Equal(Color.Yellow, ((SolidBrush)app.GetBrushFor(Status.Released)).Color);
		app.ShowWaitCursor(); app.ShowWaitCursor(); app.HideWaitCursor();
		Assert.Equal(Cursors.WaitCursor, Cursor.Current);
		app.HideWaitCursor();
		Assert.Equal(Cursors.Default, Cursor.Current);

		AboutForm about = null;
		When<AboutForm>(f => { about = f; f.Close(); });
		mf.GetKnownMenuItem(KnownMenuItems.HelpAbout).PerformClick();
		Assert.NotNull(about);
	}

	// Job 3: Options > Automatically connect to server switches the connection's auto-connect, telling when off
	[Fact]
	public void AutoConnectMenuSwitchesTheSavedConnection()
	{
		new ConnectionInfo { Server = "h", LoginName = "u", AutoConnect = true }.SaveToRegistry(name);
		MainForm mf = NewMainForm();
		mf.ConnectionName = name;
		mf.Show();
		MenuItem item = mf.GetKnownMenuItem(KnownMenuItems.OptionAutomaticallyConnectToServer);
		Assert.True(item.Checked);
		bool told = false;
		When<Form>(f => { told = true; f.Close(); }, "EPO-Elements");
		item.PerformClick();
		Assert.True(told);
		Assert.False(item.Checked);
		Assert.False(ConnectionInfo.ReadFromRegistry(name).AutoConnect);
	}

	// Job 3: File > Exit; plugins may veto the closing (MainForm once fired "closed" instead); Closed fires once
	[Fact]
	public void MainWindowClosingCanBeVetoed()
	{
		MainForm mf = NewMainForm();
		mf.Show();
		bool veto = true;
		int closed = 0;
		MainFormClosingEventHandler check = (s, e) => e.Cancel = veto;
		FormsApp.ControlClosing += check;
		try
		{
			((IWinFormsApplication)mf).Closed += (s, e) => closed++;
			mf.GetKnownMenuItem(KnownMenuItems.FileExit).PerformClick();
			Assert.False(mf.IsDisposed);
			veto = false;
			mf.GetKnownMenuItem(KnownMenuItems.FileExit).PerformClick();
			Assert.True(mf.IsDisposed);
			Assert.Equal(1, closed);
		}
		finally { FormsApp.ControlClosing -= check; }
	}

	// Job 3: the layout (main window and persistable plugin windows) through XML and back; no user32 here
	[Fact]
	public void LayoutIsSavedAndRestored()
	{
		MainForm mf = NewMainForm();
		mf.StartPosition = FormStartPosition.Manual;
		mf.Bounds = new Rectangle(40, 50, 500, 400);
		mf.Show();
		var w = ((IWinFormsApplication)mf).CreateForm(new ClientTestBox { Text = "kept" });
		w.Show();
		w.Location = new Point(70, 80);
		Application.DoEvents();
		Size size = mf.Size;
		string xml = XmlExporter.ExportToXmlString("usersettings", mf.Persist());
		w.Close();
		mf.Bounds = new Rectangle(0, 0, 300, 300);
		Pump(() => mf.Size == new Size(300, 300));

		((IPersistedPluginLoader)XmlBuilder.BuildFromXmlString(null, xml)).Load();
		Pump(() => mf.Size == size);
		ClientTestBox box = FormWrapper.AllMDIControls.OfType<ClientTestBox>().Single();
		cleanup.Add(box);
		Assert.Equal("kept", box.Text);
		Assert.Equal(new Point(70, 80), box.FindForm().Location);
	}

	// Job 3: the commands Maximize, DBChanged and ActionFile
	[Fact]
	public void CommandLineArgumentsReachTheMainWindow()
	{
		MainForm mf = NewMainForm();
		mf.ProcessCommandLineArguments(".", new[] { "Maximize" }); // as the client does: before the window shows
		Assert.Equal(FormWindowState.Maximized, mf.WindowState);

		var db = new ClientTestDatabase();
		cleanup.Add(new PluginDisposer(EPOApp.RegisterPlugin(db)));
		mf.ProcessCommandLineArguments(".", new[] { "DBChanged", "Orders" });
		Assert.True(Assert.Single(db.Changes)["Orders"].AllRecordsChanged);

		string dir = Path.Combine(Path.GetTempPath(), "epocli-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "act.xml"), XmlExporter.ExportToXmlString("action", new ClientTestAction { Tag = "file" }));
		ClientTestAction.Runs.Clear();
		mf.ProcessCommandLineArguments(dir, new[] { "ActionFile", "act.xml" });
		Assert.Equal(new[] { "file" }, ClientTestAction.Runs);
	}

	// Job 3: actions stored for the next start run once the next main window has loaded
	[Fact]
	public void StartupActionsRunAtTheNextStart()
	{
		ClientTestAction.Runs.Clear();
		NewMainForm().ExecuteActionsOnNextStart(new EPOAction[] { new ClientTestAction { Tag = "next" } });
		MainForm mf = NewMainForm();
		bool loaded = false;
		((IWinFormsApplication)mf).LoadCompleted += (s, e) => loaded = true;
		mf.Show();
		Pump(() => ClientTestAction.Runs.Count > 0);
		Assert.True(loaded);
		Assert.Equal(new[] { "next" }, ClientTestAction.Runs);
	}

	// Job 3: a lost connection: the client area is kept as temp-<Left>-<Top>-.bmp and the client restarts;
	// the silent splash shows the picture where the window was (negative coordinates too)
	[Fact]
	public void LostConnectionRestartsAndSilentSplashShowsTheWindow()
	{
		string root = EPOApp.ApplicationRootPath;
		EPOApp.ApplicationRootPath = Path.Combine(Path.GetTempPath(), "epocli-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(EPOApp.ApplicationRootPath);
		try
		{
			MainForm mf = NewMainForm();
			mf.StartPosition = FormStartPosition.Manual;
			mf.Bounds = new Rectangle(10, 30, 300, 200);
			mf.Show();
			SetStatic("connectionClosed", true);
			Pump(() => mf.HaveReturnCode);
			SetStatic("connectionClosed", false);
			Assert.Equal(ReturnCodes.Restart, mf.ReturnCode);
			string bmp = Path.Combine(EPOApp.ApplicationRootPath, "temp-10-30-.bmp");
			Assert.Equal(new[] { bmp }, Directory.GetFiles(EPOApp.ApplicationRootPath));
			File.Move(bmp, bmp.Replace("temp-10-", "temp--5-"));

			using (var splash = new SilentSplashForm())
			{
				Assert.Equal(new Point(-5, 30), splash.Location);
				Assert.Equal(mf.ClientSize, splash.Size);
			}
		}
		finally { EPOApp.ApplicationRootPath = root; }
	}

	// Job 4: the error dialog: buttons by flags, details with the inner exception
	[Fact]
	public void ErrorDialogShowsDetailsAndTheButtonsAsked()
	{
		string details = null;
		bool[] visible = null;
		When<ExceptionForm>(f =>
		{
			details = Field<TextBox>(f, "textBoxDetails").Text;
			visible = new[] { "buttonOK", "buttonExit", "buttonIgnore" }.Select(b => Field<Button>(f, b).Visible).ToArray();
			Assert.True(ExceptionForm.ExceptionDialogIsShown);
			Field<Button>(f, "buttonIgnore").PerformClick();
		});
		var error = new ApplicationException("outer", new InvalidOperationException("inner"));
		Assert.Equal(DialogResult.Ignore, ExceptionForm.ShowException(DateTime.Now, error, ExceptionButtons.ExitApplication | ExceptionButtons.Ignore));
		Assert.Equal(new[] { false, true, true }, visible);
		Assert.Contains("Inner exception:", details);
		Assert.Contains("System.InvalidOperationException", details);
		Assert.False(ExceptionForm.ExceptionDialogIsShown);
	}

	// Jobs 1 and 4: `mono BrareTia.exe` with no saved connection shows the server dialog; after Escape the
	// process ends within seconds (the watchdog at the latest), with ReturnCodeOperationCancelled as its exit code
	[Fact]
	public void ClientProcessEndsByItselfWithItsReturnCode()
	{
		string home = Path.Combine(Path.GetTempPath(), "epocli-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(home);
		var psi = new ProcessStartInfo("mono", "BrareTia.exe") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false };
		psi.EnvironmentVariables["HOME"] = home;
		var p = Process.Start(psi);
		cleanup.Add(new Ender(p));
		Xdotool("search --sync --onlyvisible --name \"Connect to server\"");
		for (int i = 0; i < 20 && Xdotool("search --onlyvisible --name \"Connect to server\"") == 0; i++)
		{
			Xdotool("key Escape");
			System.Threading.Thread.Sleep(300);
		}
		Assert.True(p.WaitForExit(20000));
		Assert.Equal((int)ReturnCodes.ReturnCodeOperationCancelled, p.ExitCode);
	}

	static int Xdotool(string args)
	{
		using (var x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
		{
			if (!x.WaitForExit(30000)) { x.Kill(); Assert.Fail("xdotool " + args + " timed out"); }
			return x.ExitCode;
		}
	}
}
