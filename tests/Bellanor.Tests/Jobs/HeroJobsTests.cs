using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
	// Heroes, quests, repairs, PvP, from the shop through the tavern.
	public class HeroJobsTests
	{
		const string TavernButton = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton";
		/// <summary>
		/// Each path that ends in "/" is a prefix and gets a child name appended.
		/// </summary>
		const string Navigation = "ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/";
		const string Detail = "WindowManager/stacksManager/fullscreenStack/stack/DetailHeroControl/";
		const string Popups = "WindowManager/stacksManager/popupStack/stack/";
		const string PvPHud = "ViewManager/LayoutPvP/ViewPvPHud/hudPanel/PvPHudControl/";

		internal static void GoToTavern(GameSession game)
		{
			// the player looks at the shop until the start's own popups are through (StartUpManager): until then the game
			// keeps gem changes and the season's end for that sequence instead of applying and showing them
			Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 300), game.Tree());
			game.Click(TavernButton);
			// The click into the tavern only counts once the tavern state is entered and the views
			// have stopped moving.
			Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
		}

		internal static void OpenHeroes(GameSession game)
		{
			game.Click(Navigation + "buttonsLayout/heroes");
			Assert.True(game.RunUntil(() => game.Tree().Contains("theorCard"), 120), game.Tree());
		}

		internal static Dictionary<string, object> ServerHero(GameSession game, string uid)
		{
			// First throws if no hero has this uid, which fails the test at that point.
			return ((List<object>)game.server.User["customers"]).Cast<Dictionary<string, object>>().First(h => (string)h["uid"] == uid);
		}

		// Entry: shop -> tavern -> heroes: the owned heroes are listed as cards; the hero the tavern offers for
		// recruiting is held as recruitable (locked, offered by the modifier) and is not in the owned list.
		[Fact]
		public void TavernHeroesListsOwnedHeroesAndHoldsTheRecruit()
		{
			using (var game = GameSession.InShop())
			{
				GoToTavern(game);
				OpenHeroes(game);
				string tree = game.Tree();
				Assert.Contains("heroName \"Theor", tree);
				Assert.DoesNotContain("minhCard", tree);

				Customer minh = game.user.Customers.First(c => (string)c.Uid == "minh");
				Assert.True(minh.isRecruitable);
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				Assert.False(theor.isLocked);
				Assert.False(theor.isRecruitable);
			}
		}

		// A piece of furniture left selected in the shop is unselected on the way to the tavern, so the
		// tavern's first window is built whole: its hero list shows the cards at the first press.
		[Fact]
		public void FurnitureSelectedInTheShopLeavesTheTavernHeroListWhole()
		{
			using (var game = GameSession.InShop())
			{
				Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 300), game.Tree());
				// Tapping the plant selects it, and the options control appears before the shop is
				// left.
				game.Tap("ViewManager/LayoutWorkshop/ViewShop/WorldRoot/ModulesRoot/plant01root/plant01");
				Assert.True(game.RunUntil(() => game.Tree().Contains("ModuleOptionsControl"), 60), game.Tree());
				GoToTavern(game);
				OpenHeroes(game);
			}
		}

		// A hero's detail, PvP powers tab, pick the first PvP power (PvpSetHeroPower): the server and the game hold it.
		[Fact]
		public void HeroDetailPicksAPvpPower()
		{
			using (var game = GameSession.InShop())
			{
				GoToTavern(game);
				OpenHeroes(game);
				// A starting Theor has PvP power 2, and picking control 1 should bring it to 1.
				Assert.Equal(2L, (long)ServerHero(game, "theor")["pvpPwr"]);

				HoldTheorCard(game);
				Assert.Contains("heroName \"Theor\"", game.Tree());

				game.Click(Detail + "pvpPowersButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("DetailHeroPvpSkillControl1"), 60), game.Tree());
				game.Frames(2);
				// the third power is locked (story 2): it names the story quest that unlocks it (theor03)
				Assert.Contains("unlockLevel \"Complete character mission III\"", game.Tree());
				game.Click(Detail + "pvpPowersList/Content/DetailHeroPvpSkillControl1/selectionButton");

				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				Assert.True(game.RunUntil(() => (long)theor.PvpPower == 1, 120), "the PvP power was not set: server " + ServerHero(game, "theor")["pvpPwr"] + " game " + (long)theor.PvpPower + " story " + (long)theor.Story);
				Assert.Equal(1L, (long)ServerHero(game, "theor")["pvpPwr"]);
			}
		}

		// Tavern -> PvP arena -> ranked match (PvpFindTarget) -> start the fight (PvpAttackTarget): the honour
		// (elo) the server gives is held by the game and shown on the hud.
		[Fact]
		public void PvpBattleFindsAnOpponentAndFights()
		{
			using (var game = GameSession.InShop())
			{
				GoToTavern(game);
				// Honour before the fight, used below to tell a win from a loss.
				long elo = (long)game.user.PvPElo;

				game.Click(Navigation + "pvp");
				Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StatePvP>() && Game.instance.views.IsIdle(), 300), game.Tree());
				game.Frames(2);
				// the ground places five attackers and five defenders; the team's first hero stands on the first attacker spot
				PvPHero[] spots = UnityEngine.Object.FindObjectsOfType<PvPHero>();
				// The ground holds five attacker spots and five defender spots.
				Assert.Equal(10, spots.Length);
				Assert.Contains(spots, h => h.heroType == PvPHero.HeroType.Attacker && h.index == 0 && h.hero != null && (string)h.hero.Uid == "theor");

				// The search count is read before the click, so the wait below needs exactly one
				// new search.
				long searches = (long)game.server.User["pvpSrch"];
				game.Click(PvPHud + "rankedFreeMatchButton");
				Assert.True(game.RunUntil(() => (long)game.server.User["pvpSrch"] == searches + 1 && game.user.PvPTarget != null, 120), game.Tree());

				game.Frames(90); // the opponent is shown (DisplayOpponent) before the fight can start
				game.Click(PvPHud + "startFightButton");
				long serverElo = 0;
				// serverElo is set inside the wait, so it holds the server's honour once that
				// differs from the start and the game agrees with it. The wait ends only on a
				// change of honour, and the title check below reads a rise as victory and a fall
				// as defeat.
				Assert.True(game.RunUntil(() => (serverElo = (long)game.server.User["pvpElo"]) != elo && (long)game.user.PvPElo == serverElo, 300), game.Tree());
				// the fight plays from the battle log (the ground's Fight mode) to the result popup: victory or defeat
				PvPGround ground = UnityEngine.Object.FindObjectOfType<PvPGround>();
				Assert.True(game.RunUntil(() => ground.mode == PvPGround.Mode.Fight, 60), game.Tree());
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvPResultPopupControl"), 3000), game.Tree());
				Assert.Contains("title \"" + Game.instance.text.GetText(serverElo > elo ? "pvp_victory" : "pvp_defeat") + "\"", game.Tree());
				// Any quoted tree text that contains a lowercase key in square brackets fails the
				// test.
				Assert.DoesNotMatch("\"[^\"\\n]*\\[[a-z][a-z0-9_]*\\][^\"\\n]*\"", game.Tree()); // the league, rounds and skip show texts, no key in brackets
				game.Frames(2);
				game.Click(Popups + "PvPResultPopupControl/continueButton");
				// Continuing closes the popup and puts the ground back in Idle mode.
				Assert.True(game.RunUntil(() => !game.Tree().Contains("PvPResultPopupControl") && ground.mode == PvPGround.Mode.Idle, 300), game.Tree());
				// The hud's trophy count shows the server's new honour.
				Assert.True(game.RunUntil(() => game.Tree().Contains("trophiesAmount \"" + serverElo + "\""), 120), game.Tree());
			}
		}

		static void GoToPvP(GameSession game)
		{
			GoToTavern(game);
			game.Click(Navigation + "pvp");
			Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StatePvP>() && Game.instance.views.IsIdle(), 300), game.Tree());
			game.Frames(2);
		}

		// A season of the world has ended (its end has passed) for a player of 1500 honour: the server sends its end
		// (PvpSeasonEndEvent): shown (PvpHonorChangedControl) with the honour back at the season's reset (1000), the new
		// season held; then the arena's league -> the ranks (honour held) -> the season (GetPvPRanks: the top players listed)
		[Fact]
		public void PvpSeasonShowsRanksAndItsEnd()
		{
			// One second in the past, so the season's end has already passed when the session
			// starts and the server sends it.
			long ended = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000L;
			using (var game = GameSession.InShop(u => u["pvpElo"] = 1500L,
				w => w["pvpSeason"] = new Dictionary<string, object> { { "season", 1L }, { "end", ended } }))
			{
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvpHonorChangedControl"), 600), game.Tree());
				// Honour is reset from 1500 to the season's 1000.
				Assert.Contains("amountText \"1000\"", game.Tree());
				Assert.Equal(1000L, (long)game.user.PvPElo);
				// The ended season 1 is replaced by season 2 in both the game and the server.
				Assert.Equal(2L, (long)game.user.PvPSeason);
				Assert.Equal(2L, (long)game.server.User["pvpSeason"]);
				game.Frames(2);
				game.Click(Popups + "PvpHonorChangedControl/continueButton");
				Assert.True(game.RunUntil(() => !game.Tree().Contains("PvpHonorChangedControl"), 60), game.Tree());

				GoToPvP(game);
				game.Click(PvPHud + "leagueImageButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("playerHonor \"1000\""), 60), game.Tree());
				// the streak rewards of the honour level's coins (1 to 3 wins), and the ranks listed by tiers of 8
				Assert.Contains("reward3 \"4\"", game.Tree());
				Assert.Contains("tierRequiredElo \"1800+\"", game.Tree());

				game.Click(Popups + "PvPRankingsControl/infoButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvpSeasonRankingControl"), 120), game.Tree());
				Assert.Contains("rank \"1.\"", game.Tree());
			}
		}

		// Set the team: a tapped attacker leaves its spot, a second tap picks a hero for it (Mila, who leaves hers);
		// her spot gets Garreth: the team is whole again and is sent (PvpSetTeam)
		[Fact]
		public void PvpSetsTheTeam()
		{
			using (var game = GameSession.InShop())
			{
				const string Attackers = "ViewManager/LayoutPvP/ViewPvP/ground/attackers/";
				const string Cards = "WindowManager/stacksManager/fullscreenStack/stack/HeroControl/CardsListShortControl/cardsPanel/HeroCardsControl/listView/Content/";
				GoToPvP(game);
				// Each spot takes two taps, as the comment above describes. The card then picked
				// moves that hero onto the tapped spot.
				foreach (var (spot, card) in new[] { ("attacker2", "PvPmilaCard"), ("attacker4", "PvPgarrethCard") })
				{
					game.Tap(Attackers + spot + "/PvPHero(Clone)/heroCollider");
					game.Frames(5);
					game.Tap(Attackers + spot + "/PvPHero(Clone)/heroCollider");
					Assert.True(game.RunUntil(() => game.Tree().Contains(card), 60), game.Tree());
					game.Click(Cards + card + "/selectionButton");
					game.Frames(10);
				}
				// The server's team is the ordered list of the five heroes' uids, and the wait
				// needs exactly this order.
				Assert.True(game.RunUntil(() => string.Join(",", ((List<object>)game.server.User["pvpTeam"]).Cast<Dictionary<string, object>>().Select(m => (string)m["uid"])) == "theor,mila,melina,garreth,palash", 120), game.Tree());
				Assert.Equal("mila", (string)game.user.PvPTeam[1].hero.Uid);
			}
		}

		// On the run's last life (a starting user whose heroes are all of level 1: every duel is lost; Minh, recruited,
		// on the team's last spot with the PvP power he starts with), a ranked fight is lost and plays through to its result:
		// the server takes the life (PvpAttackTarget); out of free runs the arena offers a run for gems: confirm
		// (PvpPurchaseRun): the gems of the honour level's run cost are paid, the lives are back, and the search starts
		[Fact]
		public void PvpBuysAnExtraRunForGems()
		{
			using (var game = GameSession.InShop(u =>
			{
				// One life left, so a single lost fight ends the run.
				u["pvpLives"] = 1L;
				// Level 1 on every hero makes every duel lost, and clearing the lock lets Minh be
				// placed on the team.
				foreach (Dictionary<string, object> h in (List<object>)u["customers"]) { h["level"] = 1L; h["locked"] = false; }
				((Dictionary<string, object>)((List<object>)u["pvpTeam"])[4])["uid"] = "minh";
			}))
			{
				GoToPvP(game);
				Assert.DoesNotContain("speedHold", game.Tree()); // shown in a fight only
				game.Click(PvPHud + "rankedFreeMatchButton");
				// A starting user has made no search yet, so the first search leaves the counter
				// at 1.
				Assert.True(game.RunUntil(() => (long)game.server.User["pvpSrch"] == 1, 120), game.Tree());
				game.Frames(90); // the opponent is shown (DisplayOpponent) before the fight can start
				game.Click(PvPHud + "startFightButton");
				// the lost fight plays from the battle log (the ground's Fight mode) through to its result popup
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<PvPGround>().mode == PvPGround.Mode.Fight, 300), game.Tree());
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvPResultPopupControl"), 3000), game.Tree());
				Assert.Contains("title \"" + Game.instance.text.GetText("pvp_defeat") + "\"", game.Tree());
				Assert.Equal(0L, (long)game.server.User["pvpLives"]);
				Assert.Equal(0L, (long)game.user.PvPLives);
				game.Frames(2);
				game.Click(Popups + "PvPResultPopupControl/continueButton");
				// the run is over: its coins are shown (none won): collect
				Assert.True(game.RunUntil(() => game.Tree().Contains("topText \"Pvp coins reward\""), 300), game.Tree());
				game.Frames(2);
				game.Click(Popups + "EventPopupControl/positiveButton1");
				// the honour lost is shown (PvpHonorChangedControl): continue
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvpHonorChangedControl"), 300), game.Tree());
				game.Frames(2);
				game.Click(Popups + "PvpHonorChangedControl/continueButton");
				Assert.True(game.RunUntil(() => !game.Tree().Contains("PvpHonorChangedControl"), 60), game.Tree());
				game.Frames(2);
				// Both values are read after the popups close and before the purchase, so the
				// checks below measure only what the purchase changes.
				long gems = (long)game.user.Gems, searches = (long)game.server.User["pvpSrch"];

				Assert.Contains("rankedMatchButton [button]", game.Tree());
				Assert.DoesNotContain("rankedFreeMatchButton [button]", game.Tree());
				Assert.DoesNotMatch("speedButton|loss[123]", game.Tree()); // the fight's speed and the run's loss markers: hidden
				Assert.DoesNotContain("confirmControl", game.Tree());
				// the confirmation asks in the arena: the click catcher around it cancels it, nothing bought
				game.Click(PvPHud + "rankedMatchButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("confirmControl"), 30), game.Tree());
				game.Frames(2);
				// The exit button cancels the offer, so the run counter stays at 0.
				game.Click(PvPHud + "confirmControl/exitButton");
				game.Frames(30);
				Assert.DoesNotContain("confirmControl", game.Tree());
				Assert.Equal(0L, (long)game.server.User["pvpRuns"]);
				game.Click(PvPHud + "rankedMatchButton");
				game.Frames(2);
				game.Click(PvPHud + "confirmControl/confirmButton");

				// The purchase counts one run and restores 3 lives.
				Assert.True(game.RunUntil(() => (long)game.server.User["pvpRuns"] == 1 && (long)game.user.PvPLives == 3, 120), game.Tree());
				// The extra run costs 5 gems at this honour level, and the server takes them at
				// once. The game's own gem count follows, in the wait below.
				Assert.Equal(gems - 5, (long)game.server.User["gems"]);
				Assert.True(game.RunUntil(() => (long)game.user.Gems == gems - 5 && (long)game.server.User["pvpSrch"] == searches + 1, 120), "gems " + (long)game.user.Gems);
				// confirmed once: the confirmation is hidden, no second run bought
				Assert.False(Player.Host.Click(PvPHud + "confirmControl/confirmButton"));
				game.Frames(30);
				Assert.Equal(1L, (long)game.server.User["pvpRuns"]);
			}
		}

		// A ranked win (Theor, Garreth and Melina of level 6 win their duels) that is the bag's fifth (pvpBag 4): the
		// league reward shows the bag's wins full (5 / 5), then the bag of the honour level (the wooden chest) is given,
		// collected into the inventory, and the arena's prize counter starts again towards the next bag (0/10)
		[Fact]
		public void PvpRankedWinsFillTheArenasBag()
		{
			using (var game = GameSession.InShop(u =>
			{
				// With 4 wins already in the bag, this win is the fifth and fills it.
				u["pvpBag"] = 4L;
				// Only these three heroes are raised to level 6.
				foreach (Dictionary<string, object> h in (List<object>)u["customers"]) if (new[] { "theor", "garreth", "melina" }.Contains((string)h["uid"])) h["level"] = 6L;
			}))
			{
				// The chest count is read before the fight, so the bag's chest shows up as exactly
				// one more.
				long chests = (long)game.user.FindInventoryItemByUid("chest_wood").Q;
				GoToPvP(game);
				game.Click(PvPHud + "rankedFreeMatchButton");
				Assert.True(game.RunUntil(() => (long)game.server.User["pvpSrch"] == 1, 120), game.Tree());
				game.Frames(90); // the opponent is shown (DisplayOpponent) before the fight can start
				game.Click(PvPHud + "startFightButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvPResultPopupControl"), 3000), game.Tree());
				Assert.Contains("title \"" + Game.instance.text.GetText("pvp_victory") + "\"", game.Tree());
				game.Frames(2);
				game.Click(Popups + "PvPResultPopupControl/continueButton");
				Assert.True(game.RunUntil(() => game.Tree().Contains("progressText \"5 <#B0B0B0>/ 5\""), 300), game.Tree());
				game.Frames(2);
				game.Click(Popups + "EventPopupControl/positiveButton1");
				Assert.True(game.RunUntil(() => game.Tree().Contains("middleDescription \"Wooden chest\""), 300), game.Tree());
				game.Frames(2);
				game.Click(Popups + "EventPopupControl/positiveButton1");
				Assert.True(game.RunUntil(() => game.Tree().Contains("PvpHonorChangedControl"), 300), game.Tree());
				Assert.Equal(chests + 1, (long)game.user.FindInventoryItemByUid("chest_wood").Q);
				// After the bag is given, the prize counter starts again from 0.
				Assert.Contains("prizeGoal \"0/10\"", game.Tree());
			}
		}

		static void OpenTheorDetail(GameSession game)
		{
			GoToTavern(game);
			OpenHeroes(game);
			HoldTheorCard(game);
		}

		// In the heroes list, the player holds Theor's card (a long press), which opens its detail.
		internal static void HoldTheorCard(GameSession game)
		{
			HeroCardControl card = UnityEngine.Object.FindObjectsOfType<HeroCardControl>().First(c => c.name == "theorCard");
			game.Hold(GameSession.PathOf(card));
			Assert.True(game.RunUntil(() => game.Tree().Contains("DetailHeroControl"), 60), game.Tree());
			game.Frames(2);
		}

		// A hero resting for a day more (back from a long quest): its detail offers the heal for the gems of the heal
		// curve (20 for the first hour, then one per 180 s: 480)
		[Fact]
		public void HealOfAHeroRestingADayCostsTheCurvesGems()
		{
			using (var game = GameSession.InShop(user =>
			{
				var theor = ((List<object>)user["customers"]).Cast<Dictionary<string, object>>().First(h => (string)h["uid"] == "theor");
				// One day ahead in milliseconds, with the matching 86400 seconds below. Heal
				// example: 20 gems cover the first 3600 s, and the remaining 82800 s at one gem
				// per 180 s add 460, giving the 480 checked below.
				theor["questAt"] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86400000L;
				theor["secondsToQuest"] = 86400L;
			}))
			{
				OpenTheorDetail(game);
				Assert.True(game.RunUntil(() => game.Tree().Contains("healButton [button]"), 60), game.Tree());
				Assert.Matches("healButton \\[button\\]\\s+buttonText \"480\"", game.Tree());
			}
		}

		// The hero's quest set: weapon slot -> the inventory -> a short sword (EquipHero); press it again (UnequipHero):
		// back in the inventory; equip it again, then the PvP set: copy the quest weapon (EquipPvpHeroCopySlot)
		[Fact]
		public void HeroDetailEquipsUnequipsAndCopiesToThePvpSet()
		{
			using (var game = GameSession.InShop())
			{
				OpenTheorDetail(game);
				Customer theor = game.user.Customers.First(c => (string)c.Uid == "theor");
				// The stock is read before equipping. Equipping takes one sword out, and
				// unequipping puts it back.
				long swords = (long)game.user.FindInventoryItemByUid("shortsword").TotalQuantity();
				const string Slot = Detail + "equipmentsContent/DetailHeroEquipmentControl0/";
				const string Sword = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/shortswordCard/selectionButton";

				game.Click(Slot + "EquipButtonwp");
				Assert.True(game.RunUntil(() => game.Tree().Contains("shortswordCard"), 60), game.Tree());
				game.Frames(2);
				game.Click(Sword);
				Assert.True(game.RunUntil(() => (string)theor.Weapon.uid == "shortsword", 120), game.Tree());
				Assert.Equal("shortsword", (string)((Dictionary<string, object>)ServerHero(game, "theor")["wp"])["u"]);
				Assert.True(game.RunUntil(() => game.user.FindInventoryItemByUid("shortsword").TotalQuantity() == swords - 1, 60));

				// the slot's button is named after what it holds
				game.Frames(2);
				game.Click(Slot + "Equipshortsword");
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty((string)theor.Weapon.uid), 120), game.Tree());
				// Unequipping leaves the server's weapon entry as an empty dictionary.
				Assert.Empty((Dictionary<string, object>)ServerHero(game, "theor")["wp"]);
				Assert.True(game.RunUntil(() => game.user.FindInventoryItemByUid("shortsword").TotalQuantity() == swords, 60));

				game.Frames(2);
				// The slot's button is named after its content, so whichever name the tree shows
				// now is clicked.
				game.Click(Slot + (game.Tree().Contains("EquipButtonwp") ? "EquipButtonwp" : "Equipshortsword"));
				Assert.True(game.RunUntil(() => game.Tree().Contains("shortswordCard"), 60), game.Tree());
				game.Frames(2);
				game.Click(Sword);
				Assert.True(game.RunUntil(() => (string)theor.Weapon.uid == "shortsword", 120), game.Tree());

				game.Click(Detail + "pvpEquipmentButton");
				game.Frames(2);
				game.Click(Detail + "pvpEquipmentsContent/DetailHeroEquipmentControl0/copyButton1");
				Assert.True(game.RunUntil(() => game.Tree().Contains("HeroCopyEquipmentControl"), 60), game.Tree());
				game.Frames(2);
				game.Click(Popups + "HeroCopyEquipmentControl/positiveButton");
				// A copied PvP weapon has its copy flag set, and the server stores that flag as
				// "c".
				Assert.True(game.RunUntil(() => (bool)theor.PvpWeapon.copy && (string)theor.PvpWeapon.uid == "shortsword", 120), game.Tree());
				Dictionary<string, object> pvpWeapon = (Dictionary<string, object>)ServerHero(game, "theor")["p_wp"];
				Assert.True((bool)pvpWeapon["c"]);
				Assert.Equal("shortsword", (string)pvpWeapon["u"]);
			}
		}

		// Rule: with fewer gems than the run costs, the extra run is not offered for confirmation: the missing-gems
		// popup shows and nothing is bought
		[Fact]
		public void PvpExtraRunNeedsItsGems()
		{
			// a starting user out of free runs, with 4 gems
			using (var game = GameSession.InShop(u => { u["pvpLives"] = 0L; u["gems"] = 4L; }))
			{
				GoToPvP(game);

				game.Click(PvPHud + "rankedMatchButton");
				game.Frames(10);
				// 4 gems is one short of the 5 the run costs, so the missing-gems popup is shown
				// in place of the confirmation.
				Assert.Contains("title \"Not enough gems\"", game.Tree());
				Assert.Equal(0L, (long)game.server.User["pvpRuns"]);
				Assert.Equal(4L, (long)game.server.User["gems"]);
				Assert.Equal(0L, (long)game.user.PvPLives);
			}
		}
	}
}
