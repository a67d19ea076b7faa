using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
	// Issues 12 and 13: heroes, quests, repairs, PvP. What runs from the start so far: the tavern and its heroes list.
	public class HeroJobsTests
	{
		const string TavernButton = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton";
		const string HeroesButton = "ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/buttonsLayout/heroes";

		static bool InTavern(GameSession game)
		{
			return Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle();
		}

		// P07/P08 entry: shop -> tavern -> heroes: the owned heroes are listed as cards; the hero the tavern offers for
		// recruiting is held as recruitable (locked, offered by the modifier) and is not in the owned list.
		[Fact]
		public void TavernHeroesListsOwnedHeroesAndHoldsTheRecruit()
		{
			using (var game = GameSession.InShop())
			{
				game.Click(TavernButton);
				Assert.True(game.RunUntil(() => InTavern(game), 300), game.Tree());

				game.Click(HeroesButton);
				Assert.True(game.RunUntil(() => game.Tree().Contains("theorCard"), 120), game.Tree());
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
	}
}
