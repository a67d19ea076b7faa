using System.Collections.Generic;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Issues 10 and 11: the shop's jobs (customers, workers, bulk orders, furnishing, expanding, decorating,
    // the shopkeeper's looks), each from Bootstrap against the server stand-in.
    public class ShopJobsTests
    {
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string TopPanel = "ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/";
        const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Popup = "WindowManager/stacksManager/popupStack/stack/";

        // Presses a control as the player's `click` does, then lets the game run a second of frames.
        static void Press(GameSession game, string path)
        {
            game.Click(path);
            game.Frames(30);
        }

        static Dictionary<string, object> ServerEmployee(GameSession game, int index)
        {
            return (Dictionary<string, object>)((List<object>)game.server.User["employees"])[index];
        }

        static string ServerGender(GameSession game)
        {
            return (string)((Dictionary<string, object>)game.server.User["shopkeeper"])["gender"];
        }

        // P06: the workers' screen, its banner's "add slot", and the popup's gold button unlock the next worker slot.
        [Fact]
        public void WorkerSlotIsUnlockedWithGold()
        {
            using (var game = GameSession.InShop())
            {
                long gold = game.user.Gold;
                Assert.True((bool)game.user.Employees[2].Locked);

                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                Press(game, Popup + "AlertPopupControl/goldAdvanced");

                Assert.True(game.RunUntil(() => !game.user.Employees[2].Locked, 200), game.Tree());
                Assert.True(game.user.Gold < gold);
                Assert.False((bool)ServerEmployee(game, 2)["locked"]);
                Assert.Equal(game.user.Gold, (long)game.server.User["gold"]);
            }
        }

        // P19: the player's card, "customize", then the other gender's button changes the shopkeeper's gender.
        [Fact]
        public void ShopkeeperGenderIsChanged()
        {
            using (var game = GameSession.InShop())
            {
                string before = game.user.Shopkeeper.gender.value;

                Press(game, TopPanel + "buttonPlayer");
                Press(game, Fullscreen + "DetailShopkeeperControl/skCustomizationsControl/customizeButton");
                Press(game, Fullscreen + "AvatarControl/" + (before == "f" ? "maleButton" : "femaleButton"));

                Assert.True(game.RunUntil(() => game.user.Shopkeeper.gender.value != before, 200), game.Tree());
                Assert.Equal(game.user.Shopkeeper.gender.value, ServerGender(game));
            }
        }
            // P06 rules: a slot above the player's level has no gold price to press; it is bought with gems.
        [Fact]
        public void WorkerSlotAboveThePlayersLevelIsBoughtOnlyWithGems()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600), "the start-up popups did not end\n" + game.Tree());
                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                Press(game, Popup + "AlertPopupControl/goldAdvanced");
                Assert.True(game.RunUntil(() => !game.user.Employees[2].Locked, 200), game.Tree());
                long gems = game.user.Gems;

                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                Assert.False(Player.Host.Click(Popup + "AlertPopupControl/goldAdvanced"), "the gold price of a level 10 slot was pressed");
                Press(game, Popup + "AlertPopupControl/BuyWithGemsWorkerSlotButton");
                Assert.Equal(gems, game.user.Gems);
                Press(game, Popup + "AlertPopupControl/gemsAdvancedCurrency"); // the gems price asks for a second press

                Assert.True(game.RunUntil(() => !game.user.Employees[3].Locked, 200), game.Tree());
                Assert.Equal(gems - 80, (long)game.server.User["gems"]);
                Assert.True(game.RunUntil(() => game.user.Gems == gems - 80, 300), "gems shown: " + game.user.Gems);
                Assert.False((bool)ServerEmployee(game, 3)["locked"]);
            }
        }

        // P06 error path: the server refuses a slot the player cannot pay; the slot stays locked on both sides.
        [Fact]
        public void WorkerSlotRefusedByTheServerStaysLocked()
        {
            using (var game = GameSession.InShop())
            {
                game.server.User["gold"] = 0L;
                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                Press(game, Popup + "AlertPopupControl/goldAdvanced");
                game.Frames(60);

                Assert.True((bool)game.user.Employees[2].Locked);
                Assert.True((bool)ServerEmployee(game, 2)["locked"]);
                Assert.Equal(0L, (long)game.server.User["gold"]);
            }
        }
            // P14: the bulk merchant visits the shop; once his three items are delivered (the server's Ack), pressing him completes the order.
        [Fact]
        public void DeliveredBulkOrderIsCompleted()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var bulk = new Dictionary<string, object> { { "uid", "smith01" }, { "state", (long)Bulk.State.Visit }, { "start", now }, { "end", now + 3600000L },
                    { "item1", false }, { "item2", false }, { "item3", false }, { "secondsEndsIn", 3600L } };
                game.server.User["bulk"] = bulk;
                game.server.Push("UpdateBulkEvent", new Dictionary<string, object>(bulk));
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<BulkAI>() != null, 300), "no bulk merchant in the shop");

                bulk["state"] = (long)Bulk.State.Ack;
                bulk["item1"] = bulk["item2"] = bulk["item3"] = true;
                game.server.Push("UpdateBulkEvent", new Dictionary<string, object>(bulk));
                Assert.True(game.RunUntil(() => game.user.Bulk.currentState == Bulk.State.Ack, 100));
                long gold = game.user.Gold, gems = (long)game.server.User["gems"];

                // the merchant has walked in (his bubble shows); the player taps him
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<BulkAI>().GetComponentInChildren<AiBubble>() != null, 600), "the merchant did not walk in");
                game.Tap("ViewManager/LayoutWorkshop/ViewShop/WorldRoot/NPCsRoot/smith01");

                Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.Bulk.uid.value) && game.user.Gold > gold, 300), "gold " + game.user.Gold + " bulk " + game.user.Bulk.uid.value + "\n" + game.Tree());
                Assert.Equal(0L, (long)((Dictionary<string, object>)game.server.User["bulk"])["state"]);
                Assert.Equal(game.user.Gold, (long)game.server.User["gold"]);
                // smith01's rewards: gold,500 / gems,5 / chest_wood:0,1
                Assert.Equal(gold + 500, game.user.Gold);
                Assert.Equal(gems + 5, (long)game.server.User["gems"]);
            }
        }
            // P06: the workers' screen, the blacksmith's card, its detail's "fire" and the confirmation fire the blacksmith.
        [Fact]
        public void WorkerIsFired()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                Assert.Equal("blacksmith", (string)game.user.Employees[0].Uid);

                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/cardsPanel/WorkerCardsControl/listView/Content/blacksmithCardControl/selectionButton");
                Press(game, Fullscreen + "DetailWorkerControl/fireButton");
                Press(game, Popup + "AlertPopupControl/positiveButton");

                Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.Employees[0].Uid), 200), game.Tree());
                Assert.Equal("", (string)ServerEmployee(game, 0)["uid"]);
                Assert.Equal("carpenter", (string)game.user.Employees[1].Uid);
            }
        }
            // P17: the furniture screen's banner "upgrade shop", then the detail's gold price expand the shop.
        [Fact]
        public void ShopIsExpandedWithGold()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                long level = game.user.ShopLevel.value, gold = game.user.Gold;

                Press(game, Nav + "modules");
                Press(game, Fullscreen + "ModuleControl/CardsListHalfControl/ModuleBannerControl/addModuleButton");
                Press(game, Fullscreen + "DetailUpgradeShopControl/goldButton");

                Assert.True(game.RunUntil(() => game.user.ShopLevel.value == level + 1, 200), game.Tree());
                Assert.True(game.user.Gold < gold);
                Assert.Equal(level + 1, (long)game.server.User["sLevel"]);
                Assert.Equal(game.user.Gold, (long)game.server.User["gold"]);
            }
        }
    }
}
