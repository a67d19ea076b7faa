using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;

namespace Bellanor.Tests
{
    // Issue 29: a new player's first tutorials (level 1: sell_item, crafting_knife, collect_shortsword,
    // crafting_walkingstick) run to done, each pointing at the control that its step presses.
    public class TutorialJobsTests
    {
        const string Garreth = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/NPCsRoot/garreth";
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        const string Cards = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/";
        const string Dialog = "WindowManager/stacksManager/fullscreenStack/stack/DialogControl/";

        // The starting user of a new player: level 1, no tutorial done, a short sword done in the first crafting slot
        // and Garreth come to buy a knife.
        static string NewPlayer()
        {
            string dir = AppContext.BaseDirectory;
            for (int i = 0; i < 8 && dir != null; i++, dir = Path.GetDirectoryName(dir))
            {
                string p = Path.Combine(dir, "tests", "Bellanor.Tests", "Data", "new_player.json");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("tests/Bellanor.Tests/Data/new_player.json");
        }

        static long ServerTutorials(GameSession game)
        {
            return (long)((Dictionary<string, object>)game.server.User["tutorials"])["flag1"];
        }

        // The tutorials that play now, by their prefabs' names (one at a time: the next waits for the one before).
        static string Playing()
        {
            return string.Join(",", UnityEngine.Object.FindObjectsOfType<Tutorial>().Select(t => t.name));
        }

        [Fact]
        public void NewPlayersFirstTutorialsRunToDone()
        {
            using (var game = GameSession.InShop(NewPlayer()))
            {
                // sell_item: Garreth arrives; the bubble says what to do and the player taps him (which closes it),
                // the pointer shows on the dialog's Sell
                Assert.True(game.RunUntil(() => Playing() == "TutorialSellItem", 900), "sell_item did not start\n" + game.Tree());
                Assert.True(game.RunUntil(() => game.Tree().Contains("Tap Garreth"), 300), game.Tree());
                game.Frames(30);
                game.Tap(Garreth);
                game.Frames(30);
                Assert.True(WindowManager.instance.inputBlocker.pointer.activeInHierarchy, "no pointer on Sell\n" + game.Tree());
                game.Click(Dialog + "sellButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 2) != 0, 300), "sell_item not done " + ServerTutorials(game) + "\n" + game.Tree());

                // crafting_knife: the free crafting slot, then the knife
                Assert.True(game.RunUntil(() => Playing() == "TutorialCraftFirstItem" && game.Tree().Contains("Let's craft a knife"), 600), "crafting_knife did not start\n" + game.Tree());
                PressSlot(game, 1);
                game.Click(Cards + "knifeCard/selectionButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 4) != 0, 300), "crafting_knife not done " + ServerTutorials(game) + "\n" + game.Tree());

                // collect_shortsword: the first slot
                Assert.True(game.RunUntil(() => Playing() == "TutorialCollectShortSword" && game.Tree().Contains("Your short sword is"), 600), "collect_shortsword did not start\n" + game.Tree());
                PressSlot(game, 0);
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 8) != 0, 300), "collect_shortsword not done " + ServerTutorials(game) + "\n" + game.Tree());

                // crafting_walkingstick: the first slot, free again, then the walking stick
                Assert.True(game.RunUntil(() => Playing() == "TutorialCraftWalkingstick" && game.Tree().Contains("Now craft a walking"), 600), "crafting_walkingstick did not start\n" + game.Tree());
                PressSlot(game, 0);
                game.Click(Cards + "walkingstickCard/selectionButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 16) != 0, 300), "crafting_walkingstick not done " + ServerTutorials(game) + "\n" + game.Tree());
                Assert.Equal(30L, ServerTutorials(game));
                Assert.Equal("walkingstick", (string)game.user.FindSlotByIndex(0).Uid);
            }
        }

        static void PressSlot(GameSession game, int index)
        {
            GameObject content = Player.Host.Find(Slots);
            CraftingSlotControl slot = content.GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
            game.Click(GameSession.PathOf(slot.button));
            game.Frames(30);
        }
    }
}
