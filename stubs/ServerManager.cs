// Stand-in for the game server's client. Instead of sending a message, it applies the message's
// effect on the server to the current user's data.
using UnityEngine;

public class ServerManager : Singleton<ServerManager>
{
	/// <summary>
	/// Adds amount to the user's key keyID.
	/// </summary>
	public void SendMSG_addKey(int keyID, int amount)
	{
		if (BlitzHelper.currentUser == null)
			return;
		int value;
		BlitzHelper.currentUser.keys.TryGetValue(keyID, out value);
		BlitzHelper.currentUser.keys[keyID] = value + amount;
	}

	/// <summary>
	/// Adds 1 to the user's key keyID; the stand-in has no reply to wait for.
	/// </summary>
	public void SendMSG_addKey(int keyID, bool waitForReply)
	{
		SendMSG_addKey(keyID, 1);
	}
}
