using System;

/// <summary>
/// The quick-loot tokens, which quick-loot battles cost.
/// </summary>
public class QuickLootStaminaManager : Singleton<QuickLootStaminaManager>
{
	public static event Action<float, float, string> OnQuickLootStaminaUpdate;

	/// <summary>
	/// As the game server last sent it.
	/// </summary>
	public float quickLootStamina;

	public float GetQuickLootStamina()
	{
		return quickLootStamina;
	}

	public float GetQuickLootStaminaMax()
	{
		return GSProperties.ByIdAsInt("quick loot stamina max");
	}

	public void ChangeQuickLootStamina(float change, string source)
	{
		float before = quickLootStamina;
		quickLootStamina += change;
		if (OnQuickLootStaminaUpdate != null)
			OnQuickLootStaminaUpdate(before, quickLootStamina, source);
	}
}
