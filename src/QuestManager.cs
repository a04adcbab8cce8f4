using System;
using System.Collections.Generic;

public static class QuestManager
{
	public static event Action<List<ActiveQuest>> onQuestsUpdated;

	/// <summary>
	/// Takes the goals that changed, as the game server sends them.
	/// </summary>
	public static void UpdateQuests(List<ActiveQuest> quests)
	{
		if (onQuestsUpdated != null)
			onQuestsUpdated(quests);
	}
}
