// Stand-in for the client of the game server's PvP leagues. It holds the brawl that the server
// last sent, null until one is sent.
using System;
using ServerObjects;

public class BrawlManager : Singleton<BrawlManager>
{
	public Brawl brawl;

	public Brawl GetBrawlCache()
	{
		return brawl;
	}

	public void GetBrawl(Action<Brawl> callback)
	{
		callback(brawl);
	}
}
