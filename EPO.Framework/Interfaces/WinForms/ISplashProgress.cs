using System.Drawing;

namespace EPO.Interfaces.WinForms
{
	/// <summary>
	/// The loading splash: progress text and the icons of the modules loaded.
	/// </summary>
	public interface ISplashProgress
	{
		string Text { get; set; }
		void AddModuleInfo(ModuleInfo moduleInfo);
		void HideSplashNow();
		void HideSplashFade();
	}

	/// <summary>
	/// A loaded module as the splash and the about box show it.
	/// </summary>
	public abstract class ModuleInfo
	{
		public abstract Image Image { get; }
		public abstract string Description { get; }
		public abstract System.Uri Uri { get; }
	}
}
