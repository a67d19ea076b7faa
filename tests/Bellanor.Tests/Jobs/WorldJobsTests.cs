/*
 * Drives the game through a GameSession by clicking scene paths, then checks both the client's
 * user model and the fake server's stored user and world. The helpers chain together:
 * OpenCityFinder calls GoToCity, which calls UnlockCity. Each city test therefore first invests
 * until the city unlocks, then navigates to it before acting. Every wait goes through RunUntil
 * with a frame budget. Its failure message is a tree dump or the last server frames, so a stuck
 * step shows what the screen or the socket held at that moment.
 */
using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Trade market, chests, roulette, the city.
    public class WorldJobsTests
    {
        /// <summary>
        /// Scene path prefixes that clicks are appended to. Finder is built on Window, so moving
        /// the fullscreen stack also moves every finder path.
        /// </summary>
        const string Shop = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/";
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string CityNav = "ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/";
        const string Window = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Finder = Window + "CityFinderControl/";
        const string Roulette = "ViewManager/LayoutRoulette/ViewRoulette/roulettePanel/RouletteControl/";

        static string Log = "";

        // The shop's tutorial invest button, pressed until the city opens (cityUnlockInvestTotal).
        static void UnlockCity(GameSession game)
        {
            // Each pass clicks once and waits for TutorialInvest to rise above the value read just
            // before. This ties the wait to this click's reply rather than an older value. If a
            // reply never comes, the assert fails within 100 frames instead of the loop spinning
            // forever.
            while (!game.user.UnlockedCity())
            {
                long before = game.user.TutorialInvest;
                game.Click(Shop + "TutInvestButton");
                Assert.True(game.RunUntil(() => game.user.TutorialInvest > before, 100), "no TutorialInvestEvent");
            }
        }

        static void GoToCity(GameSession game)
        {
            UnlockCity(game);
            // CityButton is absent until the city unlocks, so the newly shown button gets two
            // frames before it is clicked.
            game.Frames(2);
            game.Click(Shop + "CityButton");
            // Waits for both the city state and the end of the view transition, so later clicks
            // land on the settled city layout.
            Assert.True(game.RunUntil(() => Bellanor.Game.instance.gameMachine.InIn<StateCity>() && !Bellanor.Game.instance.views.IsInTransition(), 600), "the city was not reached");
        }

        static void OpenCityFinder(GameSession game)
        {
            GoToCity(game);
            game.Click(CityNav + "cityFinder");
            // The finder counts as open only once list items exist, because joinButton and
            // visitButton live inside them.
            Assert.True(game.RunUntil(() => game.Tree().Contains("CityFinderItemControl"), 200), game.Tree());
            game.Frames(2);
        }

        [Fact]
        public void TutorialInvestmentsUnlockTheCity()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                Assert.DoesNotContain("CityButton", game.Tree());
                UnlockCity(game);
                game.Frames(2);

                // After the loop the invest total and gold are both 10000 on the client and on the
                // server, so the two sides agree once the city unlocks.
                Assert.Equal(10000L, game.user.TutorialInvest.value);
                Assert.Equal(10000L, game.user.Gold.value);
                Assert.Equal(10000L, (long)game.server.User["tutInv"]);
                Assert.Equal(10000L, (long)game.server.User["gold"]);
                Assert.Contains("CityButton [button]", game.Tree());
            }
        }

        [Fact]
        public void JoinACityFromTheCityFinder()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                OpenCityFinder(game);
                // The click returning false means nothing was found to press at that path.
                Assert.False(Player.Host.Click(Finder + "clickCatcher")); // the tutorial's click catcher is not there
                Assert.Contains("\"Rivermoor\"", game.Tree());
                Assert.Contains("\"Highgate\"", game.Tree());
                // the requested level keeps the cities asking at least that level: Highgate (5), not Rivermoor (0)
                game.Type(Finder + "reqLevelInput", "5");
                // The filter takes effect only through applyButton. The wait is on Rivermoor
                // leaving the list, since Highgate stays either way.
                game.Click(Finder + "applyButton");
                Assert.True(game.RunUntil(() => !game.Tree().Contains("\"Rivermoor\""), 200), game.Tree());
                Assert.Contains("\"Highgate\"", game.Tree());
                Assert.Contains("cityLevelReq \"Level 5\"", game.Tree());
                // Setting the level back to 0 brings Rivermoor back, and the join below expects to
                // act on it.
                game.Type(Finder + "reqLevelInput", "0");
                game.Click(Finder + "applyButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("\"Rivermoor\""), 200), game.Tree());
                game.Frames(2);

                // The path names no index, so it presses the first CityFinderItemControl. The test
                // expects that to be Rivermoor.
                game.Click(Finder + "joinCityListView/Content/CityFinderItemControl/joinButton");
                // On timeout the message shows the last six server frames.
                Assert.True(game.RunUntil(() => game.user.City.name == "Rivermoor", 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 6)));

                // Rivermoor's server id is "c1". Joining must set the user's city to it and add
                // the user's id to that city's members.
                Assert.Equal("c1", (string)game.server.User["city"]);
                var rivermoor = ((List<object>)game.server.World["cities"]).Cast<Dictionary<string, object>>().First(c => (string)c["_id"] == "c1");
                Assert.Contains((object)game.server.User["id"], (List<object>)rivermoor["members"]);
            }
        }

        [Fact]
        public void CreateACity()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                OpenCityFinder(game);
                game.Click(Finder + "createCityTabButton");
                game.Type(Finder + "createCityNameInput", "Stonebridge");
                game.Click(Finder + "createCityButton");
                Assert.True(game.RunUntil(() => game.user.City.name == "Stonebridge", 200), string.Join("\n", game.server.Frames().Skip(game.server.Frames().Count - 4)));

                // Single fails if the create produced no city or more than one with that name. The
                // creator becomes mayor and the user's city points at the new id.
                var city = ((List<object>)game.server.World["cities"]).Cast<Dictionary<string, object>>().Single(c => (string)c["name"] == "Stonebridge");
                Assert.Equal(game.server.User["id"], city["mayorId"]);
                Assert.Equal(city["_id"], game.server.User["city"]);
                Assert.True(game.user.lastJoin > 0);
            }
        }

        [Fact]
        public void ACityNameAlreadyTakenIsRefused()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                OpenCityFinder(game);
                game.Click(Finder + "createCityTabButton");
                game.Type(Finder + "createCityNameInput", "Rivermoor");
                game.Click(Finder + "createCityButton");
                // The refusal is detected from a server frame carrying nameAlreadyTaken. The five
                // frames that follow let the client handle it before the checks.
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("nameAlreadyTaken")), 200));
                game.Frames(5);

                // The world still holds only its two starting cities, Rivermoor and Highgate. The
                // user's city stays empty on both sides.
                Assert.Equal(2, ((List<object>)game.server.World["cities"]).Count);
                Assert.Equal("", (string)game.server.User["city"]);
                Assert.True(string.IsNullOrEmpty(game.user.City.name));
            }
        }

        // The shopkeeper's card (the player button of the top panel) leads to the roulette.
        static void OpenRoulette(GameSession game)
        {
            // The roulette is reached through the shopkeeper detail window. Its rouletteButton is
            // clicked only after that window appears and has had two frames.
            game.Click("ViewManager/LayoutWorkshop/ViewTopPanel/topPanel/PlayerHudControl/buttonPlayer");
            Assert.True(game.RunUntil(() => game.Tree().Contains("DetailShopkeeperControl"), 100), game.Tree());
            game.Frames(2);
            game.Click(Window + "DetailShopkeeperControl/rouletteButton");
            Assert.True(game.RunUntil(() => Bellanor.Game.instance.gameMachine.InIn<StateRoulette>() && !Bellanor.Game.instance.views.IsInTransition(), 600), "the roulette was not reached");
            game.Frames(2);
        }

        [Fact]
        public void SpinTheRoulette()
        {
            using (var game = GameSession.InShop())
            {
                OpenRoulette(game);
                Assert.Contains("freeSpinsText \"Spin x1\"", game.Tree());

                game.Click(Roulette + "rollButton");
                // ConsecutiveSpins reaching 1 shows the client applied the spin's update.
                Assert.True(game.RunUntil(() => (long)game.user.Roulette.ConsecutiveSpins == 1, 200), "no UpdateRouletteEvent");
                // the wheel turns and stops on the slot of the reward the server chose
                var wheel = UnityEngine.Object.FindObjectOfType<RouletteControl>().rouletteObjControl;
                // The spin animation gets up to 600 frames to mark one wheel item as Won.
                Assert.True(game.RunUntil(() => wheel.items.Any(i => i.mode == RouletteItemControl.Mode.Won), 600), game.Tree());
                var won = wheel.items.Single(i => i.mode == RouletteItemControl.Mode.Won).reward;
                // The won item's reward type, lowercased, must appear in the last
                // SpinRouletteEvent frame. This ties the slot the wheel stopped on to the server's
                // choice.
                Assert.Contains("\"type\":\"" + won.type.ToString().ToLower() + "\"", game.server.Frames().Last(f => f.Contains("SpinRouletteEvent")));

                // the free spin is used up (the prize is one of the wheel's items: MarketJobsTests.SpinTheRouletteWithGemsToItsEnd)
                var roulette = (Dictionary<string, object>)game.server.User["roulette"];
                // The one free spin shown as "Spin x1" is consumed: the server's spins and the
                // client's TotalSpins are both 0.
                Assert.Equal(0L, (long)roulette["spins"]);
                Assert.Equal(0L, (long)game.user.Roulette.TotalSpins);
            }
        }

        // The chest room is reached from the tavern's navigation bar.
        static void OpenChestRoom(GameSession game)
        {
            // The chest room has no direct shop entry, so the test goes into the tavern first and
            // then uses the tavern navigation's chests button.
            game.Click(Shop + "TavernButton");
            Assert.True(game.RunUntil(() => Bellanor.Game.instance.gameMachine.InIn<StateTavern>() && !Bellanor.Game.instance.views.IsInTransition(), 600), "the tavern was not reached");
            game.Frames(2);
            game.Click("ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/chests");
            Assert.True(game.RunUntil(() => Bellanor.Game.instance.gameMachine.InIn<StateChest>() && !Bellanor.Game.instance.views.IsInTransition(), 600), "the chest room was not reached");
            game.Frames(5);
        }

        static long Quantity(Dictionary<string, object> server, string uid)
        {
            // Returns 0 when the uid is absent from the server inventory, so a removed entry and a
            // zero count give the same result.
            var item = ((List<object>)server["inventory"]).Cast<Dictionary<string, object>>().FirstOrDefault(i => (string)i["uid"] == uid);
            return item == null ? 0 : (long)item["q"];
        }

        [Fact]
        public void OpenAChestWithItsKey()
        {
            using (var game = GameSession.InShop())
            {
                OpenChestRoom(game);
                var chest = game.user.FindInventoryItemProxyByUid("chest_wood");
                var key = game.user.FindInventoryItemProxyByUid("key_chest_wood");
                // The session starts with exactly one wooden chest and one matching key.
                Assert.Equal(1L, chest.Quantity);
                Assert.Equal(1L, key.Quantity);
                long gems = game.user.Gems;

                // with a key the open button uses it (no gems)
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButtonPanel/gemsButton");
                Assert.True(game.RunUntil(() => game.server.Frames().Any(f => f.Contains("OpenChestEvent")), 200), "no OpenChest");
                // Both proxies must drop to 0, showing the client removed the chest and the key.
                Assert.True(game.RunUntil(() => chest.Quantity == 0 && key.Quantity == 0, 100));

                // Gems are unchanged because the key paid for the opening.
                Assert.Equal(gems, game.user.Gems.value);
                Assert.Equal(0L, Quantity(game.server.User, "chest_wood"));
                Assert.Equal(0L, Quantity(game.server.User, "key_chest_wood"));
                // The first two characters of each recorded frame are cut so the rest can be
                // compared with the exact command text, which carries only the item uid.
                Assert.Contains("{\"command\":\"OpenChest\",\"itemUid\":\"chest_wood\"}", game.server.Frames().Select(f => f.Substring(2)));
            }
        }

        [Fact]
        public void VisitACityFromTheCityFinder()
        {
            using (var game = CityJobsTests.InShopWithGold())
            {
                OpenCityFinder(game);
                game.Click(Finder + "joinCityListView/Content/CityFinderItemControl/visitButton");
                // A visit opens LayoutVisitCity instead of changing state to the city.
                Assert.True(game.RunUntil(() => Bellanor.Game.instance.views.IsInReadyLayout<LayoutVisitCity>(), 600), game.Tree());

                // currentCity is Rivermoor while the user's own city stays empty, so visiting does
                // not join.
                Assert.Equal("Rivermoor", (string)Bellanor.Game.instance.currentCity.name);
                Assert.True(string.IsNullOrEmpty(game.user.City.name));
                Assert.Contains(game.server.Frames(), f => f.Contains("GetCityInfoEvent") && f.Contains("Rivermoor"));

                // the visit's back button returns to the player's own city view
                game.Frames(2);
                game.Click("ViewManager/LayoutVisitCity/ViewVisit/backButton");
                // Back leads to LayoutCity, the player's own city view.
                Assert.True(game.RunUntil(() => Bellanor.Game.instance.views.IsInReadyLayout<LayoutCity>(), 600), game.Tree());
            }
        }
    }
}
