namespace EPO.Interfaces.WinForms
{
	/// <summary>The main window's own menu items.</summary>
	public enum KnownMenuItems
	{
		File,
		FileExit,
		Edit,
		View,
		Options,
		OptionAutomaticallyConnectToServer,
		Tools,
		Administration,
		Help,
		HelpAbout
	}

	/// <summary>Record states; each has its colour (IWinFormsApplication.GetColorFor).</summary>
	public enum Status
	{
		StandardColor,
		Undefined,
		Confirmed,
		InPreparation,
		Released,
		Accepted,
		Checked,
		Archived
	}

	/// <summary>The client's result; its value is the process exit code.</summary>
	public enum ReturnCodes
	{
		ReturnCodeOKWithChanges = 0,
		ReturnCodeNothingToDo = 1,
		ReturnCodeOperationCancelled = 2,
		ReturnCodeError = 3,
		Restart = 4,
		Continue = 5
	}
}
