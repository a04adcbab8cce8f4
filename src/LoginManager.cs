public static class LoginManager
{
	/// <summary>
	/// Set by the login; AnalyticsManager sends its batches only while it is true.
	/// </summary>
	public static bool loggedIn;
}
