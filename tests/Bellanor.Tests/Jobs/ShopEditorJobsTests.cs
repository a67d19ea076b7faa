using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Issue 11, P18: decorating the shop's floor and walls with the shop editor, from Bootstrap against the server stand-in.
    public class ShopEditorJobsTests
    {
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Popup = Fullscreen + "AlertPopupControl/"; // the editor's price popups are fullscreen
        const string Editor = "WindowManager/UIHudContent/ShopEditorControl/";

        static void Press(GameSession game, string path)
        {
            game.Click(path);
            game.Frames(30);
        }

        static Dictionary<string, object> ServerLooks(GameSession game)
        {
            return (Dictionary<string, object>)game.server.User["shopCtmz"];
        }

        // The furniture screen, its shop floor filter and the card of a floor customization: the editor opens over the shop.
        static void OpenEditor(GameSession game, string uid)
        {
            Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
            Press(game, Nav + "modules");
            Press(game, Fullscreen + "ModuleControl/CardsListHalfControl/contextPanel/ModuleFiltersControl/toggleGroup/toggles/shopfloor");
            var card = UnityEngine.Object.FindObjectsOfType<ModuleCardControl>().First(c => (c.data as ShopCustomizationData)?.uid == uid);
            Press(game, GameSession.PathOf(card.selectionButton));
            Assert.Equal(ViewShop.ShopMode.eEditMode, Game.instance.views.GetLayoutView<ViewShop>().mode);
            Assert.Contains("ShopEditorControl", game.Tree());
        }

        // P18: from the owned wood floor's card, the player picks the tiles floor (500 gold) in the editor's list, applies it
        // and pays with the popup's gold: the tile under the painter is bought and the floor saved on both sides; exit returns to the shop.
        [Fact]
        public void FloorIsDecoratedWithABoughtTile()
        {
            using (var game = GameSession.InShop())
            {
                long gold = game.user.Gold;
                OpenEditor(game, "floor_wood");

                Press(game, Editor + "floorContent/tile2/selectionButton"); // floor_tiles
                Press(game, Editor + "applyButton");
                Press(game, Popup + "goldButton");

                Assert.True(game.RunUntil(() => (game.user.ShopCustomizations.Floor.value ?? "").Contains("c"), 200), game.Tree());
                string floor = game.user.ShopCustomizations.Floor.value;
                Assert.Equal(16, floor.Length);
                Assert.Equal(15, floor.Count(t => t == 'a'));
                Assert.Equal(floor, (string)ServerLooks(game)["floor"]);
                Assert.Contains("c", game.user.ShopCustomizations.UnlockedFloors.value);
                Assert.Equal(gold - 500, (long)game.server.User["gold"]);
                Assert.True(game.RunUntil(() => game.user.Gold == gold - 500, 100));

                Press(game, Editor + "exitButton");
                Assert.Equal(ViewShop.ShopMode.eShopMode, Game.instance.views.GetLayoutView<ViewShop>().mode);
                Assert.True(Game.instance.playerHud.isUIShown);
                Assert.DoesNotContain("ShopEditorControl", game.Tree());
            }
        }
    }
}
