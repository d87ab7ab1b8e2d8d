namespace EPO.Interfaces.Server.Internal
{
	/// <summary>An action running in the background on the server.</summary>
	public interface IEPOServerLongInvokation
	{
		bool IsCompleted { get; }

		/// <summary>Waits for the action and gives its result, or throws its error.</summary>
		object Result { get; }
	}
}
