/// <summary>
/// A hero the user owns. id names its kind, as in GSCharacter; unitID is this hero's own id.
/// </summary>
public class Character
{
	public string id;
	public int classID;
	public int unitID;
	public int level;
	public int rank;
	public int awakenedLevel;
	public int displayPower;
	public string rarityName;
	public string affinity;
	public string race;
	public Pet pet;
}
