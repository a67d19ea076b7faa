using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // The roulette to its end, bags and chests opened with gems, the trade market.
    public class MarketJobsTests
    {
        /// <summary>
        /// both prefixes end in a slash: names are appended directly to them
        /// </summary>
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Roulette = "ViewManager/LayoutRoulette/ViewRoulette/roulettePanel/RouletteControl/";

        // The shopkeeper's card (the player button of the top panel) leads to the roulette.
        static void OpenRoulette(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/buttonPlayer");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
            game.Frames(2);
            game.Click(Window + "DetailShopkeeperControl/rouletteButton");
            // the roulette state alone is not enough: the click waits until the view's transition
            // is over
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateRoulette>() && !Game.instance.views.IsInTransition(), 600), "the roulette was not reached");
            game.Frames(2);
        }

        // With no spin left and one spin already made, a spin costs the level's price and the consecutive increase (level 5:
        // 30 + 2); bought with gems, the wheel stops on one of its own items, the server's prize; the streak and the
        // consecutive spins move, and the next spin costs 2 more, which the 8 gems left do not pay: the confirmation
        // is gone and the roll button tells the player so.
        [Fact]
        public void SpinTheRouletteWithGemsToItsEnd()
        {
            using (var game = GameSession.InShop(server =>
            {
                var roulette = (Dictionary<string, object>)server.User["roulette"];
                roulette["spins"] = 0L;
                roulette["cSpins"] = 1L;
                server.User["gems"] = 40L;
            }))
            {
                OpenRoulette(game);
                var control = UnityEngine.Object.FindObjectOfType<RouletteControl>();
                // 32 is the level-5 price 30 plus one consecutive spin's 2
                Assert.Equal("32", control.rollButtonGems.text);
                // each item as "type,uid,quantity,quality", so the won one is compared by value
                // against the wheel's own items
                var wheel = control.rouletteObjControl.items.Select(i => i.reward).Select(r => r.type + "," + r.uid + "," + r.quantity + "," + r.quality).ToList();
                long gems = game.user.Gems;
                game.Click(Roulette + "rollButton");
                game.Frames(2);
                game.Click(Roulette + "confirmControl/confirmButton");
                // the wheel stops on the reward, shows it, and gives the exit back
                Assert.True(game.RunUntil(() => control.exitButton.interactable && control.skipButton.gameObject.activeSelf, 900), game.Tree());
                Assert.Contains(control.rewardWon.text, game.Tree());
                // Single: exactly one wheel item is in its Won mode
                var won = control.rouletteObjControl.items.Single(i => i.mode == RouletteItemControl.Mode.Won).reward;
                Assert.Contains(won.type + "," + won.uid + "," + won.quantity + "," + won.quality, wheel);
                // the server took exactly the 32 shown on the roll button
                Assert.Equal(gems - 32, (long)game.server.User["gems"]);
                Assert.Equal(1L, (long)game.user.Roulette.Streak);
                // the bought spin raised the consecutive spins from 1 to 2
                Assert.Equal(2L, (long)game.user.Roulette.ConsecutiveSpins);
                // skipped twice, as after every roll in the free-spin test, before the roll button
                // is read again
                game.Click(Roulette + "skipButton");
                game.Click(Roulette + "skipButton");
                // the next spin's price: 30 + 2 for each of the two consecutive spins, 34, more
                // than the 8 gems left
                Assert.True(game.RunUntil(() => control.rollButtonGems.text == "34", 300), control.rollButtonGems.text);
                Assert.False(control.confirmControl.gameObject.activeInHierarchy);
                game.Click(Roulette + "rollButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Not enough gems\""), 100), game.Tree());
                Assert.False(control.confirmControl.gameObject.activeInHierarchy);
                // 40 - 32 = 8 gems: the failed roll took none
                Assert.Equal(8L, (long)game.user.Gems);
            }
        }

        // The wheel's spin slot pays a free spin: the player spins his free spins (no visitor comes meanwhile) until the
        // wheel stops on it, and has one spin more than he would have had.
        [Fact]
        public void ASpinWonOnTheWheelIsAFreeSpin()
        {
            using (var game = GameSession.InShop(server =>
            {
                ((Dictionary<string, object>)server.User["roulette"])["spins"] = 12L;
                server.VisitorEverySeconds = 0;
            }))
            {
                OpenRoulette(game);
                var control = UnityEngine.Object.FindObjectOfType<RouletteControl>();
                // left is the count of free spins after each roll: 12 before the first, 0 after
                // the last
                for (long left = 11; left >= 0; left--)
                {
                    Assert.True(game.RunUntil(() => game.Tree().Contains("rollButton [button]"), 300), game.Tree());
                    game.Click(Roulette + "rollButton");
                    Assert.True(game.RunUntil(() => control.skipButton.gameObject.activeSelf && control.exitButton.interactable, 900), game.Tree());
                    var won = control.rouletteObjControl.items.Single(i => i.mode == RouletteItemControl.Mode.Won).reward;
                    game.Click(Roulette + "skipButton");
                    game.Click(Roulette + "skipButton");
                    // any other prize goes on to the next roll
                    if (won.type != RouletteLevelData.Item.Type.Spin) continue;
                    // a spin prize puts the count one above left: with 11 left after the first
                    // roll the button reads "Spin x12"
                    Assert.True(game.RunUntil(() => control.freeSpinsText.text == "Spin x" + (left + 1), 300), control.freeSpinsText.text);
                    Assert.Equal(left + 1, (long)game.user.Roulette.TotalSpins);
                    return;
                }
                // twelve rolls without the spin slot end the test
                Assert.Fail("the wheel never stopped on its spin slot");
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

        // Without its key the room shows another chest first: the player turns to the wooden chest.
        static void SelectWoodenChest(GameSession game)
        {
            Assert.True(game.RunUntil(() => game.Tree().Contains("leftButton [button]"), 600), game.Tree());
            game.Click(ChestPanel + "leftButton");
            // the count held shows in brackets
            Assert.True(game.RunUntil(() => game.Tree().Contains("bannerChestTypeText \"Wooden chest (1)\"") && game.Tree().Contains("exitButton [button]"), 600), game.Tree());
            // frames for the turn to settle before a button of the room is pressed
            game.Frames(30);
        }

        static Dictionary<string, object> ServerItem(GameSession game, string uid)
        {
            return ServerItem(game.server, uid);
        }

        static Dictionary<string, object> ServerItem(GameServer.Server server, string uid)
        {
            return ((List<object>)server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid);
        }

        // A starting user without a chest key (used elsewhere).
        static void NoKey(GameServer.Server server)
        {
            // the server's count of the wooden chest's key is set to 0, so the chest is opened
            // with gems
            ServerItem(server, "key_chest_wood")["q"] = 0L;
        }

        // The room's arrows go chest to chest past the keys: from the wooden chest (its key held), right to the treasure bag, then back.
        [Fact]
        public void TurnTheChestRoomsArrows()
        {
            using (var game = GameSession.InShop())
            {
                // the arrow must be there too, so the next click lands
                System.Func<string, bool> shows = chest => game.Tree().Contains("bannerChestTypeText \"" + chest + "\"") && game.Tree().Contains("rightButton [button]");
                OpenChestRoom(game);
                Assert.True(game.RunUntil(() => shows("Wooden chest (1)"), 600), game.Tree());
                game.Click(ChestPanel + "rightButton");
                Assert.True(game.RunUntil(() => shows("Treasure bag (1)"), 600), game.Tree());
                game.Frames(30);
                game.Click(ChestPanel + "rightButton");
                Assert.True(game.RunUntil(() => shows("Wooden chest (1)"), 600), game.Tree());
            }
        }

        [Fact]
        public void SeeTheLootChancesOfAChest()
        {
            using (var game = GameSession.InShop())
            {
                OpenChestRoom(game);
                game.Click(ChestPanel + "lootDropInfoButton");
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectsOfType<DetailLootDropRowControl>().Length > 0, 200), game.Tree());
                // Substring(2) drops each frame's two-character direction mark, so the command
                // JSON is compared as sent
                Assert.Contains("{\"command\":\"GetChestChances\",\"itemUid\":\"chest_wood\"}", game.server.Frames().Select(f => f.Substring(2)));
                Assert.Contains("DetailLootDropRateControl", game.Tree());
                Assert.Contains("\"Wooden chest\"", game.Tree());
                // the wooden chest holds the six items up to its level, one each: a chance of 16.7% each
                Assert.Equal(6, game.Tree().Split('\n').Count(l => l.Trim() == "chanceText \"16.7%\""));
            }
        }

        // A priced chest shows its possible prizes in turn, blueprints, items and special items: the leather chest has no special items at its levels
        [Fact]
        public void AChestWithoutSpecialItemsShowsItsPossiblePrizes()
        {
            // a leather chest of level 3 is added as a copy of the wooden chest's entry; the new
            // dictionary leaves chest_wood's own fields as they were
            using (var game = GameSession.InShop(s => ((List<object>)s.User["inventory"]).Add(new Dictionary<string, object>(ServerItem(s, "chest_wood")) { ["uid"] = "chest_leather", ["level"] = 3L })))
            {
                OpenChestRoom(game);
                Assert.True(game.RunUntil(() => game.Tree().Contains("leftButton [button]"), 600), game.Tree());
                game.Frames(30);
                game.Click(ChestPanel + "rightButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("bannerChestTypeText \"Leather chest (1)\""), 600), game.Tree());
                // frames for the possible prizes to cycle through each group before the error
                // reports are read
                game.Frames(600);
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("ReportError"));
            }
        }

        [Fact]
        public void OpenAChestWithGems()
        {
            // its prize: the recipe of the leather vest, which the player has not yet
            using (var game = GameSession.InShop(s => { NoKey(s); ((Dictionary<string, object>)s.World["chests"])["chest_wood"] = new List<object> { new Dictionary<string, object> { { "uid", "leathervest" }, { "type", "recipe" }, { "c", 1L }, { "w", 1L } } }; }))
            {
                OpenChestRoom(game);
                SelectWoodenChest(game);
                var chest = game.user.FindInventoryItemProxyByUid("chest_wood");
                // the wooden chest costs 10 gems without its key
                Assert.Equal(10L, chest.Price);

                // without a key the open button asks to confirm the gems (the room's own confirmation, none of the chest's);
                // a press beside it cancels: hidden, nothing bought
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButtonPanel/gemsButton");
                game.Frames(2);
                // exactly one confirm button in the tree: the room's, none from the chest
                Assert.Single(game.Tree().Split('\n'), l => l.Trim() == "confirmButton [button]");
                game.Click("ViewManager/LayoutChest/ViewChest/confirmControl/exitButton");
                game.Frames(2);
                Assert.DoesNotContain("confirmButton", game.Tree());
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"OpenChest\""));
                // asked again, the confirm opens the chest once and the confirmation is gone
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButtonPanel/gemsButton");
                game.Frames(2);
                game.Click("ViewManager/LayoutChest/ViewChest/confirmControl/confirmButton");
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("OpenChestEvent")), 200), game.Tree());
                // the bought chest is used up at once
                Assert.True(game.RunUntil(() => chest.Quantity == 0, 100));
                // exactly one OpenChest was sent, after the confirm and none after the cancel
                Assert.Single(game.server.Frames(), f => f.Contains("\"OpenChest\""));
                Assert.DoesNotContain("confirmButton", game.Tree());
                Assert.DoesNotContain("gemsButton [button", game.Tree()); // hidden with its panel, old price and all
                // 100 - 10 = 90: the chest's 10 gems taken from the starting 100
                Assert.Contains(game.server.Frames(), f => f.Contains("GemsChangeEvent") && f.Contains("\"gems\":90"));
                Assert.Equal(90L, (long)game.server.User["gems"]);
                Assert.Equal(0L, (long)ServerItem(game, "chest_wood")["q"]);
                // a new blueprint, not a duplicate's crafts
                Assert.True(game.RunUntil(() => game.Tree().Contains("topText \"Blueprint discovered\""), 200), game.Tree());
                Assert.DoesNotContain("Duplicate blueprint", game.Tree());
                Assert.True(game.user.FindInventoryItemByUid("leathervest").CanCraft.value);
            }
        }

        [Fact]
        public void AChestIsNotOpenedWithTooFewGems()
        {
            // the player has no key and has spent all but 5 gems
            using (var game = GameSession.InShop(s => { NoKey(s); s.User["gems"] = 5L; }))
            {
                OpenChestRoom(game);
                SelectWoodenChest(game);

                // the game shows the missing gems popup and sends nothing
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButtonPanel/gemsButton");
                game.Frames(5);
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"OpenChest\""));
                Assert.Contains("AlertPopupControl", game.Tree());
            }
        }
        /// <summary>
        /// the CardsListControl path, ending in a slash so that names are appended directly
        /// </summary>
        const string Inventory = Window + "InventoryControl/CardsListControl/";

        // A bag from the inventory: the crafting slot opens the inventory, its inventory tab lists the bag, whose card leads to the chest room.
        [Fact]
        public void OpenABagFromTheInventory()
        {
            using (var game = GameSession.InShop())
            {
                var slot = Player.Host.Find("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content")
                    .GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == 1);
                game.Click(GameSession.PathOf(slot.button)); // the slots share one name in the tree: "name#k"
                game.Frames(10);
                game.Click(Inventory + "contextPanel/InventoryFiltersControl/modeToggleGroup/toggles/inventory");
                game.Frames(10);
                game.Click(Inventory + "cardsPanel/InventoryCardsControl/listView/Content/bag_treasureCard/selectionButton");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateChest>() && !Game.instance.views.IsInTransition(), 600), "the chest room was not reached");
                game.Frames(5);
                Assert.Contains("bannerChestTypeText \"Treasure bag (1)\"", game.Tree());
                // a bag has no loot chances to show
                Assert.DoesNotContain("lootDropInfoButton", game.Tree());

                // a bag has no price: it opens without key or gems, and its prize is shown
                long gems = game.user.Gems;
                game.Click(ChestPanel + "openBagButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("EventPopupControl"), 600), game.Tree());
                // the prize is the inventory entry whose uid is named in the last OpenBagEvent's
                // "u" field
                var opened = game.server.Frames().Last(f => f.Contains("OpenBagEvent"));
                var prize = ((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => opened.Contains("\"u\":\"" + (string)i["uid"] + "\""));
                Assert.Equal(0L, game.user.FindInventoryItemProxyByUid("bag_treasure").Quantity);
                Assert.Equal(0L, (long)ServerItem(game, "bag_treasure")["q"]);
                // the client's count of the prize matches the server's
                Assert.Equal((long)prize["q"], game.user.FindInventoryItemByUid((string)prize["uid"]).Q.value);
                // the bag cost no gems
                Assert.Equal(gems, game.user.Gems.value);
                Assert.Contains("{\"command\":\"OpenBag\",\"itemUid\":\"bag_treasure\"}", game.server.Frames().Select(f => f.Substring(2)));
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
                // three rows listed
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
    
        const string Detail = Trade + "mainContent/TradeDetailControl/";
        const string Cards = Window + "InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/";

        static Dictionary<string, object> MarketEntry(GameSession game, string tradeKey)
        {
            return ((List<object>)game.server.World["market"]).Cast<Dictionary<string, object>>().First(m => (string)m["tradeKey"] == tradeKey);
        }

        // The trade house opens on the player's own trade slots; a list tab's first row opens its confirmation.
        static void OpenTradeHouse(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/tradeHouse");
            Assert.True(game.RunUntil(() => game.Tree().Contains("TradeControl"), 100), game.Tree());
            game.Frames(5);
        }

        // The trade house's "create request" for a longsword: its detail shows, and the price it asks is returned.
        static long OpenLongswordRequest(GameSession game)
        {
            OpenTradeHouse(game);
            game.Click(Detail + "creationPanel/creationRequestButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("longswordCard"), 100), game.Tree());
            game.Click(Cards + "longswordCard/selectionButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Create request\""), 100), game.Tree());
            // the amount is shown with thousands commas, removed before parsing: "1,250" becomes
            // 1250
            return long.Parse(UnityEngine.Object.FindObjectOfType<TradeDetailControl>().amount.text.Replace(",", ""));
        }

        /// <summary>
        /// the tab names a button under TradeControl; the confirmation is returned a few frames
        /// after it opens
        /// </summary>
        static TradeConfirmation OpenFirstOf(GameSession game, string tab)
        {
            OpenTradeHouse(game);
            game.Click(Trade + tab);
            Assert.True(game.RunUntil(() => game.Tree().Contains("TradeItemControl"), 200), game.Tree());
            game.Click(FirstTrade + "selectionButton");
            Assert.True(game.RunUntil(() => game.Tree().Contains("TradeConfirmation"), 100), game.Tree());
            game.Frames(5);
            return UnityEngine.Object.FindObjectOfType<TradeConfirmation>();
        }

        [Fact]
        public void BuyAnOfferWithGold()
        {
            using (var game = GameSession.InShop())
            {
                var confirmation = OpenFirstOf(game, "offerButton");
                var sword = game.user.FindInventoryItemProxyByUid("shortsword");
                // 3 short swords before the purchase
                Assert.Equal(3L, sword.Quantity);
                // the gems price asks for a confirmation in the view, hidden until then; its cancel hides it and buys nothing
                Assert.False(confirmation.confirmControl.gameObject.activeSelf);
                game.Click(Confirmation + "offerContent/gemsButton");
                game.Frames(2);
                game.Click(Confirmation + "confirmControl/exitButton");
                Assert.False(confirmation.confirmControl.gameObject.activeSelf);

                game.Click(Confirmation + "offerContent/goldButton");
                // 5000 - 40 = 4960 gold, and the bought sword makes 3 into 4
                Assert.True(game.RunUntil(() => game.user.Gold == 4960 && sword.Quantity == 4, 100), game.Tree());
                // the confirmation asks the market again and shows the one sword left
                Assert.True(game.RunUntil(() => confirmation.tradeQuantityLeft.text == "1", 100), game.Tree());
                Assert.Contains("{\"command\":\"TradePurchase\",\"itemUid\":\"shortsword\",\"itemQuality\":0,\"useGems\":false,\"cost\":40}", game.server.Frames().Select(f => f.Substring(2)));
                // the market's count falls from 2 to 1
                Assert.Equal(1L, (long)MarketEntry(game, "t_m1")["count"]);
                Assert.Equal(4L, (long)ServerItem(game, "shortsword")["q"]);
                Assert.Equal(4960L, (long)game.server.User["gold"]);
                // the gems are untouched by a gold purchase
                Assert.Equal(100L, (long)game.server.User["gems"]);
            }
        }

        [Fact]
        public void FulfilARequest()
        {
            using (var game = GameSession.InShop())
            {
                // Ana asks for three knives at 30 gold each; the player has two
                var confirmation = OpenFirstOf(game, "requestButton");
                Assert.Equal(TradeControl.Mode.Request, confirmation.tradeMode);
                // a request shows its fulfil buttons, not the offer's purchase ones
                Assert.False(confirmation.goldButton.gameObject.activeInHierarchy); // the offer's purchase buttons are hidden
                Assert.Contains("itemName \"Knife\"", game.Tree());
                var knife = game.user.FindInventoryItemProxyByUid("knife");

                game.Click(Confirmation + "requestContent/goldContent/goldFulfillButton");
                // 5000 + 30 = 5030 gold for one knife, and the player's 2 knives become 1
                Assert.True(game.RunUntil(() => game.user.Gold == 5030 && knife.Quantity == 1, 100), game.Tree());
                Assert.True(game.RunUntil(() => confirmation.tradeQuantityLeft.text == "2", 100), game.Tree());
                // the request's count falls from 3 to 2
                Assert.Equal(2L, (long)MarketEntry(game, "t_m4")["count"]);
                Assert.Equal(1L, (long)ServerItem(game, "knife")["q"]);
                Assert.Equal(5030L, (long)game.server.User["gold"]);
                // the fulfilled knife is counted as traded once
                Assert.Equal(1L, (long)knife.InventoryItem.TradedCount);
            }
        }

        // The player's own trade slot: an inventory item picked from the inventory, priced, put up, then taken back.
        [Fact]
        public void CreateAnOfferAndCancelIt()
        {
            using (var game = GameSession.InShop())
            {
                OpenTradeHouse(game);
                game.Click(Detail + "creationPanel/creationOfferButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("knifeCard"), 100), game.Tree());
                game.Click(Cards + "knifeCard/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Watch create offer\""), 100), game.Tree());
                // the price first proposed for a knife
                Assert.Contains("amount \"25\"", game.Tree());

                game.Click(Detail + "detailPanel/createButton");
                // the first trade slot, read before the server answers; its Creation goes above 0
                // once the offer is up
                var trade = game.user.Trades[0];
                Assert.True(game.RunUntil(() => (long)trade.Creation > 0, 100), game.Tree());
                Assert.Equal("offer", trade.Data.Type);
                // the knife put up is taken from the 2 held
                Assert.Equal(1L, game.user.FindInventoryItemProxyByUid("knife").Quantity);
                // Single: exactly one market entry belongs to u1
                var offer = ((List<object>)game.server.World["market"]).Cast<Dictionary<string, object>>().Single(m => (string)m["userId"] == "u1");
                Assert.Equal("knife", offer["itemUid"]);
                Assert.Equal(25L, offer["gold"]);
                Assert.True(game.RunUntil(() => game.Tree().Contains("cancelButton [button]"), 50), game.Tree());
                Assert.DoesNotContain("creationOfferButton", game.Tree());

                game.Click(Detail + "detailPanel/cancelButton");
                game.Frames(2);
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                // the cancel clears the slot's Creation back to 0
                Assert.True(game.RunUntil(() => (long)trade.Creation == 0, 100), game.Tree());
                // the knife comes back: 1 becomes 2 again on both sides
                Assert.Equal(2L, game.user.FindInventoryItemProxyByUid("knife").Quantity);
                Assert.Equal(2L, (long)ServerItem(game, "knife")["q"]);
                // the offer's count drops to 0 in the same entry read while it was up
                Assert.Equal(0L, (long)offer["count"]);
                Assert.Contains("creationOfferButton [button]", game.Tree());
            }
        }

        // In the market: the own trade slot's upgrade (PremiumSlot_trades), paid and confirmed (UnlockPremiumSlot)
        [Fact]
        public void MakeATradeSlotPremium()
        {
            using (var game = GameSession.InShop())
            {
                const string Pay = "WindowManager/stacksManager/popupStack/stack/PremiumSlotsPopupControl(Clone)/payButton";
                OpenTradeHouse(game);
                game.Click(Detail + "upgradeSlotButton");
                game.Frames(5);
                game.Click(Pay);
                game.Frames(3);
                game.Click(Pay);
                // the server marks the first trade slot premium
                Assert.True(game.RunUntil(() => (bool)((List<object>)game.server.User["trades"]).Cast<Dictionary<string, object>>().First()["premium"], 120), game.Tree());
                game.Frames(10);
                Assert.True((bool)game.user.Trades[0].Premium.value);
                // once premium the slot's upgrade button is hidden
                Assert.False(UnityEngine.Object.FindObjectOfType<TradeDetailControl>().upgradeSlotButton.gameObject.activeInHierarchy);
            }
        }

        [Fact]
        public void CreateARequest()
        {
            using (var game = GameSession.InShop())
            {
                long price = OpenLongswordRequest(game);

                // the request's gold is held by the server from the player's gold
                game.Click(Detail + "detailPanel/createButton");
                var trade = game.user.Trades[0];
                // the request's price is taken from the 5000 gold as soon as it is up
                Assert.True(game.RunUntil(() => (long)trade.Creation > 0 && game.user.Gold == 5000 - price, 100), game.Tree());
                Assert.Equal("request", trade.Data.Type);
                Assert.Equal("longsword", trade.Data.Uid);
                Assert.Equal(5000L - price, (long)game.server.User["gold"]);
                var request = ((List<object>)game.server.World["market"]).Cast<Dictionary<string, object>>().Single(m => (string)m["userId"] == "u1");
                Assert.Equal("request", request["type"]);
                Assert.Equal(price, (long)request["gold"]);
            }
        }


        const string CityNav = "ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/";

        // The city tab lists the city-mates' requests (Ana asks Rivermoor for two knives); the player fulfils one, then asks the city for an iron cap.
        [Fact]
        public void TradeWithTheCity()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                CityJobsTests.JoinRivermoor(game); // its navigation bar has the trade house
                game.Click(CityNav + "tradeHouse");
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradeControl"), 100), game.Tree());
                game.Frames(5);
                game.Click(Trade + "cityButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradeItemControl"), 200), game.Tree());
                Assert.Contains("{\"command\":\"GetCityTradeItems\"}", game.server.Frames().Select(f => f.Substring(2)));
                Assert.Contains("requesterName \"ana\"", game.Tree());

                game.Click(FirstTrade + "selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradeConfirmation"), 100), game.Tree());
                game.Frames(5);
                Assert.Equal(TradeControl.Mode.City, UnityEngine.Object.FindObjectOfType<TradeConfirmation>().tradeMode);
                var knife = game.user.FindInventoryItemProxyByUid("knife");
                game.Click(Confirmation + "cityTradeContent/fulfillButton");
                // the fulfilled request takes one of the 2 knives
                Assert.True(game.RunUntil(() => knife.Quantity == 1, 100), game.Tree());
                // Cast is deferred: each use below reads the list as it stands then, so the
                // request created later is found through the same variable
                var cityMarket = ((List<object>)game.server.World["cityMarket"]).Cast<Dictionary<string, object>>();
                Assert.True(game.RunUntil(() => game.Tree().Contains("tradeQuantityLeft \"1\""), 100), game.Tree());
                // the city entry's count falls by one, to 1
                Assert.Equal(1L, (long)cityMarket.First(m => (string)m["tradeKey"] == "t_c1")["count"]);
                Assert.Equal(1L, (long)ServerItem(game, "knife")["q"]);
                game.Click(Confirmation + "exitButton");
                game.Frames(10);

                // the player's own city trade slot asks the city for an item of the static data
                game.Click(Trade + "contextContent/TradingSlotsControl/cityContent/TradingSlotControl/button");
                Assert.True(game.RunUntil(() => game.Tree().Contains("ironcapCard"), 100), game.Tree());
                game.Click(Cards + "ironcapCard/selectionButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("cityCreateButton [button]"), 100), game.Tree());
                game.Click(Detail + "detailPanel/cityCreateButton");
                var trade = game.user.CityTrades[0];
                Assert.True(game.RunUntil(() => (long)trade.Creation > 0, 100), game.Tree());
                Assert.Equal("ironcap", trade.Data.Uid);
                Assert.True((bool)trade.IsCity);
                var request = cityMarket.Single(m => (string)m["userId"] == "u1");
                // the request is posted under the joined city
                Assert.Equal("c1", request["city"]);
                Assert.Equal("ironcap", request["itemUid"]);

                // and takes it back: the detail gives way to the city's list again
                game.Click(Detail + "detailPanel/cityCancelButton");
                game.Frames(2);
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                Assert.True(game.RunUntil(() => (long)trade.Creation == 0, 100), game.Tree());
                Assert.Equal(0L, (long)request["count"]);
                // the cancel names city trade 0
                Assert.Contains("{\"command\":\"TradeCancel\",\"trade\":0,\"isCity\":true}", game.server.Frames().Select(f => f.Substring(2)));
                // the cancelled slot's detail goes and the city's list shows again
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradeItemControl") && !game.Tree().Contains("TradeDetailControl"), 100), game.Tree());

                // the city heard of the fulfilled trade: the chat's announcements tab lists it
                game.Click(Window + "TradeControl/exitButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("TradeControl"), 100), game.Tree());
                game.Click(CityNav + "buttonsLayout/chat");
                Assert.True(game.RunUntil(() => game.Tree().Contains("Chat city title (3)"), 120), game.Tree());
                game.Frames(5);
                game.Click("WindowManager/UIHudContent/ChatControl/cityAnnouncementButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("City trade fulfill"), 30), game.Tree());
            }
        }

        static bool Sent(GameSession game, string command)
        {
            // only frames marked "< " count, the ones carrying the client's commands
            return game.server.Frames().Any(f => f.StartsWith("< ") && f.Contains("\"command\":\"" + command + "\""));
        }

        [Fact]
        public void AnOfferIsNotBoughtWithTooLittleGoldOrGems()
        {
            // Ana's swords cost 40 gold or 4 gems; the player has 30 gold and 3 gems
            using (var game = GameSession.InShop(s => { s.User["gold"] = 30L; s.User["gems"] = 3L; }))
            {
                var confirmation = OpenFirstOf(game, "offerButton");
                // 30 gold is short of the 40: the gold button is off
                Assert.False(confirmation.goldButton.interactable);
                // the gems button stays pressable and answers 3 gems against 4 with a popup, not a
                // command
                Assert.True(confirmation.gemsButton.interactable);
                game.Click(Confirmation + "offerContent/gemsButton");
                game.Frames(5);
                Assert.Contains("title \"Not enough gems\"", game.Tree());
                Assert.False(Sent(game, "TradePurchase"));
            }
        }

        [Fact]
        public void AnOfferSoldOutMeanwhileIsGone()
        {
            using (var game = GameSession.InShop())
            {
                var confirmation = OpenFirstOf(game, "offerButton");
                // other buyers take Ana's two swords while the confirmation is open
                MarketEntry(game, "t_m1")["count"] = 0L;
                game.Click(Confirmation + "offerContent/goldButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("Warning trade gone"), 100), game.Tree());
                Assert.Contains(game.server.Frames(), f => f.Contains("TradeAlreadyGoneEvent") && f.Contains("\"isMyTrade\":false"));
                // the gone trade took no gold and gave no sword
                Assert.Equal(5000L, game.user.Gold.value);
                Assert.Equal(5000L, (long)game.server.User["gold"]);
                Assert.Equal(3L, game.user.FindInventoryItemProxyByUid("shortsword").Quantity);
                // the confirmation asks the market again
                Assert.True(game.RunUntil(() => game.server.Frames().Count(f => f.Contains("\"command\":\"GetTradeItem\"")) > 0, 100));
            }
        }

        [Fact]
        public void ARequestIsNotFulfilledOverTheNetworthCap()
        {
            // Ana pays 30 gold a knife: more than half the networth of a player worth 50
            using (var game = GameSession.InShop(s => ((Dictionary<string, object>)s.User["achStats"])["nw"] = 50L))
            {
                OpenFirstOf(game, "requestButton");
                game.Click(Confirmation + "requestContent/goldContent/goldFulfillButton");
                game.Frames(5);
                Assert.Contains("Warning trade networth", game.Tree());
                // the networth warning stops the fulfil before any command
                Assert.False(Sent(game, "TradeFulfill"));
                Assert.Equal(2L, game.user.FindInventoryItemProxyByUid("knife").Quantity);
            }
        }

        [Fact]
        public void ARequestIsNotFulfilledWithoutTheItem()
        {
            // a player without a knife
            using (var game = GameSession.InShop(s => ServerItem(s, "knife")["q"] = 0L))
            {
                var confirmation = OpenFirstOf(game, "requestButton");
                // the row shows 0 knives held, and the fulfil button is off
                Assert.Contains("inventoryQuantity \"0\"", game.Tree());
                Assert.False(confirmation.goldFulfillButton.interactable);
            }
        }
}
}
