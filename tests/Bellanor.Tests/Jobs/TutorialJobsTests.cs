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
    // crafting_walkingstick) run to done, each pointing at the control that its step presses. Issue 33: those of level 2, then the starter pack.
    public class TutorialJobsTests
    {
        const string Garreth = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/NPCsRoot/garreth";
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        const string Cards = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/";
        const string Dialog = "WindowManager/stacksManager/fullscreenStack/stack/DialogControl/";
        const string Fullscreen = "WindowManager/stacksManager/fullscreenStack/stack/";
        const string Modules = "ViewManager/LayoutWorkshop/ViewShop/WorldRoot/ModulesRoot/";
        const string ModuleOptions = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/ModuleOptionsControl/";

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

        // Issue 33: a new player at level 2 (the level-1 tutorials done, 10 xp short of level 3) does the level-2 tutorials' tasks
        // (hire_worker is done: the carpenter works there), levels up and is offered the starter pack.
        [Fact]
        public void NewPlayerDoesTheLevel2TutorialsAndIsOfferedTheStarterPack()
        {
            var user = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(NewPlayer()));
            user["level"] = 2L;
            user["xp"] = 890L;
            ((Dictionary<string, object>)user["tutorials"])["flag1"] = 30L;
            string own = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bellanor-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(own, "user.json"), MiniJSON.Json.Serialize(user));
            using (var game = GameSession.InShop(Path.Combine(own, "user.json")))
            {
                // collect_resource: the iron bin's bubble
                string bubble = Modules + "ironbin01root/ironbin01/BubbleRoot/ModuleResourceBubble(Clone)";
                Assert.True(game.RunUntil(() => Playing() == "TutorialCollectResource" && Player.Host.Find(bubble + "/resourceImage") != null, 900), "collect_resource did not start\n" + game.Tree());
                game.Frames(30);
                game.Tap(bubble);
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 64) != 0, 300), "collect_resource not done " + ServerTutorials(game));

                // purchase_bin: its text closed by a tap, then the furniture button, the wood bin and its price
                Assert.True(game.RunUntil(() => Playing() == "TutorialBuyWoodBin" && game.Tree().Contains("Buy a second wood bin"), 600), "purchase_bin did not start\n" + game.Tree());
                game.Frames(60);
                game.Tap(Modules + "plant01root/plant01");
                game.Click("ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/modules");
                game.Frames(30);
                game.Click(Fullscreen + "ModuleControl/CardsListHalfControl/cardsPanel/ModuleCardsControl/listView/Content/wood01Card/selectionButton");
                game.Frames(30);
                game.Click(Fullscreen + "DetailModuleControl/goldButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 128) != 0, 300), "purchase_bin not done " + ServerTutorials(game) + "\n" + game.Tree());

                // upgrade_bin: the new wood bin, its upgrade, free
                GameModule bin = null;
                Assert.True(game.RunUntil(() => Playing() == "TutorialUpgradeBin" && (bin = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("m1")) != null, 600), "upgrade_bin did not start\n" + game.Tree());
                game.Tap(GameSession.PathOf(bin));
                game.Frames(30);
                game.Click(ModuleOptions + "upgradeBtn");
                game.Frames(30);
                game.Click(Fullscreen + "DetailModuleControl/UpgradeWoodBinButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 256) != 0, 300), "upgrade_bin not done " + ServerTutorials(game) + "\n" + game.Tree());
                game.Click(ModuleOptions + "exitBtn");
                game.Frames(30);

                // the short sword collected: level 3, its popup closed, then the starter pack
                PressSlot(game, 0);
                Assert.True(game.RunUntil(() => game.Tree().Contains("playerLevel \"3\"") && game.Tree().Contains("OkButton [button]"), 300), game.Tree());
                game.Click(Fullscreen + "PlayerLevelUpPopupControl/OkButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("PackagePopupControl") && game.Tree().Contains("packageName \"Starter pack\""), 600), "no starter pack\n" + game.Tree());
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
