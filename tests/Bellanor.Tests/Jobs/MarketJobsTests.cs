using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // P23 the roulette to its end, P22 bags and chests opened with gems, P13 the trade market (issue 14).
    public class MarketJobsTests
    {
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Roulette = "ViewManager/LayoutRoulette/ViewRoulette/roulettePanel/RouletteControl/";

        // The shopkeeper's card (the player button of the top panel) leads to the roulette.
        static void OpenRoulette(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/buttonPlayer");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
            game.Frames(2);
            game.Click(Window + "DetailShopkeeperControl/rouletteButton");
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateRoulette>() && !Game.instance.views.IsInTransition(), 600), "the roulette was not reached");
            game.Frames(2);
        }

        [Fact]
        public void SpinTheRouletteToItsEnd()
        {
            using (var game = GameSession.InShop())
            {
                OpenRoulette(game);
                var control = UnityEngine.Object.FindObjectOfType<RouletteControl>();
                game.Click(Roulette + "rollButton");
                // the wheel stops on the reward, shows it, and gives the exit back
                Assert.True(game.RunUntil(() => control.exitButton.interactable && control.skipButton.gameObject.activeSelf, 900), game.Tree());
                Assert.Contains(control.rewardWon.text, game.Tree());
                Assert.False(string.IsNullOrEmpty(control.rewardWon.text));
            }
        }
    }
}
