public static class SideQuestManager
{
	/// <summary>
	/// The crowns that finish a side quest now: the game data's rate per started hour left, 0 when
	/// no time is left.
	/// </summary>
	public static long sideQuestHurryCost(long secondsLeft)
	{
		if (secondsLeft <= 0)
			return 0;
		return (secondsLeft + 3599) / 3600 * GSProperties.ByIdAsInt("side quest hurry crowns per hour");
	}
}
