/*
 * Applies hero changes, then raises the matching event with the change's source. AddUnits and
 * UpdateUnits store each hero in BlitzHelper.currentUser.units by unitID, so currentUser must be
 * set first; LevelUp, RankUp and AwakenUp each add 1 to one field of the given hero.
 */
using System;

/// <summary>
/// Changes to the user's heroes, each raising its event.
/// </summary>
public static class UnitManager
{
	public static event Action<Character[], string> OnUnitsUpdate;
	public static event Action<Character[], string> OnNewUnitsAdded;
	public static event Action<Character, string> OnUnitLevelUp;
	public static event Action<Character, string> OnUnitRankUp;
	public static event Action<Character, string> OnUnitAwakenUp;

	public static void AddUnits(Character[] chars, string source)
	{
		// Indexer assignment, so a duplicate unitID keeps the last hero in chars.
		foreach (Character c in chars)
			BlitzHelper.currentUser.units[c.unitID] = c;
		if (OnNewUnitsAdded != null)
			OnNewUnitsAdded(chars, source);
	}

	/// <summary>
	/// Replaces the user's heroes with the same unitIDs.
	/// </summary>
	public static void UpdateUnits(Character[] chars, string source)
	{
		foreach (Character c in chars)
			BlitzHelper.currentUser.units[c.unitID] = c;
		if (OnUnitsUpdate != null)
			OnUnitsUpdate(chars, source);
	}

	public static void LevelUp(Character c, string source)
	{
		c.level++;
		// Subscribers see the level already raised.
		if (OnUnitLevelUp != null)
			OnUnitLevelUp(c, source);
	}

	public static void RankUp(Character c, string source)
	{
		c.rank++;
		if (OnUnitRankUp != null)
			OnUnitRankUp(c, source);
	}

	public static void AwakenUp(Character c, string source)
	{
		c.awakenedLevel++;
		if (OnUnitAwakenUp != null)
			OnUnitAwakenUp(c, source);
	}
}
