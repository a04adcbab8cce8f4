using System.Collections.Generic;
using ServerObjects;

/// <summary>
/// What the last battle gave: currency by type and XP by unitID.
/// </summary>
public static class BattleOverData
{
	public static List<currAddedObj> currencyGained;
	public static Dictionary<int, int> unitExpGained;
}
