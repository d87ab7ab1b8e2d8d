namespace EPO.Framework
{
	/// <summary>The framework's message texts (a plain string class, not the [Localize] attribute).</summary>
	public static class Localize
	{
		public static string User_InsufficientEPoints
		{
			get { return "There are not enough ePoints in the licences of the server to log in this user."; }
		}
	}
}
