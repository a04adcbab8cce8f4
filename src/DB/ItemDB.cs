using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DB
{
	/// <summary>
	/// The items, from StreamingAssets/items.json.
	/// </summary>
	public static class ItemDB
	{
		private static Dictionary<int, Item> s_items;

		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		public static Item GetItem(int id)
		{
			if (s_items == null)
				s_items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Item>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "items.json"))).ToDictionary(x => x.ID);
			Item item;
			s_items.TryGetValue(id, out item);
			return item;
		}
	}
}
