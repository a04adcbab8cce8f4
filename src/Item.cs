/// <summary>
/// Item kinds, and items each with an ID, name and category.
/// </summary>
public enum ItemCategory
{
	KEY,
	SKILL_GEM,
	POTION,
	HERO_PIECE
}

public class Item
{
	public int ID;
	public string name;
	public ItemCategory category;
}
