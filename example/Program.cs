// The start: does Unity's part for the tracking component. It creates AnalyticsManager, points it
// at the tracking server's url (the first argument), marks the player logged in, runs eleven
// simulated minutes of frames at 20 to 60 fps, then destroys it.
using UnityEngine;

public static class Program
{
	public static void Main(string[] args)
	{
		AnalyticsManager.loggingEnabled = true;
		AnalyticsManager manager = AnalyticsManager.Instance;
		manager.SetUrl(args[0]);
		LoginManager.loggedIn = true;
		for (int frame = 0; Time.realtimeSinceStartup < 11 * 60; frame++)
			MonoBehaviour.RunFrame(1f / (20 + frame % 41));
		Object.Destroy(manager.gameObject);
	}
}
