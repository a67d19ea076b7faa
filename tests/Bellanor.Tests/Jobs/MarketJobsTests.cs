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
            // The chest room is reached from the tavern's navigation bar.
        static void OpenChestRoom(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && !Game.instance.views.IsInTransition(), 600), "the tavern was not reached");
            game.Frames(2);
            game.Click("ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/chests");
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateChest>() && !Game.instance.views.IsInTransition(), 600), "the chest room was not reached");
            game.Frames(5);
        }

        const string ChestPanel = "ViewManager/LayoutChest/ViewChest/chestPanel/ChestControl/";

        static Dictionary<string, object> ServerItem(GameSession game, string uid)
        {
            return ((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid);
        }

        // The server takes the player's key away (as a use elsewhere would), pushed like its other inventory changes.
        static void DropKey(GameSession game)
        {
            var key = ServerItem(game, "key_chest_wood");
            key["q"] = 0L;
            game.server.Push("InventoryChangeEvent", key);
            Assert.True(game.RunUntil(() => game.user.FindInventoryItemProxyByUid("key_chest_wood").Quantity == 0, 100));
        }

        [Fact]
        public void SeeTheLootChancesOfAChest()
        {
            using (var game = GameSession.InShop())
            {
                OpenChestRoom(game);
                game.Click(ChestPanel + "lootDropInfoButton");
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<DetailLootDropRowControl>().Length > 0, 200), game.Tree());
                Assert.Contains("{\"command\":\"GetChestChances\",\"itemUid\":\"chest_wood\"}", game.server.Frames().Select(f => f.Substring(2)));
                Assert.Contains("DetailLootDropRateControl", game.Tree());
                Assert.Contains("\"Wooden chest\"", game.Tree());
            }
        }

        [Fact]
        public void OpenAChestWithGems()
        {
            using (var game = GameSession.InShop())
            {
                OpenChestRoom(game);
                DropKey(game);
                game.Frames(5);
                var chest = game.user.FindInventoryItemProxyByUid("chest_wood");
                Assert.Equal(10L, chest.Price);

                // without a key the open button asks to confirm the gems, then opens
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButton");
                game.Frames(2);
                game.Click("ViewManager/LayoutChest/ViewChest/confirmControl/confirmButton");
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("OpenChestEvent")), 200), game.Tree());
                Assert.True(game.RunUntil(() => chest.Quantity == 0, 100));
                Assert.Contains(game.server.Frames(), f => f.Contains("GemsChangeEvent") && f.Contains("\"gems\":90"));
                Assert.Equal(90L, (long)game.server.User["gems"]);
                Assert.Equal(0L, (long)ServerItem(game, "chest_wood")["q"]);
            }
        }

        [Fact]
        public void AChestIsNotOpenedWithTooFewGems()
        {
            using (var game = GameSession.InShop())
            {
                OpenChestRoom(game);
                DropKey(game);
                // the player has spent all but 5 gems (both sides hold it)
                game.server.User["gems"] = 5L;
                game.user.Gems.value = 5;

                // the game shows the missing gems popup and sends nothing
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButton");
                game.Frames(5);
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"OpenChest\""));
                Assert.Contains("AlertPopupControl", game.Tree());

                // the server refuses a chest it would have to give away
                Game.instance.ServerSend("command", "OpenChest", "itemUid", "chest_wood");
                game.Frames(10);
                Assert.Equal(1L, (long)ServerItem(game, "chest_wood")["q"]);
                Assert.Equal(5L, (long)game.server.User["gems"]);
                Assert.Equal(1L, game.user.FindInventoryItemProxyByUid("chest_wood").Quantity);
            }
        }
            const string Trade = Window + "TradeControl/";
        const string FirstTrade = Trade + "mainContent/TradeItemsControl/listView/Content/TradeItemControl/";
        const string Confirmation = "WindowManager/stacksManager/popupStack/stack/TradeConfirmation/";

        // The trade house of the shop's navigation bar, on its offers.
        static void OpenOffers(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/tradeHouse");
            Assert.True(game.RunUntil(() => game.Tree().Contains("TradeControl"), 100), game.Tree());
            game.Frames(5);
            game.Click(Trade + "offerButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("TradeItemControl"), 200), game.Tree());
        }

        [Fact]
        public void BrowseTheOffersAndOpenOne()
        {
            using (var game = GameSession.InShop())
            {
                OpenOffers(game);
                // the world's offers are listed: Ana's two short swords for 40 gold or 4 gems, and no request
                Assert.Contains("{\"command\":\"GetTradeItems\",\"trade\":\"recent\",\"tradeType\":\"offer\"}", game.server.Frames().Select(f => f.Substring(2)));
                Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<TradeItemControl>().Length);
                Assert.Contains("goldPrice \"40\"", game.Tree());
                Assert.Contains("itemQuantity \"x2\"", game.Tree());

                // a row opens its purchase confirmation
                game.Click(FirstTrade + "selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradeConfirmation"), 100), game.Tree());
                Assert.Contains("itemName \"Short Sword\"", game.Tree());
                Assert.Equal(TradeControl.Mode.Offer, UnityEngine.Object.FindObjectOfType<TradeConfirmation>().tradeMode);
            }
        }
    }
}
