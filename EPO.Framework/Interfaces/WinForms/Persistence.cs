using System.Windows.Forms;

namespace EPO.Interfaces.WinForms
{
	/// <summary>A plugin whose state is kept between sessions.</summary>
	public interface IPersistablePlugin
	{
		/// <summary>The state to keep (exported to XML), or null.</summary>
		IPersistedPluginLoader Persist();
	}

	/// <summary>Kept state, built back from XML at the next start.</summary>
	public interface IPersistedPluginLoader
	{
		void Load();
	}

	/// <summary>A plugin window whose content is kept between sessions.</summary>
	public interface IPersistableForm
	{
		IPersistedControlCreator Persist();
	}

	/// <summary>Kept window content (exported to XML); builds the control again.</summary>
	public interface IPersistedControlCreator
	{
		Control CreateControl();
	}

	/// <summary>A hosted control that brings its own menu.</summary>
	public interface IFormHasMainMenu
	{
		MainMenu MainMenu { get; }
		event System.EventHandler MainMenuChanged;
	}

	/// <summary>A plugin that takes the start arguments the client itself does not use.</summary>
	public interface IWantCommandLineArguments
	{
		void ProcessCommandLineArguments(string workDirectory, string[] args);
	}
}
