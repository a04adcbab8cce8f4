using System;
using ServerObjects;

public static class CurrencyManager
{
	public const int HARD_CURRENCY_TYPE = 1;
	public const int SOFT_CURRENCY_TYPE = 2;

	public static event Action<long, long, string> OnCurrencyUpdate;

	public static long getCurrency(int currencyType)
	{
		return BlitzHelper.currentUser.currency[currencyType];
	}

	/// <summary>
	/// Adds the changes (negative for a spend) to the user's crowns and coins.
	/// </summary>
	public static void ChangeCurrency(long crownChange, long coinChange, string source)
	{
		User user = BlitzHelper.currentUser;
		user.currency[HARD_CURRENCY_TYPE] += crownChange;
		user.currency[SOFT_CURRENCY_TYPE] += coinChange;
		if (OnCurrencyUpdate != null)
			OnCurrencyUpdate(crownChange, coinChange, source);
	}
}
