using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
	// Issue 12: recruit a hero, send heroes on a quest, repair after a quest (P07, P09, P10).
	public class TavernJobsTests
	{
		const string TavernButton = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton";
		const string Description = "WindowManager/stacksManager/fullscreenStack/stack/HeroDescriptionControl/";
		const string Npcs = "ViewManager/LayoutTavern/ViewTavern/WorldRoot/NPCsRoot/";

		static void GoToTavern(GameSession game)
		{
			game.Click(TavernButton);
			Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
		}

		static Dictionary<string, object> ServerHero(GameSession game, string uid)
		{
			return ((List<object>)game.server.User["customers"]).Cast<Dictionary<string, object>>().First(h => (string)h["uid"] == uid);
		}

		// the tavern's world spawns the heroes the tavern offers as recruits walking in; the player taps one and its
		// description opens with a recruit button priced from its data
		static void OpenRecruit(GameSession game, string uid)
		{
			GoToTavern(game);
			Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<HeroRecruitAI>().Any(r => r.hero.Uid == uid && r.CanClick()), 300), game.Tree());
			game.Tap(Npcs + uid);
			Assert.True(game.RunUntil(() => game.Tree().Contains("HeroDescriptionControl"), 60), game.Tree());
			game.Frames(2);
		}

		// P07: tavern -> tap the recruit -> Recruit (RecruitHero): the hero is the player's, the gold is paid, on the
		// server and in the game, and the gold shown drops
		[Fact]
		public void RecruitsAHeroInTheTavern()
		{
			using (var game = GameSession.InShop())
			{
				long gold = (long)game.user.Gold;
				OpenRecruit(game, "minh");
				Assert.Contains("titleText \"Recruit\"", game.Tree());

				game.Click(Description + "recruitButton");
				Customer minh = game.user.Customers.First(c => (string)c.Uid == "minh");
				Assert.True(game.RunUntil(() => !minh.isLocked && (long)game.user.Gold == gold - 1000, 120), game.Tree());
				Assert.False(minh.isRecruitable);
				Assert.False((bool)ServerHero(game, "minh")["locked"]);
				Assert.Equal(gold - 1000, (long)game.server.User["gold"]);
				Assert.True(game.RunUntil(() => game.Tree().Contains("textGold \"" + (gold - 1000).ToString("N0") + "\""), 60), game.Tree());
			}
		}

		// P07 rule: with less gold than the recruit's price the recruit button cannot be pressed and nothing is sent
		[Fact]
		public void TooLittleGoldCannotRecruit()
		{
			using (var game = GameSession.InShop())
			{
				game.server.User["gold"] = 900L;
				game.server.Push("GoldChangeEvent", new Dictionary<string, object> { { "gold", 900L } });
				Assert.True(game.RunUntil(() => (long)game.user.Gold == 900, 60));
				OpenRecruit(game, "minh");

				Assert.False(UnityEngine.Object.FindObjectOfType<HeroDescriptionControl>().recruitButton.interactable);
				Assert.ThrowsAny<System.Exception>(() => game.Click(Description + "recruitButton"));
				game.Frames(30);
				Assert.True(game.user.Customers.First(c => (string)c.Uid == "minh").isLocked);
				Assert.True((bool)ServerHero(game, "minh")["locked"]);
				Assert.Equal(900L, (long)game.server.User["gold"]);
			}
		}
	}
}
