using System;
using System.Collections.Generic;

public static class MailManager
{
	public static event Action<List<Mail>> onMailUpdated;

	/// <summary>
	/// Takes the mail that changed, as the game server sends it.
	/// </summary>
	public static void UpdateMail(List<Mail> mails)
	{
		if (onMailUpdated != null)
			onMailUpdated(mails);
	}
}
