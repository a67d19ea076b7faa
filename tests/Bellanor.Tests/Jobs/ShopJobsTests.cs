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
    }
}
