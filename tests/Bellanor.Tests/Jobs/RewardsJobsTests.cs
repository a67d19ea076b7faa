using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Bellanor;
using Player;
using Xunit;

namespace Bellanor.Tests.Jobs
{
	// Gems and packages, promotions and live-ops, daily rewards, the story NPC,
	// each from Bootstrap against the server stand-in.
	public class RewardsJobsTests
	{
		/// <summary>
		/// Paths are matched from the scene root, so renaming any object along one of these chains
		/// breaks every test that uses it.
		/// </summary>
		const string TopPanel = "ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/";
		const string Navigation = "ViewManager/LayoutWorkshop/ViewNavigation/";
		const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
		const string Popup = "WindowManager/stacksManager/popupStack/stack/";
		const string GemShop = Fullscreen + "GemPackagesControl/CardsListHalfControl/";
		const string CraftSlot = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content/CraftingSlotControl";

		static int FreePort()
		{
			// Port 0 lets the system choose an unused port; the listener is stopped right away so
			// the server can bind that same port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// The game started against a server stand-in whose starting user is first changed by `prepare`
		// (what the server holds for the player at sign-in), run up to the shop.
		static void Play(Action<Dictionary<string, object>> prepare, Action<GameServer.Server> body)
		{
			int port = FreePort();
			// Nothing is sent to the game until Start, so `prepare` can still change the starting
			// user.
			var server = new GameServer.Server(port, null);
			try
			{
				// Runs before both server.Start and Host.Start, so the game reads the changed user
				// at its first sign-in and never the default one.
				prepare(server.User);
				server.Start();
				Host.Start(new[] { "--server", "ws://127.0.0.1:" + port });
				// Only the shop state is required here; the start-up may still be running, and
				// several tests go on to handle its popups.
				Assert.True(Host.RunUntil(() => Game.instance != null && Game.instance.user != null && Game.instance.gameMachine.InIn<StateWorkshop>()
					&& !Game.instance.views.IsInTransition(), 3000), "the shop was not reached");
				body(server);
			}
			finally
			{
				// The game is stopped before the server, so the server is still up while the game
				// shuts down; both run even when an assertion fails.
				Host.Stop();
				server.Stop();
			}
		}

		static void Press(string path)
		{
			// Host.Click returns false when no active button is at the path; the tree is printed
			// to show what was on screen instead.
			Assert.True(Host.Click(path), "no active button at " + path + "\n" + Host.Tree());
			// Thirty frames let the click's window open or close before the next step looks at the
			// tree.
			Host.Frames(30);
		}

		// a knife from the second crafting slot, sped up with gems (done, not collected)
		static void CraftAKnife()
		{
			// The "#1" suffix picks the second crafting slot, which matches FindSlotByIndex(1).
			Press(CraftSlot + "#1/button");
			Press(Fullscreen + "InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/knifeCard/selectionButton");
			// The second press on the slot is valid only once the slot holds the item, so the test
			// waits for that first.
			Assert.True(Host.RunUntil(() => (string)Game.instance.user.FindSlotByIndex(1).Type == "item", 120), Host.Tree());
			Press(CraftSlot + "#1/button");
			Press(Fullscreen + "AlertPopupControl/gemsButton");
			Press(Fullscreen + "AlertPopupControl/gemsConfirm/confirmButton");
			// The slot is left done but not collected; callers press it once more to collect, and
			// only then is the xp given.
			Assert.True(Host.RunUntil(() => Game.instance.user.FindSlotByIndex(1).Done, 120), Host.Tree());
		}

		static bool NoWindow()
		{
			return WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;
		}

		// A news entry of the PatchNotes template (its text, one button that opens the gem shop), shown for a day either side of now.
		static Dictionary<string, object> News(string text)
		{
			// Numbers are written as long and times in the "o" round-trip format, because the game
			// reads the server's data in those types.
			return new Dictionary<string, object> { { "name", "PatchNotes" }, { "order", 1L }, { "region", "" }, { "platform", "android" },
				{ "begin", DateTime.UtcNow.AddDays(-1).ToString("o") }, { "end", DateTime.UtcNow.AddDays(1).ToString("o") },
				{ "texts", new List<object> { new Dictionary<string, object> { { "EN", text } } } }, { "images", new List<object>() },
				{ "actions", new List<object> { new Dictionary<string, object> { { "id", (long)PromotionAction.Action.OpenMenu }, { "data", "ViewGemPackages" } } } } };
		}

		static Dictionary<string, object> Bonus(Dictionary<string, object> user, string name)
		{
			// This throws if the starting user has no liveOps, no bonuses or no entry by that
			// name; callers pass only names it already holds.
			return (Dictionary<string, object>)((Dictionary<string, object>)((Dictionary<string, object>)user["liveOps"])["bonuses"])[name];
		}

		// The gems button of the HUD, then the shop's fountain and its offer's pay button: the purchase goes to
		// Payments.Purchase, which answers with its notice popup; nothing is paid for and nothing is given.
		[Fact]
		public void GemsButtonAndFountainOfferGiveNothingUnpaid()
		{
			using (var game = GameSession.InShop())
			{
				Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600), game.Tree());
				long gems = game.user.Gems;
				int requests = XGSDK2.instance.payRequests.Count;

				Press(TopPanel + "buttonGems");
				// The gems button opens the same notice popup that the purchase produces, so it
				// has to be closed before the fountain is tapped.
				Assert.Contains("body \"锦鲤活动火热进行。快来参与吧！\"", game.Tree());
				Press(Popup + "AlertPopupControl/positiveButton");
				Assert.True(NoWindow(), game.Tree());

				// the player taps the fountain in the shop
				game.Tap(GameSession.PathOf(UnityEngine.Object.FindObjectOfType<ShopFountain>()));
				game.Frames(30);
				Assert.Contains("packageName \"Handful of gems\"", game.Tree());
				Assert.Contains("\"¥6<size=-10>\"", game.Tree()); // its price, 600 fen
				Assert.DoesNotContain("kongKredImg", game.Tree()); // a price in kreds only inside Kongregate
				Press(Popup + "Package_offer0(Clone)/payButton");
				Assert.Contains("锦鲤活动火热进行。快来参与吧！", game.Tree());
				game.Frames(60);

				// The pay request count is unchanged, so no payment was asked for; the gem totals
				// below show that nothing was given either.
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);
				Assert.Equal(gems, (long)game.user.Gems);
				Assert.Equal(gems, (long)game.server.User["gems"]);
				Assert.Equal(0L, (long)game.user.dailyGems);
				Assert.Equal(0L, (long)game.server.User["dGems"]);
				Assert.False(game.user.HasBoughtGems);
			}
		}

		// A class package offer under way (its promotion started now) is shown at the start (Package_classic); its pay
		// button goes to Payments.Purchase, which answers with its notice popup: nothing is paid for or given.
		[Fact]
		public void ClassicPackageIsOfferedAtTheStart()
		{
			Play(user =>
			{
				((Dictionary<string, object>)user["promotions"])["classic"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("packageName \"Classic pack\""), 600), Host.Tree());
				long gems = Game.instance.user.Gems;
				int requests = XGSDK2.instance.payRequests.Count;
				Host.Frames(10);
				Assert.Matches("packageDescription \"Ends in [0-9]", Host.Tree()); // the offer's time left
				Assert.DoesNotContain("kongKredImg", Host.Tree());
				Press(Popup + "PackagePopupControl(Clone)/payButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("锦鲤活动火热进行。快来参与吧！"), 120), Host.Tree());
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);
				Assert.Equal(gems, (long)Game.instance.user.Gems);
				Assert.Equal(gems, (long)server.User["gems"]);
			});
		}

		// The news the server holds for the player are shown after sign-in, then the live-ops event under way (the start
		// shows it by itself); it stays on the HUD, whose button shows what it is about.
		[Fact]
		public void NewsAndLiveOpsEventAreShownAfterSignIn()
		{
			Play(user =>
			{
				user["whatsNew"] = new List<object> { News("The fountain is open") };
				var bonus = Bonus(user, "craft_time_mult");
				// A multiplier of 0.5 on craft time is what the popup names "Quick crafting".
				bonus["value"] = 0.5;
				// A begin below zero and an end above it put the event under way at sign-in.
				bonus["begin"] = -3600L;
				bonus["end"] = 86400L;
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("PromotionsControl"), 600), Host.Tree());
				Host.Frames(10);
				Assert.Contains("\"The fountain is open\"", Host.Tree());
				Press(Fullscreen + "PromotionsControl/exitButton");
				// then the start shows the live event by itself, and ends once it is closed
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("LiveopsPopupControl"), 600), Host.Tree());
				Host.Frames(10);
				Assert.Contains("\"Quick crafting\"", Host.Tree());
				Press(Popup + "LiveopsPopupControl/okButton");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());

				Press(Navigation + "liveOpsHud/content/button");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("LiveopsPopupControl"), 60), Host.Tree());
				Assert.Contains("\"Quick crafting\"", Host.Tree());
				Press(Popup + "LiveopsPopupControl/okButton");
				Assert.True(NoWindow(), Host.Tree());
			});
		}

		static Dictionary<string, object> Daily(Dictionary<string, object> user)
		{
			return (Dictionary<string, object>)user["daily"];
		}

		// At sign-in the server pays the day's share of the gems bought through the daily bonus (300 over three days): the
		// start-up shows it, the fountain holds what is left; the last goal's day is over, so a new daily goal comes, which the
		// HUD's daily button shows.
		[Fact]
		public void DailyGemsAndDailyGoalArrive()
		{
			Play(user =>
			{
				user["dGems"] = 300L;
				// 300 gems over 259200 s (three days) gives a daily share of 100, so after today
				// 200 are left on both the game and the server.
				user["dGemsCompletedIn"] = 3 * 86400L;
				user["level"] = 6L;
				var daily = Daily(user);
				daily["uid"] = ""; // yesterday's goal was done: a streak of two days
				daily["streak"] = 2L;
				// The goal started 36 h ago, which is past its 24 h day, so sign-in brings a new
				// goal; its timer then reads just under 24 h, which is the "23h" below.
				daily["start"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 36 * 3600 * 1000L;
			}, server =>
			{
				// This is read after sign-in, so it already includes today's 100; subtracting 100
				// gives the total from before the share.
				long gems = (long)server.User["gems"] - 100;
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("middleDescription \"x100\""), 600), Host.Tree());
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				Assert.Equal(gems + 100, (long)Game.instance.user.Gems);
				Assert.Equal(200L, (long)Game.instance.user.dailyGems);
				Assert.Equal(200L, (long)server.User["dGems"]);

				string goal = (string)Daily(server.User)["uid"];
				Assert.False(string.IsNullOrEmpty(goal));
				Assert.Equal(goal, Game.instance.user.dailyGoal.uid);
				Press(Navigation + "dailyHud/content/button");
				string tree = Host.Tree();
				Assert.Contains("dailyGoalText \"", tree);
				Assert.DoesNotContain("dailyGoalText \"[", tree); // the goal's text, not its key
				Assert.Contains("bottomTimer \"Next goal in <sprite=0> 23h", tree);
				// Each checked day is its own "check" line in the tree, so the count equals the
				// streak.
				Assert.Equal(2, tree.Split('\n').Count(l => l.Trim() == "check")); // a login streak of two days: two days checked
				Press(Popup + "DailyStreakPopupControl/collectButton");
				Assert.True(NoWindow(), Host.Tree());
			});
		}

		// Below the daily goal's level (the starting user's 5) the HUD's daily button is hidden and cannot be pressed.
		[Fact]
		public void DailyButtonIsHiddenBelowItsLevel()
		{
			using (var game = GameSession.InShop())
			{
				DailyHudControl daily = Host.Find(Navigation + "dailyHud").GetComponent<DailyHudControl>();
				Assert.False(Host.Click(GameSession.PathOf(daily.button)), Host.Tree());
				Assert.DoesNotContain("\"Daily goal\"", Host.Tree());
			}
		}

		// A craft collected whose xp stays below the next level shows no popup; the next one reaches the level: the level-up
		// popup counts up to it as its animation plays, offers OK only once it ended, promises the level's gems (fameLevels), and
		// they are the player's.
		[Fact]
		public void ALevelReachedGivesItsGems()
		{
			// 3587 + 8 = 3595 keeps level 5; a second knife gives 3603 and reaches level 6, so
			// level 6 starts somewhere between 3596 and 3603.
			Play(user => { user["xp"] = 3587L; }, server =>
			{
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				CraftAKnife();
				Press(CraftSlot + "#1/button"); // the knife's 8 xp: 3595, still level 5
				Assert.True(Host.RunUntil(() => (long)Game.instance.user.Xp == 3595L, 120));
				Host.Frames(30);
				Assert.DoesNotContain("PlayerLevelUpPopupControl", Host.Tree());
				Assert.Equal(5L, (long)Game.instance.user.Level);

				CraftAKnife();
				// This is read right before the collect, so the +1 below is only the level's gems.
				long gems = (long)server.User["gems"];
				Press(CraftSlot + "#1/button"); // the next knife's 8 xp: level 6
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("PlayerLevelUpPopupControl"), 120), Host.Tree());
				Assert.Contains("gemsAmountText \"x1\"", Host.Tree());
				Assert.Contains("playerLevel \"5\"", Host.Tree());
				// During the animation the popup offers no OK; the press beside it below checks
				// that it cannot be closed that way either.
				Assert.DoesNotContain("OkButton", Host.Tree());
				Press(Fullscreen + "PlayerLevelUpPopupControl/exitPanel"); // beside the popup before the animation ends: it stays
				Assert.Contains("PlayerLevelUpPopupControl", Host.Tree());
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("OkButton [button]"), 300), Host.Tree());
				Assert.Contains("playerLevel \"6\"", Host.Tree());
				Press(Fullscreen + "PlayerLevelUpPopupControl/OkButton");
				Assert.True(Host.RunUntil(() => !Host.Tree().Contains("PlayerLevelUpPopupControl"), 120), Host.Tree());
				Assert.Equal(6L, (long)Game.instance.user.Level);
				Assert.Equal(gems + 1, (long)server.User["gems"]);
				// The game's total can arrive after the server's, so the test waits for it instead
				// of asserting straight away.
				Assert.True(Host.RunUntil(() => Game.instance.user.Gems == gems + 1, 120), "gems: " + Game.instance.user.Gems.value);
			});
		}

		// A level past 10 (17 to 18) is reached with its popup and gems (fameLevels to 30); closed, it offers the
		// advanced shop fare pack (the server told: SeenPromotion).
		[Fact]
		public void LevelEighteenIsReachedThenOffersTheAdvancedShopFare()
		{
			// 32392 + 8 = 32400 xp reaches level 18.
			Play(user => { user["level"] = 17L; user["xp"] = 32392L; }, server =>
			{
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				CraftAKnife();
				long gems = (long)server.User["gems"];
				Press(CraftSlot + "#1/button"); // the knife's 8 xp: level 18
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("OkButton [button]"), 400), Host.Tree());
				Assert.Contains("playerLevel \"18\"", Host.Tree());
				Assert.Contains("gemsAmountText \"x1\"", Host.Tree());
				Press(Fullscreen + "PlayerLevelUpPopupControl/OkButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("packageName \"Advanced shop fare pack\""), 120), Host.Tree());
				Assert.Equal(18L, (long)server.User["level"]);
				Assert.Equal(gems + 1, (long)server.User["gems"]);
				// Any nonzero time under advancedshopfare shows that SeenPromotion reached the
				// server; the call may land after the popup appears.
				Assert.True(Host.RunUntil(() => (long)((Dictionary<string, object>)server.User["promotions"])["advancedshopfare"] != 0L, 120));
			});
		}

		// The story NPC walks into the shop; the player presses her and talks to her; she leaves.
		[Fact]
		public void StoryNpcIsTalkedTo()
		{
			using (var game = GameSession.InShop())
			{
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<InteractiveNPCAI>().Any(x => x.CanClick), 3000), game.Tree());
				// Single also asserts that exactly one NPC is in the scene.
				var npc = UnityEngine.Object.FindObjectsOfType<InteractiveNPCAI>().Single();
				game.Tap(GameSession.PathOf(npc)); // the player taps her in the shop
				game.Frames(30);
				string tree = game.Tree();
				Assert.Contains("InteractiveNPCControl", tree);
				Assert.Contains("visitorLevel \"55\"", tree);
				Assert.Contains("visitorName \"Yue\"", tree);
				Press(Fullscreen + "InteractiveNPCControl/okButton");
				Assert.True(NoWindow(), game.Tree());
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<InteractiveNPCAI>().Length == 0, 3000), "she did not leave the shop");
			}
		}

		// Rule: while the fountain still holds daily gems, its offer asks for a confirmation before the purchase;
		// confirmed, the purchase reaches no payment and gives nothing.
		[Fact]
		public void FountainOfferWithDailyGemsLeftIsConfirmedFirstAndGivesNothing()
		{
			Play(user => { user["dGems"] = 300L; user["dGemsCompletedIn"] = 3 * 86400L; }, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("middleDescription \"x100\""), 600), Host.Tree()); // today's share
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				long gems = Game.instance.user.Gems;
				var fountain = UnityEngine.Object.FindObjectOfType<ShopFountain>();
				Assert.True(fountain.visualFull.gameObject.activeSelf);
				Assert.True(Host.Tap(GameSession.PathOf(fountain)), Host.Tree()); // the player taps the fountain
				Host.Frames(30);
				Press(Popup + "Package_offer0(Clone)/payButton");
				Assert.DoesNotContain("锦鲤活动火热进行", Host.Tree());
				Assert.Contains("AlertPopupControl", Host.Tree());
				// The count is taken after the confirmation is shown and before it is accepted, so
				// only the confirmed purchase is measured.
				int requests = XGSDK2.instance.payRequests.Count;
				Press(Popup + "AlertPopupControl/positiveButton");
				Host.Frames(60);
				Assert.Contains("锦鲤活动火热进行", Host.Tree()); // the purchase's notice, opened by the confirmation it replaces
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);
				Assert.Equal(gems, (long)Game.instance.user.Gems);
				Assert.Equal(200L, (long)Game.instance.user.dailyGems);
				Assert.Equal(200L, (long)server.User["dGems"]);
			});
		}

		// A player of level 10 whose starter offer is over and who never bought gems is offered the first-gems bonus
		// once after sign-in (the server is told it was seen: SeenPromotion); its button opens the gem shop.
		// There a gem package's card asks the payment (unpaid: nothing given); in the packs the free tutorial package's
		// card is claimed (ClaimTutorialPackage): the card is gone, its contents arrive, shown when the start-up ends.
		[Fact]
		public void FirstGemsOfferOpensTheGemShopWhereACardBuysNothingAndTheTutorialPackageIsClaimed()
		{
			Play(user =>
			{
				user["level"] = 10L;
				// 5 × 86400 = 432000 s ago, which is past the starter offer's three days.
				user["secondsSinceCreation"] = -5 * 86400L; // made five days ago: the three days' starter offer is over
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("Package_firstGems(Clone)"), 600), Host.Tree());
				// SeenPromotion is sent once the popup shows, so the server's flag is awaited
				// separately from the popup.
				Assert.True(Host.RunUntil(() => (long)((Dictionary<string, object>)server.User["promotions"])["firstGems"] != 0L, 300), "SeenPromotion did not reach the server");
				Assert.Equal(1L, Game.instance.user.Promotions.firstGems);
				Host.Frames(10);
				Press(Popup + "Package_firstGems(Clone)/showButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("GemPackagesControl"), 120), Host.Tree());

				// Gold, gems and chest count are taken before the claim, so the package's contents
				// show up as differences.
				long gems = Game.instance.user.Gems, gold = Game.instance.user.Gold, chests = Game.instance.user.FindInventoryItemByUid("chest_wood").Q;
				int requests = XGSDK2.instance.payRequests.Count;
				Press(GemShop + "cardsPanel/GemPackageCardsControl/listView/Content/gemsmallCard/selectionButton");
				Assert.Contains("body \"锦鲤活动火热进行。快来参与吧！\"", Host.Tree());
				Press(Popup + "AlertPopupControl/positiveButton");
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);

				Press(GemShop + "contextPanel/GemPackageFiltersControl/toggleGroup/toggles/packs");
				Assert.Contains("packageName \"Tutorial pack\"", Host.Tree());
				Press(GemShop + "cardsPanel/GemPackageCardsControl/listView/Content/tutorialCard/selectionButton");
				Assert.DoesNotContain("tutorialCard", Host.Tree());
				Assert.True(Host.RunUntil(() => Game.instance.user.Gold == gold + 500, 300), "the package's gold did not arrive");
				// Pressing the filter again rebuilds the list, which proves the claimed card is
				// gone from the data and not only from the view.
				Press(GemShop + "contextPanel/GemPackageFiltersControl/toggleGroup/toggles/packs"); // listed again: claimed, it is not
				Assert.DoesNotContain("tutorialCard", Host.Tree());
				Assert.Contains("gemlargeCard", Host.Tree());
				Press(GemShop + "exitButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("topText \"Tutorial claim gems received\""), 300), Host.Tree());
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				Assert.Equal(gems + 50, (long)Game.instance.user.Gems);
				Assert.Equal(chests + 1, (long)Game.instance.user.FindInventoryItemByUid("chest_wood").Q);
				Assert.Contains(Game.instance.user.Modules, m => m.Family == "rackall" && m.inLimbo);
				Assert.True(Game.instance.data.starterPackages["tutorial"].hasBeenConsumed);
				Assert.Equal(gems + 50, (long)server.User["gems"]);
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);
			});
		}

		// Rule: a starter package other than the tutorial's needs the carpenter (tutorial hire_worker): without it its card
		// shows the missing-tutorial popup and asks no payment.
		[Fact]
		public void StarterPackageWithoutTheCarpenterShowsTheMissingTutorial()
		{
			Play(user =>
			{
				user["whatsNew"] = new List<object> { News("Gems for you") };
				// no carpenter hired yet: the hire_worker tutorial (index 5) is not done
				((Dictionary<string, object>)((List<object>)user["employees"])[1])["uid"] = null;
				((Dictionary<string, object>)user["tutorials"])["flag1"] = -1L & ~(1L << 5);
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("title \"Gems for you\""), 600), Host.Tree());
				Host.Frames(10);
				// The news' button is the way into the gem shop here, so its packs are reached
				// with the carpenter still missing.
				Press(Fullscreen + "PromotionsControl/listView/Content/PromotionControl/PromotionTemplatePatchNotes(Clone)/actionButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("GemPackagesBannerControl"), 120), Host.Tree());
				int requests = XGSDK2.instance.payRequests.Count;
				Press(GemShop + "contextPanel/GemPackageFiltersControl/toggleGroup/toggles/packs");
				Press(GemShop + "cardsPanel/GemPackageCardsControl/listView/Content/starterCard/selectionButton");
				Assert.True(Host.Tree().Contains("title \"Missing tutorial\""), Host.Tree());
				Assert.DoesNotContain("锦鲤活动火热进行", Host.Tree());
				Assert.Equal(requests, XGSDK2.instance.payRequests.Count);
			});
		}

		// A news' button opens the menu it names, here the gem shop (PromotionTemplateControl.OpenMenu); closed,
		// the news are shown again, and closing them ends the start-up.
		[Fact]
		public void NewsButtonOpensTheGemShop()
		{
			Play(user =>
			{
				user["whatsNew"] = new List<object> { News("Gems for you") };
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("title \"Gems for you\""), 600), Host.Tree());
				Host.Frames(10);
				Press(Fullscreen + "PromotionsControl/listView/Content/PromotionControl/PromotionTemplatePatchNotes(Clone)/actionButton");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("GemPackagesBannerControl"), 120), Host.Tree());
				Press(Fullscreen + "GemPackagesControl/CardsListHalfControl/exitButton");
				Assert.Contains("PromotionsControl", Host.Tree());
				Assert.DoesNotContain("GemPackagesControl", Host.Tree());
				Press(Fullscreen + "PromotionsControl/exitButton");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
			});
		}

		// Rule: gems given while the start-up runs (here a gift from support) are shown by the start-up's transaction
		// popup, and the game then holds the server's total (StartUpManager.TransactionCompleteState).
		[Fact]
		public void GemsGivenDuringTheStartUpAreShownAndKept()
		{
			Play(user => { }, server =>
			{
				// The push is sent while the start-up is still running; once it has finished, the
				// gift would not go through its transaction popup.
				Assert.False(Game.instance.startUpManager.isFinished);
				long gems = Game.instance.user.Gems;
				// The server's total is set before the push, so a later read from the server
				// agrees with the gems the event announces.
				server.User["gems"] = gems + 50;
				server.Push("GemsChangeEvent", new Dictionary<string, object> { { "gems", gems + 50 }, { "package", "" }, { "platform", "support" } });
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("EventPopupControl"), 600), Host.Tree());
				Host.Frames(10);
				Assert.Contains("topText \"Gems received\"", Host.Tree());
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				Assert.Equal(gems + 50, (long)Game.instance.user.Gems);
			});
		}

		// Rule: news whose time is over are not shown; the start-up goes on to its end without the news window, and
		// with no live-ops event the HUD shows no live-ops button.
		[Fact]
		public void NewsWhoseTimeIsOverAreNotShown()
		{
			Play(user =>
			{
				var old = News("Last month's news");
				old["begin"] = DateTime.UtcNow.AddDays(-30).ToString("o");
				old["end"] = DateTime.UtcNow.AddDays(-1).ToString("o");
				user["whatsNew"] = new List<object> { old };
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				Assert.DoesNotContain("PromotionsControl", Host.Tree());
				Assert.False(UnityEngine.Object.FindObjectOfType<LiveOpsHudControl>().button.gameObject.activeInHierarchy); // no live-ops event under way
			});
		}

		// Rules: the day's share that empties the fountain shows the fountain empty and offers its package again;
		// the daily goal (craft a knife) moves as the player crafts one: done, it shows the fragment popup.
		[Fact]
		public void LastDailyGemsEmptyTheFountainAndACraftDoesTheGoal()
		{
			Play(user =>
			{
				// Today's share takes all 100 gems left, which empties the fountain; the server
				// ends at 0.
				user["dGems"] = 100L;
				user["level"] = 6L;
				// The goal asks for one knife, so a single collected craft completes it.
				Daily(user)["what"] = "knife";
				Daily(user)["quan"] = 1L;
			}, server =>
			{
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("middleDescription \"x100\""), 600), Host.Tree());
				var fountain = UnityEngine.Object.FindObjectOfType<ShopFountain>();
				Assert.True(fountain.visualEmpty.gameObject.activeSelf);
				Assert.False(fountain.visualFull.gameObject.activeSelf);
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("Package_offer0(Clone)"), 300), Host.Tree());
				// With the fountain empty, the offer comes back in its alternative form.
				Assert.Contains("alternativeBody", Host.Tree()); // the exclusive form of the offer
				Press(Popup + "Package_offer0(Clone)/exitButton");
				Assert.True(Host.RunUntil(() => Game.instance.startUpManager.isFinished, 600), Host.Tree());
				Assert.Equal(0L, (long)server.User["dGems"]);

				// the goal's knife crafted, sped up and collected
				CraftAKnife();
				Press(CraftSlot + "#1/button");
				Assert.True(Host.RunUntil(() => Host.Tree().Contains("topText \"Fragment popup title\""), 300), Host.Tree());
				Assert.Equal(1L, Game.instance.user.dailyGoal.streak);
				Assert.Equal("", (string)Daily(server.User)["uid"]);
				Host.Frames(10);
				Press(Popup + "EventPopupControl/positiveButton1");
				Assert.True(NoWindow(), Host.Tree());
			});
		}

		// Rule: the story NPC cannot be talked to while a window is open.
		[Fact]
		public void StoryNpcIsNotTalkedToWhileAWindowIsOpen()
		{
			using (var game = GameSession.InShop())
			{
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<InteractiveNPCAI>().Any(x => x.CanClick), 3000), game.Tree());
				string npc = GameSession.PathOf(UnityEngine.Object.FindObjectsOfType<InteractiveNPCAI>().Single());
				Press(TopPanel + "buttonGems");
				// Tap returns false because the world behind the open window takes no input.
				Assert.False(Host.Tap(npc)); // behind the window the shop's world waits, not shown
				game.Frames(30);
				Assert.DoesNotContain("InteractiveNPCControl", game.Tree());
				// includeInactive is true, so the NPC is still counted while the shop's world is
				// hidden: it waits there and has not left.
				Assert.Single(Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.GetComponentsInChildren<InteractiveNPCAI>(true));
			}
		}
	}
}
