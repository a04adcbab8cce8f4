using System.Collections.Generic;

/// <summary>
/// Objects as the game server sends them.
/// </summary>
namespace ServerObjects
{
	public class User
	{
		public int ID;
		/// <summary>
		/// Unix seconds, UTC.
		/// </summary>
		public long creationTimestamp;
		public int level;
		public int pvpTrophies;
		public int pvpDailyWins;
		/// <summary>
		/// Indexed by currency type: CurrencyManager.HARD_CURRENCY_TYPE, SOFT_CURRENCY_TYPE.
		/// </summary>
		public long[] currency = new long[3];
		/// <summary>
		/// Server-side counters and flags by key id.
		/// </summary>
		public Dictionary<int, int> keys = new Dictionary<int, int>();
		/// <summary>
		/// The user's heroes by unitID.
		/// </summary>
		public Dictionary<int, Character> units = new Dictionary<int, Character>();

		public int GetLevel()
		{
			return level;
		}
	}

	public class UserSideQuest
	{
		public int sideQuestID;
		public int[] units;
		public bool won;
		public long endTS;
	}

	public class ServerObj_Response
	{
		public Dictionary<int, int> itemsAdded;
	}

	public class currAddedObj
	{
		public int currencyType;
		public int amount;
	}

	public class Brawl
	{
		public int tier;
		public List<BrawlUser> users = new List<BrawlUser>();
	}

	public class BrawlUser
	{
		public int userID;
		public int rank;
	}
}
