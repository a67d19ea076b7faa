using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // The shop's jobs (customers, workers, bulk orders, furnishing, expanding, decorating,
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

        /// <summary>
        /// The server's employee at this slot index; the casts throw if the entries are not a list
        /// of dictionaries.
        /// </summary>
        static Dictionary<string, object> ServerEmployee(GameSession game, int index)
        {
            return (Dictionary<string, object>)((List<object>)game.server.User["employees"])[index];
        }

        static string ServerGender(GameSession game)
        {
            return (string)((Dictionary<string, object>)game.server.User["shopkeeper"])["gender"];
        }

        // The workers' screen lists the workers to hire: the tailor (his city building reached) and the druid, locked (his
        // building's next level not reached: its card says so). The banner's "add slot" and the popup's gold button unlock the
        // next worker slot; the tailor's card, its detail's hire and the gold confirmation hire him into it.
        [Fact]
        public void WorkerSlotIsUnlockedWithGold()
        {
            using (var game = GameSession.InShop())
            {
                long gold = game.user.Gold;
                // Slot 2 starts locked; slots 0 and 1 hold the blacksmith and the carpenter.
                Assert.True((bool)game.user.Employees[2].Locked);

                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                Press(game, Popup + "AlertPopupControl/goldAdvanced");

                Assert.True(game.RunUntil(() => !game.user.Employees[2].Locked, 200), game.Tree());
                Assert.True(game.user.Gold < gold);
                Assert.False((bool)ServerEmployee(game, 2)["locked"]);
                // After the purchase, the shown gold matches the server's.
                Assert.Equal(game.user.Gold, (long)game.server.User["gold"]);

                const string Cards = Fullscreen + "WorkerControl/CardsListShortControl/cardsPanel/WorkerCardsControl/listView/Content/";
                Assert.True(game.RunUntil(() => game.Tree().Contains("druidCardControl"), 60), game.Tree());
                Assert.False(game.user.FindWorkerByUid("druid").isUnlocked);
                // Searches from the druid card onwards, so the unavailable text found is at or
                // after that card.
                Assert.Contains("unavailableText \"", game.Tree().Substring(game.Tree().IndexOf("druidCardControl")));
                // The baseline is reset after the slot purchase, so the 1000 checked below is the
                // hire price alone.
                gold = game.user.Gold;
                Press(game, Cards + "tailorCardControl/selectionButton");
                Press(game, Fullscreen + "DetailWorkerControl/hireButton");
                Press(game, Fullscreen + "DetailWorkerControl/hireConfirm");

                Assert.True(game.RunUntil(() => (string)game.user.Employees[2].Uid == "tailor", 200), game.Tree());
                Assert.Equal("tailor", (string)ServerEmployee(game, 2)["uid"]);
                // Hiring the tailor costs 1000 gold.
                Assert.Equal(gold - 1000, (long)game.server.User["gold"]);
            }
        }

        // The player's card, "customize"; the hair filter's paid colour and the face filter's paid face, bought with gems
        // (the gems button, then its confirmation) and saved: the shop's shopkeeper wears them. Then the other gender's button.
        [Fact]
        public void ShopkeeperLooksAndGenderAreChanged()
        {
            using (var game = GameSession.InShop())
            {
                const string Avatar = Fullscreen + "AvatarControl/";
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600), "the start-up popups did not end\n" + game.Tree());
                long gems = game.user.Gems;

                Press(game, TopPanel + "buttonPlayer");
                Press(game, Fullscreen + "DetailShopkeeperControl/skCustomizationsControl/customizeButton");
                Press(game, Avatar + "filters/toggleGroup/toggles/filter_hair");
                Press(game, Avatar + "cardsList/listView/Content/AvatarCardControl#1/selectionButton"); // the cards go by cost: #1 costs gems
                Press(game, Avatar + "filters/toggleGroup/toggles/filter_face");
                Press(game, Avatar + "cardsList/listView/Content/AvatarCardControl#1/selectionButton");
                // The cancel button exists only after the first press has asked, so the click
                // fails here.
                Assert.False(Player.Host.Click(Avatar + "applyChangesGemsButton/cancelButton")); // shown once asked
                // The first press asks and the second confirms.
                Press(game, Avatar + "applyChangesGemsButton");
                Press(game, Avatar + "applyChangesGemsButton");

                Assert.True(game.RunUntil(() => game.user.Shopkeeper.face == "face_f02", 200), game.Tree());
                Assert.Equal("color_hair_f02", game.user.Shopkeeper.color_hair);
                var sk = (Dictionary<string, object>)game.server.User["shopkeeper"];
                Assert.Equal("face_f02", sk["face"]);
                Assert.Equal("color_hair_f02", sk["color_hair"]);
                // Exactly these two unlocks. Sorted descending, "face_f02" comes before
                // "color_hair_f02".
                Assert.Equal(new object[] { "face_f02", "color_hair_f02" }, ((List<object>)sk["unlocks"]).OrderByDescending(x => x));
                // The two parts cost 20 gems together.
                Assert.Equal(gems - 20, (long)game.server.User["gems"]);
                Assert.True(game.RunUntil(() => game.user.Gems == gems - 20, 300), "gems shown: " + game.user.Gems);

                // the window closed, the shop's shopkeeper wears the face (its front view: the back one shows no face; the shop's
                // world waits behind the window)
                Press(game, Avatar + "exitButton");
                // Includes inactive children, since the shop's world waits behind the window.
                // Single throws unless exactly one shopkeeper exists.
                var front = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.GetComponentsInChildren<ShopKeeperAI>(true).Single()
                    .GetComponentsInChildren<ShopkeeperPartsContainer>(true).First(c => !c.isBack);
                // Exactly one child under the face, the chosen female face.
                Assert.True(game.RunUntil(() => front.transform.Find("face").childCount == 1 && front.transform.Find("face").GetChild(0).name == "face_f02_f(Clone)", 100), game.Tree());

                // the other gender wears its own free face
                Press(game, TopPanel + "buttonPlayer");
                Press(game, Fullscreen + "DetailShopkeeperControl/skCustomizationsControl/customizeButton");
                Press(game, Avatar + "maleButton");
                Assert.True(game.RunUntil(() => game.user.Shopkeeper.gender.value == "m", 200), game.Tree());
                Assert.Equal("m", ServerGender(game));
                Assert.True(game.RunUntil(() => game.Tree().Contains("face_m01(Clone)"), 100), game.Tree());
            }
        }

        // Rule: a paid part the player has too few gems for is not bought: the gems button asks for gems; nothing is saved.
        [Fact]
        public void ShopkeeperPartWithTooFewGemsIsNotSaved()
        {
            // a starting user with 5 gems
            using (var game = GameSession.InShop(u => u["gems"] = 5L))
            {
                const string Avatar = Fullscreen + "AvatarControl/";
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600), "the start-up popups did not end\n" + game.Tree());
                Assert.Equal(5L, game.user.Gems);

                Press(game, TopPanel + "buttonPlayer");
                Press(game, Fullscreen + "DetailShopkeeperControl/skCustomizationsControl/customizeButton");
                Press(game, Avatar + "filters/toggleGroup/toggles/filter_face");
                Press(game, Avatar + "cardsList/listView/Content/AvatarCardControl#1/selectionButton");
                Press(game, Avatar + "applyChangesGemsButton");

                Assert.Contains("title \"Not enough gems\"", game.Tree());
                // 60 more frames, so a late save would show in the checks below.
                game.Frames(60);
                // The face stays the starting face_f01 on both sides and the 5 gems are kept.
                Assert.Equal("face_f01", game.user.Shopkeeper.face);
                Assert.Equal("face_f01", ((Dictionary<string, object>)game.server.User["shopkeeper"])["face"]);
                Assert.Equal(5L, (long)game.server.User["gems"]);
            }
        }

            // Rules: a slot above the player's level has no gold price to press; it is bought with gems.
        [Fact]
        public void WorkerSlotAboveThePlayersLevelIsBoughtOnlyWithGems()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600), "the start-up popups did not end\n" + game.Tree());
                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                // Slot 2 is bought with gold first, so the next addButton offers slot 3, the one
                // above the player's level.
                Press(game, Popup + "AlertPopupControl/goldAdvanced");
                Assert.True(game.RunUntil(() => !game.user.Employees[2].Locked, 200), game.Tree());
                long gems = game.user.Gems;

                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                // the alert shows only the buttons of its config (its two prices) and its exit
                Assert.Equal(new[] { "BuyWithGemsWorkerSlotButton", "exitButton", "goldAdvanced", "inputInfoClickCatcher" }, Player.Host.Find(Popup + "AlertPopupControl")
                    .GetComponentsInChildren<ButtonController>().Select(b => b.name).OrderBy(n => n, System.StringComparer.Ordinal));
                Assert.False(Player.Host.Click(Popup + "AlertPopupControl/goldAdvanced"), "the gold price of a level 10 slot was pressed");
                // the gems price asks for a second press of itself (its title Confirm, beside its cancel); cancelled, it asks again
                Press(game, Popup + "AlertPopupControl/BuyWithGemsWorkerSlotButton");
                // Cancelling resets the asking, so two more presses are needed.
                Press(game, Popup + "AlertPopupControl/BuyWithGemsWorkerSlotButton/cancelButton");
                Press(game, Popup + "AlertPopupControl/BuyWithGemsWorkerSlotButton");
                Assert.Contains("titleText \"Confirm\"", game.Tree());
                // The asking press spends no gems.
                Assert.Equal(gems, game.user.Gems);
                Press(game, Popup + "AlertPopupControl/BuyWithGemsWorkerSlotButton");

                Assert.True(game.RunUntil(() => !game.user.Employees[3].Locked, 200), game.Tree());
                // Slot 3 costs 80 gems.
                Assert.Equal(gems - 80, (long)game.server.User["gems"]);
                Assert.True(game.RunUntil(() => game.user.Gems == gems - 80, 300), "gems shown: " + game.user.Gems);
                Assert.False((bool)ServerEmployee(game, 3)["locked"]);
            }
        }

        // Rules: a player without gold cannot press the slot's gold price; nothing is sent and the slot stays locked on both sides.
        [Fact]
        public void WorkerSlotAboveThePlayersGoldCannotBeBoughtWithGold()
        {
            using (var game = GameSession.InShop(u => u["gold"] = 0L)) // a starting user with no gold
            {
                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/WorkerBannerControl/addButton");
                // The tree marks the gold price as disabled with 0 gold.
                Assert.Contains("goldAdvanced [button, disabled]", game.Tree());
                Assert.False(Player.Host.Click(Popup + "AlertPopupControl/goldAdvanced"));
                game.Frames(60);

                // No frame sent to the server carries the UnlockNextSlot call.
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"UnlockNextSlot\""));

                Assert.True((bool)game.user.Employees[2].Locked);
                Assert.True((bool)ServerEmployee(game, 2)["locked"]);
                Assert.Equal(0L, (long)game.server.User["gold"]);
            }
        }
            // The bulk merchant comes by himself and his order is taken (ShopWorldJobsTests.TakeBulkOrder); with a starting
            // stock that fills it (3 knives, 2 iron caps), the player delivers its three lines in the tavern: the order is
            // completed (CompleteBulk) and its rewards paid.
        [Fact]
        public void DeliveredBulkOrderIsCompleted()
        {
            using (var game = GameSession.InShop(u =>
            {
                // Only entries already in the inventory get the new counts; a missing knife or
                // ironcap entry is not added.
                foreach (Dictionary<string, object> item in (List<object>)u["inventory"])
                    if ((string)item["uid"] == "knife") item["q"] = 3L;
                    else if ((string)item["uid"] == "ironcap") item["q"] = 2L;
            }, Jobs.ShopWorldJobsTests.BulkOrdersASecondApart))
            {
                Jobs.ShopWorldJobsTests.TakeBulkOrder(game);
                long gold = game.user.Gold, gems = (long)game.server.User["gems"];
                game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
                // Waits until the tavern state is entered and the views stop moving.
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
                Assert.True(game.RunUntil(() => UnityEngine.Object.FindObjectOfType<BulkAI>() != null, 600), "no bulk merchant in the tavern");
                Jobs.ShopWorldJobsTests.TapMerchant(game);
                game.Frames(30);
                // RunUntil runs inside the iteration, so its lambda reads that iteration's i:
                // objective1..3 and the server's "item1".."item3".
                for (int i = 1; i <= 3; i++)
                {
                    game.Click("WindowManager/stacksManager/fullscreenStack/stack/BulkControl/tavernControl/objective" + i + "/deliverButton");
                    Assert.True(game.RunUntil(() => (bool)((Dictionary<string, object>)game.server.User["bulk"])["item" + i], 300), "line " + i + " was not delivered\n" + game.Tree());
                    game.Frames(30);
                }

                // The order is done once its uid is cleared and the gold has gone up.
                Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.Bulk.uid.value) && game.user.Gold > gold, 600), "gold " + game.user.Gold + " bulk " + game.user.Bulk.uid.value + "\n" + game.Tree());
                Assert.Equal(game.user.Gold, (long)game.server.User["gold"]);
                // smith01's rewards: gold,500 / gems,5 / chest_wood:0,1
                Assert.Equal(gold + 500, game.user.Gold);
                Assert.Equal(gems + 5, (long)game.server.User["gems"]);
            }
        }
            // The workers' screen, the blacksmith's card, its detail's "fire" and the confirmation fire the blacksmith.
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

                // Only slot 0 is emptied: the server's uid becomes null and the carpenter keeps
                // slot 1.
                Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.Employees[0].Uid), 200), game.Tree());
                Assert.Null(ServerEmployee(game, 0)["uid"]);
                Assert.Equal("carpenter", (string)game.user.Employees[1].Uid);
                // back in the shop (the windows closed), the blacksmith walks out of its world
                Press(game, Fullscreen + "DetailWorkerControl/exitButton");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/CardsListShortExitButton");
                ViewShop shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                // Up to 900 frames for the blacksmith to walk out.
                Assert.True(game.RunUntil(() => shop.FindWorkerAi("blacksmith") == null, 900), "the blacksmith is still in the shop");
                Assert.NotNull(shop.FindWorkerAi("carpenter"));
            }
        }
            // At level 11 the first fire offers the jack pack (the server told: SeenPromotion); closed, the fire asks
        // its confirmation and the blacksmith goes.
        [Fact]
        public void WorkerIsFiredAtLevel11AfterTheJackOffer()
        {
            using (var game = GameSession.InShop(u => u["level"] = 11L))
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                Press(game, Nav + "workers");
                Press(game, Fullscreen + "WorkerControl/CardsListShortControl/cardsPanel/WorkerCardsControl/listView/Content/blacksmithCardControl/selectionButton");
                Press(game, Fullscreen + "DetailWorkerControl/fireButton");
                Assert.Contains("packageName \"Jack of all trades pack\"", game.Tree());
                // The server's jack promotion becomes nonzero once the offer is seen.
                Assert.True(game.RunUntil(() => (long)((Dictionary<string, object>)game.server.User["promotions"])["jack"] != 0L, 200));

                // With the offer closed, the second fire goes straight to its confirmation.
                Press(game, Popup + "PackagePopupControl(Clone)/exitButton");
                Press(game, Fullscreen + "DetailWorkerControl/fireButton");
                Press(game, Popup + "AlertPopupControl/positiveButton");
                Assert.True(game.RunUntil(() => string.IsNullOrEmpty(game.user.Employees[0].Uid), 200), game.Tree());
                Assert.Null(ServerEmployee(game, 0)["uid"]);
            }
        }
            // The furniture screen's banner "upgrade shop", then the detail's gold price expand the shop.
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
                // the shop's floor is rebuilt one tile wider and deeper (5x5 from 4x4)
                Assert.NotNull(UnityEngine.GameObject.Find("tile_4_4"));
            }
        }
        const string ModuleCards = Fullscreen + "ModuleControl/CardsListHalfControl/cardsPanel/ModuleCardsControl/listView/Content/";

        // A free place on the shop's floor for the module (where the player's drag would leave it).
        static Vector2i FreePlace(GameModule gm)
        {
            // Scans rows y = 1..11, then x = 1..11 within each row, and returns the first place
            // the floor accepts; it throws if none is valid.
            Floor floor = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.currentFloor;
            for (int y = 1; y < 12; y++)
                for (int x = 1; x < 12; x++)
                    if (floor.ValidateModulePos(new Vector2i(x, y), gm) == eValidateTileId.eValid)
                        return new Vector2i(x, y);
            throw new Xunit.Sdk.XunitException("no free place in the shop");
        }

        // The player drags the module to place: the finger moves by the place's offset on the floor as the iso camera shows
        // it, again if it stopped short (the floor truncates the finger's place toward 0, so a drag from off the floor lags one).
        static void DragTo(GameSession game, GameModule gm, Vector2i place)
        {
            var camera = IsoCamera.currentIsoCam.GetComponent<UnityEngine.Camera>();
            // At most two drags, the second only if the first stopped short; each recomputes its
            // offset from the current position.
            for (int i = 0; i < 2 && (gm.IsoPosition.x != place.x || gm.IsoPosition.y != place.y); i++)
            {
                // The iso offset still to go, projected to the screen and measured from the
                // origin's projection, gives the drag in pixels; one tile along x drags by the
                // screen image of Floor.xUnitVector.
                UnityEngine.Vector3 d = camera.WorldToScreenPoint((place.x - gm.IsoPosition.x) * Floor.xUnitVector + (place.y - gm.IsoPosition.y) * Floor.yUnitVector)
                    - camera.WorldToScreenPoint(UnityEngine.Vector3.zero);
                game.Drag(GameSession.PathOf(gm), d.x, d.y);
            }
        }

        // The furniture screen, the workbench's card, its gold price; the new workbench is dragged to a free place and
        // the player taps the ground: it is installed (InstallModule) and paid.
        [Fact]
        public void ModuleIsBoughtAndPlaced()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                long gold = game.user.Gold;
                int modules = game.user.Modules.Count;

                Press(game, Nav + "modules");
                Press(game, ModuleCards + "workbench01Card/selectionButton");
                Press(game, Fullscreen + "DetailModuleControl/goldButton");
                GameModule gm = null;
                // The bought module appears in the New state until it is placed.
                Assert.True(game.RunUntil(() => (gm = UnityEngine.Object.FindObjectsOfType<GameModule>().FirstOrDefault(m => m.state == GameModule.State.New)) != null, 100), game.Tree());

                // the player drags it to a free place, then taps the ground outside to confirm it
                Vector2i place = FreePlace(gm);
                DragTo(game, gm, place);
                // Tapping the grass outside the module confirms its place.
                game.Tap(GameSession.PathOf(UnityEngine.Object.FindObjectOfType<Grass>()));

                // Waits for one more module whose id starts with "m".
                Assert.True(game.RunUntil(() => game.user.Modules.Count == modules + 1 && (game.user.Modules.Last().Id ?? "").StartsWith("m"), 300), game.Tree());
                var server = ((List<object>)game.server.User["modules"]).Cast<Dictionary<string, object>>().Last();
                Assert.Equal("workbench", (string)server["family"]);
                Assert.Equal((long)place.x, (long)server["x"]);
                Assert.Equal((long)place.y, (long)server["y"]);
                // The workbench costs 200 gold.
                Assert.True(game.RunUntil(() => game.user.Gold == gold - 200, 100), "gold " + game.user.Gold);
                Assert.Equal(gold - 200, (long)game.server.User["gold"]);
            }
        }

        const string ModuleOptions = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/ModuleOptionsControl/";

        static Dictionary<string, object> ServerModule(GameSession game, string id)
        {
            // First throws if the server has no module with this id.
            return ((List<object>)game.server.User["modules"]).Cast<Dictionary<string, object>>().First(m => (string)m["id"] == id);
        }

        // The player taps the plant, flips it with the options' flip (MoveModule o=1),
        // then drags it to a free place and taps the ground outside (MoveModule x, y).
        [Fact]
        public void ModuleIsFlippedAndMoved()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                GameModule plant = null;
                Assert.True(game.RunUntil(() => (plant = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("module_7")) != null, 300));

                game.Tap(GameSession.PathOf(plant));
                game.Frames(10);
                Press(game, ModuleOptions + "flipBtn");
                Assert.True(game.RunUntil(() => (long)ServerModule(game, "module_7")["o"] == 1L, 200), game.Tree());

                game.Tap(GameSession.PathOf(plant));
                game.Frames(10);
                // the player drags it to a free place, then taps the ground outside
                Vector2i place = FreePlace(plant);
                // The plant's own place would make the move checks pass without any move.
                Assert.False(place.x == 1 && place.y == 9, "the plant's own place");
                DragTo(game, plant, place);
                game.Tap(GameSession.PathOf(UnityEngine.Object.FindObjectOfType<Grass>()));

                Assert.True(game.RunUntil(() => (long)ServerModule(game, "module_7")["x"] == place.x && (long)ServerModule(game, "module_7")["y"] == place.y, 200), game.Tree());
                Assert.True(game.RunUntil(() => (long)game.user.FindModuleById("module_7").X.value == place.x, 100));
                // The flip's orientation survives the move.
                Assert.Equal(1L, (long)ServerModule(game, "module_7")["o"]);
            }
        }

        // The player taps the plant, the options' store, then confirms: the plant goes into limbo and leaves the shop
        // (its clip module_toLimbo ends with GameModuleRoot.StoreModule).
        [Fact]
        public void ModuleIsStoredInLimbo()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                GameModule plant = null;
                Assert.True(game.RunUntil(() => (plant = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("module_7")) != null, 300));
                // The path is taken before storing, since this parent is what disappears.
                string root = GameSession.PathOf(plant.transform.parent);

                game.Tap(GameSession.PathOf(plant));
                game.Frames(10);
                Press(game, ModuleOptions + "storeBtn");
                Press(game, "WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                Assert.True(game.RunUntil(() => game.user.FindModuleById("module_7").inLimbo, 200), game.Tree());
                Assert.True(game.RunUntil(() => Player.Host.Find(root) == null, 60), game.Tree());
            }
        }

        // The player taps the workbench, its options' upgrade, then the detail's gold price: the upgrade is crafted (CraftUpgradeModule).
        [Fact]
        public void ModuleUpgradeIsStartedWithGold()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                GameModule bench = null;
                Assert.True(game.RunUntil(() => (bench = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("module_2")) != null, 300));
                long gold = game.user.Gold;

                game.Tap(GameSession.PathOf(bench));
                game.Frames(10);
                Press(game, ModuleOptions + "upgradeBtn");
                Press(game, Fullscreen + "DetailModuleControl/goldButton");

                Assert.True(game.RunUntil(() => (string)((Dictionary<string, object>)game.server.User["mUpgrade"])["uid"] == "module_2", 200), game.Tree());
                Assert.Equal("module_2", (string)game.user.ModuleUpgrade.Uid);
                Assert.True(game.RunUntil(() => game.user.Gold < gold && game.user.Gold == (long)game.server.User["gold"], 200), "gold " + game.user.Gold + " server " + game.server.User["gold"]);
            }
        }

        // The same upgrade bought at once with gems: the detail's gems price, then its confirmation (InstantUpgradeModule).
        [Fact]
        public void ModuleIsUpgradedAtOnceWithGems()
        {
            using (var game = GameSession.InShop())
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                GameModule bench = null;
                Assert.True(game.RunUntil(() => (bench = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("module_2")) != null, 300));
                long gems = game.user.Gems;

                game.Tap(GameSession.PathOf(bench));
                game.Frames(10);
                Press(game, ModuleOptions + "upgradeBtn");
                Assert.False(Player.Host.Click(Fullscreen + "DetailModuleControl/gemsButton/cancelButton")); // shown once asked
                Press(game, Fullscreen + "DetailModuleControl/gemsButton");
                // After the asking press the module is still level 1 on the server.
                Assert.Equal(1L, (long)ServerModule(game, "module_2")["level"]);
                Press(game, Fullscreen + "DetailModuleControl/gemsButton"); // the price asks, its second press confirms

                Assert.True(game.RunUntil(() => (long)ServerModule(game, "module_2")["level"] == 2L, 200), game.Tree());
                Assert.True(game.RunUntil(() => game.user.FindModuleById("module_2").Level == 2L, 200));
                Assert.True((long)game.server.User["gems"] < gems);
                Assert.True(game.RunUntil(() => game.user.Gems == (long)game.server.User["gems"], 200), "gems " + game.user.Gems + " server " + game.server.User["gems"]);
            }
        }

        // A module upgrade whose time comes up while the player plays: the completion popup's deploy: the upgrade is
        // deployed (UpgradeModule) and the module is one level up on both sides.
        [Fact]
        public void FinishedModuleUpgradeIsDeployed()
        {
            // a starting user whose workbench upgrade (started with gold a minute ago) ends 10 seconds after the start
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The upgrade began 60 s ago and ends 10 s after the session starts, with pausedAt 0.
            using (var game = GameSession.InShop(u => u["mUpgrade"] = new Dictionary<string, object> { { "index", -1L }, { "uid", "module_2" }, { "type", "module" },
                { "quality", 0L }, { "locked", false }, { "premium", false }, { "uAuto", false }, { "begin", now - 60000L }, { "end", now + 10000L }, { "pausedAt", 0L } }))
            {
                Assert.False(game.user.ModuleUpgrade.Done);
                GameModule bench = null;
                Assert.True(game.RunUntil(() => (bench = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("module_2")) != null, 300));
                // (real time: frames run until its end, at most 20 s)
                var deadline = System.DateTime.UtcNow.AddSeconds(20);
                // The upgrade ends by wall time, not frames, so a real 20 s deadline bounds the
                // loop. Done is checked again to tell a finished upgrade from a timeout.
                Assert.True(game.RunUntil(() => game.user.ModuleUpgrade.Done || System.DateTime.UtcNow > deadline, 1000000) && game.user.ModuleUpgrade.Done, "the upgrade is not done");

                // the game shows the upgrade's completion popup, offering to deploy it
                Assert.True(game.RunUntil(() => game.Tree().Contains("buttonText \"Call to action deploy\""), 120), game.Tree());
                Press(game, "WindowManager/stacksManager/popupStack/stack/EventPopupControl/positiveButton1");

                Assert.True(game.RunUntil(() => (long)ServerModule(game, "module_2")["level"] == 2L, 200), game.Tree());
                Assert.Equal(2L, (long)game.user.FindModuleById("module_2").Level);
                // The server's upgrade slot is emptied once the upgrade is deployed.
                Assert.True(string.IsNullOrEmpty((string)((Dictionary<string, object>)game.server.User["mUpgrade"])["type"]));
                // the module shows its level-up effect
                Assert.NotNull(bench.GetComponentInChildren<UnityEngine.ParticleSystemRenderer>());
            }
        }

        // Rules: with less gold than the workbench's price its gold button cannot be pressed, and nothing is placed or sent.
        [Fact]
        public void ModuleAboveThePlayersGoldCannotBeBoughtWithGold()
        {
            // a starting user with 100 gold
            using (var game = GameSession.InShop(u => u["gold"] = 100L))
            {
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
                Assert.Equal(100L, game.user.Gold);
                int modules = ((List<object>)game.server.User["modules"]).Count;

                Press(game, Nav + "modules");
                Press(game, ModuleCards + "workbench01Card/selectionButton");
                // With 100 gold the tree marks the workbench's gold price as disabled.
                Assert.Contains("goldButton [button, disabled]", game.Tree());
                Assert.False(Player.Host.Click(Fullscreen + "DetailModuleControl/goldButton"));
                game.Frames(30);

                // No module was created, and the server's module list and gold are unchanged.
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameModule>(), m => m.state == GameModule.State.New);
                Assert.Equal(modules, ((List<object>)game.server.User["modules"]).Count);
                Assert.Equal(100L, (long)game.server.User["gold"]);
            }
        }
    }
}
