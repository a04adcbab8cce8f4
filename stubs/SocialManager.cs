// Stand-in for the platform sign-in. The player is not signed in until sign-in sets the fields.
public class SocialManager : Singleton<SocialManager>
{
	public bool authenticationDone;
	public string platformID;
	public string displayName;

	public string PlatformID()
	{
		return platformID;
	}

	public string DisplayName()
	{
		return displayName;
	}
}
