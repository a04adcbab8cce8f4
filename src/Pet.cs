using System.Collections.Generic;

/// <summary>
/// unitID is the hero the pet is equipped on, 0 for none.
/// </summary>
public class Pet
{
	public enum StatType
	{
		ATTACK,
		DEFENSE,
		HEALTH,
		SPEED
	}

	public class Stat
	{
		public StatType type;
	}

	public string id;
	public string rarity;
	public int level;
	public int unitID;
	public int sellPrice;
	public List<Stat> stats = new List<Stat>();
}
