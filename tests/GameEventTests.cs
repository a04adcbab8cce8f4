/*
 * Drives the game's managers and AnalyticsManager calls against a fresh game from GameTest, then
 * reads the saved queue back to check each event's name and payload fields. Names lists the event
 * names in queue order. Payload returns the payload of the last event with a given name, so a test
 * that raises the same event twice must capture the first payload before the second call. Several
 * tests also check entries in the user's keys dictionary, which the asserted values show being
 * raised alongside the events.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ServerObjects;
using Xunit;

/// <summary>
/// The game's events, raised through the managers, and the public calls that the game's other
/// scripts make, each checked in the queued event.
/// </summary>
public class GameEventTests : GameTest
{
	/// <summary>
	/// Taken after the base constructor has pointed the game at a new persistent folder, so each
	/// test gets a manager whose queue starts empty; GameTest.Dispose destroys its game object
	/// afterwards.
	/// </summary>
	private AnalyticsManager manager;

	public GameEventTests()
	{
		manager = AnalyticsManager.Instance;
	}

	/// <summary>
	/// Goes through Queued, which forces a save, so the list holds every event queued so far, in
	/// queue order.
	/// </summary>
	private static List<string> Names()
	{
		return Queued().Select(x => (string)x["attributes"]["eventName"]).ToList();
	}

	/// <summary>
	/// Uses Event, which takes the last match and throws from Last when no event of that name was
	/// queued.
	/// </summary>
	private static JToken Payload(string eventName)
	{
		return Event(eventName)["payload"];
	}

	[Fact]
	public void CurrencyChangesAreNamedBySignAndSpendsAddToTheTotals()
	{
		User user = LogIn();
		user.currency[CurrencyManager.HARD_CURRENCY_TYPE] = 100;
		user.currency[CurrencyManager.SOFT_CURRENCY_TYPE] = 10;
		CurrencyManager.ChangeCurrency(-50, 0, "hurry");
		// Captured now, because the next currency change queues another currency_updated and
		// Payload would return that one.
		JToken spend = Payload("currency_updated");
		CurrencyManager.ChangeCurrency(0, 25, "battle");
		JToken gain = Payload("currency_updated");

		Assert.Equal("hurry", (string)spend["source"]);
		Assert.Equal(50f, (float)spend["crowns_spent"]);
		Assert.Equal(-50, (long)spend["crowns_changed"]);
		Assert.Equal(50, (long)spend["balance_crowns"]);
		Assert.Equal(10, (long)spend["balance_coins"]);
		Assert.Null(spend["coins_changed"]);
		// The 50 crowns spent also show up as 50 under key 900. The later coin gain leaves key 901
		// absent.
		Assert.Equal(50, user.keys[900]);
		Assert.Equal(25f, (float)gain["coins_earned"]);
		Assert.Null(gain["crowns_changed"]);
		Assert.False(user.keys.ContainsKey(901));
	}

	/// <summary>
	/// Each manager's first change queues only its own event. A later balance that differs from the
	/// last one reported is queued first as a regeneration gap.
	/// </summary>
	[Fact]
	public void EnergyGapsAreReportedBeforeTheChange()
	{
		// 60 - 50 leaves the reported balance at 10.
		StaminaManager.Instance.stamina = 60;
		StaminaManager.Instance.ChangeStamina(-50, "battle");
		// 13 against the reported 10 is a gap of 3, so the next change first queues a regeneration
		// event with energy_earned 3 and balance 13, then the battle spend with balance 10.
		StaminaManager.Instance.stamina = 13;
		StaminaManager.Instance.ChangeStamina(-3, "battle");
		// Quick loot has no earlier report, so only its own change from 5 to 4 is expected.
		QuickLootStaminaManager.Instance.quickLootStamina = 5;
		QuickLootStaminaManager.Instance.ChangeQuickLootStamina(-1, "quick_loot");

		List<JToken> payloads = Queued().Select(x => x["payload"]).ToList();
		Assert.Equal(new[] { "battle", "regeneration", "battle", "quick_loot" }, payloads.Select(x => (string)x["source"]));
		Assert.Equal(-50f, (float)payloads[0]["energy_changed"]);
		Assert.Equal(3f, (float)payloads[1]["energy_earned"]);
		Assert.Equal(13f, (float)payloads[1]["energy_balance"]);
		Assert.Equal(3f, (float)payloads[2]["energy_spent"]);
		Assert.Equal(10f, (float)payloads[2]["energy_balance"]);
		Assert.Equal(-1f, (float)payloads[3]["quickLootEnergy_changed"]);
		Assert.Equal(4f, (float)payloads[3]["quickLootEnergy_balance"]);
	}

	[Fact]
	public void EachKnownItemGivesTheEventOfItsCategory()
	{
		// Each listed item is expected to give one event. The expected names follow the order in
		// which the items were added.
		ItemManager.UpdateItems(new Dictionary<int, int>() { { 201, 2 }, { 202, -1 }, { 203, 3 }, { 301, 5 }, { 999, 1 } }, "chest");

		Assert.Equal(new[] { "keys_updated", "skill_gems_updated", "potions_updated", "hero_pieces_updated", "currency_updated" }, Names());
		Assert.Equal("gold key", (string)Payload("keys_updated")["key_name"]);
		Assert.Equal(2, (int)Payload("keys_updated")["keys_earned"]);
		Assert.Equal(1, (int)Payload("skill_gems_updated")["gems_spent"]);
		Assert.Equal(-1, (int)Payload("skill_gems_updated")["gems_changed"]);
		Assert.Equal("xp potion", (string)Payload("potions_updated")["potion_name"]);
		Assert.Equal("knight", (string)Payload("hero_pieces_updated")["hero_id"]);
		Assert.Equal(5, (int)Payload("hero_pieces_updated")["hero_pieces_earned"]);
		// The last item gives a currency_updated event whose payload holds nothing but the source.
		Assert.Equal(new[] { "source" }, ((JObject)Payload("currency_updated")).Properties().Select(x => x.Name));
	}

	[Fact]
	public void HeroEventsCarryTheSourceAndTheChange()
	{
		User user = LogIn();
		Character knight = user.units[11];
		// Set before UpdateUnits, so hero_updated carries the pet's id and level.
		knight.pet = new Pet() { id = "wolf", level = 3 };
		// The source decides the flags: SUMMON gives was_gacha, STORE gives was_purchase, and the
		// plain string daily_reward gives was_reward.
		UnitManager.AddUnits(new[] { new Character() { id = "mage", unitID = 13, rarityName = "epic", affinity = "fire", race = "elf" } }, CharacterSrc.SUMMON);
		JToken summoned = Payload("new_hero_obtained");
		UnitManager.AddUnits(new[] { new Character() { id = "rogue", unitID = 14 } }, CharacterSrc.STORE);
		JToken bought = Payload("new_hero_obtained");
		UnitManager.AddUnits(new[] { new Character() { id = "healer", unitID = 15 } }, "daily_reward");
		JToken rewarded = Payload("new_hero_obtained");
		UnitManager.UpdateUnits(new[] { knight }, "battle");
		UnitManager.LevelUp(knight, "potion");
		UnitManager.RankUp(knight, "rank_up");
		UnitManager.AwakenUp(knight, "awaken");

		Assert.Equal("mage", (string)summoned["hero_id"]);
		Assert.Equal("epic", (string)summoned["hero_rarity"]);
		Assert.Equal("elf", (string)summoned["hero_race"]);
		Assert.Equal(new[] { true, false, false }, new[] { (bool)summoned["was_gacha"], (bool)summoned["was_purchase"], (bool)summoned["was_reward"] });
		Assert.Equal(new[] { false, true, false }, new[] { (bool)bought["was_gacha"], (bool)bought["was_purchase"], (bool)bought["was_reward"] });
		Assert.Equal(new[] { false, false, true }, new[] { (bool)rewarded["was_gacha"], (bool)rewarded["was_purchase"], (bool)rewarded["was_reward"] });
		// The power 500 comes from the knight set up in LogIn.
		Assert.Equal(500, (int)Payload("hero_updated")["hero_power"]);
		Assert.Equal("wolf", (string)Payload("hero_updated")["hero_pet"]);
		Assert.Equal(3, (int)Payload("hero_updated")["hero_pet_level"]);
		// LevelUp takes the knight from level 10 to 11. The knight has no rank or awakened level
		// set, and one step of each is expected to give 1.
		Assert.Equal(11, (int)Payload("hero_level_up")["hero_level"]);
		Assert.Equal(1, (int)Payload("hero_rank_up")["hero_rank"]);
		Assert.Equal("awaken", (string)Payload("hero_skill_upgrade")["source"]);
		Assert.Equal(1, (int)Payload("hero_skill_upgrade")["hero_awakened_level"]);
	}

	[Fact]
	public void PetEventsReportOwnersStatsAndSales()
	{
		User user = LogIn();
		Pet wolf = new Pet() { id = "wolf", rarity = "rare", level = 1, unitID = 11 };
		Pet cat = new Pet() { id = "cat", rarity = "common", sellPrice = 40 };
		// Only wolf maps to an owned unit (11, the knight), so a single hero_updated is expected.
		// cat has no unitID and owl's unit 99 is not owned.
		PetManager.UpdatePets(new List<Pet>() { wolf, cat, new Pet() { id = "owl", unitID = 99 } }, "pets");
		// Stats fill pet_stat_1, pet_stat_2 and so on, in list order.
		PetManager.AddPet(new Pet() { id = "owl", stats = new List<Pet.Stat>() { new Pet.Stat() { type = Pet.StatType.ATTACK }, new Pet.Stat() { type = Pet.StatType.SPEED } } }, "egg");
		PetManager.EquipPet(cat, user.units[12], "equip");
		PetManager.UpgradePet(wolf, "upgrade");
		// The sale reports the pet's sellPrice as coin_value and clears the pet from the archer it
		// was equipped to.
		PetManager.SellPet(cat, "sell");

		Assert.Equal(new[] { "hero_updated", "new_pet_obtained", "pet_equipped", "pet_upgraded", "pet_sold" }, Names());
		Assert.Equal("knight", (string)Payload("hero_updated")["hero_id"]);
		Assert.Equal("wolf", (string)Payload("hero_updated")["hero_pet"]);
		Assert.Equal("ATTACK", (string)Payload("new_pet_obtained")["pet_stat_1"]);
		Assert.Equal("SPEED", (string)Payload("new_pet_obtained")["pet_stat_2"]);
		Assert.Equal("common", (string)Payload("pet_equipped")["pet_rarity"]);
		Assert.Equal(2, (int)Payload("pet_upgraded")["pet_level"]);
		Assert.Equal("cat", (string)Payload("pet_sold")["pet_name"]);
		Assert.Equal(40, (int)Payload("pet_sold")["coin_value"]);
		Assert.Null(user.units[12].pet);
	}

	[Fact]
	public void OnlyReadMailIsCollected()
	{
		// Mail 1 has no readTS, so only mail 2 queues an event.
		MailManager.UpdateMail(new List<Mail>() { new Mail() { mailID = 1 }, new Mail() { mailID = 2, readTS = 1700000000 } });

		Assert.Equal(2, (int)Queued().Single()["payload"]["mail_id"]);
	}

	[Fact]
	public void OnlyCompleteGoalsAreReported()
	{
		// Quest 1 is at 3 of 5 and is skipped. Quest 2 has reached its target.
		QuestManager.UpdateQuests(new List<ActiveQuest>() { new ActiveQuest() { ID = 1, progress = 3, target = 5 }, new ActiveQuest() { ID = 2, progress = 5, target = 5 } });

		Assert.Equal(2, (int)Queued().Single()["payload"]["goal_id"]);
	}

	[Fact]
	public void TutorialWaveIsAStepWithTheSecondsSinceInstall()
	{
		LogIn();
		// The expected step 100032 is the value for battle 3, wave 2.
		manager.DoTutorialWave(3, 2);

		JToken payload = Payload("tutorial");
		Assert.Equal("battle 3, wave 2", (string)payload["action"]);
		Assert.Equal(100032, (int)payload["tutorial_step"]);
		// LogIn dates the account 3600 s back, and the range allows a few seconds of test run
		// time.
		Assert.InRange((int)payload["seconds_since_install"], 3600, 3605);
	}

	[Fact]
	public void SideQuestsReportTheTeamItsChanceAndTheHurryCost()
	{
		User user = LogIn();
		// The knight's 500 plus the mage's 400 give the expected team_power of 900.
		user.units[13] = new Character() { id = "mage", classID = 3, unitID = 13, displayPower = 400 };
		// Units are passed as 13, 11, yet the team is expected as knight, mage, so the order given
		// does not set the name order.
		manager.DoSideQuestStart(new UserSideQuest() { sideQuestID = 1 }, new List<int>() { 13, 11 });
		// A won quest reports success_chance 1. endTS lies 5400 s ahead, which sets the hurry
		// cost.
		manager.DoSideQuestEnd(new UserSideQuest() { sideQuestID = 1, units = new[] { 12, 13, 11 }, won = true, endTS = DBTimeHelper.GetCurrentDBTimestamp() + 5400 });

		JToken start = Payload("side_quest_start");
		Assert.Equal("knight, mage", (string)start["team"]);
		Assert.Equal(900f, (float)start["team_power"]);
		Assert.Equal(0.9f, (float)start["success_chance"], 5);
		Assert.Equal(4, (int)start["quest_length_hours"]);
		JToken end = Payload("side_quest_end");
		Assert.Equal("knight, archer, mage", (string)end["team"]);
		Assert.Equal(1f, (float)end["success_chance"]);
		Assert.True((bool)end["succeeded"]);
		// 5400 s left is two started hours at 10 crowns an hour.
		Assert.Equal(20, (long)end["hurry_cost"]);
	}

	[Fact]
	public void InstallSessionStartAndEndpointsAreTracked()
	{
		User user = LogIn();
		// The expected max_team_power of 1400 is the sum of the four highest of the five powers,
		// 500 + 400 + 300 + 200, leaving out 100. max_hero_level 12 comes from this unit, not from
		// the knight.
		user.units[13] = new Character() { displayPower = 400, level = 12 };
		user.units[14] = new Character() { displayPower = 200 };
		user.units[15] = new Character() { displayPower = 100 };
		// In the test run the platform attribute is "other", while architecture carries
		// Application.platform as text.
		manager.DoInstall();
		manager.DoSessionStart();
		// Arguments go in order: URL, bundles, game server, jsons, environment.
		manager.DoEndpoints("https://endpoint", "bundles", "game", "jsons", "staging");

		JToken install = Event("install")["attributes"];
		Assert.Equal("other", (string)install["platform"]);
		Assert.Equal(UnityEngine.Application.platform.ToString(), (string)install["architecture"]);
		JToken session = Event("session_start")["attributes"];
		Assert.Equal(1400, (int)session["max_team_power"]);
		Assert.Equal(500, (int)session["max_hero_power"]);
		Assert.Equal(12, (int)session["max_hero_level"]);
		Assert.Equal(4, (int)session["user_level"]);
		Assert.Equal(1, user.keys[906]);
		Assert.Equal("staging", (string)Payload("endpoints_used")["environment"]);
		Assert.Equal("game", (string)Payload("endpoints_used")["game_server"]);
	}

	[Fact]
	public void BattlesReportTheirModeLootHeroesAndChest()
	{
		User user = LogIn();
		// Units 12, 11 come out as "knight, archer", with the energy cost passed through as
		// energy_cost.
		manager.DoBattleStart(null, null, "pve", 7, new List<int>() { 12, 11 }, 6);
		JToken start = Payload("battle_start");
		Assert.Equal("knight, archer", (string)start["team"]);
		Assert.Equal("normal", (string)start["battle_context"]);
		Assert.Equal(6, (int)start["energy_cost"]);

		// A PvP win: 3 daily wins in league tier 2 open the second chest.
		user.pvpTrophies = 112;
		user.pvpDailyWins = 3;
		BrawlManager.Instance.brawl = new Brawl() { tier = 2 };
		BattleInitData.pvpID = 5;
		BattleInitData.pvpOpponentData = new BrawlUser() { userID = 42 };
		// Trophies at the start are 100 and the user now has 112, giving trophy_change 12.
		BattleInitData.playerTrophies = 100;
		// Only unit 11 is owned by the user, so the unowned unit 19 yields no battle_hero_used
		// event.
		BattleInitData.heroes = new[] { new Character() { classID = 1, unitID = 11 }, new Character() { classID = 9, unitID = 19 } };
		// The currency of type 2 is expected as loot_coins 30. loot_xp is the sum of the unit XP,
		// 50 + 20 = 70.
		BattleOverData.currencyGained = new List<currAddedObj>() { new currAddedObj() { currencyType = 1, amount = 2 }, new currAddedObj() { currencyType = 2, amount = 30 } };
		BattleOverData.unitExpGained = new Dictionary<int, int>() { { 11, 50 }, { 19, 20 } };
		// itemsAdded is empty here. The later battles pass no response at all.
		manager.DoBattleEnd(new ServerObj_Response() { itemsAdded = new Dictionary<int, int>() }, true, null);

		Assert.Equal(new[] { "battle_start", "battle", "battle_hero_used", "pvp_chest_opened" }, Names());
		JToken pvp = Payload("battle");
		Assert.Equal(4, (int)pvp["battle_result"]);
		Assert.Equal("pvp", (string)pvp["battle_type"]);
		Assert.Equal(42, (int)pvp["enemy_id"]);
		Assert.Equal(30, (int)pvp["loot_coins"]);
		Assert.Equal(70, (int)pvp["loot_xp"]);
		Assert.Equal(12, (int)pvp["trophy_change"]);
		Assert.Null(pvp["is_first_loss"]);
		Assert.Equal(1, user.keys[903]);
		Assert.Equal(1, user.keys[905]);
		JToken hero = Payload("battle_hero_used");
		Assert.Equal("knight", (string)hero["hero_id"]);
		Assert.Equal(50, (int)hero["hero_xp_gained"]);
		Assert.Equal(42, (int)hero["enemy_id"]);
		Assert.Equal(20, (int)Payload("pvp_chest_opened")["tokens_used"]);
		Assert.Equal(2, (int)Payload("pvp_chest_opened")["chest_tier"]);

		// A raid, then two PvE losses: only the first is the first loss, and quick loot uses no heroes.
		BattleInitData.pvpID = 0;
		BattleInitData.raidID = 3;
		BattleInitData.pvpOpponentData = new BrawlUser() { userID = 77 };
		manager.DoBattleEnd(null, true, "raid_event");
		Assert.Equal("raid", (string)Payload("battle")["battle_type"]);
		Assert.Equal(77, (int)Payload("battle")["enemy_id"]);
		BattleInitData.raidID = 0;
		// With neither a PvP nor a raid ID set, the battle is PvE, and its enemy_id is battleID 8.
		BattleInitData.battleID = 8;
		manager.DoBattleEnd(null, false, null);
		JToken firstLoss = Payload("battle");
		// The extra argument 7 becomes enemy_id for this quick-loot loss.
		manager.DoBattleEnd(null, false, "quick_loot", 7);
		JToken secondLoss = Payload("battle");

		Assert.Equal("pve", (string)firstLoss["battle_type"]);
		Assert.Equal(8, (int)firstLoss["enemy_id"]);
		Assert.True((bool)firstLoss["is_first_loss"]);
		Assert.Equal(7, (int)secondLoss["enemy_id"]);
		Assert.Null(secondLoss["is_first_loss"]);
		Assert.Equal(2, user.keys[902]);
		Assert.False(user.keys.ContainsKey(904));
		// One from the PvP battle, one from the raid and one from the first PvE loss. The
		// quick-loot battle adds none.
		Assert.Equal(3, Names().Count(x => x == "battle_hero_used"));
	}

	[Fact]
	public void PurchasesGoToTheClientAndFailuresAreQueued()
	{
		User user = LogIn();
		// A completed purchase goes straight to the Analytics client's sentEvents rather than the
		// queue. Only the failure below is queued.
		manager.PurchaseMade("Gem pack", "gems_1", 1, 4.99, "USD", "t-1", "gems", 4.99f);
		manager.PurchaseFailed("Gem pack", "gems_1", 1, 4.99, "USD", "t-2", "gems");

		Dictionary<string, object> payment = Analytics.Instance.sentEvents.First();
		Assert.Equal("purchase_item", payment["eventName"]);
		Assert.Equal("gems_1", payment["product_id"]);
		Assert.Equal(4.99f, payment["price_usd"]);
		Assert.Equal(5, user.keys[907]);
		JToken failed = Queued().Single()["payload"];
		// The category is store_tab_ followed by the last argument.
		Assert.Equal("store_tab_gems", (string)failed["item_category"]);
		Assert.Equal(4.99, (double)failed["price"]);
	}

	[Fact]
	public void ServerCallDelayAndFailureAreTracked()
	{
		manager.ServerCallDelay("getBrawl", 2.5f);
		// Arguments go in order: function name, time and error text.
		manager.ServerCallFailure("getBrawl", 30f, "timeout");

		Assert.Equal(2.5f, (float)Payload("server_call_delay")["time"]);
		Assert.Equal("getBrawl", (string)Payload("server_call_failure")["function"]);
		Assert.Equal("timeout", (string)Payload("server_call_failure")["error"]);
	}

	[Fact]
	public void LoadScreenIsTracked()
	{
		// The flag becomes is_first_time_load.
		manager.LoadScreen(4.5f, true);

		JToken payload = Payload("load_screen");
		Assert.Equal(4.5f, (float)payload["time"]);
		Assert.True((bool)payload["is_first_time_load"]);
	}
}
