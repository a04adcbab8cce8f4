using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ServerObjects;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts a fresh game: a new persistent folder, no user, logged out, no battle. The
/// game's objects are destroyed after it.
/// </summary>
public class GameTest : IDisposable
{
	protected GameTest()
	{
		Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "tracking-tests", Guid.NewGuid().ToString("N"));
		BlitzHelper.currentUser = null;
		LoginManager.loggedIn = false;
		BattleInitData.pvpID = 0;
		BattleInitData.raidID = 0;
		BattleOverData.currencyGained = null;
		BattleOverData.unitExpGained = null;
	}

	public void Dispose()
	{
		UnityEngine.Object.Destroy(AnalyticsManager.Instance.gameObject);
		UnityEngine.Object.Destroy(Analytics.Instance.gameObject);
		UnityEngine.Object.Destroy(BrawlManager.Instance.gameObject);
		UnityEngine.Object.Destroy(SocialManager.Instance.gameObject);
		UnityEngine.Object.Destroy(AppsFlyerManager.Instance.gameObject);
		UnityEngine.Object.Destroy(StaminaManager.Instance.gameObject);
		UnityEngine.Object.Destroy(QuickLootStaminaManager.Instance.gameObject);
	}

	protected static void Run(float seconds, float deltaTime = 0.1f)
	{
		for (float t = 0; t < seconds - deltaTime / 2; t += deltaTime)
			MonoBehaviour.RunFrame(deltaTime);
	}

	protected static string QueuePath
	{
		get { return Path.Combine(Application.persistentDataPath, "tracking_queue.dat"); }
	}

	/// <summary>
	/// Forces a save and reads the queued events back from tracking_queue.dat.
	/// </summary>
	protected static List<JObject> Queued()
	{
		AnalyticsManager.Instance.CheckAndSave(true);
		return JObject.Parse(File.ReadAllText(QueuePath))["Queue"].Cast<JObject>().ToList();
	}

	/// <summary>
	/// The last queued event with that name.
	/// </summary>
	protected static JObject Event(string eventName)
	{
		return Queued().Last(x => (string)x["attributes"]["eventName"] == eventName);
	}

	/// <summary>
	/// Logs in a user who owns a knight (unitID 11, power 500) and an archer (unitID 12, power 300).
	/// </summary>
	protected static User LogIn()
	{
		User user = new User() { ID = 7, level = 4, creationTimestamp = DBTimeHelper.GetCurrentDBTimestamp() - 3600 };
		user.units[11] = new Character() { id = "knight", classID = 1, unitID = 11, level = 10, displayPower = 500 };
		user.units[12] = new Character() { id = "archer", classID = 2, unitID = 12, level = 6, displayPower = 300 };
		BlitzHelper.currentUser = user;
		return user;
	}
}

/// <summary>
/// A tracking server on 127.0.0.1 that keeps the body of each POST.
/// </summary>
public class Receiver : IDisposable
{
	public string url;
	public List<JArray> batches = new List<JArray>();
	private HttpListener m_listener = new HttpListener();

	public Receiver()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		m_listener.Prefixes.Add(url);
		m_listener.Start();
		Task.Run(() =>
		{
			while (m_listener.IsListening)
			{
				HttpListenerContext context = m_listener.GetContext();
				lock (batches)
					batches.Add(JArray.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()));
				context.Response.Close();
			}
		});
	}

	public void Dispose()
	{
		m_listener.Close();
	}
}
