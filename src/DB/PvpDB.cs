using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DB
{
	/// <summary>
	/// The daily PvP win rewards, from StreamingAssets/pvp.json: a chest at each count in
	/// winsRewards, holding the league tier's tokens at the same place.
	/// </summary>
	public static class PvpDB
	{
		public class PvpData
		{
			public List<int> winsRewards;
			public Dictionary<int, List<int>> tokensByTier;
		}

		private static PvpData s_data;

		private static PvpData Data
		{
			get
			{
				if (s_data == null)
					s_data = Newtonsoft.Json.JsonConvert.DeserializeObject<PvpData>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "pvp.json")));
				return s_data;
			}
		}

		/// <summary>
		/// The first chest above wins, as (wins needed, tokens in the tier); (0, 0) when every
		/// chest is reached.
		/// </summary>
		public static KeyValuePair<int, int> GetNextWinsRewardsValues(int wins, int tier)
		{
			int index = ChestTierForWins(wins) - 1;
			if (index >= Data.winsRewards.Count)
				return new KeyValuePair<int, int>(0, 0);
			return new KeyValuePair<int, int>(Data.winsRewards[index], Data.tokensByTier[tier][index]);
		}

		/// <summary>
		/// The place, from 1, of the first chest above wins.
		/// </summary>
		public static int ChestTierForWins(int wins)
		{
			return Data.winsRewards.FindAll(x => x <= wins).Count + 1;
		}
	}
}
