using ServerObjects;

/// <summary>
/// The battle being played, as it was set up: pvpID or raidID above 0 for those modes, otherwise
/// the PvE battleID.
/// </summary>
public static class BattleInitData
{
	public static int pvpID;
	public static int raidID;
	public static int battleID;
	public static BrawlUser pvpOpponentData;
	/// <summary>
	/// The player's trophies when the battle started.
	/// </summary>
	public static int playerTrophies;
	public static Character[] heroes = new Character[0];

	public static int GetBattleID()
	{
		return battleID;
	}
}
