using System;
using System.Collections.Generic;

public static class ItemManager
{
	public static event Action<Dictionary<int, int>, string> OnItemsUpdate;

	/// <summary>
	/// items holds the change of each item by id, negative for a spend.
	/// </summary>
	public static void UpdateItems(Dictionary<int, int> items, string source)
	{
		if (OnItemsUpdate != null)
			OnItemsUpdate(items, source);
	}
}
