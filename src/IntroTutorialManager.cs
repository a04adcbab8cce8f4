public static class IntroTutorialManager
{
	/// <summary>
	/// The user key set when the first part of the intro tutorial ends.
	/// </summary>
	public const int KEY_TUTORIAL_END_1 = 100;
}
