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
		const string Npcs = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/NPCsRoot/";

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
		// the shop; the player taps the customer, which opens the dialog.
		static void CustomerWalksInAndIsPressed(GameSession game)
		{
			game.server.VisitorEnter(new Dictionary<string, object> { { "index", 0L }, { "locked", false }, { "uid", "theor" }, { "type", "buyer" },
				{ "level", 1L }, { "reqUid", "shortsword" }, { "reqQual", 0L }, { "seed", 7L }, { "leaveAt", 0L }, { "secondsLeaveIn", 600L } });
			Assert.True(game.RunUntil(() => Arrived(Visitor("theor")), 900), "the customer did not walk into the shop");
			game.Tap(Npcs + "theor");
			game.Frames(30);
			Assert.Contains("itemName \"Short Sword\"", game.Tree());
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

				game.Click(Dialog + "buyerRefuseButton");
				Assert.True(game.RunUntil(() => (string)ServerVisitor(game, 0)["uid"] == "", 300), "the server stand-in still has the customer");
				Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.FindVisitorByIndex(0).Uid), 300), "the customer is still in the game's shop");
				Assert.Equal(gold, (long)game.user.Gold);
				Assert.Equal(3L, (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == "shortsword")["q"]);
			}
		}
	}
}
