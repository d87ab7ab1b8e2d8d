using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using EPO.Framework;

namespace BrareTia
{
	public partial class SilentSplashForm : Form
	{
		private string fullPath = "";
		private Bitmap staticLoadingImage = null;

		private bool isDone = false;

		public SilentSplashForm()
		{
			InitializeComponent();
			this.Text = this.Text + " " + VersionInformation.VersionString;
			if ( VersionInformation.SpecialVersionInfo != null ) this.Text = this.Text + " " + VersionInformation.SpecialVersionInfo;

			try
			{
				string[] files = Directory.GetFiles( EPOApp.ApplicationRootPath
					, "temp-*-*-.bmp"
					, SearchOption.TopDirectoryOnly );

				if ( files.Length == 1 )
				{
					using ( FileStream file = File.OpenRead( files[ 0 ] ) )
					using ( Image image = Image.FromStream( file ) )
					{
						staticLoadingImage = new Bitmap( image );
					}

					fullPath = EPOApp.CombinePaths( EPOApp.ApplicationRootPath, files[ 0 ] );

					this.Size = new Size( staticLoadingImage.Width, staticLoadingImage.Height );

					// look for location
					// lets parse the file name
					System.Text.RegularExpressions.Match loc = System.Text.RegularExpressions.Regex.Match(
						Path.GetFileName( files[ 0 ] ), @"^temp-(-?\d+)-(-?\d+)-\.bmp$" );

					if ( loc.Success )
					{
						Location = new Point( int.Parse( loc.Groups[ 1 ].Value ), int.Parse( loc.Groups[ 2 ].Value ) );
					}
				}
			}
			catch {}
		}

		private void SilentSplashForm_Paint( object sender, PaintEventArgs e )
		{
			if ( staticLoadingImage != null )
			{
				e.Graphics.DrawImageUnscaled( staticLoadingImage, 0, 0 );
			}
		}

		private volatile string progressText = null;

		internal void SetProgressText( string value )
		{
			progressText = value;
		}

		private void SilentSplashForm_FormClosed( object sender, FormClosedEventArgs e )
		{
			try
			{
				if ( !string.IsNullOrEmpty( fullPath ) ) File.Delete( fullPath );
			}
			catch {}
		}

		private void timer1_Tick( object sender, EventArgs e )
		{
			string text = progressText;
			if ( text != null && toolStripStatusLabel1.Text != text ) toolStripStatusLabel1.Text = text;
			if ( isDone )
			{
				Close();
				timer.Enabled = false;
			}
		}

		internal void DoClose()
		{
			isDone = true;
		}
	}
}
