using ServerObjects;

public static class BlitzHelper
{
	/// <summary>
	/// The logged-in user, null until login.
	/// </summary>
	public static User currentUser;
}
