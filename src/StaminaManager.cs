using System;

/// <summary>
/// The player's energy, which battles cost.
/// </summary>
public class StaminaManager : Singleton<StaminaManager>
{
	public static event Action<float, float, string> OnStaminaUpdate;

	/// <summary>
	/// As the game server last sent it.
	/// </summary>
	public float stamina;

	public float GetStamina()
	{
		return stamina;
	}

	public float GetStaminaMax()
	{
		return GSProperties.ByIdAsInt("stamina max");
	}

	public void ChangeStamina(float change, string source)
	{
		float before = stamina;
		stamina += change;
		if (OnStaminaUpdate != null)
			OnStaminaUpdate(before, stamina, source);
	}
}
