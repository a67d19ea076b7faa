using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bellanor;
using Xunit;

namespace Bellanor.Tests.Jobs
{
	// Issues 9, 10, 11: the jobs done in the shop's iso world (its modules, its visitors), from Bootstrap against the server stand-in.
	public class ShopWorldJobsTests
	{
		const string Dialog = "WindowManager/stacksManager/fullscreenStack/stack/DialogControl/";

		static VisitorAI Visitor(string uid)
		{
			return UnityEngine.Object.FindObjectsOfType<VisitorAI>().FirstOrDefault(v => v.aiName == uid);
		}

		static bool Arrived(VisitorAI ai)
		{
			return ai != null && (bool)typeof(VisitorAI).GetField("_canClick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ai);
		}

		static Dictionary<string, object> ServerVisitor(GameSession game, long index)
		{
			return ((List<object>)game.server.User["visitors"]).Cast<Dictionary<string, object>>().First(v => (long)v["index"] == index);
		}

		// The server stand-in sends a customer in (VisitorEnterEvent, as its visitor timer does); the customer walks into
		// the shop; the player presses the customer (the press reaches VisitorAI.OnInputMouseUpAsButton), which opens the dialog.
		static void CustomerWalksInAndIsPressed(GameSession game, string type = "buyer")
		{
			game.server.VisitorEnter(Customer(type, 0L));
			Assert.True(game.RunUntil(() => Arrived(Visitor("theor")), 900), "the customer did not walk into the shop");
			typeof(VisitorAI).GetMethod("OnInputMouseUpAsButton", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Visitor("theor"), null);
			game.Frames(30);
			Assert.Contains(type == "buyer" ? "itemName \"Short Sword\"" : "buyButton", game.Tree());
		}

		static Dictionary<string, object> Customer(string type, long leaveAt)
		{
			return new Dictionary<string, object> { { "index", 0L }, { "locked", false }, { "uid", "theor" }, { "type", type },
				{ "level", 1L }, { "reqUid", "shortsword" }, { "reqQual", 0L }, { "seed", 7L }, { "leaveAt", leaveAt }, { "secondsLeaveIn", leaveAt > 0 ? 2L : 600L } };
		}

		static long ServerQuantity(GameSession game, string uid)
		{
			return (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid)["q"];
		}

		// P05: a customer who walks in asks for a short sword; the player sells it.
		[Fact]
		public void CustomerWhoWalksInIsSoldTheItem()
		{
			using (var game = GameSession.InShop())
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "sellButton");
				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "", 300), "the sale did not reach the server stand-in");

				Assert.True(game.RunUntil(() => game.user.Gold > gold && (long)game.server.User["gold"] == game.user.Gold, 300), "no gold for the sale");
				Assert.Equal(2L, (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == "shortsword")["q"]);
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.FindVisitorByIndex(0).Uid), 300), "the customer is still in the game's shop");
			}
		}

		// P05: the player refuses the customer: no sale, the customer leaves.
		[Fact]
		public void CustomerWhoWalksInIsRefused()
		{
			using (var game = GameSession.InShop())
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

		// P05: the player surcharges the customer, then sells: the customer pays the surcharged price (surchargeRatio 1.25 of 30) on both sides.
		[Fact]
		public void CustomerIsSurchargedThenSold()
		{
			using (var game = GameSession.InShop())
			{
				long gold = game.user.Gold, energy = game.user.Energy;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "surchargePanel/surchargeButton");
				game.Frames(10);
				Assert.True(game.user.FindVisitorByIndex(0).HasBeenSurcharged);
				Assert.True(game.user.Energy < energy);
				game.Click(Dialog + "sellButton");

				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "" && (long)game.server.User["gold"] == gold + 38, 300), "server gold " + game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.user.Gold == gold + 38, 300), "gold shown " + game.user.Gold);
				Assert.Equal(2L, ServerQuantity(game, "shortsword"));
			}
		}

		// P05: the player discounts (the customer pays half: discountRatio 0.5) and compliments the customer; both answers
		// are stacked and reach the server with the sale.
		[Fact]
		public void CustomerIsDiscountedAndComplimentedThenSold()
		{
			using (var game = GameSession.InShop())
			{
				long gold = game.user.Gold;
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "buyerComplimentPanel/buyerComplimentButton");
				game.Click(Dialog + "discountPanel/discountButton");
				game.Frames(10);
				Assert.True(game.user.FindVisitorByIndex(0).HasBeenComplimented);
				Assert.False(Player.Host.Click(Dialog + "surchargePanel/surchargeButton"), "a discounted customer was surcharged too");
				Assert.False(ServerVisitor(game, 0).TryGetValue("isDis", out var sent) && (bool)sent, "the answers were sent before the sale");
				game.Click(Dialog + "sellButton");

				Assert.True(game.RunUntil(() => (long)game.server.User["gold"] == gold + 15, 300), "server gold " + game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.user.Gold == gold + 15, 300), "gold shown " + game.user.Gold);
			}
		}

		// P05: the player suggests another item from the inventory (a knife); the customer takes it and it is sold.
		[Fact]
		public void CustomerIsSuggestedAnotherItemAndSoldIt()
		{
			using (var game = GameSession.InShop())
			{
				CustomerWalksInAndIsPressed(game);

				game.Click(Dialog + "suggestPanel/suggestButton");
				Assert.True(game.RunUntil(() => game.user.FindVisitorByIndex(0).RequestedUid != "shortsword", 30));
				string suggested = game.user.FindVisitorByIndex(0).RequestedUid;
				long before = ServerQuantity(game, suggested);
				game.Click(Dialog + "sellButton");

				Assert.True(game.RunUntil(() => ServerQuantity(game, suggested) == before - 1, 300), "the suggested " + suggested + " was not sold");
				Assert.Equal(3L, ServerQuantity(game, "shortsword"));
			}
		}

		// P05: a customer who sells: the player bargains once, then buys the item at the bargained price.
		[Fact]
		public void SellerIsBargainedWithThenBoughtFrom()
		{
			using (var game = GameSession.InShop())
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

		// P05: a customer whose time is up leaves by himself (the server's VisitorLeaveEvent): out of the game's shop and its world.
		[Fact]
		public void CustomerWhoseTimeIsUpLeaves()
		{
			using (var game = GameSession.InShop())
			{
				game.server.VisitorEnter(Customer("buyer", System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 2000L));
				Assert.True(game.RunUntil(() => Visitor("theor") != null, 300), "the customer did not come in");

				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "", 600), "the server stand-in still has the customer");
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.FindVisitorByIndex(0).Uid), 300), "the customer did not leave the game's shop");
				Assert.True(game.RunUntil(() => Visitor("theor") == null, 900), "the customer is still in the shop's world");
			}
		}
	}
}
