/*
 * Shows a splash form with its own message loop, running on the job started by Show and using the
 * caller's UI culture. Show polls every 10 ms until the form exists or the job ends. The static
 * form reference is shared by all instances; progress text goes to it, and every hide method calls
 * DoClose.
 */
using System.Globalization;
using System.Windows.Forms;
using EPO.Framework;
using EPO.Framework.Threading;
using EPO.Interfaces.WinForms;

namespace BrareTia
{
	public sealed class SilentSplashControl: ISplashProgress
	{
		private class SplashFormShower: Job
		{
			private	CultureInfo	cultureInfo = null;
			private	SilentSplashForm	splashForm = null;

			public SplashFormShower( CultureInfo cultureInfo)
			{
				this.cultureInfo = cultureInfo;
			}

			public SilentSplashForm SplashForm
			{
				get { return splashForm; }
			}

			protected override object Run()
			{
				try
				{
					// A culture that cannot be applied is ignored, so the splash still appears.
					System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
				}
				catch
				{
				}

				// splashForm is still null here; the real form is set as MainForm below.
				ApplicationContext context = new ApplicationContext( this.splashForm);

				try
				{
					using( SilentSplashForm form = new SilentSplashForm())
					{
						context.MainForm = form;
						this.splashForm = form;

						try
						{
							Application.Run( context);
						}
						finally
						{
							// Both references are cleared once the loop ends, so later setters
							// skip the form and the next Show creates a new one.
							this.splashForm = null;
							SilentSplashControl.splashForm = null;
						}
					}
				}
				finally
				{
					context.Dispose();
				}

				return null;
			}
		}

		static SilentSplashForm splashForm = null;

		private SilentSplashControl()
		{
		}

		public static SilentSplashControl Show()
		{
			if( splashForm == null)
			{
				SplashFormShower showSplash = new SplashFormShower( System.Threading.Thread.CurrentThread.CurrentUICulture);
				showSplash.Start();

				// Stops waiting if the job ends without ever creating a form.
				while( (splashForm == null) && (showSplash.IsAlive))
				{
					System.Threading.Thread.Sleep( 10);
					splashForm = showSplash.SplashForm;
				}
			}
			
			return new SilentSplashControl();
		}

		public void StartHideWithFade()
		{
			if( splashForm != null)
				splashForm.DoClose();
		}

		public void HideSplashFade()
		{
			if( splashForm != null)
				splashForm.DoClose();
		}

		public void HideSplashNow()
		{
			if( splashForm != null)
				splashForm.DoClose();
		}

		string lastProgressText = null;

		public string Text
		{
			get
			{
				return lastProgressText;
			}

			set
			{
				lastProgressText = value;

				// Local copy, because the splash thread can set the static field to null between
				// the check and the call.
				SilentSplashForm splashForm = SilentSplashControl.splashForm;

				if( splashForm != null)
					splashForm.SetProgressText( value);
			}
		}

		/// <summary>
		/// Module information is ignored by this splash.
		/// </summary>
		public void AddModuleInfo( ModuleInfo moduleInfo)
		{
		}
	}
}
