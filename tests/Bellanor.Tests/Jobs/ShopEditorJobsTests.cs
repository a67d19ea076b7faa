using System.Collections.Generic;
using System.Linq;
using Bellanor;
using Xunit;

namespace Bellanor.Tests
{
    // Decorating the shop's floor and walls with the shop editor, from Bootstrap against the server stand-in.
    public class ShopEditorJobsTests
    {
        const string Nav = "ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/";
        const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Popup = Fullscreen + "AlertPopupControl/"; // the editor's price popups are fullscreen
        const string Editor = "WindowManager/UIHudContent/ShopEditorControl/";
        const string Painters = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/";

        /// <summary>
        /// Runs 30 frames after each press so its effects show before the next step.
        /// </summary>
        static void Press(GameSession game, string path)
        {
            game.Click(path);
            game.Frames(30);
        }

        /// <summary>
        /// The server user's "shopCtmz" entry, holding the saved "floor", "wall" and "floorUnlk"
        /// strings.
        /// </summary>
        static Dictionary<string, object> ServerLooks(GameSession game)
        {
            return (Dictionary<string, object>)game.server.User["shopCtmz"];
        }

        // The furniture screen, its shop floor filter and the card of a floor customization: the editor opens over the shop.
        static void OpenEditor(GameSession game, string uid)
        {
            // Waits up to 600 frames for start-up, so its popups do not take the presses meant for
            // the furniture screen.
            Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 600));
            Press(game, Nav + "modules");
            Press(game, Fullscreen + "ModuleControl/CardsListHalfControl/contextPanel/ModuleFiltersControl/toggleGroup/toggles/resource");
            Assert.Contains("moduleSpecName \"Herb\"", game.Tree()); // each bin's card names its resource (from the city building that yields it)
            Press(game, Fullscreen + "ModuleControl/CardsListHalfControl/contextPanel/ModuleFiltersControl/toggleGroup/toggles/shopfloor");
            // First throws if no card has this uid, so it must be a floor customization listed
            // under the shopfloor filter.
            var card = UnityEngine.Object.FindObjectsOfType<ModuleCardControl>().First(c => (c.data as ShopCustomizationData)?.uid == uid);
            // Fails on any quoted text holding a lowercase identifier in square brackets.
            Assert.DoesNotMatch("\"[^\"\\n]*\\[[a-z][a-z0-9_]*\\][^\"\\n]*\"", game.Tree()); // the cards show names, no text key in brackets
            Press(game, GameSession.PathOf(card.selectionButton));
            Assert.Equal(ViewShop.ShopMode.eEditMode, Game.instance.views.GetLayoutView<ViewShop>().mode);
            Assert.Contains("ShopEditorControl", game.Tree());
        }

        // From the owned wood floor's card, the player picks the tiles floor (500 gold) in the editor's list, applies it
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

                // One letter per tile, and "c" is floor_tiles' letter. The ?? "" covers a floor
                // that is still null before the save arrives.
                Assert.True(game.RunUntil(() => (game.user.ShopCustomizations.Floor.value ?? "").Contains("c"), 200), game.Tree());
                string floor = game.user.ShopCustomizations.Floor.value;
                // 16 letters for the 4x4 floor: only the tile under the painter changes, and the
                // other 15 stay the owned "a".
                Assert.Equal(16, floor.Length);
                Assert.Equal(15, floor.Count(t => t == 'a'));
                Assert.Equal(floor, (string)ServerLooks(game)["floor"]);
                // Exactly one line of the tree names floor_tiles: the one painted tile.
                Assert.Single(game.Tree().Split('\n'), l => l.Contains("{floor_tiles}")); // the shop shows it on the tile
                Assert.Contains("c", game.user.ShopCustomizations.UnlockedFloors.value);
                // The server's gold is checked at once, but the shown gold may lag, so the next
                // line waits up to 100 frames for it.
                Assert.Equal(gold - 500, (long)game.server.User["gold"]);
                Assert.True(game.RunUntil(() => game.user.Gold == gold - 500, 100));

                // the walls: the owned plain wall, flipped to the other side, is saved at once
                Press(game, Editor + "toggleFloorWall");
                Press(game, Editor + "wallContent/tile0/selectionButton");
                Press(game, Editor + "rotateButton");
                Press(game, Editor + "applyButton");
                Assert.True(game.RunUntil(() => !string.IsNullOrEmpty(game.user.ShopCustomizations.Wall.value), 200), game.Tree());
                // The plain wall is owned, so all eight segments stay "a" and no popup is asked.
                Assert.Equal("aaaaaaaa", (string)ServerLooks(game)["wall"]);

                Press(game, Editor + "exitButton");
                Assert.Equal(ViewShop.ShopMode.eShopMode, Game.instance.views.GetLayoutView<ViewShop>().mode);
                Assert.True(Game.instance.playerHud.isUIShown);
                Assert.DoesNotContain("ShopEditorControl", game.Tree());
            }
        }

        // The painters follow the player's drags. The floor painter, dragged off the middle tile and widened by a
        // handle, paints the two tiles under it; the wall painter's right handle, dragged along the wall, makes it two segments.
        [Fact]
        public void PaintersAreMovedAndSizedByDrags()
        {
            using (var game = GameSession.InShop())
            {
                OpenEditor(game, "floor_wood");
                Press(game, Editor + "floorContent/tile2/selectionButton"); // floor_tiles
                // A 150 pixel drag to the left moves the painter one tile along each axis.
                game.Drag(Painters + "FloorPainter(Clone)", -150, 0); // tile (2,2) to (3,1)
                game.Drag(Painters + "FloorPainter(Clone)/upController", 120, -70); // one more tile towards x = 0
                Press(game, Editor + "applyButton");
                Press(game, Popup + "goldButton");
                Assert.True(game.RunUntil(() => ((string)ServerLooks(game)["floor"]).Contains("c"), 200), game.Tree());
                // Index is x * 4 + y on the 4x4 floor, so tile (2,1) is character 9 and tile (3,1)
                // is character 13.
                Assert.Equal("aaaaaaaaacaaacaa", (string)ServerLooks(game)["floor"]); // tiles (2,1) and (3,1), column by column

                Press(game, Editor + "toggleFloorWall");
                Press(game, Editor + "wallContent/tile1/selectionButton"); // wall_brick: 20 gems
                game.Drag(Painters + "WallPainter(Clone)/rightController", 60, 35);
                Press(game, Editor + "applyButton");
                Press(game, Popup + "gemsButton");
                Press(game, Popup + "gemsConfirm/confirmButton");
                Assert.True(game.RunUntil(() => ((string)ServerLooks(game)["wall"]).Contains("b"), 200), game.Tree());
                // The eight wall letters. Brick's "b" lands at characters 5 and 6, the two
                // segments the widened painter covers.
                Assert.Equal("aaaaabba", (string)ServerLooks(game)["wall"]); // it starts beside the last press, at y = 1: segments (4,1) and (4,2)
            }
        }

        // Rules: a tile not owned is sold at its own price. With too little gold the tiles floor's gold price cannot be
        // pressed and nothing is saved; the stone floor has a gems price: its popup asks gems and a confirmation, then the
        // server takes the gems, not gold.
        [Fact]
        public void UnownedTileIsSoldAtItsOwnPrice()
        {
            // 100 gold is below the tiles floor's 500 gold price.
            using (var game = GameSession.InShop(s => s.User["gold"] = 100L))
            {
                long gems = (long)game.server.User["gems"];
                OpenEditor(game, "floor_tiles");

                Press(game, Editor + "applyButton");
                // Click returns false when the button cannot be pressed: 100 gold is below the 500
                // price.
                Assert.False(Player.Host.Click(Popup + "goldButton"), "a 500 gold price was pressed with 100 gold");
                Press(game, Popup + "negativeButton");
                // Declined, the floor stays empty and only the starting "a" floor is unlocked.
                Assert.Equal("", (string)ServerLooks(game)["floor"]);
                Assert.Equal("a", (string)ServerLooks(game)["floorUnlk"]);

                Press(game, Editor + "floorContent/tile1/selectionButton"); // floor_stone: 20 gems
                Press(game, Editor + "applyButton");
                Press(game, Popup + "gemsButton");
                // The first gems press only asks for confirmation, so nothing is saved yet.
                Assert.Equal("", (string)ServerLooks(game)["floor"]);
                Press(game, Popup + "gemsConfirm/confirmButton");

                Assert.True(game.RunUntil(() => (game.user.ShopCustomizations.Floor.value ?? "").Contains("b"), 200), game.Tree());
                Assert.Equal(game.user.ShopCustomizations.Floor.value, (string)ServerLooks(game)["floor"]);
                Assert.Equal("ab", (string)ServerLooks(game)["floorUnlk"]);
                Assert.Equal(gems - 20, (long)game.server.User["gems"]);
                // The stone floor is paid in gems only, so the 100 gold is untouched.
                Assert.Equal(100L, (long)game.server.User["gold"]);
            }
        }
    }
}
