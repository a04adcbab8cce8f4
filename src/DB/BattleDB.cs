using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DB
{
	/// <summary>
	/// The PvE battles, from StreamingAssets/battles.json.
	/// </summary>
	public static class BattleDB
	{
		/// <summary>
		/// difficulty is 0 easy, 1 hard, 2 doom; winKey is the user key set once the battle is won.
		/// </summary>
		public class BattleDBItem
		{
			public int ID;
			public int difficulty;
			public int winKey;
		}

		private static Dictionary<int, BattleDBItem> s_battles;

		public static Dictionary<int, BattleDBItem> GetAllBattles()
		{
			if (s_battles == null)
				s_battles = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BattleDBItem>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "battles.json"))).ToDictionary(x => x.ID);
			return s_battles;
		}
	}
}
