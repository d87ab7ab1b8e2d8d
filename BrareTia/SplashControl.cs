using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using ThreadExtras = EPO.Framework.Threading.ThreadManagement;
using Job = EPO.Framework.Threading.Job;
using CultureInfo = System.Globalization.CultureInfo;
using EPO.Framework;

namespace BrareTia
{
    public sealed class SplashControl : EPO.Interfaces.WinForms.ISplashProgress
    {
        private class SplashFormShower : Job
        {
            private CultureInfo cultureInfo = null;
            private SplashForm splashForm = null;

            public SplashFormShower( CultureInfo cultureInfo )
            {
                this.cultureInfo = cultureInfo;
            }

            public SplashForm SplashForm { get { return splashForm; } }

            protected override object Run()
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = cultureInfo;
                }
                catch { }

                ApplicationContext context = new ApplicationContext( splashForm );
                try
                {
                    using ( SplashForm form = new SplashForm() )
                    {
                        context.MainForm = form;
                        splashForm = form;

                        try
                        {
							System.Windows.Forms.Application.Run( context );
                        }
                        finally
                        {
                            splashForm = null;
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

        static SplashForm splashForm = null;
        private string lastProgressText = null;
        static private ArrayList allModuleInfos = new ArrayList();

        private SplashControl()
        {
        }

        public static SplashControl Show()
        {
            if ( splashForm == null )
            {
                SplashFormShower showerJob = new SplashFormShower( Thread.CurrentThread.CurrentUICulture );
                showerJob.Start();

                while ( splashForm == null && showerJob.IsAlive )
                {
                    Thread.Sleep( 10 );
                    splashForm = showerJob.SplashForm;
                }
            }
            return new SplashControl();
        }

        public void WaitForPreviousImageToShow()
        {
            SplashForm form = splashForm;
            if ( form != null ) form.WaitForPreviousImageToShow();
        }

        public void StartHideWithFade()
        {
            Hide( false, false );
        }

        private static void Hide( bool instant, bool wait )
        {
            if ( splashForm != null )
            {
                splashForm.SplashClose( instant );

                if ( instant ) splashForm = null;
                else
                {
                    while ( wait )
                    {
                        if ( splashForm.HasSplashClosed )
                        {
                            splashForm = null;
                            break;
                        }
                        Thread.Sleep( 50 );
                    }
                }
            }
        }

        public void HideSplashFade()
        {
            Hide( false, true );
        }

        public void HideSplashNow()
        {
            Hide( true, false );
        }

        public string Text
        {
            get
            {
                return lastProgressText;
            }
            set
            {
                lastProgressText = value;
                SplashForm form = splashForm;
                if ( form != null )
                {
                    form.SetProgressText( value );
                }
            }
        }

        public static EPO.Interfaces.WinForms.ModuleInfo[] AllModuleInfos
        {
            get
            {
                lock ( allModuleInfos )
                {
                    return (EPO.Interfaces.WinForms.ModuleInfo[])allModuleInfos.ToArray( typeof( EPO.Interfaces.WinForms.ModuleInfo ) );
                }
            }
        }

        public void AddModuleInfo( EPO.Interfaces.WinForms.ModuleInfo moduleInfo )
        {
            lock ( allModuleInfos )
            {
                allModuleInfos.Add( moduleInfo );
            }

            Image image = moduleInfo.Image;
            if ( image != null )
            {
                SplashForm form = splashForm;
                if ( form != null )
                {
                    form.AddImage( moduleInfo );
                }
            }
            Text = moduleInfo.Description;
        }
    }
}
