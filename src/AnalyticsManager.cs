/*
 * Collects gameplay, economy, device and performance data into tracking events, forwards each one
 * at once to the Analytics singleton and also keeps it in a bounded queue. The queue is persisted
 * as JSON under the app's persistent data path. While logged in, a coroutine posts it as a batch
 * every ten real seconds. Awake restores the saved queue and frame timings, subscribes handlers to
 * the game managers' update events and starts that coroutine; OnDestroy removes the same
 * subscriptions. Events dropped when the queue overflows, and time spent logged out with events
 * pending, are reported in a synthetic event at the front of the next batch. Every event path ends
 * in AddEvent, which is the only place the queue grows.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System;
using System.IO;
using ServerObjects;
using System.Linq;
using System.Text;

public class AnalyticsManager : Singleton<AnalyticsManager>
{
	public static bool loggingEnabled = false;

	/// <summary>
	/// Maximum number of queued events; AddEvent discards the oldest event and counts a drop once
	/// this is exceeded.
	/// </summary>
	private int TRACKING_QUEUE_SIZE = 1000;
	/// <summary>
	/// Real seconds SendBatch waits between its passes.
	/// </summary>
	private float TRACKING_QUEUE_FLUSH_INTERVAL = 10f;
	/// <summary>
	/// Minimum seconds between unforced saves of a changed queue in CheckAndSave.
	/// </summary>
	private float TRACKING_QUEUE_SAVE_INTERVAL = 5f;

	private Queue<TrackingEventData> m_batch = new Queue<TrackingEventData>();
	/// <summary>
	/// Time of the last queue save, compared against TRACKING_QUEUE_SAVE_INTERVAL to throttle
	/// writes.
	/// </summary>
	[System.NonSerialized] private DateTime m_lastSaved;
	/// <summary>
	/// Set on each SendBatch pass that finds events pending while logged out, and cleared after a
	/// send; PrepareWithSession and SendBatch measure offline time from it.
	/// </summary>
	private DateTime? m_lastFail;
	/// <summary>
	/// Dirty flag set by AddEvent and by sending, and cleared by Save; CheckAndSave writes nothing
	/// while it is false.
	/// </summary>
	private bool m_queueChanged;
	private bool m_networkState;
	/// <summary>
	/// Number of events discarded for overflow since the last send, persisted with the queue and
	/// reported as events_dropped.
	/// </summary>
	private int m_dropCounter;
	/// <summary>
	/// Whole offline minutes gathered from previous logged-out passes, persisted with the queue;
	/// the time since m_lastFail is added on top when reported.
	/// </summary>
	private double m_offlineMinutes;
	private string m_url;

	/// <summary>
	/// Whatever value this holds when a frame sets a new slowest or fastest time is recorded as
	/// that frame's area in the performance event.
	/// </summary>
	[System.NonSerialized] public string area = null;

	const string PERFORMANCE_EVENT_TIME_LEFT_KEY = "AnalyticsPerformanceEventTimeLeft";
	const string DELTA_TIMES_SERIALIZED_KEY = "deltaTimes.dat";

	private float nextPerformanceTimeSave;
	/// <summary>
	/// Seconds left before the next performance event, stored in PlayerPrefs so the window keeps
	/// counting across restarts instead of starting over.
	/// </summary>
	private float performanceEventTimeLeft;
	private string highestFPSArea;
	private string lowestFPSArea;
	/// <summary>
	/// Unscaled frame times gathered since the last performance event, also saved to disk so a
	/// window interrupted by a restart keeps its samples.
	/// </summary>
	private List<float> deltaTimes;
	[NonSerialized]
	private float performanceTimeSaveInterval = 10f;
	private float performanceEventInterval = 600; // In seconds
	private long timePlayed;
	/// <summary>
	/// Extremes of frame time for the current window; the slowest frame gives the lowest FPS and
	/// the fastest gives the highest, so the names are crossed on purpose when the areas are
	/// stored.
	/// </summary>
	private float lowestDelta = float.MaxValue;
	private float highestDelta = float.MinValue;

	/// <summary>
	/// Base for creationTimestamp, which is treated as seconds since this date.
	/// </summary>
	private static readonly DateTime FirstOfJanuary1970 = new DateTime(1970, 1, 1);

	/// <summary>
	/// Returns default(T) when the file is missing or its JSON does not parse. Only JsonException
	/// is caught, so read errors from the file system still propagate to the caller.
	/// </summary>
	public T LoadPersistent<T>(string filename)
	{
		string path = Application.persistentDataPath + System.IO.Path.DirectorySeparatorChar + filename;
		FileInfo fileInfo = new FileInfo(path);
		if (fileInfo == null || !fileInfo.Exists)
			return default(T);

		try
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(path));
		}
		catch (Newtonsoft.Json.JsonException)
		{
			return default(T);
		}
	}

	public void SavePersistent<T>(string filename, T data)
	{
		// A null value leaves any existing file untouched; otherwise the file is overwritten
		// whole.
		if (data == null)
			return;
		System.IO.File.WriteAllText(Application.persistentDataPath + System.IO.Path.DirectorySeparatorChar + filename, Newtonsoft.Json.JsonConvert.SerializeObject(data));
	}

	public void SetUrl(string url)
	{
		// SendBatch posts only while this is non-null, so until it is set a batch is still cleared
		// from the queue but not sent anywhere.
		m_url = url;
	}

	public void Awake()
	{
		// Keeps the object alive across scene loads so the queue and the subscriptions below
		// persist for the whole session.
		DontDestroyOnLoad(gameObject);
		// Restores the events, drop counter and offline minutes left unsent by an earlier run;
		// with no file the initial empty queue and zero counters stay.
		QueueWrapper wrapper = LoadPersistent<QueueWrapper>("tracking_queue.dat");
		if (wrapper != null)
		{
			m_offlineMinutes = wrapper.offlineMinutes;
			m_dropCounter = wrapper.dropCounter;
			m_batch = wrapper.Queue;
		}
		m_lastSaved = DateTime.Now;
		m_queueChanged = false;

		// With no stored value, a fresh window of performanceEventInterval seconds (600) begins.
		performanceEventTimeLeft = PlayerPrefs.GetFloat(PERFORMANCE_EVENT_TIME_LEFT_KEY, performanceEventInterval);
		nextPerformanceTimeSave = Time.realtimeSinceStartup + performanceTimeSaveInterval;

		List<float> lastDeltaTimes = LoadPersistent<List<float>>(DELTA_TIMES_SERIALIZED_KEY);
		if (lastDeltaTimes != null)
			deltaTimes = lastDeltaTimes;
		else
			deltaTimes = new List<float>();

		// Each subscription here has a matching removal in OnDestroy; a handler added to one list
		// must be added to the other, or the manager keeps a reference to a destroyed object.
		Analytics.OnUpdateCommonData += AddCommonData;


		CurrencyManager.OnCurrencyUpdate += CurrencyChanged;
		StaminaManager.OnStaminaUpdate += StaminaChanged;
		QuickLootStaminaManager.OnQuickLootStaminaUpdate += QuickLootStaminaChanged;
		ItemManager.OnItemsUpdate += ItemsUpdated;
		UnitManager.OnUnitsUpdate += UnitsUpdated;
		UnitManager.OnNewUnitsAdded += NewUnitsAdded;
		UnitManager.OnUnitLevelUp += UnitLevelUp;
		UnitManager.OnUnitRankUp += UnitRankUp;
		UnitManager.OnUnitAwakenUp += UnitAwakenUp;
		PetManager.OnAnyUpdate += PetsUpdated;
		PetManager.OnNewPetAdded += PetAdded;
		PetManager.OnPetEquipped += PetEquipped;
		PetManager.OnPetUpgraded += PetUpgraded;
		PetManager.OnPetSold += PetSold;
		MailManager.onMailUpdated += MailUpdated;
		QuestManager.onQuestsUpdated += GoalsUpdated;
		// Started last, after the queue has been restored, so the first pass sees the loaded
		// events.
		StartCoroutine(SendBatch());
	}

	/// <summary>
	/// Handler for Analytics.OnUpdateCommonData that refreshes the metrics and attributes attached
	/// to every event. User-specific values are written only when a current user exists; device and
	/// build values are written on every call.
	/// </summary>
	public void AddCommonData()
	{
		if (BlitzHelper.currentUser != null)
		{
			DateTime today = DBTimeHelper.GetCurrentDBDateTime();
			DateTime installDate = FirstOfJanuary1970.AddSeconds(BlitzHelper.currentUser.creationTimestamp);
			// Whole days since account creation, rounded down; an account created 36 hours ago
			// reports 1.
			Singleton<Analytics>.Instance.UpdateCommonMetric("days_since_install", Mathf.FloorToInt((float)(today - installDate).TotalDays));
			Singleton<Analytics>.Instance.UpdateCommonAttribute("user_id", BlitzHelper.currentUser.ID);
			Singleton<Analytics>.Instance.UpdateCommonMetric("pvp_trophy_balance", BlitzHelper.currentUser.pvpTrophies);
			Brawl brawl = BrawlManager.Instance.GetBrawlCache();
			if (brawl != null)
			{
				Singleton<Analytics>.Instance.UpdateCommonMetric("pvp_league", brawl.tier);
				// The player's own entry in the cached brawl gives the league rank; if absent, no
				// rank is written.
				BrawlUser brawlUser = brawl.users.FirstOrDefault((x) => x.userID == BlitzHelper.currentUser.ID);
				if (brawlUser != null)
					Singleton<Analytics>.Instance.UpdateCommonMetric("pvp_league_rank", brawlUser.rank);
			}
			Singleton<Analytics>.Instance.UpdateCommonAttribute("ab_test", BlitzPlayerPrefs.GetString("abTest"));
			Singleton<Analytics>.Instance.UpdateCommonMetric("crown_balance", BlitzHelper.currentUser.currency[1]);
			Singleton<Analytics>.Instance.UpdateCommonMetric("coin_balance", BlitzHelper.currentUser.currency[2]);
			Singleton<Analytics>.Instance.UpdateCommonMetric("quick_loot_token_balance", QuickLootStaminaManager.Instance.GetQuickLootStamina());
			Singleton<Analytics>.Instance.UpdateCommonMetric("energy_balance", StaminaManager.Instance.GetStamina());

			if (Singleton<AppsFlyerManager>.Instance.conversionData != null)
			{
				if (Singleton<AppsFlyerManager>.Instance.conversionData.campaign != null)
					Singleton<Analytics>.Instance.UpdateCommonAttribute("appsflyer_campaign", Singleton<AppsFlyerManager>.Instance.conversionData.campaign);

				if (Singleton<AppsFlyerManager>.Instance.conversionData.media_source != null)
					Singleton<Analytics>.Instance.UpdateCommonAttribute("appsflyer_media_source", Singleton<AppsFlyerManager>.Instance.conversionData.media_source);
			}

			// A key counts only when present with a positive value, so a stored value of 0 reads
			// the same as a missing key.
			Func<int, bool> hasKey = (x) => BlitzHelper.currentUser.keys.ContainsKey(x) && BlitzHelper.currentUser.keys[x] > 0;

			var battles = DB.BattleDB.GetAllBattles().Values.ToList();
			// Only battles with ID below 2000 whose win key the user holds count; each max_pve
			// value is the highest such ID, or 0 when none is won.
			IEnumerable<DB.BattleDB.BattleDBItem> battle_easy = battles.Where(x => x.ID < 2000 && x.difficulty == 0 && hasKey(x.winKey));
			IEnumerable<DB.BattleDB.BattleDBItem> battle_hard = battles.Where(x => x.ID < 2000 && x.difficulty == 1 && hasKey(x.winKey));
			IEnumerable<DB.BattleDB.BattleDBItem> battle_endless = battles.Where(x => x.ID < 2000 && x.difficulty == 2 && hasKey(x.winKey));
			Singleton<Analytics>.Instance.UpdateCommonAttribute("max_pve_easy", battle_easy != null && battle_easy.Count() > 0 ? battle_easy.Max(x => x.ID) : 0);
			Singleton<Analytics>.Instance.UpdateCommonAttribute("max_pve_hard", battle_hard != null && battle_hard.Count() > 0 ? battle_hard.Max(x => x.ID) : 0);
			Singleton<Analytics>.Instance.UpdateCommonAttribute("max_pve_doom", battle_endless != null && battle_endless.Count() > 0 ? battle_endless.Max(x => x.ID) : 0);

			List<string> keysToAdd = new List<string>();
			keysToAdd.Add("total_crowns_spent");
			keysToAdd.Add("total_coins_spent");
			keysToAdd.Add("pve_played");
			keysToAdd.Add("pvp_played");
			keysToAdd.Add("pve_won");
			keysToAdd.Add("pvp_won");
			keysToAdd.Add("num_sessions");
			keysToAdd.Add("total_usd_spent");

			foreach (string s in keysToAdd)
			{
				// Each name resolves through the property "analytics user key <name>" to a user
				// key ID, the same IDs this class increments through SendMSG_addKey; keys not yet
				// held are reported as 0.
				int keyID = GSProperties.ByIdAsInt("analytics user key " + s);
				if (hasKey(keyID))
					Singleton<Analytics>.Instance.UpdateCommonMetric(s, BlitzHelper.currentUser.keys[keyID]);
				else
					Singleton<Analytics>.Instance.UpdateCommonMetric(s, 0);
			}

			Singleton<Analytics>.Instance.UpdateCommonMetric("user_level", BlitzHelper.currentUser.GetLevel());
			Singleton<Analytics>.Instance.UpdateCommonMetric("tutorial_completed", hasKey(IntroTutorialManager.KEY_TUTORIAL_END_1));
		}
		Singleton<Analytics>.Instance.UpdateCommonMetric("quality_level", QualitySettings.GetQualityLevel());
		Singleton<Analytics>.Instance.UpdateCommonAttribute("model", SystemInfo.deviceModel);
		Singleton<Analytics>.Instance.UpdateCommonAttribute("platform", GetPlatform());
		Singleton<Analytics>.Instance.UpdateCommonAttribute("platform_version", SystemInfo.operatingSystem);
		Singleton<Analytics>.Instance.UpdateCommonAttribute("client_version", Application.version);
		Singleton<Analytics>.Instance.UpdateCommonAttribute("gpu", SystemInfo.graphicsDeviceName);
		// The social platform ID and name are added only after social authentication has finished.
		if (SocialManager.Instance.authenticationDone == true)
		{
			Singleton<Analytics>.Instance.UpdateCommonAttribute("social_platform_id", SocialManager.Instance.PlatformID());
			Singleton<Analytics>.Instance.UpdateCommonMetric("social_platform_username", SocialManager.Instance.DisplayName());
		}
	}

	override protected void OnDestroy()
	{
		Analytics.OnUpdateCommonData -= AddCommonData;
		CurrencyManager.OnCurrencyUpdate -= CurrencyChanged;
		StaminaManager.OnStaminaUpdate -= StaminaChanged;
		QuickLootStaminaManager.OnQuickLootStaminaUpdate -= QuickLootStaminaChanged;
		ItemManager.OnItemsUpdate -= ItemsUpdated;
		UnitManager.OnUnitsUpdate -= UnitsUpdated;
		UnitManager.OnNewUnitsAdded -= NewUnitsAdded;
		UnitManager.OnUnitLevelUp -= UnitLevelUp;
		UnitManager.OnUnitRankUp -= UnitRankUp;
		UnitManager.OnUnitAwakenUp -= UnitAwakenUp;
		PetManager.OnAnyUpdate -= PetsUpdated;
		PetManager.OnNewPetAdded -= PetAdded;
		PetManager.OnPetEquipped -= PetEquipped;
		PetManager.OnPetUpgraded -= PetUpgraded;
		PetManager.OnPetSold -= PetSold;
		MailManager.onMailUpdated -= MailUpdated;
		QuestManager.onQuestsUpdated -= GoalsUpdated;
		base.OnDestroy();
	}

	/// <summary>
	/// Samples every frame's unscaled time, so pause or slow motion through timeScale does not skew
	/// the FPS figures.
	/// </summary>
	private void Update()
	{
		float deltaTime = Time.unscaledDeltaTime;
		deltaTimes.Add(deltaTime);
		if (deltaTime > highestDelta)
		{
			highestDelta = deltaTime;
			lowestFPSArea = area;
		}
		if (deltaTime < lowestDelta)
		{
			lowestDelta = deltaTime;
			highestFPSArea = area;
		}

		performanceEventTimeLeft -= Time.unscaledDeltaTime;
		// The current frame has just been added, so the list is never empty here and Min, Max and
		// Average have data.
		if (performanceEventTimeLeft <= 0)
		{
			performanceEventTimeLeft = performanceEventInterval;

			// Frame times are floored at 0.00001 s before inverting, capping any FPS value at
			// 100000; a fastest frame of 0.016 s gives 62.5 FPS.
			float highestFPS = 1f / Mathf.Max(deltaTimes.Min(), .00001f);
			float lowestFPS = 1f / Mathf.Max(deltaTimes.Max(), .00001f);
			float averageFPS = 1f / Mathf.Max(deltaTimes.Average(), .00001f);

			DoPerformance(highestFPS, highestFPSArea, averageFPS, lowestFPS, lowestFPSArea);
			deltaTimes.Clear();

			highestDelta = float.MinValue;
			lowestDelta = float.MaxValue;

			// Saving right after the reset stores the new full interval and the now-empty sample
			// list, so a restart does not resend this window.
			PlayerPrefs.SetFloat(PERFORMANCE_EVENT_TIME_LEFT_KEY, performanceEventTimeLeft);
			nextPerformanceTimeSave = Time.realtimeSinceStartup + performanceTimeSaveInterval;
			this.SavePersistent<List<float>>(DELTA_TIMES_SERIALIZED_KEY, deltaTimes);
		}

		// Periodic save every performanceTimeSaveInterval real seconds, so at most that much of
		// the window is lost on an abrupt exit.
		if (Time.realtimeSinceStartup >= nextPerformanceTimeSave)
		{
			PlayerPrefs.SetFloat(PERFORMANCE_EVENT_TIME_LEFT_KEY, performanceEventTimeLeft);
			nextPerformanceTimeSave = Time.realtimeSinceStartup + performanceTimeSaveInterval;
			this.SavePersistent<List<float>>(DELTA_TIMES_SERIALIZED_KEY, deltaTimes);
		}
	}

	/// <summary>
	/// Emits one currency_updated event for crown and coin deltas, with balances read after the
	/// change. Negative deltas are also added as positive amounts to the lifetime spent keys; a
	/// crown change of -50 gives crowns_spent 50, crowns_changed -50 and a key increment of 50.
	/// </summary>
	private void CurrencyChanged(long crownChange, long coinChange, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("currency_updated");
		trackingEvent.Payload["source"] = source;
		if (crownChange != 0)
		{
			trackingEvent.Payload["crowns_" + (crownChange >= 0 ? "earned" : "spent")] = Mathf.Abs((float)crownChange);
			trackingEvent.Payload["crowns_changed"] = crownChange;
			if (crownChange < 0)
				ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key total_crowns_spent"), Mathf.Abs((int)crownChange));
		}
		if (coinChange != 0)
		{
			trackingEvent.Payload["coins_" + (coinChange >= 0 ? "earned" : "spent")] = Mathf.Abs((float)coinChange);
			trackingEvent.Payload["coins_changed"] = coinChange;
			if (coinChange < 0)
				ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key total_coins_spent"), Mathf.Abs((int)coinChange));
		}

		trackingEvent.Payload["balance_coins"] = CurrencyManager.getCurrency(CurrencyManager.SOFT_CURRENCY_TYPE);
		trackingEvent.Payload["balance_crowns"] = CurrencyManager.getCurrency(CurrencyManager.HARD_CURRENCY_TYPE);
		AddEvent(trackingEvent);
	}

	private void StaminaChanged(float before, float after, string source)
	{
		// The last balance this handler saw is kept in PlayerPrefs; with none stored, the maximum
		// stamina is assumed.
		float oldStamina = PlayerPrefs.HasKey("AnalyticsLastStamina") ? PlayerPrefs.GetFloat("AnalyticsLastStamina") : StaminaManager.Instance.GetStaminaMax();
		// Any gap between the stored balance and the new "before" value is a change this handler
		// did not see: a rise is logged as regeneration and a drop as unknown. With stored 5,
		// before 8 and after 6, a +3 regeneration event at balance 8 comes first, then a -2 event
		// from the source at balance 6.
		float staminaChange = before - oldStamina;
		if (staminaChange > 0)
			StaminaChangeTracking("energy", staminaChange, before, "regeneration");
		else if (staminaChange < 0)
			StaminaChangeTracking("energy", staminaChange, before, "unknown");
		PlayerPrefs.SetFloat("AnalyticsLastStamina", after);

		StaminaChangeTracking("energy", after - before, after, source);
	}
	private void QuickLootStaminaChanged(float before, float after, string source)
	{
		// On the very first call, the fallback is the quick-loot max.
		float oldStamina = PlayerPrefs.HasKey("AnalyticsLastQuickLootStamina") ? PlayerPrefs.GetFloat("AnalyticsLastQuickLootStamina") : QuickLootStaminaManager.Instance.GetQuickLootStaminaMax();
		float staminaChange = before - oldStamina;
		if (staminaChange > 0)
			StaminaChangeTracking("quickLootEnergy", staminaChange, before, "regeneration");
		else if (staminaChange < 0)
			StaminaChangeTracking("quickLootEnergy", staminaChange, before, "unknown");
		PlayerPrefs.SetFloat("AnalyticsLastQuickLootStamina", after);

		StaminaChangeTracking("quickLootEnergy", after - before, after, source);
	}

	/// <summary>
	/// Builds a currency_updated event for one stamina kind, using the key as prefix; a change of
	/// exactly 0 is logged as earned.
	/// </summary>
	private void StaminaChangeTracking(string key, float change, float current, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("currency_updated");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload[key + "_" + (change >= 0 ? "earned" : "spent")] = Mathf.Abs(change);
		trackingEvent.Payload[key + "_changed"] = change;
		trackingEvent.Payload[key + "_balance"] = current;
		AddEvent(trackingEvent);
	}

	/// <summary>
	/// Sends a separate event for each item whose category is key, skill gem, potion or hero piece,
	/// and skips items missing from the item database. The currency_updated event built here holds
	/// only the source and is added once for the whole update.
	/// </summary>
	private void ItemsUpdated(Dictionary<int, int> newItems, string source)
	{
		if (newItems != null && newItems.Count > 0)
		{
			TrackingEvent trackingEvent = new TrackingEvent("currency_updated");
			trackingEvent.Payload["source"] = source;

			foreach (KeyValuePair<int, int> item in newItems)
			{
				Item db_item = DB.ItemDB.GetItem(item.Key);
				if (db_item != null)
				{
					switch (db_item.category)
					{
						case ItemCategory.KEY:
							KeysUpdated(db_item, item.Value, source);
							break;

						case ItemCategory.SKILL_GEM:
							SkillGemsUpdated(db_item, item.Value, source);
							break;

						case ItemCategory.POTION:
							PotionsUpdated(db_item, item.Value, source);
							break;

						case ItemCategory.HERO_PIECE:
							HeroPiecesUpdated(db_item, item.Value, source);
							break;

						default:
							break;
					}
				}
			}
			AddEvent(trackingEvent);
		}
	}

	/// <summary>
	/// Emits one new_hero_obtained event per character; exactly one of the three was_* flags is
	/// true, since anything not from summon or store counts as a reward.
	/// </summary>
	private void NewUnitsAdded(Character[] chars, string source)
	{
		if (chars == null || chars.Length == 0)
			return;

		foreach (Character c in chars)
		{
			TrackingEvent trackingEvent = new TrackingEvent("new_hero_obtained");
			trackingEvent.Payload["source"] = source;
			trackingEvent.Payload["hero_id"] = c.id;
			trackingEvent.Payload["hero_rarity"] = c.rarityName;
			trackingEvent.Payload["hero_affinity"] = c.affinity;
			trackingEvent.Payload["hero_race"] = c.race;
			trackingEvent.Payload["was_gacha"] = (source == CharacterSrc.SUMMON);
			trackingEvent.Payload["was_purchase"] = (source == CharacterSrc.STORE);
			trackingEvent.Payload["was_reward"] = (source != CharacterSrc.SUMMON && source != CharacterSrc.STORE);
			AddEvent(trackingEvent);
		}
	}

	private void KeysUpdated(Item item, int quantity, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("keys_updated");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["key_name"] = item.name;

		// The sign of the quantity chooses the payload key; quantity 0 counts as earned.
		trackingEvent.Payload["keys_" + (quantity >= 0 ? "earned" : "spent")] = Mathf.Abs(quantity);
		trackingEvent.Payload["keys_changed"] = quantity;

		AddEvent(trackingEvent);
	}

	private void SkillGemsUpdated(Item item, int quantity, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("skill_gems_updated");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["gem_name"] = item.name;

		trackingEvent.Payload["gems_" + (quantity >= 0 ? "earned" : "spent")] = Mathf.Abs(quantity);
		trackingEvent.Payload["gems_changed"] = quantity;

		AddEvent(trackingEvent);
	}

	private void PotionsUpdated(Item item, int quantity, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("potions_updated");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["potion_name"] = item.name;

		trackingEvent.Payload["potions_" + (quantity >= 0 ? "earned" : "spent")] = Mathf.Abs(quantity);
		trackingEvent.Payload["potions_changed"] = quantity;

		AddEvent(trackingEvent);
	}

	private void HeroPiecesUpdated(Item item, int quantity, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("hero_pieces_updated");
		trackingEvent.Payload["source"] = source;
		// Hero pieces are matched to a character by item ID used as a token ID; when no character
		// matches, the item name is reported.
		GSCharacter character = GSCharacter.ByTokenID(item.ID);
		string hero = character != null ? character.id : item.name;
		trackingEvent.Payload["hero_id"] = hero;

		trackingEvent.Payload["hero_pieces_" + (quantity >= 0 ? "earned" : "spent")] = Mathf.Abs(quantity);
		trackingEvent.Payload["hero_pieces_changed"] = quantity;

		AddEvent(trackingEvent);
	}

	/// <summary>
	/// Emits one hero_updated event per character; the pet fields are present only when a pet is
	/// attached.
	/// </summary>
	private void UnitsUpdated(Character[] chars, string source)
	{
		if (chars.Length > 0)
		{
			foreach (Character a in chars)
			{
				TrackingEvent trackingEvent = new TrackingEvent("hero_updated");
				trackingEvent.Payload["source"] = source;
				trackingEvent.Payload["hero_id"] = a.id;
				trackingEvent.Payload["hero_power"] = a.displayPower;
				trackingEvent.Payload["hero_level"] = a.level;
				trackingEvent.Payload["hero_rank"] = a.rank;
				trackingEvent.Payload["hero_awakened_level"] = a.awakenedLevel;
				Pet pet = a.pet;
				if (pet != null)
				{
					trackingEvent.Payload["hero_pet"] = pet.id;
					trackingEvent.Payload["hero_pet_level"] = pet.level;
				}
				AddEvent(trackingEvent);
			}
		}
	}

	/// <summary>
	/// Step numbers for battle waves are offset by 100000 with the battle ID in the tens place;
	/// battle 3, wave 2 gives step 100032 and the action text "battle 3, wave 2".
	/// </summary>
	public void DoTutorialWave(int battleID, int wave)
	{
		DoTutorialStep("battle " + battleID + ", wave " + wave, 100000 + (battleID * 10) + wave);
	}

	public void DoTutorialStep(string action, int stepNumber)
	{
		TrackingEvent trackingEvent = new TrackingEvent("tutorial");
		trackingEvent.Payload["action"] = action;
		trackingEvent.Payload["tutorial_step"] = stepNumber;
		DateTime today = DBTimeHelper.GetCurrentDBDateTime();
		// Reads creationTimestamp from the current user, so this needs a logged-in user.
		DateTime installDate = FirstOfJanuary1970.AddSeconds(BlitzHelper.currentUser.creationTimestamp);
		trackingEvent.Payload["seconds_since_install"] = Mathf.FloorToInt((float)(today - installDate).TotalSeconds);
		AddEvent(trackingEvent);
	}

	private void UnitRankUp(Character c, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("hero_rank_up");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["hero_id"] = c.id;
		trackingEvent.Payload["hero_rank"] = c.rank;
		AddEvent(trackingEvent);
	}

	private void UnitLevelUp(Character c, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("hero_level_up");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["hero_id"] = c.id;
		trackingEvent.Payload["hero_level"] = c.level;
		AddEvent(trackingEvent);
	}

	private void UnitAwakenUp(Character c, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("hero_skill_upgrade");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["hero_id"] = c.id;
		trackingEvent.Payload["hero_awakened_level"] = c.awakenedLevel;
		AddEvent(trackingEvent);
	}

	/// <summary>
	/// Turns pet changes into hero_updated events for the units holding those pets; pets with
	/// unitID 0, or whose unit the user does not own, are left out.
	/// </summary>
	private void PetsUpdated(List<Pet> pets, string source)
	{
		List<Character> chars = new List<Character>(pets.Count);
		foreach (Pet p in pets)
		{
			if (p.unitID != 0 && BlitzHelper.currentUser.units.Keys.Contains(p.unitID))
				chars.Add(BlitzHelper.currentUser.units[p.unitID]);
		}
		UnitsUpdated(chars.ToArray(), source);
	}

	private void PetAdded(Pet pet, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("new_pet_obtained");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["pet_name"] = pet.id;
		trackingEvent.Payload["pet_rarity"] = pet.rarity;
		for (int i = 0; i < pet.stats.Count; ++i)
		{
			Pet.Stat stat = pet.stats[i];
			// Stat keys are numbered from 1, so the first stat is pet_stat_1.
			trackingEvent.Payload["pet_stat_" + (i + 1)] = stat.type.ToString();
		}
		AddEvent(trackingEvent);
	}

	private void PetEquipped(Pet pet, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("pet_equipped");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["pet_name"] = pet.id;
		trackingEvent.Payload["pet_rarity"] = pet.rarity;
		AddEvent(trackingEvent);
	}

	private void PetUpgraded(Pet pet, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("pet_upgraded");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["pet_name"] = pet.id;
		trackingEvent.Payload["pet_rarity"] = pet.rarity;
		trackingEvent.Payload["pet_level"] = pet.level;
		AddEvent(trackingEvent);
	}

	private void PetSold(Pet pet, string source)
	{
		TrackingEvent trackingEvent = new TrackingEvent("pet_sold");
		trackingEvent.Payload["source"] = source;
		trackingEvent.Payload["pet_name"] = pet.id;
		trackingEvent.Payload["pet_rarity"] = pet.rarity;
		trackingEvent.Payload["coin_value"] = pet.sellPrice;
		AddEvent(trackingEvent);
	}

	private void MailUpdated(List<Mail> mailUpdated)
	{
		if (mailUpdated == null) return;

		// Only mail with a positive read timestamp counts as collected; the rest of the list is
		// ignored.
		foreach (Mail m in mailUpdated.Where(x => x.readTS > 0))
		{
			TrackingEvent trackingEvent = new TrackingEvent("mail_collected");
			trackingEvent.Payload["mail_id"] = m.mailID;
			AddEvent(trackingEvent);
		}
	}

	private void GoalsUpdated(List<ActiveQuest> updatedGoals)
	{
		if (updatedGoals == null) return;

		// Only quests reporting IsComplete produce a goal_completed event.
		foreach (ActiveQuest g in updatedGoals.Where(x => x.IsComplete()))
		{
			TrackingEvent trackingEvent = new TrackingEvent("goal_completed");
			trackingEvent.Payload["goal_id"] = g.ID;
			AddEvent(trackingEvent);
		}
	}

	public void DoSideQuestStart(ServerObjects.UserSideQuest userSideQuest, List<int> unitIDs)
	{
		TrackingEvent trackingEvent = new TrackingEvent("side_quest_start");

		DB.SideQuestDB.SideQuest sideQuest = DB.SideQuestDB.GetSideQuestById(userSideQuest.sideQuestID);
		trackingEvent.Payload["quest_id"] = sideQuest.ID;

		if (unitIDs != null && unitIDs.Count > 0)
		{
			// Class IDs are sorted before their names are joined with ", ", so the team string
			// does not depend on the order the units were picked.
			var classIDs = unitIDs.Select(x => BlitzHelper.currentUser.units[x].classID).OrderBy(x => x);
			var stringNames = classIDs.Select(x => GSCharacter.ByClassID(x).id).Aggregate((a, b) => a + ", " + b);
			trackingEvent.Payload["team"] = stringNames;
		}

		float team_power = unitIDs.Sum(x => BlitzHelper.currentUser.units[x].displayPower);
		trackingEvent.Payload["team_power"] = team_power;
		trackingEvent.Payload["quest_power"] = sideQuest.power;
		// Success chance is team power over quest power, clamped to 0..1; 800 against 1000 gives
		// 0.8, and 1200 against 1000 gives 1.
		trackingEvent.Payload["success_chance"] = Mathf.Clamp01(team_power / sideQuest.power);
		trackingEvent.Payload["quest_length_hours"] = sideQuest.duration;

		AddEvent(trackingEvent);
	}

	public void DoSideQuestEnd(ServerObjects.UserSideQuest userSideQuest)
	{
		// Rebuilds the same team, power and chance fields as DoSideQuestStart from the units
		// stored on the quest, then adds the result and the hurry cost.
		List<int> unitIDs = userSideQuest.units.ToList();

		TrackingEvent trackingEvent = new TrackingEvent("side_quest_end");

		DB.SideQuestDB.SideQuest sideQuest = DB.SideQuestDB.GetSideQuestById(userSideQuest.sideQuestID);
		trackingEvent.Payload["quest_id"] = sideQuest.ID;

		if (unitIDs != null && unitIDs.Count > 0)
		{
			var classIDs = unitIDs.Select(x => BlitzHelper.currentUser.units[x].classID).OrderBy(x => x);
			var stringNames = classIDs.Select(x => GSCharacter.ByClassID(x).id).Aggregate((a, b) => a + ", " + b);
			trackingEvent.Payload["team"] = stringNames;
		}

		float team_power = unitIDs.Sum(x => BlitzHelper.currentUser.units[x].displayPower);
		trackingEvent.Payload["team_power"] = team_power;
		trackingEvent.Payload["quest_power"] = sideQuest.power;
		trackingEvent.Payload["success_chance"] = Mathf.Clamp01(team_power / sideQuest.power);
		trackingEvent.Payload["quest_length_hours"] = sideQuest.duration;

		trackingEvent.Payload["succeeded"] = userSideQuest.won;
		// Remaining time is the quest's end timestamp minus the current database timestamp, and
		// the hurry cost is priced from that span.
		long totalTime = userSideQuest.endTS - DBTimeHelper.GetCurrentDBTimestamp();
		trackingEvent.Payload["hurry_cost"] = SideQuestManager.sideQuestHurryCost(totalTime);

		AddEvent(trackingEvent);
	}

	/// <summary>
	/// Writes only when the static loggingEnabled flag is on, tagging each line with an
	/// "[Analytics]" prefix.
	/// </summary>
	static private void Log(string str)
	{
		if (loggingEnabled)
			Debug.Log("[Analytics] " + str);
	}

	/// <summary>
	/// Every event goes both to the Analytics singleton straight away and into the batch queue.
	/// Payload values are sent as strings, with null as a single space, together with all
	/// attributes except eventName; a key found in both would make Dictionary.Add throw.
	/// </summary>
	public void AddEvent(TrackingEvent trackingEvent)
	{
		Log("Adding event \"" + trackingEvent.EventName + "\"");

		Dictionary<string, object> analytics = new Dictionary<string, object>();
		foreach (KeyValuePair<string, object> kvp in trackingEvent.GetData().payload)
			analytics.Add(kvp.Key, kvp.Value != null ? kvp.Value.ToString() : " ");
		foreach (KeyValuePair<string, object> kvp in trackingEvent.Attr.Where(x => x.Key != "eventName"))
			analytics.Add(kvp.Key, kvp.Value.ToString());
		Singleton<Analytics>.Instance.sendEvent(trackingEvent.EventName, analytics);

		m_batch.Enqueue(trackingEvent.GetData());
		// Once the queue exceeds its cap the oldest event is dropped: with 1000 queued, the 1001st
		// evicts the first and m_dropCounter becomes 1.
		if (m_batch.Count > TRACKING_QUEUE_SIZE)
		{
			m_batch.Dequeue();
			m_dropCounter++;
		}
		m_queueChanged = true;
	}

	/// <summary>
	/// Builds the list to send without changing the queue. When drops have been counted, a
	/// data_discarded event goes first, reporting the drop count and the whole offline minutes
	/// gathered so far plus those since the last logged-out pass.
	/// </summary>
	private List<TrackingEventData> PrepareWithSession()
	{
		List<TrackingEventData> result = new List<TrackingEventData>();
		if (m_dropCounter > 0)
		{
			double minutesSinceLastFail = m_lastFail.HasValue ? (DateTime.Now - m_lastFail.Value).TotalMinutes : 0;
			TrackingEvent trackingEvent = new TrackingEvent("data_discarded");
			trackingEvent.Payload["events_dropped"] = m_dropCounter;
			trackingEvent.Payload["time_played_offline"] = (int)(m_offlineMinutes + minutesSinceLastFail);
			TrackingEventData data = trackingEvent.GetData();
			data.sid = BlitzPlayerPrefs.GetString("sessionID");
			data.appversion = Application.version;
			result.Add(data);
		}

		foreach (TrackingEventData d in m_batch)
		{
			// Events are stamped with the session ID and app version at send time, so events
			// restored from disk or queued offline take the current session; events that already
			// carry an sid keep it.
			if (d.sid == null)
			{
				d.sid = BlitzPlayerPrefs.GetString("sessionID");
				d.appversion = Application.version;
			}
			result.Add(d);
		}

		return result;
	}

	/// <summary>
	/// Clears queued events and writes the empty queue at once; the drop counter and offline
	/// minutes are kept and saved as they are.
	/// </summary>
	public void ResetAnalytics()
	{
		m_batch.Clear();
		Save();
	}

	private void Save()
	{
		SavePersistent<QueueWrapper>("tracking_queue.dat", new QueueWrapper() { Queue = m_batch, offlineMinutes = m_offlineMinutes, dropCounter = m_dropCounter });
		m_queueChanged = false;
		Log("Tracking Queue saved #" + m_batch.Count);
		m_lastSaved = DateTime.Now;
	}

	/// <summary>
	/// Writes only when the queue changed and, unless forced, more than 5 seconds have passed since
	/// the last save; a change 3 s after a save waits for a later call.
	/// </summary>
	public void CheckAndSave(bool force = false)
	{
		if (m_queueChanged == true)
		{
			DateTime currentTime = DateTime.Now;
			if (force == true || (currentTime - m_lastSaved).TotalSeconds > TRACKING_QUEUE_SAVE_INTERVAL)
			{
				Save();
			}
		}
	}

	/// <summary>
	/// Runs for the life of the object, once every 10 real seconds. While logged in with a
	/// non-empty queue, it serialises the batch to UTF-8, posts it to the url when one is set,
	/// then clears the queue, the drop counter and the offline tracking, and forces a save. While
	/// logged out with events pending, it accumulates offline time instead.
	/// </summary>
	public IEnumerator SendBatch()
	{
		while (true)
		{
			if (m_batch.Count > 0 && LoginManager.loggedIn == true)
			{
				// The list to send is built before the queue is cleared, because it reads the
				// queue and the drop counter.
				List<TrackingEventData> eventList = PrepareWithSession();
				string stringData = Newtonsoft.Json.JsonConvert.SerializeObject(eventList);

				if (m_url != null)
				{
					Log("Sending batch with " + m_batch.Count + " events to " + m_url +
					":\n" + Newtonsoft.Json.JsonConvert.SerializeObject(eventList, Newtonsoft.Json.Formatting.Indented));
				}
				UTF8Encoding encoding = new UTF8Encoding();
				byte[] bytes = encoding.GetBytes(stringData);
				// The request is started and not awaited; the queue is cleared right after it is
				// created.
				if (m_url != null)
					new WWW(m_url, bytes);
				m_batch.Clear();
				m_queueChanged = true;

				m_dropCounter = 0;
				m_lastFail = null;
				m_offlineMinutes = 0;
				// Forcing the save writes the empty queue and zeroed counters at once, so a
				// restart does not reload events that were already posted.
				CheckAndSave(true);
			}
			else if (m_batch.Count > 0)
			{
				// The first pending pass only records the time; later passes add the minutes since
				// the previous one, about 0.17 per ten-second pass.
				m_offlineMinutes += m_lastFail.HasValue ? (DateTime.Now - m_lastFail.Value).TotalMinutes : 0;
				m_lastFail = DateTime.Now;
			}
			// Unforced save, so queue changes made between passes are written at most once every
			// TRACKING_QUEUE_SAVE_INTERVAL.
			CheckAndSave();
			yield return WaitForRealSeconds(TRACKING_QUEUE_FLUSH_INTERVAL);
		}
	}

	/// <summary>
	/// Waits in real time, checking once per frame, so the flush interval still passes while
	/// timeScale is 0.
	/// </summary>
	public static IEnumerator WaitForRealSeconds(float time)
	{
		float start = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup < start + time)
		{
			yield return null;
		}
	}

	public void DoInstall()
	{
		// Install and session events are built as user-attribute events with Set, then go through
		// the same AddEvent path as the others.
		TrackingUserAttr trackingEvent = new TrackingUserAttr();
		trackingEvent.EventName = "install";
		trackingEvent.Set("ab_test", BlitzPlayerPrefs.GetString("abTest"));
		trackingEvent.Set("architecture", Application.platform.ToString());
		trackingEvent.Set("model", SystemInfo.deviceModel);
		trackingEvent.Set("platform", GetPlatform());
		trackingEvent.Set("platform_version", SystemInfo.operatingSystem);
		AddEvent(trackingEvent);
	}

	private string GetPlatform()
	{
		// Only Android and iPhone get their own names; every other runtime platform reports
		// "other".
		return Application.platform == RuntimePlatform.Android ? "android" :
		Application.platform == RuntimePlatform.IPhonePlayer ? "ios" :
		"other";
	}

	public void DoSessionStart()
	{
		TrackingUserAttr trackingEvent = new TrackingUserAttr();
		trackingEvent.EventName = "session_start";
		trackingEvent.Set("model", SystemInfo.deviceModel);
		trackingEvent.Set("platform_version", SystemInfo.operatingSystem);
		// Units are sorted by display power, so max_team_power is the sum of the strongest four,
		// or of all of them when fewer than four.
		List<Character> sortedUnits = BlitzHelper.currentUser.units.Values.OrderByDescending(x => x.displayPower).ToList();
		trackingEvent.Set("max_team_power", sortedUnits.Take(4).Sum(x => x.displayPower));
		trackingEvent.Set("max_hero_power", sortedUnits.Count > 0 ? sortedUnits[0].displayPower : 0);
		int maxLevel = 0;
		foreach (var kvp in BlitzHelper.currentUser.units)
			if (kvp.Value.level > maxLevel)
				maxLevel = kvp.Value.level;
		trackingEvent.Set("max_hero_level", maxLevel);
		trackingEvent.Set("user_level", BlitzHelper.currentUser.GetLevel());
		AddEvent(trackingEvent);
		// Adds one to the num_sessions user key, which AddCommonData later reports as a common
		// metric.
		ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key num_sessions"), false);
	}

	public void DoEndpoints(string endpoint, string assetbundle, string gameServer, string jsons, string environment)
	{
		TrackingEvent trackingEvent = new TrackingEvent("endpoints_used");
		trackingEvent.Payload["endpoint"] = endpoint;
		trackingEvent.Payload["assetbundle"] = assetbundle;
		trackingEvent.Payload["game_server"] = gameServer;
		trackingEvent.Payload["jsons"] = jsons;
		trackingEvent.Payload["environment"] = environment;
		AddEvent(trackingEvent);
	}

	public void DoBattleStart(ServerObj_Response response, string context, string battleType, int enemyOrBattleID, List<int> unitIDs, int energyCost)
	{
		TrackingEvent trackingEvent = new TrackingEvent("battle_start");
		trackingEvent.Payload["enemy_id"] = enemyOrBattleID;
		trackingEvent.Payload["battle_type"] = battleType;
		// A null context is reported as "normal".
		trackingEvent.Payload["battle_context"] = context ?? "normal";
		if (unitIDs != null && unitIDs.Count > 0)
		{
			var classIDs = unitIDs.Select(x => BlitzHelper.currentUser.units[x].classID).OrderBy(x => x);
			var stringNames = classIDs.Select(x => GSCharacter.ByClassID(x).id).Aggregate((a, b) => a + ", " + b);
			trackingEvent.Payload["team"] = stringNames;
		}
		trackingEvent.Payload["energy_cost"] = energyCost;
		AddEvent(trackingEvent);
	}

	public void DoBattleEnd(ServerObj_Response response, bool playerWin, string context, int battleID = 0)
	{
		TrackingEvent trackingEvent = new TrackingEvent("battle");
		// The result is coded as 4 for a win and 0 for a loss, the same codes BattleHeroUsed uses.
		trackingEvent.Payload["battle_result"] = playerWin ? 4 : 0;
		// The PlayerPrefs flag makes is_first_loss appear at most once per stored preferences.
		if (!playerWin && !PlayerPrefs.HasKey("AnalyticsManagerFirstLoss"))
		{
			trackingEvent.Payload["is_first_loss"] = true;
			PlayerPrefs.SetInt("AnalyticsManagerFirstLoss", 1);
		}
		// Battle type is chosen in order: a positive pvpID means PvP, then a positive raidID means
		// raid, otherwise PvE. Only PvP and PvE increment the played and won user keys.
		if (BattleInitData.pvpID > 0)
		{
			trackingEvent.Payload["battle_type"] = "pvp";
			trackingEvent.Payload["enemy_id"] = BattleInitData.pvpOpponentData.userID;
			ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key pvp_played"), false);
			if (playerWin)
				ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key pvp_won"), false);
		}
		else if (BattleInitData.raidID > 0)
		{
			trackingEvent.Payload["battle_type"] = "raid";
			trackingEvent.Payload["enemy_id"] = BattleInitData.pvpOpponentData.userID;
		}
		else
		{
			trackingEvent.Payload["battle_type"] = "pve";
			trackingEvent.Payload["enemy_id"] = battleID != 0 ? battleID : BattleInitData.GetBattleID();
			ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key pve_played"), false);
			if (playerWin)
				ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key pve_won"), false);
		}
		trackingEvent.Payload["battle_context"] = context ?? "normal";

		int soft_gained = 0;
		if (BattleOverData.currencyGained != null)
		{
			foreach (currAddedObj currency in BattleOverData.currencyGained)
				if (currency.currencyType == 2)
					soft_gained = currency.amount;
		}
		if (soft_gained > 0)
			trackingEvent.Payload["loot_coins"] = soft_gained;

		int xp_gained_total = 0;
		if (BattleOverData.unitExpGained != null)
		{
			foreach (KeyValuePair<int, int> xpGained in BattleOverData.unitExpGained)
				xp_gained_total += xpGained.Value;
		}
		if (xp_gained_total > 0)
			trackingEvent.Payload["loot_xp"] = xp_gained_total;

		if (trackingEvent.Payload["battle_type"].ToString() == "pvp")
		{
			// Trophy change is the current trophy count minus the count saved in BattleInitData
			// when the battle began.
			int oldTrophies = BattleInitData.playerTrophies;
			int change = BlitzHelper.currentUser.pvpTrophies - oldTrophies;
			trackingEvent.Payload["trophy_change"] = change;
		}

		AddEvent(trackingEvent);

		// For every battle except quick loot, each hero in the battle is matched to the first
		// owned unit with the same class ID; heroes without a match are skipped. XP is looked up
		// by the battle hero's unit ID.
		if (context != "quick_loot")
		{
			for (int i = 0; i < BattleInitData.heroes.Length; ++i)
			{
				Character c = BattleInitData.heroes[i];
				Character char_used = null;
				foreach (Character unit in BlitzHelper.currentUser.units.Values)
					if (unit.classID == c.classID)
					{
						char_used = unit;
						break;
					}
				if (char_used == null)
					continue;
				int xp_gained = 0;
				if (BattleOverData.unitExpGained != null)
				{
					foreach (KeyValuePair<int, int> xpGained in BattleOverData.unitExpGained)
						if (xpGained.Key == c.unitID)
						{
							xp_gained = xpGained.Value;
							break;
						}
				}
				BattleHeroUsed(char_used, xp_gained, playerWin, trackingEvent.Payload["battle_type"].ToString(), (int)trackingEvent.Payload["enemy_id"]);
			}
		}

		// The chest event is sent only for a won PvP battle whose response added items.
		if (playerWin && BattleInitData.pvpID > 0 && response.itemsAdded != null)
			PvpChestOpened(response);
	}

	public void BattleHeroUsed(Character c, int xpGained, bool playerWin, string battleType, int enemyID)
	{
		TrackingEvent trackingEvent = new TrackingEvent("battle_hero_used");
		trackingEvent.Payload["hero_id"] = c.id;
		trackingEvent.Payload["hero_level"] = c.level;
		trackingEvent.Payload["hero_power"] = c != null ? c.displayPower : 0;
		trackingEvent.Payload["hero_xp_gained"] = xpGained;
		trackingEvent.Payload["battle_result"] = playerWin ? 4 : 0;
		trackingEvent.Payload["battle_type"] = battleType;
		trackingEvent.Payload["enemy_id"] = enemyID;
		AddEvent(trackingEvent);
	}

	public void PvpChestOpened(ServerObj_Response response)
	{
		BrawlManager.Instance.GetBrawl((Brawl brawl) =>
		{
			// The daily win count is taken as already including this win, so one is subtracted to
			// find the reward step that was just reached.
			int wins_before = BlitzHelper.currentUser.pvpDailyWins - 1;
			// With no brawl loaded, tier 1 is used to look up the reward values.
			KeyValuePair<int, int> nextWinsRewardsValues = DB.PvpDB.GetNextWinsRewardsValues(wins_before, brawl != null ? brawl.tier : 1);
			TrackingEvent trackingEvent = new TrackingEvent("pvp_chest_opened");
			trackingEvent.Payload["tokens_used"] = nextWinsRewardsValues.Value;
			trackingEvent.Payload["chest_tier"] = DB.PvpDB.ChestTierForWins(wins_before);
			AddEvent(trackingEvent);
		});
	}

	/// <summary>
	/// Payment events go straight to the Analytics singleton and skip the batch queue. The USD
	/// price is rounded to a whole number before it is added to the total_usd_spent key, so 4.99
	/// adds 5.
	/// </summary>
	public void PurchaseMade(string productName, string productId, int quantity, double price, string currency, string transactionId, string category, float priceUSD)
	{
		Singleton<Analytics>.Instance.sendPaymentEvent(productName, productId, quantity, price, currency, transactionId, category, "purchase_item", priceUSD, new Dictionary<string, object>());
		ServerManager.Instance.SendMSG_addKey(GSProperties.ByIdAsInt("analytics user key total_usd_spent"), Mathf.RoundToInt(priceUSD));
	}

	public void PurchaseFailed(string productName, string productId, int quantity, double price, string currency, string transactionId, string category)
	{
		TrackingEvent trackingEvent = new TrackingEvent("purchase_item_failed");
		trackingEvent.Payload["item_name"] = productName;
		trackingEvent.Payload["item_product_id"] = productId;
		// The category is prefixed with "store_tab_", so a category of "gems" is reported as
		// "store_tab_gems".
		trackingEvent.Payload["item_category"] = "store_tab_" + category;
		trackingEvent.Payload["quantity"] = quantity;
		trackingEvent.Payload["currency"] = currency;
		trackingEvent.Payload["price"] = price;
		AddEvent(trackingEvent);
	}

	public void ServerCallDelay(string function, float timeTaken)
	{
		TrackingEvent trackingEvent = new TrackingEvent("server_call_delay");
		trackingEvent.Payload["function"] = function;
		trackingEvent.Payload["time"] = timeTaken;
		AddEvent(trackingEvent);
	}

	public void ServerCallFailure(string function, float timeTaken, string error)
	{
		TrackingEvent trackingEvent = new TrackingEvent("server_call_failure");
		trackingEvent.Payload["function"] = function;
		trackingEvent.Payload["time"] = timeTaken;
		trackingEvent.Payload["error"] = error;
		AddEvent(trackingEvent);
	}

	void DoPerformance(float highestFPS, string highestFPSArea, float averageFPS, float lowestFPS, string lowestFPSArea)
	{
		TrackingEvent trackingEvent = new TrackingEvent("performance");
		trackingEvent.Payload["highest_fps"] = highestFPS;
		trackingEvent.Payload["highest_fps_area"] = highestFPSArea;
		trackingEvent.Payload["average_fps"] = averageFPS;
		trackingEvent.Payload["lowest_fps"] = lowestFPS;
		trackingEvent.Payload["lowest_fps_area"] = lowestFPSArea;
		AddEvent(trackingEvent);
	}

	public void LoadScreen(float timeTaken, bool isFirstTimeLoad)
	{
		TrackingEvent trackingEvent = new TrackingEvent("load_screen");
		trackingEvent.Payload["time"] = timeTaken;
		trackingEvent.Payload["is_first_time_load"] = isFirstTimeLoad;
		AddEvent(trackingEvent);
	}

	/// <summary>
	/// Shape of tracking_queue.dat: the pending events plus the offline minutes and drop count, so
	/// both survive a restart along with the queue.
	/// </summary>
	[Serializable]
	private class QueueWrapper
	{
		public Queue<TrackingEventData> Queue;
		public double offlineMinutes;
		public int dropCounter;
	}

}
