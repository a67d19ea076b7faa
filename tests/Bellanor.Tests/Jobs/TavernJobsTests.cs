using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;
using static Bellanor.Tests.HeroJobsTests;

namespace Bellanor.Tests
{
	// Recruit a hero, send heroes on a quest, repair after a quest.
	public class TavernJobsTests
	{
		/// <summary>
		/// These are scene-tree paths that Click and Tap resolve. Renaming any object on a path
		/// breaks every step that uses it.
		/// </summary>
		const string Description = "WindowManager/stacksManager/fullscreenStack/stack/HeroDescriptionControl/";
		const string Npcs = "ViewManager/LayoutTavern/ViewTavern/WorldRoot/NPCsRoot/";
		const string Slot0 = "ViewManager/LayoutTavern/ViewTavernHud/contentPanel/TavernHudControl/QuestSlotsControl/content/QuestSlotControl0/button";
		const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
		const string Quest = Fullscreen + "QuestControl/";
		const string Popups = "WindowManager/stacksManager/popupStack/stack/";

		// the tavern's world spawns the heroes the tavern offers as recruits walking in; the player taps one and its
		// description opens with a recruit button priced from its data
		static void OpenRecruit(GameSession game, string uid)
		{
			GoToTavern(game);
			// Tapping waits until this recruit exists and CanClick() is true. The NPC object is
			// named by the hero uid, which Npcs + uid relies on.
			Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<HeroRecruitAI>().Any(r => r.hero.Uid == uid && r.CanClick()), 300), game.Tree());
			game.Tap(Npcs + uid);
			Assert.True(game.RunUntil(() => game.Tree().Contains("HeroDescriptionControl"), 60), game.Tree());
			// Two frames let the opened control run its Start, where its buttons are wired, before
			// any click.
			game.Frames(2);
		}

		// Tavern -> tap the recruit -> Recruit (RecruitHero): the hero is the player's, the gold is paid, on the
		// server and in the game, and the gold shown drops
		[Fact]
		public void RecruitsAHeroInTheTavern()
		{
			using (var game = GameSession.InShop())
			{
				// Gold is read before the purchase. The 1000 taken off below is minh's recruit
				// price.
				long gold = (long)game.user.Gold;
				OpenRecruit(game, "minh");
				Assert.Contains("titleText \"Recruit\"", game.Tree());

				game.Click(Description + "recruitButton");
				Customer minh = game.user.Customers.First(c => (string)c.Uid == "minh");
				// Both the unlock and the local gold must change before the server state is
				// checked.
				Assert.True(game.RunUntil(() => !minh.isLocked && (long)game.user.Gold == gold - 1000, 120), game.Tree());
				Assert.False(minh.isRecruitable);
				Assert.False((bool)ServerHero(game, "minh")["locked"]);
				Assert.Equal(gold - 1000, (long)game.server.User["gold"]);
				// "N0" adds group separators, as the HUD does, for example 4000 -> "4,000" under a
				// culture that uses commas.
				Assert.True(game.RunUntil(() => game.Tree().Contains("textGold \"" + (gold - 1000).ToString("N0") + "\""), 60), game.Tree());
			}
		}

		// Rule: with less gold than the recruit's price the recruit button cannot be pressed and nothing is sent
		[Fact]
		public void TooLittleGoldCannotRecruit()
		{
			// a starting user with 900 gold
			using (var game = GameSession.InShop(u => u["gold"] = 900L))
			{
				// This confirms the 900 override reached the game before the button's state means
				// anything.
				Assert.Equal(900L, (long)game.user.Gold);
				OpenRecruit(game, "minh");

				Assert.False(UnityEngine.Object.FindObjectOfType<HeroDescriptionControl>().recruitButton.interactable);
				// Click is expected to throw on a disabled button, so no request can go out from
				// it.
				Assert.ThrowsAny<System.Exception>(() => game.Click(Description + "recruitButton"));
				// If a request had been sent anyway, these 30 frames would let it land before the
				// unchanged state is checked.
				game.Frames(30);
				Assert.True(game.user.Customers.First(c => (string)c.Uid == "minh").isLocked);
				Assert.True((bool)ServerHero(game, "minh")["locked"]);
				Assert.Equal(900L, (long)game.server.User["gold"]);
			}
		}

		// tavern -> the free quest slot -> the quests it can start (an adventure card) -> the quest screen -> leader: a hero
		// -> go (StartQuest): the hero is away on the quest, on the server and in the game, and the list closes;
		// card: what the forest card shows; boss: what pressing the quest's boss toggle shows
		static void StartForestQuest(GameSession game, bool inTavern = false, string card = null, string boss = null)
		{
			if (!inTavern)
			{
				GoToTavern(game);
			}
			game.Click(Slot0);
			Assert.True(game.RunUntil(() => game.Tree().Contains("forestCard"), 60), game.Tree());
			// Choosing the "normal" filter must show "All" on the banner before the forest card is
			// picked.
			game.Click(Fullscreen + "TavernControl/CardsListHalfControl/contextPanel/TavernFiltersControl/toggleGroup/toggles/normal");
			Assert.True(game.RunUntil(() => game.Tree().Contains("bannerFilterText \"All\""), 60), game.Tree()); // the filter's name on the banner
			if (card != null) Assert.Contains("adventureProgressText \"" + card + "\"", game.Tree());
			game.Click(Fullscreen + "TavernControl/CardsListHalfControl/cardsPanel/TavernCardsControl/listView/Content/forestCard/selectionButton");
			Assert.True(game.RunUntil(() => game.Tree().Contains("QuestControl"), 60), game.Tree());
			game.Frames(2);
			if (boss != null)
			{
				game.Click(Quest + "questDetail/adventureBossButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains(boss), 60), game.Tree());
			}
			game.Click(Quest + "questersContent/QuestersControl/questersContent/QuesterControl/heroSelectionButton");
			Assert.True(game.RunUntil(() => game.Tree().Contains("theorCard"), 60), game.Tree());
			game.Click(Fullscreen + "HeroControl/CardsListShortControl/cardsPanel/HeroCardsControl/listView/Content/theorCard/selectionButton");
			// The quest screen must be back and the hero list gone before the go button is
			// pressed.
			Assert.True(game.RunUntil(() => game.Tree().Contains("QuestControl") && !game.Tree().Contains("HeroControl"), 60), game.Tree());
			game.Frames(2);
			game.Click(Quest + "actionButton");

			// The slot-0 quest object is taken before go and then watched until it holds forest
			// with theor.
			Quest quest = game.user.Quests[0];
			Assert.True(game.RunUntil(() => (string)quest.Uid == "forest" && quest.Party.Contains("theor"), 120), string.Join("\n", game.Tree()));
			Assert.Equal("forest", (string)((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First()["uid"]);
			Assert.True(game.RunUntil(() => !game.Tree().Contains("TavernControl") && !game.Tree().Contains("QuestControl"), 60), game.Tree());
		}

		// the result's Continue, then its heal all (its price asks, a second press heals) until the hero is ready, then Continue
		static void HealAllAndContinue(GameSession game, Customer hero)
		{
			game.Click(Fullscreen + "QuestResultControl/continueButton");
			Assert.True(game.RunUntil(() => game.Tree().Contains("healAllButton [button]"), 600), game.Tree());
			// The first press only shows the price. The second press, two frames later, pays and
			// heals.
			game.Click(Fullscreen + "QuestResultControl/healAllButton");
			game.Frames(2);
			game.Click(Fullscreen + "QuestResultControl/healAllButton");
			Assert.True(game.RunUntil(() => hero.IsReady, 120), game.Tree());
			game.Click(Fullscreen + "QuestResultControl/continueButton");
		}

		// the running slot: speed up for gems (FinishQuest); the finished slot: collect (CompleteQuest): its result shows
		static void SpeedUpAndCollect(GameSession game)
		{
			SpeedUp(game);
			game.Click(Slot0);
			Assert.True(game.RunUntil(() => game.Tree().Contains("titleText \"Quest success\""), 120), game.Tree());
			game.Frames(2);
		}

		static void SpeedUp(GameSession game)
		{
			Quest quest = game.user.Quests[0];
			game.Click(Slot0);
			Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Speed up quest\""), 60), game.Tree());
			game.Click(Fullscreen + "AlertPopupControl/gemsButton");
			game.Frames(2); // the confirmation shows (its buttons are wired at its Start)
			game.Click(Fullscreen + "AlertPopupControl/gemsConfirm/confirmButton");
			// "done" means the quest is finished but not yet collected. The slot then leads to the
			// result.
			Assert.True(game.RunUntil(() => (string)quest.State == "done", 120), game.Tree());
		}

		// Start the forest adventure with a hero, speed it up with gems (FinishQuest), collect it (CompleteQuest): the hero
		// brings elvenwood (the adventure's 1-2); collect: the extra roll is drawn and, the hero resting, heal all is offered:
		// pressed and confirmed (ResetAllHeroesCooldown); continue (AcknowledgeQuest): the elvenwood and the quest's xp are
		// the player's, the slot is free, and a second quest starts from it with the same hero
		[Fact]
		public void SendsAHeroOnAQuestAndCollectsIt()
		{
			using (var game = GameSession.InShop())
			{
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				// These are snapshots from before the quest, so only what this quest adds gets
				// compared.
				long xp = (long)theor.Xp, level = (long)theor.Level, gems = (long)game.user.Gems;
				long wood = game.user.FindInventoryItemByUid("elvenwood").TotalQuantity();
				StartForestQuest(game);
				Quest quest = game.user.Quests[0];

				SpeedUpAndCollect(game);
				Assert.True((long)game.server.User["gems"] < gems);
				Assert.Contains("QuesterResultControl", game.Tree());
				QuestReward loot = quest.Status[0].loot[0];
				Assert.Equal("elvenwood", loot.rewardUid);
				Assert.InRange(loot.amount, 1L, 2L);
				// The second loot entry counts only when its extra roll was selected. For example,
				// 2 plus an unselected roll gives found = 2.
				long found = loot.amount + (quest.Status[0].loot[1].selected ? quest.Status[0].loot[1].amount : 0L);

				HealAllAndContinue(game, theor);
				// An empty Uid means the slot is free again after acknowledgement.
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty((string)quest.Uid) && !game.Tree().Contains("QuestResultControl"), 300), game.Tree());
				// Either a higher level or more xp passes, so a level-up that lowers Xp still
				// counts.
				Assert.True(game.RunUntil(() => (long)theor.Level > level || (long)theor.Xp > xp, 120), "no quest xp: " + (long)theor.Xp);
				Assert.Equal((long)theor.Xp, (long)ServerHero(game, "theor")["xp"]);
				Assert.True(game.RunUntil(() => game.user.FindInventoryItemByUid("elvenwood").TotalQuantity() == wood + found, 120), "elvenwood " + game.user.FindInventoryItemByUid("elvenwood").TotalQuantity());
				Assert.True(game.RunUntil(() => (long)game.user.Gems == (long)game.server.User["gems"], 120), "gems " + (long)game.user.Gems);

				game.Frames(30);
				// A null state is required before the same slot can start a second quest.
				Assert.Null(quest.State.value);
				// The session is still in the tavern, so GoToTavern is skipped.
				StartForestQuest(game, true);
			}
		}

		// The forest one clear short of its first boss: its boss toggle warns and an exploration goes; won (a clear),
		// the card shows the boss ready, the toggle is taken and the fight goes (isBoss); won, the forest's boss is 1
		[Fact]
		public void AWonAdventureReadiesItsBossAndTheBossWonRaisesIt()
		{
			using (var game = GameSession.InShop())
			{
				AdventureStatus forest = game.user.FindAdventureStatusByUid("forest");
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				// With no clear yet, the boss toggle shows the warning and the quest goes out as
				// an exploration.
				StartForestQuest(game, false, null, "line1 \"Warning boss unavailable\"");
				Assert.False((bool)game.user.Quests[0].IsBoss);
				SpeedUpAndCollect(game);
				// One won exploration gives one clear, which readies the boss.
				Assert.Equal(1L, (long)forest.clears);
				HealAllAndContinue(game, theor);
				Assert.True(game.RunUntil(() => !game.Tree().Contains("QuestResultControl"), 300), game.Tree());

				// The forest card and the toggle's button both now read "Quest preparation fight",
				// and pressing the toggle makes this a boss quest.
				StartForestQuest(game, true, "Quest preparation fight", "buttonText \"Quest preparation fight\"");
				Assert.True((bool)((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First()["boss"]);
				SpeedUp(game);
				game.Click(Slot0);
				Assert.True(game.RunUntil(() => game.Tree().Contains("titleText \"Quest success boss\""), 120), game.Tree());
				Assert.Equal(1L, (long)forest.boss);
				// Winning the boss raises boss to 1 and resets clears to 0.
				Assert.Equal(0L, (long)forest.clears);
			}
		}

		// A story quest: Theor, whose next story quest is theor03, walks into the tavern; the player taps him, the quest
		// screen shows his story quest; go (StartQuest), speed up, collect: his story advances and, the party resting, the
		// result offers heal all: pressed and confirmed (ResetAllHeroesCooldown), Theor is ready again for gems; continue.
		// (too few gems for its confirm button, ButtonControllerCurrencyConfirm: CraftingJobsTests.RefillNeedsTheGemsItCostsAndCanBeCancelled)
		[Fact]
		public void RunsAStoryQuestAndHealsAll()
		{
			using (var game = GameSession.InShop())
			{
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				GoToTavern(game);
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<HeroQuestAI>().Any(h => h.hero == theor && h.CanClick()), 300), game.Tree());
				// Quest heroes are tapped through the path of the object found, not through a
				// fixed path.
				game.Tap(GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<HeroQuestAI>().First(h => h.hero == theor)));
				Assert.True(game.RunUntil(() => game.Tree().Contains("storyQuestTitle \"The lost axe\""), 60), game.Tree());
				game.Frames(2);
				game.Click(Quest + "actionButton");
				Quest quest = game.user.Quests[0];
				Assert.True(game.RunUntil(() => (string)quest.Uid == "theor03" && (string)quest.Type == "story" && !game.Tree().Contains("QuestControl"), 120), game.Tree());

				SpeedUpAndCollect(game);
				Assert.Equal(3L, (long)theor.Story);
				Assert.Equal(3L, (long)ServerHero(game, "theor")["story"]);
				Assert.False(theor.IsReady);

				// heal all: pressed, then pressed again to confirm the gems it shows
				Assert.True(game.RunUntil(() => game.Tree().Contains("healAllButton [button]"), 120), game.Tree());
				// The cost is read before healing so the exact gems taken can be checked.
				long gems = (long)game.server.User["gems"], cost = theor.healDiscountedGemCost;
				// A false result means the cancel button is absent, so the price has not been
				// asked yet.
				Assert.False(Player.Host.Click(Fullscreen + "QuestResultControl/healAllButton/cancelButton")); // shown once asked
				game.Click(Fullscreen + "QuestResultControl/healAllButton");
				game.Frames(2);
				game.Click(Fullscreen + "QuestResultControl/healAllButton");
				Assert.True(game.RunUntil(() => theor.IsReady, 120), game.Tree());
				Assert.Equal(0L, (long)ServerHero(game, "theor")["questAt"]);
				Assert.Equal(gems - cost, (long)game.server.User["gems"]);

				// continue (AcknowledgeQuest): the slot is free; the PvP power his third story quest unlocks is shown
				game.Click(Fullscreen + "QuestResultControl/continueButton");
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty((string)quest.Uid) && !game.Tree().Contains("QuestResultControl"), 300), game.Tree());
				Assert.True(game.RunUntil(() => game.Tree().Contains("skill \"Strike II\""), 60), game.Tree());
				Assert.Equal(3L, (long)theor.Story);
			}
		}

		// tavern -> heroes -> hold Theor's card (its detail) -> weapon slot -> the inventory -> a short sword (EquipHero) -> back
		static void EquipTheorWithAShortSword(GameSession game)
		{
			GoToTavern(game);
			OpenHeroes(game);
			HoldTheorCard(game);
			// EquipButtonwp is the empty weapon slot's button. Once an item is equipped, the
			// button is named Equip plus the item's uid.
			game.Click(Fullscreen + "DetailHeroControl/equipmentsContent/DetailHeroEquipmentControl0/EquipButtonwp");
			Assert.True(game.RunUntil(() => game.Tree().Contains("shortswordCard"), 60), game.Tree());
			game.Frames(2);
			game.Click(Fullscreen + "InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/shortswordCard/selectionButton");
			Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
			Assert.True(game.RunUntil(() => (string)theor.Weapon.uid == "shortsword", 120), game.Tree());
			game.Click(Fullscreen + "DetailHeroControl/exitButton");
			Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailHeroControl") && game.Tree().Contains("CardsListShortExitButton"), 60), game.Tree());
			game.Frames(2);
			game.Click(Fullscreen + "HeroControl/CardsListShortControl/CardsListShortExitButton");
			Assert.True(game.RunUntil(() => !game.Tree().Contains("HeroControl"), 60), game.Tree());
		}

		// A hero's weapon breaks on a quest; collecting it offers the repair (RepairControl): the broken weapon is
		// picked and repaired for gems (RepairItems): it is whole again, on the server and in the game
		[Fact]
		public void RepairsEquipmentBrokenOnAQuest()
		{
			using (var game = GameSession.InShop())
			{
				EquipTheorWithAShortSword(game);
				StartForestQuest(game, true);
				SpeedUpAndCollect(game);
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				// The test relies on the short sword breaking on this quest.
				Assert.True(theor.Weapon.broken);
				Assert.True((bool)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["b"]);
				Assert.Contains("brokenAmountText \"1\"", game.Tree());

				// collect the adventure's loot (its extra roll drawn), then continue
				game.Click(Fullscreen + "QuestResultControl/continueButton");
				// The special-loot screen has to show with its continue button active before it
				// can be pressed.
				Assert.True(game.RunUntil(() => game.Tree().Contains("titleText \"Quest special loot\"") && game.Tree().Contains("continueButton [button]"), 600), game.Tree());
				game.Frames(2);
				game.Click(Fullscreen + "QuestResultControl/continueButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("RepairDetailControl"), 60), game.Tree());
				game.Frames(2);
				// Accepting the popup opens the repair list.
				game.Click(Popups + "AlertPopupControl/positiveButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("RepairControl"), 120), game.Tree());
				game.Frames(2);
				long gems = (long)game.server.User["gems"];
				game.Click(Fullscreen + "RepairControl/CardsListHalfControl/cardsPanel/RepairCardsControl/listView/Content/shortswordCard/selectionButton");
				game.Frames(2);
				game.Click(Fullscreen + "RepairControl/CardsListHalfControl/contextButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("body \"Repair selected\""), 60), game.Tree());
				game.Frames(2);
				game.Click(Popups + "AlertPopupControl/gemsButton");
				game.Frames(2);
				game.Click(Popups + "AlertPopupControl/gemsConfirm/confirmButton");

				Assert.True(game.RunUntil(() => !theor.Weapon.broken, 120), game.Tree());
				Assert.False((bool)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["b"]);
				Assert.Equal("shortsword", (string)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["u"]);
				// Repairing the one short sword costs exactly 1 gem.
				Assert.Equal(gems - 1, (long)game.server.User["gems"]);
				Assert.True(game.RunUntil(() => !game.Tree().Contains("RepairControl") && !game.Tree().Contains("QuestResultControl"), 120), game.Tree());
				Assert.True(string.IsNullOrEmpty((string)game.user.Quests[0].Uid));

				// Back from the quest the hero rests; its detail heals it for gems (ResetHeroCooldown), pressed twice to confirm
				Assert.False(theor.IsReady);
				OpenHeroes(game);
				HoldTheorCard(game);
				Assert.True(game.RunUntil(() => game.Tree().Contains("healButton [button]"), 60), game.Tree());
				gems = (long)game.server.User["gems"];
				game.Frames(2);
				game.Click(Fullscreen + "DetailHeroControl/healButton");
				game.Frames(2);
				game.Click(Fullscreen + "DetailHeroControl/confirmHeal");
				Assert.True(game.RunUntil(() => (bool)theor.IsReady, 120), game.Tree());
				Assert.Equal(0L, (long)ServerHero(game, "theor")["questAt"]);
				// Only a drop in gems is checked here; the heal price is not pinned.
				Assert.True((long)game.server.User["gems"] < gems);
			}
		}

		// A weapon broken on a quest (the quest done, not yet collected): the hero's detail, the broken weapon's slot
		// -> repair for gems (RepairItem): whole again, on the server and in the game
		[Fact]
		public void RepairsABrokenWeaponFromTheHeroDetail()
		{
			using (var game = GameSession.InShop())
			{
				EquipTheorWithAShortSword(game);
				StartForestQuest(game, true);
				SpeedUp(game);
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				// The quest is sped up but not collected, so the break is visible before any
				// result screen.
				Assert.True(game.RunUntil(() => (bool)theor.Weapon.broken, 60));

				OpenHeroes(game);
				HoldTheorCard(game);
				// the slot shows the broken sword: its button is named after what it holds
				game.Click(Fullscreen + "DetailHeroControl/equipmentsContent/DetailHeroEquipmentControl0/Equipshortsword");
				Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Broken items top\""), 60), game.Tree());
				long gems = (long)game.server.User["gems"];
				game.Frames(2);
				game.Click(Popups + "RepairButton/gemsButton");
				game.Frames(2);
				game.Click(Popups + "RepairButton/gemsConfirm/confirmButton");

				Assert.True(game.RunUntil(() => !(bool)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["b"], 120), game.Tree());
				Assert.Equal(gems - 1, (long)game.server.User["gems"]);
				Assert.Equal("shortsword", (string)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["u"]);
				Assert.False((bool)theor.Weapon.broken);
				Assert.Equal("shortsword", (string)theor.Weapon.uid);
			}
		}

		// Rule: a quest cannot start without a hero (the go button is off): nothing is sent
		[Fact]
		public void AQuestNeedsAFreeHero()
		{
			using (var game = GameSession.InShop())
			{
				GoToTavern(game);
				game.Click(Slot0);
				Assert.True(game.RunUntil(() => game.Tree().Contains("forestCard"), 60), game.Tree());
				game.Click(Fullscreen + "TavernControl/CardsListHalfControl/cardsPanel/TavernCardsControl/listView/Content/forestCard/selectionButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("QuestControl"), 60), game.Tree());
				game.Frames(2);
				Assert.Contains("actionButton [button, disabled]", game.Tree());
				Assert.ThrowsAny<System.Exception>(() => game.Click(Quest + "actionButton"));
				game.Frames(10);
				// The first server quest slot stays empty, which shows no StartQuest was applied.
				Assert.True(string.IsNullOrEmpty((string)((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First()["uid"]));
			}
		}

		// The quest list's banner offers its slot's premium upgrade (PremiumSlot_quests): pay and confirm
		// (UnlockPremiumSlot): the slot is premium on the server and in the game, and the banner's button goes
		[Fact]
		public void MakesAQuestSlotPremiumFromTheQuestList()
		{
			using (var game = GameSession.InShop())
			{
				const string Banner = Fullscreen + "TavernControl/TavernBannerControl/upgradeButton";
				// Unity names an instantiated prefab with a "(Clone)" suffix, so the path needs
				// it.
				const string Pay = Popups + "PremiumSlotsPopupControl(Clone)/payButton";
				GoToTavern(game);
				game.Click(Slot0);
				Assert.True(game.RunUntil(() => game.Tree().Contains("forestCard"), 60), game.Tree());
				game.Click(Banner);
				game.Frames(5);
				Assert.False(Player.Host.Click(Pay + "/cancelButton")); // shown once asked
				game.Click(Pay);
				// As with heal all, the first press on pay asks and the second press pays.
				game.Frames(3);
				game.Click(Pay);
				Assert.True(game.RunUntil(() => (bool)((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First()["premium"], 120), game.Tree());
				game.Frames(10);
				Assert.True((bool)game.user.Quests[0].Premium.value);
				// A premium slot no longer offers the upgrade, so its button is inactive.
				Assert.False(UnityEngine.Object.FindObjectOfType<TavernBannerControl>().upgradeButton.gameObject.activeInHierarchy);
			}
		}
	}
}
