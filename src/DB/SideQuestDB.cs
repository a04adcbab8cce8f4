using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DB
{
	/// <summary>
	/// The side quests, from StreamingAssets/sidequests.json.
	/// </summary>
	public static class SideQuestDB
	{
		/// <summary>
		/// power is what a team needs for a sure success; duration is in hours.
		/// </summary>
		public class SideQuest
		{
			public int ID;
			public int power;
			public int duration;
		}

		private static Dictionary<int, SideQuest> s_sideQuests;

		public static SideQuest GetSideQuestById(int id)
		{
			if (s_sideQuests == null)
				s_sideQuests = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SideQuest>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "sidequests.json"))).ToDictionary(x => x.ID);
			return s_sideQuests[id];
		}
	}
}
