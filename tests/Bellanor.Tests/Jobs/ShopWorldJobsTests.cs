using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bellanor;
using Xunit;

namespace Bellanor.Tests.Jobs
{
	// The jobs done in the shop's iso world (its modules, its visitors), from Bootstrap against the server stand-in.
	public class ShopWorldJobsTests
	{
		const string Dialog = "WindowManager/stacksManager/fullscreenStack/stack/DialogControl/";
		const string Npcs = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/NPCsRoot/";

		static VisitorAI Visitor(string uid)
		{
			return UnityEngine.Object.FindObjectsOfType<VisitorAI>().FirstOrDefault(v => v.aiName == uid);
		}

		static bool Arrived(VisitorAI ai)
		{
			// _canClick is private, so it is read by reflection; the test takes it as set once the
			// visitor has reached his place. If the field is renamed, GetField returns null and
			// this throws instead of returning false.
			return ai != null && (bool)typeof(VisitorAI).GetField("_canClick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai);
		}

		static Dictionary<string, object> ServerVisitor(GameSession game, long index)
		{
			// First throws if no visitor has this index; the index is stored as a long.
			return ((List<object>)game.server.User["visitors"]).Cast<Dictionary<string, object>>().First(v => (long)v["index"] == index);
		}

		// the bulk merchant has walked in (his bubble shows); the player taps him
		internal static void TapMerchant(GameSession game)
		{
			BulkAI ai = null;
			// ai is set inside the condition so that the merchant found on the last frame is the
			// one tapped. His bubble shows only once he has walked in.
			Assert.True(game.RunUntil(() => (ai = UnityEngine.Object.FindObjectOfType<BulkAI>()) != null && ai.GetComponentInChildren<AiBubble>() != null, 600), "the merchant did not walk in");
			string path = ai.name;
			// Tap takes a full scene path, so the names of all parents are put in front of the
			// merchant's own name.
			for (var t = ai.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
			game.Tap(path);
		}

		// A starting world whose customers come every 2 seconds (the server stand-in's visitor timer), or a starting user
		// whose first customer is in the shop; the first customer walks into the shop; the player taps him, which opens the dialog.
		static void CustomerWalksInAndIsPressed(GameSession game, string type = "buyer")
		{
			// (real time: frames run until then, at most 20 s)
			Visitor first = null;
			var deadline = System.DateTime.UtcNow.AddSeconds(20);
			game.RunUntil(() => (first = game.user.FindVisitorByIndex(0)) != null && !string.IsNullOrEmpty(first.Uid) && Arrived(Visitor(first.Uid)) || System.DateTime.UtcNow > deadline, 1000000);
			// RunUntil also stops at the deadline, so the arrival is checked again here.
			Assert.True(first != null && !string.IsNullOrEmpty(first.Uid) && Arrived(Visitor(first.Uid)), "no customer walked into the shop");
			Assert.Equal(type, (string)first.Type);
			game.Tap(GameSession.PathOf(Visitor(first.Uid)));
			game.Frames(30);
			// A buyer's dialog names the requested item; a seller's dialog shows a buy button.
			Assert.Contains(type == "buyer" ? "itemName \"" + Game.instance.data.FindItem(first.RequestedUid).name + "\"" : "buyButton", game.Tree(), System.StringComparison.OrdinalIgnoreCase);
		}

		static void CustomersEvery2Seconds(Dictionary<string, object> world)
		{
			world["visitorEverySeconds"] = 2L;
		}

		static Dictionary<string, object> Customer(string type, long leaveAt)
		{
			// leaveAt 0 means a customer who waits, so secondsLeaveIn is 600 then and 2 otherwise.
			// The uid matches the one the tests look for.
			return new Dictionary<string, object> { { "index", 0L }, { "locked", false }, { "uid", "theor" }, { "type", type },
				{ "level", 1L }, { "reqUid", "shortsword" }, { "reqQual", 0L }, { "seed", 7L }, { "leaveAt", leaveAt }, { "secondsLeaveIn", leaveAt > 0 ? 2L : 600L } };
		}

		static long ServerQuantity(GameSession game, string uid)
		{
			return (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid)["q"];
		}

		// A customer who walks in asks for a short sword; the player sells it.
		[Fact]
		public void CustomerWhoWalksInIsSoldTheItem()
		{
			using (var game = GameSession.InShop(null, CustomersEvery2Seconds))
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game);
				// Kept so the later check can see the visitor's object destroyed; Unity's
				// overloaded == null is true once an object is destroyed.
				VisitorAI served = Visitor("theor");

				game.Click(Dialog + "sellButton");
				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "", 300), "the sale did not reach the server stand-in");

				Assert.True(game.RunUntil(() => game.user.Gold > gold && (long)game.server.User["gold"] == game.user.Gold, 300), "no gold for the sale");
				// 3 short swords at the start (refusing keeps 3), so one sale leaves 2.
				Assert.Equal(2L, (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == "shortsword")["q"]);
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.FindVisitorByIndex(0).Uid), 300), "the customer is still in the game's shop");
				// served, he walks out of the shop's world (shown again once the dialog closed)
				Assert.True(game.RunUntil(() => WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
					&& served == null, 1200), // (this one: the next customer, every 2 s, may be theor again)
					"the customer stays in the shop's world\n" + game.Tree());
			}
		}

		// The player refuses the customer: no sale, the customer leaves.
		[Fact]
		public void CustomerWhoWalksInIsRefused()
		{
			using (var game = GameSession.InShop(null, CustomersEvery2Seconds))
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "buyerRefusePanel/buyerRefuseButton");
				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "", 300), "the server stand-in still has the customer");
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.FindVisitorByIndex(0).Uid), 300), "the customer is still in the game's shop");
				Assert.Equal(gold, (long)game.user.Gold);
				Assert.Equal(3L, (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == "shortsword")["q"]);
			}
		}

		// The player surcharges the customer, then sells: the customer pays the surcharged price (surchargeRatio 1.25
		// of 30) on both sides; the top panel shows the energy left.
		[Fact]
		public void CustomerIsSurchargedThenSold()
		{
			using (var game = GameSession.InShop(null, CustomersEvery2Seconds))
			{
				long gold = game.user.Gold, energy = game.user.Energy;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "surchargePanel/surchargeButton");
				game.Frames(10);
				Assert.True(game.user.FindVisitorByIndex(0).HasBeenSurcharged);
				// A quoted text holding a lowercase identifier in brackets would be a text key
				// with no words looked up for it.
				Assert.DoesNotMatch("\"[^\"\\n]*\\[[a-z][a-z0-9_]*\\][^\"\\n]*\"", game.Tree()); // the customer answers in words, no text key in brackets
				Assert.True(game.user.Energy < energy);
				game.Click(Dialog + "sellButton");

				// 30 × 1.25 = 37.5, paid as 38.
				Assert.True(game.RunUntil(() => (long)game.server.User["gold"] == gold + 38, 300), "server gold " + game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.user.Gold == gold + 38, 300), "gold shown " + game.user.Gold);
				Assert.Equal(2L, ServerQuantity(game, "shortsword"));
				// back in the shop, the top panel shows the energy the surcharge cost
				Assert.True(game.RunUntil(() => game.Tree().Contains("energyText \"" + (long)game.user.Energy + "<#"), 120), game.Tree());
			}
		}

		// The player discounts (the customer pays half: discountRatio 0.5) and compliments the customer; both answers
		// are stacked and reach the server with the sale.
		[Fact]
		public void CustomerIsDiscountedAndComplimentedThenSold()
		{
			using (var game = GameSession.InShop(null, CustomersEvery2Seconds))
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "buyerComplimentPanel/buyerComplimentButton");
				game.Click(Dialog + "discountPanel/discountButton");
				game.Frames(10);
				Assert.True(game.user.FindVisitorByIndex(0).HasBeenComplimented);
				// Player.Host.Click returns false when the button cannot be pressed; after a
				// discount the surcharge is no longer offered.
				Assert.False(Player.Host.Click(Dialog + "surchargePanel/surchargeButton"), "a discounted customer was surcharged too");
				// isDis may be missing or false before the sale; either one passes.
				Assert.False(ServerVisitor(game, 0).TryGetValue("isDis", out var sent) && (bool)sent, "the answers were sent before the sale");
				game.Click(Dialog + "sellButton");

				// 30 × 0.5 = 15.
				Assert.True(game.RunUntil(() => (long)game.server.User["gold"] == gold + 15, 300), "server gold " + game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.user.Gold == gold + 15, 300), "gold shown " + game.user.Gold);
			}
		}

		// The first customer who comes by himself waits (no leaving time), so the dialog offers a suggestion: the player
		// suggests another item from the inventory; the customer takes it and it is sold.
		[Fact]
		public void CustomerIsSuggestedAnotherItemAndSoldIt()
		{
			using (var game = GameSession.InShop(null, CustomersEvery2Seconds))
			{
				CustomerWalksInAndIsPressed(game);
				string asked = game.user.FindVisitorByIndex(0).RequestedUid;
				long stock = ServerQuantity(game, asked);

				game.Click(Dialog + "suggestPanel/suggestButton");
				Assert.True(game.RunUntil(() => game.user.FindVisitorByIndex(0).RequestedUid != asked, 30), "no suggestion was offered");
				string suggested = game.user.FindVisitorByIndex(0).RequestedUid;
				long before = ServerQuantity(game, suggested);
				game.Click(Dialog + "sellButton");

				Assert.True(game.RunUntil(() => ServerQuantity(game, suggested) == before - 1, 300), "the suggested " + suggested + " was not sold");
				Assert.Equal(stock, ServerQuantity(game, asked));
			}
		}

		// A customer who sells: the player bargains once, then buys the item at the bargained price.
		[Fact]
		public void SellerIsBargainedWithThenBoughtFrom()
		{
			// a starting user whose first customer, a seller of a short sword, is in the shop
			using (var game = GameSession.InShop(u => ((List<object>)u["visitors"])[0] = Customer("seller", 0L)))
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game, "seller");

				game.Click(Dialog + "bargainButton");
				game.Frames(10);
				Assert.Equal(1L, (long)game.user.FindVisitorByIndex(0).BargainCount);
				game.Click(Dialog + "buyButton");

				// sellerBaseRatio 0.5 of 30 = 15, one bargain (sellerBargainRatio 0.1) leaves 2
				Assert.True(game.RunUntil(() => ServerQuantity(game, "shortsword") == 4L, 300), "the item was not bought");
				Assert.Equal(gold - 2, (long)game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.user.Gold == gold - 2, 300), "gold shown " + game.user.Gold);
			}
		}

		// Out of energy, a surcharge asks to refill energy with gems; the gems button refills it (RefillEnergy).
		[Fact]
		public void EnergyIsRefilledWithGemsFromTheDialog()
		{
			// a starting user out of energy
			using (var game = GameSession.InShop(u => u["energy"] = 0L, CustomersEvery2Seconds))
			{
				Assert.Equal(0L, game.user.Energy);
				long gems = game.user.Gems;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "surchargePanel/surchargeButton");
				game.Frames(30);
				// With 0 energy the surcharge is not applied; an alert offering gems opens
				// instead.
				Assert.False(game.user.FindVisitorByIndex(0).HasBeenSurcharged);
				game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/gemsButton");
				game.Frames(10);
				game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/gemsConfirm/confirmButton");

				// The refill brings energy to 100 in the game and on the server.
				Assert.True(game.RunUntil(() => game.user.Energy == 100L, 300), "energy " + game.user.Energy + " server " + game.server.User["energy"] + " gems " + game.server.User["gems"]);
				Assert.Equal(100L, (long)game.server.User["energy"]);
				Assert.True((long)game.server.User["gems"] < gems);
			}
		}

		// Customers come by themselves (the server's timer, every 2 seconds): the first two wait to be served (no leaving
		// time); the one who takes the last free place does not wait: his time up (2 seconds
		// here), he leaves (the server's VisitorLeaveEvent): out of the game's shop.
		[Fact]
		public void CustomerWhoseTimeIsUpLeaves()
		{
			using (var game = GameSession.InShop(null, w => { CustomersEvery2Seconds(w); w["visitorStaysSeconds"] = 2L; }))
			{
				// the third customer takes the last of the three free places (real time: frames run until then, at most 20 s)
				string third = null;
				var deadline = System.DateTime.UtcNow.AddSeconds(20);
				// Place index 2 is the third place. An empty uid means it is free, and null is
				// allowed while the list fills.
				game.RunUntil(() => (third = (string)ServerVisitor(game, 2)["uid"]) != "" && third != null || System.DateTime.UtcNow > deadline, 1000000);
				Assert.False(string.IsNullOrEmpty(third), "no third customer came");
				// Only the customer in the last free place gets a leaving time; the earlier ones
				// keep 0.
				Assert.True((long)ServerVisitor(game, 2)["leaveAt"] > 0);
				Assert.Equal(0L, (long)ServerVisitor(game, 1)["leaveAt"]);
				Assert.Equal(0L, (long)game.user.FindVisitorByIndex(0).LeaveAt);
				Assert.True(game.RunUntil(() => Visitor(third) != null, 300), "the customer did not come in");

				// The third customer's 2 s stay starts after he comes, so this wait runs up to 10
				// s past the first deadline.
				game.RunUntil(() => (string)ServerVisitor(game, 2)["uid"] != third || System.DateTime.UtcNow > deadline.AddSeconds(10), 1000000);
				Assert.NotEqual(third, (string)ServerVisitor(game, 2)["uid"]);
				Assert.True(game.RunUntil(() => game.user.FindVisitorByIndex(2).Uid.value != third, 300), "the customer did not leave the game's shop");
			}
		}
		const string BulkObjectives = "WindowManager/stacksManager/fullscreenStack/stack/BulkControl/tavernControl/";

		// The bulk merchant comes by himself (a starting world whose orders come a second apart: the server's timer)
		// with an order of the static data (smith01: 3 short swords, 3 knives, 2 iron caps) and walks into the shop; the
		// player taps him and takes the order (AcceptBulk): he then waits in the tavern.
		internal static void TakeBulkOrder(GameSession game)
		{
			Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
			var deadline = System.DateTime.UtcNow.AddSeconds(20);
			game.RunUntil(() => game.user.Bulk.currentState == Bulk.State.Visit || System.DateTime.UtcNow > deadline, 1000000);
			Assert.Equal(Bulk.State.Visit, game.user.Bulk.currentState);
			Assert.Equal("smith01", game.user.Bulk.uid.value);
			TapMerchant(game);
			game.Frames(30);
			// his visit shows the order's lines: held / asked of each item (short swords, knives, iron caps)
			string lines = game.Tree();
			// Cut from the objectives panel so the qty matches come only from the order's lines.
			// If the panel is missing, IndexOf gives -1 and Substring throws.
			lines = lines.Substring(lines.IndexOf("visitorObjectivesPanel"));
			// 3 short swords and 3 knives give "/3"; 2 iron caps give "/2".
			Assert.Matches("qty \"\\d+/3\"", lines);
			Assert.Matches("qty \"\\d+/2\"", lines);
			game.Click("WindowManager/stacksManager/fullscreenStack/stack/BulkControl/visitorControl/okButton");
			Assert.True(game.RunUntil(() => game.user.Bulk.currentState == Bulk.State.Wait, 300), game.Tree());
			Assert.Equal(2L, (long)((Dictionary<string, object>)game.server.User["bulk"])["state"]);
			// he says to come to the inn, and the order closes
			Assert.True(game.RunUntil(() => !game.Tree().Contains("BulkControl"), 300), game.Tree());
		}

		internal static void BulkOrdersASecondApart(Dictionary<string, object> world)
		{
			world["bulkEverySeconds"] = 1L;
		}

		// The order taken, the bulk merchant waits in the tavern; the player presses him and delivers the short swords of the order's first line.
		[Fact]
		public void BulkOrderItemIsDeliveredInTheTavern()
		{
			using (var game = GameSession.InShop(null, BulkOrdersASecondApart))
			{
				TakeBulkOrder(game);
				game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
				// The merchant is looked for only once the tavern state is in and the views are
				// idle.
				Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<BulkAI>() != null, 300), "no bulk merchant in the tavern");

				TapMerchant(game);
				game.Frames(30);
				game.Click(BulkObjectives + "objective1/deliverButton");

				Assert.True(game.RunUntil(() => (bool)game.user.Bulk.item1, 300), "the first line was not delivered\n" + game.Tree());
				// The first line takes all 3 held short swords, so none are left.
				Assert.Equal(0L, ServerQuantity(game, "shortsword"));
				Assert.True((bool)((Dictionary<string, object>)game.server.User["bulk"])["item1"]);
				// One delivered line does not end the order; the merchant still waits.
				Assert.Equal(Bulk.State.Wait, game.user.Bulk.currentState);
				game.Frames(10);
				// Once delivered, the line's button can no longer be pressed.
				Assert.False(Player.Host.Click(BulkObjectives + "objective1/deliverButton"), "a delivered line can be delivered again");
			}
		}

		// Rules: a line the inventory cannot fill (3 knives, 2 held; 2 iron caps, 1 held) has no deliver to press.
		[Fact]
		public void BulkOrderLineWithoutTheItemsIsNotDelivered()
		{
			using (var game = GameSession.InShop(null, BulkOrdersASecondApart))
			{
				TakeBulkOrder(game);
				game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
				Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<BulkAI>() != null, 600), "no bulk merchant in the tavern");
				TapMerchant(game);
				game.Frames(30);

				Assert.False(Player.Host.Click(BulkObjectives + "objective2/deliverButton"), "the knives' line was pressed with 2 of 3 knives");
				Assert.False(Player.Host.Click(BulkObjectives + "objective3/deliverButton"), "the iron caps' line was pressed with 1 of 2 caps");
				game.Frames(30);
				// Nothing was sent for the knives' line.
				Assert.False((bool)((Dictionary<string, object>)game.server.User["bulk"])["item2"]);
				// The 2 held knives stay in the inventory.
				Assert.Equal(2L, ServerQuantity(game, "knife"));
			}
		}

		// With no free spin, the player's own shopkeeper, tapped in the shop, opens her detail; closed,
		// the blacksmith, tapped, opens his worker detail.
		[Fact]
		public void ShopkeeperAndWorkerTappedOpenTheirDetails()
		{
			// With no spins left, the shopkeeper's tap opens her detail instead of the roulette.
			using (var game = GameSession.InShop(user => ((Dictionary<string, object>)user["roulette"])["spins"] = 0L))
			{
				Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 300), game.Tree());
				game.Tap(Npcs + "baseShopKeeper");
				Assert.True(game.RunUntil(() => game.Tree().Contains("playerName \"player1\""), 100), game.Tree());
				game.Click("WindowManager/stacksManager/fullscreenStack/stack/DetailShopkeeperControl/exitButton");
				Assert.True(game.RunUntil(() => !game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
				game.Tap(Npcs + "blacksmith");
				Assert.True(game.RunUntil(() => game.Tree().Contains("workerNameTxt \"Blacksmith\""), 100), game.Tree());
			}
		}

		// With a free spin (the starting user's), the shopkeeper's tap leads to the roulette.
		[Fact]
		public void ShopkeeperWithAFreeSpinLeadsToTheRoulette()
		{
			using (var game = GameSession.InShop())
			{
				Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 300), game.Tree());
				game.Tap(Npcs + "baseShopKeeper");
				Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateRoulette>(), 300), game.Tree());
			}
		}
	}
}
