/// <summary>
/// Tracks progress toward target; complete once progress reaches or passes target.
/// </summary>
public class ActiveQuest
{
	public int ID;
	public int progress;
	public int target;

	public bool IsComplete()
	{
		return progress >= target;
	}
}
