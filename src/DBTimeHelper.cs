using System;

/// <summary>
/// The game server's clock, in UTC.
/// </summary>
public static class DBTimeHelper
{
	public static DateTime GetCurrentDBDateTime()
	{
		return DateTime.UtcNow;
	}

	public static long GetCurrentDBTimestamp()
	{
		return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
	}
}
