/*
 * Tests AnalyticsManager's own machinery by running simulated frames through Run and
 * MonoBehaviour.RunFrame, with a local Receiver standing in for the tracking server. Covered here:
 * saving the queue to tracking_queue.dat and restoring it after a restart, a queue limit that
 * drops the oldest events and reports how many were dropped, and flushes that post only while
 * logged in. It also covers common data attached to events, a performance event after 600 s of
 * frames, and what happens once the manager is destroyed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ServerObjects;
using UnityEngine;
using Xunit;

/// <summary>
/// What the tracking component does itself: queue, save, flush, common data, performance, shutdown.
/// </summary>
public class TrackingTests : GameTest
{
	[Fact]
	public void StartRestoresTheSavedQueueDropCounterAndPerformanceCountdown()
	{
		AnalyticsManager manager = AnalyticsManager.Instance;
		// 1001 events, one more than the queue holds, so the oldest (time 0) is dropped.
		for (int i = 0; i < 1001; i++)
			manager.LoadScreen(i, false);
		// These 20 s count toward the 600 s performance countdown that is saved with the queue.
		Run(20);
		manager.CheckAndSave(true);
		// The next Instance access creates a new manager, which loads the saved file.
		Object.Destroy(manager.gameObject);

		using (Receiver receiver = new Receiver())
		{
			AnalyticsManager.Instance.SetUrl(receiver.url);
			LoginManager.loggedIn = true;
			Run(10);
			JArray batch = receiver.batches.Single();
			// One data_discarded event reporting 1 drop, followed by the 1000 kept events starting
			// at time 1, all in a single post.
			Assert.Equal(1001, batch.Count);
			Assert.Equal("data_discarded", (string)batch[0]["attributes"]["eventName"]);
			Assert.Equal(1, (int)batch[0]["payload"]["events_dropped"]);
			Assert.Equal(1f, (float)batch[1]["payload"]["time"]);

			// 20 of the 600 s were played before the restart.
			Run(565);
			Assert.DoesNotContain(receiver.batches.SelectMany(x => x), x => (string)x["attributes"]["eventName"] == "performance");
			Run(20);
			Assert.Contains(receiver.batches.SelectMany(x => x), x => (string)x["attributes"]["eventName"] == "performance");
		}
	}

	[Fact]
	public void FlushWhileLoggedInPostsTheStampedBatchAndEmptiesTheSavedQueue()
	{
		using (Receiver receiver = new Receiver())
		{
			PlayerPrefs.SetString("sessionID", "session-1");
			AnalyticsManager manager = AnalyticsManager.Instance;
			manager.SetUrl(receiver.url);
			manager.ServerCallDelay("login", 1.5f);
			manager.LoadScreen(2f, true);
			// Writes both events to the file first, so the empty Queue checked below shows that
			// the flush rewrote it.
			manager.CheckAndSave(true);
			LoginManager.loggedIn = true;
			Run(10);

			JArray batch = receiver.batches.Single();
			Assert.Equal(new[] { "server_call_delay", "load_screen" }, batch.Select(x => (string)x["attributes"]["eventName"]));
			// Every event is stamped with the sessionID from PlayerPrefs and the app version.
			Assert.All(batch, x => Assert.Equal("session-1", (string)x["sid"]));
			Assert.All(batch, x => Assert.Equal(Application.version, (string)x["appversion"]));
			Assert.Empty(JObject.Parse(File.ReadAllText(QueuePath))["Queue"]);

			// With nothing queued, the next tick sends nothing.
			Run(10);
			Assert.Single(receiver.batches);
		}
	}

	[Fact]
	public void WhileLoggedOutNothingIsSentAndTheQueueStays()
	{
		using (Receiver receiver = new Receiver())
		{
			AnalyticsManager manager = AnalyticsManager.Instance;
			manager.SetUrl(receiver.url);
			manager.LoadScreen(2f, true);
			// 30 s logged out posts nothing and keeps the event queued.
			Run(30);

			Assert.Empty(receiver.batches);
			Assert.Equal("load_screen", (string)Queued().Single()["attributes"]["eventName"]);
		}
	}

	[Fact]
	public void SaveWaitsForItsIntervalResetEmptiesTheQueueAndAMalformedFileStartsEmpty()
	{
		AnalyticsManager manager = AnalyticsManager.Instance;
		manager.LoadScreen(2f, true);
		// A save without force right after an event does not write the file, since its interval
		// has not passed.
		manager.CheckAndSave();
		Assert.False(File.Exists(QueuePath));
		Assert.Single(Queued());

		manager.ResetAnalytics();
		Assert.Empty(JObject.Parse(File.ReadAllText(QueuePath))["Queue"]);

		Object.Destroy(manager.gameObject);
		// A truncated queue file makes the new manager start empty, so only the event queued
		// afterwards is expected.
		File.WriteAllText(QueuePath, "{\"Queue\": [");
		AnalyticsManager.Instance.LoadScreen(3f, false);
		Assert.Equal(3f, (float)Queued().Single()["payload"]["time"]);
	}

	[Fact]
	public void CommonDataCarriesThePlayersFieldsOnlyWhenLoggedIn()
	{
		AnalyticsManager manager = AnalyticsManager.Instance;
		manager.LoadScreen(1f, true);
		// Before login, common data holds only these device fields.
		Assert.Equal(new[] { "quality_level", "model", "platform", "platform_version", "client_version", "gpu" }, Analytics.Instance.commonData.Keys);

		User user = LogIn();
		// 2.9 days since creation is expected to report 2 days_since_install.
		user.creationTimestamp = DBTimeHelper.GetCurrentDBTimestamp() - (long)(2.9 * 86400);
		user.currency[CurrencyManager.HARD_CURRENCY_TYPE] = 30;
		user.currency[CurrencyManager.SOFT_CURRENCY_TYPE] = 400;
		// Easy battles 1 and 2 and hard battle 101 are won; 2001 is not a PvE battle and a
		// zero key is not a win.
		user.keys = new Dictionary<int, int>() { { 1001, 1 }, { 1002, 1 }, { 1101, 1 }, { 3001, 1 }, { 1201, 0 }, { 900, 50 }, { 906, 3 } };
		// Tier 2 becomes pvp_league. The rank comes from the brawl entry whose userID matches the
		// user's ID 7.
		BrawlManager.Instance.brawl = new Brawl() { tier = 2, users = new List<BrawlUser>() { new BrawlUser() { userID = 7, rank = 5 } } };
		manager.LoadScreen(1f, false);

		Dictionary<string, object> common = Analytics.Instance.commonData;
		Assert.Equal(2, common["days_since_install"]);
		Assert.Equal(30L, common["crown_balance"]);
		Assert.Equal(400L, common["coin_balance"]);
		Assert.Equal(2, common["pvp_league"]);
		Assert.Equal(5, common["pvp_league_rank"]);
		Assert.Equal(2, common["max_pve_easy"]);
		Assert.Equal(101, common["max_pve_hard"]);
		Assert.Equal(0, common["max_pve_doom"]);
		// Key 900 (50) supplies total_crowns_spent and key 906 (3) supplies num_sessions.
		Assert.Equal(50, common["total_crowns_spent"]);
		Assert.Equal(3, common["num_sessions"]);
		foreach (string key in new[] { "total_coins_spent", "pve_played", "pvp_played", "pve_won", "pvp_won", "total_usd_spent" })
			Assert.Equal(0, common[key]);
		Assert.Equal(false, common["tutorial_completed"]);
	}

	[Fact]
	public void SixHundredSecondsOfFramesQueueOnePerformanceEvent()
	{
		AnalyticsManager manager = AnalyticsManager.Instance;
		// Each pass runs 0.05 s in menu (20 fps) and 0.15 s in battle (about 6.667 fps). 3000
		// passes make 600 s and 6000 frames, so the average is 10 fps.
		for (int i = 0; i < 3000; i++)
		{
			manager.area = "menu";
			MonoBehaviour.RunFrame(0.05f);
			manager.area = "battle";
			MonoBehaviour.RunFrame(0.15f);
		}
		Run(5);

		JObject payload = (JObject)Queued().Single(x => (string)x["attributes"]["eventName"] == "performance")["payload"];
		Assert.Equal(20f, (float)payload["highest_fps"], 3);
		Assert.Equal("menu", (string)payload["highest_fps_area"]);
		Assert.Equal(10f, (float)payload["average_fps"], 3);
		Assert.Equal(6.667f, (float)payload["lowest_fps"], 3);
		Assert.Equal("battle", (string)payload["lowest_fps_area"]);
	}

	[Fact]
	public void AfterShutdownRaisedEventsQueueNothing()
	{
		User user = LogIn();
		Character knight = user.units[11];
		Pet pet = new Pet() { id = "wolf", unitID = 11 };
		// With the manager destroyed, every manager call below is expected to queue nothing and
		// common data stays empty. A direct sendEvent still reaches the client.
		Object.Destroy(AnalyticsManager.Instance.gameObject);

		CurrencyManager.ChangeCurrency(-5, 5, "shop");
		StaminaManager.Instance.ChangeStamina(-5, "battle");
		QuickLootStaminaManager.Instance.ChangeQuickLootStamina(-1, "quick_loot");
		ItemManager.UpdateItems(new Dictionary<int, int>() { { 201, 1 } }, "chest");
		UnitManager.UpdateUnits(new[] { knight }, "battle");
		UnitManager.AddUnits(new[] { new Character() { id = "mage", classID = 3, unitID = 13 } }, CharacterSrc.SUMMON);
		UnitManager.LevelUp(knight, "potion");
		UnitManager.RankUp(knight, "rank_up");
		UnitManager.AwakenUp(knight, "awaken");
		PetManager.UpdatePets(new List<Pet>() { pet }, "pets");
		PetManager.AddPet(pet, "egg");
		PetManager.EquipPet(pet, knight, "equip");
		PetManager.UpgradePet(pet, "upgrade");
		PetManager.SellPet(pet, "sell");
		MailManager.UpdateMail(new List<Mail>() { new Mail() { mailID = 1, readTS = 1 } });
		QuestManager.UpdateQuests(new List<ActiveQuest>() { new ActiveQuest() { ID = 1, progress = 1, target = 1 } });
		Analytics.Instance.sendEvent("probe", new Dictionary<string, object>());

		Assert.Equal("probe", Analytics.Instance.sentEvents.Single()["eventName"]);
		Assert.Empty(Analytics.Instance.commonData);
	}
}
