/// <summary>
/// Sources of new heroes; any other source is a reward.
/// </summary>
public static class CharacterSrc
{
	public const string SUMMON = "summon";
	public const string STORE = "store";
}
