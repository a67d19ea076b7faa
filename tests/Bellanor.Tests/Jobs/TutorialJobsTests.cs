using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;

namespace Bellanor.Tests
{
    // A new player's first tutorials (level 1: sell_item, crafting_knife, collect_shortsword,
    // crafting_walkingstick) run to done, each pointing at the control that its step presses. Those of level 2, then the starter pack.
    public class TutorialJobsTests
    {
        /// <summary>
        /// Paths in the hierarchy as Tree prints it; the constants ending in "/" take a child name
        /// appended.
        /// </summary>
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
                // Walks up at most 8 directories from the build output to find the test data file.
                string p = Path.Combine(dir, "tests", "Bellanor.Tests", "Data", "new_player.json");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("tests/Bellanor.Tests/Data/new_player.json");
        }

        // A copy of the new player's starting user, changed by `change`; its file.
        static string NewPlayer(Action<Dictionary<string, object>> change)
        {
            var user = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(NewPlayer()));
            change(user);
            // Each copy gets its own temporary directory, so every copy can be named user.json.
            string own = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bellanor-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(own, "user.json"), MiniJSON.Json.Serialize(user));
            return Path.Combine(own, "user.json");
        }

        static long ServerTutorials(GameSession game, int flag = 1)
        {
            // flag counts from 1: flag 1 reads "flag1". The (long) cast unboxes, so the value must
            // be stored as a long.
            return (long)((Dictionary<string, object>)game.server.User["tutorials"])["flag" + flag];
        }

        // The tutorials that play now, by their prefabs' names (one at a time: the next waits for the one before).
        static string Playing()
        {
            // The names of the Tutorial objects found, joined; "" when none is playing.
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
                // The input blocker's pointer is shown once Garreth's dialog opens on its Sell
                // button.
                Assert.True(WindowManager.instance.inputBlocker.pointer.activeInHierarchy, "no pointer on Sell\n" + game.Tree());
                game.Click(Dialog + "sellButton");
                // Mask 2 is bit 1 of flag1; the level-1 tutorials use bits 1 to 4 (2, 4, 8, 16).
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 2) != 0, 300), "sell_item not done " + ServerTutorials(game) + "\n" + game.Tree());

                // crafting_knife: the free crafting slot, then the knife
                Assert.True(game.RunUntil(() => Playing() == "TutorialCraftFirstItem" && game.Tree().Contains("Let's craft a knife"), 600), "crafting_knife did not start\n" + game.Tree());
                // Slot 1, since slot 0 still holds the finished short sword.
                PressSlot(game, 1);
                game.Click(Cards + "knifeCard/selectionButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 4) != 0, 300), "crafting_knife not done " + ServerTutorials(game) + "\n" + game.Tree());

                // collect_shortsword: the first slot
                Assert.True(game.RunUntil(() => Playing() == "TutorialCollectShortSword" && game.Tree().Contains("Your short sword is"), 600), "collect_shortsword did not start\n" + game.Tree());
                PressSlot(game, 0);
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 8) != 0, 300), "collect_shortsword not done " + ServerTutorials(game) + "\n" + game.Tree());

                // crafting_walkingstick: the first slot, free again, then the walking stick
                Assert.True(game.RunUntil(() => Playing() == "TutorialCraftWalkingstick" && game.Tree().Contains("Now craft a walking"), 600), "crafting_walkingstick did not start\n" + game.Tree());
                // Slot 0 is free again once the sword has been collected.
                PressSlot(game, 0);
                game.Click(Cards + "walkingstickCard/selectionButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 16) != 0, 300), "crafting_walkingstick not done " + ServerTutorials(game) + "\n" + game.Tree());
                // 2 + 4 + 8 + 16 = 30: exactly the four level-1 bits and nothing else.
                Assert.Equal(30L, ServerTutorials(game));
                // The walking stick went into slot 0.
                Assert.Equal("walkingstick", (string)game.user.FindSlotByIndex(0).Uid);
            }
        }

        // A new player at level 2 (the level-1 tutorials done, 10 xp short of level 3) does the level-2 tutorials' tasks
        // (hire_worker is done: the carpenter works there), levels up and is offered the starter pack.
        [Fact]
        public void NewPlayerDoesTheLevel2TutorialsAndIsOfferedTheStarterPack()
        {
            string file = NewPlayer(user =>
            {
                user["level"] = 2L;
                // flag1 30 sets bits 1 to 4, the level-1 tutorials.
                user["xp"] = 890L;
                ((Dictionary<string, object>)user["tutorials"])["flag1"] = 30L;
            });
            using (var game = GameSession.InShop(file))
            {
                // collect_resource: the iron bin's bubble
                string bubble = Modules + "ironbin01root/ironbin01/BubbleRoot/ModuleResourceBubble(Clone)";
                // Also waits for the bubble's image, so the tap lands on a bubble that is shown.
                Assert.True(game.RunUntil(() => Playing() == "TutorialCollectResource" && Player.Host.Find(bubble + "/resourceImage") != null, 900), "collect_resource did not start\n" + game.Tree());
                game.Frames(30);
                game.Tap(bubble);
                // Masks 64, 128 and 256 are bits 6, 7 and 8.
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 64) != 0, 300), "collect_resource not done " + ServerTutorials(game));

                // purchase_bin: its text closed by a tap, then the furniture button, the wood bin and its price
                Assert.True(game.RunUntil(() => Playing() == "TutorialBuyWoodBin" && game.Tree().Contains("Buy a second wood bin"), 600), "purchase_bin did not start\n" + game.Tree());
                game.Frames(60);
                // This tap closes the tutorial's text before the furniture button is pressed.
                game.Tap(Modules + "plant01root/plant01");
                game.Click("ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/modules");
                game.Frames(30);
                game.Click(Fullscreen + "ModuleControl/CardsListHalfControl/cardsPanel/ModuleCardsControl/listView/Content/wood01Card/selectionButton");
                game.Frames(30);
                game.Click(Fullscreen + "DetailModuleControl/goldButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 128) != 0, 300), "purchase_bin not done " + ServerTutorials(game) + "\n" + game.Tree());

                // upgrade_bin: the new wood bin, its upgrade, free
                GameModule bin = null;
                // The bought bin is looked up as module "m1"; the assignment inside the condition
                // keeps it for the tap.
                Assert.True(game.RunUntil(() => Playing() == "TutorialUpgradeBin" && (bin = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.FindGameModule("m1")) != null, 600), "upgrade_bin did not start\n" + game.Tree());
                game.Tap(GameSession.PathOf(bin));
                game.Frames(30);
                game.Click(ModuleOptions + "upgradeBtn");
                game.Frames(30);
                game.Click(Fullscreen + "DetailModuleControl/UpgradeWoodBinButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & 256) != 0, 300), "upgrade_bin not done " + ServerTutorials(game) + "\n" + game.Tree());
                // The module options are closed before the slot is pressed.
                game.Click(ModuleOptions + "exitBtn");
                game.Frames(30);

                // the short sword collected: level 3, its popup closed, then the starter pack
                PressSlot(game, 0);
                // The level-up popup's OK button must be listed as a button, not only the new
                // level.
                Assert.True(game.RunUntil(() => game.Tree().Contains("playerLevel \"3\"") && game.Tree().Contains("OkButton [button]"), 300), game.Tree());
                game.Click(Fullscreen + "PlayerLevelUpPopupControl/OkButton");
                Assert.True(game.RunUntil(() => game.Tree().Contains("PackagePopupControl") && game.Tree().Contains("packageName \"Starter pack\""), 600), "no starter pack\n" + game.Tree());
            }
        }

        // A player at level 5 (the earlier tutorials done but the starter offer's, the town hall repaired, no fusion altar,
        // 10 xp short of level 6) closes the starter offer, does the level-5 tutorials' tasks (a quest to the caves, its result, the chest, the city), collects the short sword into
        // level 6, then those of level 6 (a city named, an investment in its iron mine, the market) and is told to fuse items.
        [Fact]
        public void PlayerAtLevel5DoesTheLevel5And6TutorialsAndIsToldToFuse()
        {
            string file = NewPlayer(user =>
            {
                user["level"] = 5L;
                user["xp"] = 3590L;
                user["gold"] = 20000L;
                // flag1 131070 sets bits 1 to 16.
                user["tutInv"] = 10000L;
                ((List<object>)user["modules"]).RemoveAll(m => (string)((Dictionary<string, object>)m)["family"] == "fusion");
                ((Dictionary<string, object>)user["tutorials"])["flag1"] = 131070L;
            });
            const string Slot = "ViewManager/LayoutTavern/ViewTavernHud/contentPanel/TavernHudControl/QuestSlotsControl/content/QuestSlotControl0/button";
            const string Hud = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/";
            const string Back = "ViewManager/LayoutCity/ViewCity/cityPanel/CityHudControl/back";
            using (var game = GameSession.InShop(file))
            {
                // the starter offer first, closed (start_quest takes the player to the tavern once no window is open); the start
                // shows the running offer again
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(game.RunUntil(() => game.Tree().Contains("packageName \"Starter pack\""), 600), game.Tree());
                    game.Frames(30);
                    game.Click("WindowManager/stacksManager/popupStack/stack/PackagePopupControl(Clone)/exitButton");
                }

                // start_quest, in the tavern: the quest slot, the caves, the leader slot, Theor, Go
                Assert.True(game.RunUntil(() => Playing() == "TutorialStartQuest" && game.Tree().Contains("Send Theor on a quest"), 900), "start_quest did not start\n" + game.Tree());
                game.Click(Slot);
                game.Frames(30);
                game.Click(Fullscreen + "TavernControl/CardsListHalfControl/cardsPanel/TavernCardsControl/listView/Content/cavesCard/selectionButton");
                game.Frames(30);
                SendTheor(game);
                // start_quest is bit 17; finish_quest, open_chest and go_in_city follow at 18 to
                // 20, and name_city, invest_city and go_in_trade at 22 to 24.
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 17)) != 0, 300), "start_quest not done\n" + game.Tree());

                // finish_quest: the quest sped up for gems, its slot, Continue
                Assert.True(game.RunUntil(() => Playing() == "TutorialFinishQuest" && game.Tree().Contains("When the quest is done"), 600), "finish_quest did not start\n" + game.Tree());
                game.Click(Slot);
                game.Frames(30);
                game.Click(Fullscreen + "AlertPopupControl/gemsButton");
                game.Frames(2);
                game.Click(Fullscreen + "AlertPopupControl/gemsConfirm/confirmButton");
                // The gems finish the quest; a second press on the slot then shows its result.
                Assert.True(game.RunUntil(() => (string)game.user.Quests[0].State == "done", 120), game.Tree());
                game.Click(Slot);
                Assert.True(game.RunUntil(() => game.Tree().Contains("continueButton [button]"), 300), game.Tree());
                game.Click(Fullscreen + "QuestResultControl/continueButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 18)) != 0, 300), "finish_quest not done\n" + game.Tree());
                // Up to four more result screens are clicked through before the chest tutorial.
                for (int i = 0; i < 4 && game.Tree().Contains("QuestResultControl"); i++)
                {
                    game.Frames(60);
                    game.Click(Fullscreen + "QuestResultControl/continueButton");
                    game.RunUntil(() => !game.Tree().Contains("QuestResultControl"), 120);
                }

                // open_chest: Chests, then the chest room's open button; its prize shown, back to the tavern and the shop
                Assert.True(game.RunUntil(() => Playing() == "TutorialOpenChest" && game.Tree().Contains("Open your wooden chest"), 600), "open_chest did not start\n" + game.Tree());
                game.Click("ViewManager/LayoutTavern/ViewNavigation/navigationPanel/NavigationControl/chests");
                Assert.True(game.RunUntil(() => game.Tree().Contains("gemsButton [button]"), 600), game.Tree());
                game.Frames(30);
                game.Click("ViewManager/LayoutChest/ViewChest/gemsButtonPanel/gemsButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 19)) != 0, 300), "open_chest not done\n" + game.Tree());
                Assert.True(game.RunUntil(() => game.Tree().Contains("EventPopupControl"), 600), game.Tree());
                game.Frames(30);
                game.Click(Fullscreen + "EventPopupControl/positiveButton1");
                // The tree text must list exitButton as ChestControl's first child, ten spaces in,
                // marked as a button.
                Assert.True(game.RunUntil(() => game.Tree().Contains("ChestControl\n          exitButton [button]\n"), 600), game.Tree());
                game.Click("ViewManager/LayoutChest/ViewChest/chestPanel/ChestControl/exitButton");
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 600), game.Tree());
                game.Click("ViewManager/LayoutTavern/ViewTavernHud/contentPanel/TavernHudControl/shop");
                Assert.True(game.RunUntil(() => game.InShopNow, 600), game.Tree());

                // go_in_city: its text closed by a tap, then City
                Assert.True(game.RunUntil(() => Playing() == "TutorialGoInCity" && game.Tree().Contains("Repair the town hall"), 600), "go_in_city did not start\n" + game.Tree());
                game.Frames(30);
                game.Tap("ViewManager/LayoutWorkshop/ViewShop/WorldRoot/EnvironmentRoot/ShopGround0(Clone)/grass");
                // Waits until the City button is listed as a button before clicking it.
                Assert.True(game.RunUntil(() => game.Tree().Contains("CityButton [button]\n"), 300), game.Tree());
                game.Frames(10);
                game.Click(Hud + "CityButton");
                // Waits for the city state and idle views, not only for the flag.
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 20)) != 0 && Game.instance.gameMachine.InIn<StateCity>() && Game.instance.views.IsIdle(), 600), "go_in_city not done\n" + game.Tree());

                // back in the shop, the short sword collected: level 6, its popup closed
                game.Click(Back);
                Assert.True(game.RunUntil(() => game.InShopNow, 600), game.Tree());
                PressSlot(game, 0);
                Assert.True(game.RunUntil(() => game.Tree().Contains("playerLevel \"6\"") && game.Tree().Contains("OkButton [button]"), 300), game.Tree());
                game.Click(Fullscreen + "PlayerLevelUpPopupControl/OkButton");
                game.Frames(30);

                // name_city, in the city: the city finder's create tab, a name
                game.Click(Hud + "CityButton");
                Assert.True(game.RunUntil(() => Playing() == "TutorialNameCity" && game.Tree().Contains("createCityButton"), 900), "name_city did not start\n" + game.Tree());
                game.Frames(30);
                game.Click(Fullscreen + "CityFinderControl/createCityTabButton");
                game.Type(Fullscreen + "CityFinderControl/createCityNameInput", "Stonebridge");
                game.Click(Fullscreen + "CityFinderControl/createCityButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 22)) != 0, 300), "name_city not done\n" + game.Tree());

                // invest_city: the iron mine, its gold investment
                Assert.True(game.RunUntil(() => Playing() == "TutorialCityInvest" && Player.Host.Find("ViewManager/LayoutCity/ViewCityMap/root/city/building_ironmine") != null, 600), "invest_city did not start\n" + game.Tree());
                game.Frames(30);
                game.Tap("ViewManager/LayoutCity/ViewCityMap/root/city/building_ironmine");
                Assert.True(game.RunUntil(() => game.Tree().Contains("DetailBuildingControl"), 100), game.Tree());
                game.Frames(30);
                game.Click(Fullscreen + "DetailBuildingControl/investmentGoldButton");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 23)) != 0, 300), "invest_city not done\n" + game.Tree());
                game.Click(Fullscreen + "DetailBuildingControl/exitButton");

                // go_in_trade: the market; then back to the shop, where the fusion tutorial plays
                Assert.True(game.RunUntil(() => Playing() == "TutorialGoInTrade" && game.Tree().Contains("Buy and sell items"), 600), "go_in_trade did not start\n" + game.Tree());
                game.Frames(30);
                game.Click("ViewManager/LayoutCity/ViewNavigation/navigationPanel/NavigationControl/tradeHouse");
                Assert.True(game.RunUntil(() => (ServerTutorials(game) & (1 << 24)) != 0 && game.Tree().Contains("TradeControl"), 300), "go_in_trade not done\n" + game.Tree());
                game.Click(Fullscreen + "TradeControl/exitButton");
                game.Frames(30);
                game.Click(Back);
                Assert.True(game.RunUntil(() => Playing() == "TutorialFusion" && game.Tree().Contains("You can now fuse items"), 900), "no fusion tutorial\n" + game.Tree());
            }
        }

        // A player past start_quest whose forest boss is ready (a clear) opens the forest's quest screen: boss_quest tells of
        // its boss; the boss toggle, a hero and the start send the boss fight (isBoss), and the tutorial is done on the server
        [Fact]
        public void PlayerWithAReadyBossIsToldToFightItAndStartsTheBossFight()
        {
            string file = NewPlayer(user =>
            {
                // flag1 all set, and flag2 all set but bit 12, the bit checked below with flag 2.
                user["level"] = 5L;
                ((Dictionary<string, object>)user["tutorials"])["flag1"] = -1L;
                ((Dictionary<string, object>)user["tutorials"])["flag2"] = -1L & ~(1L << 12);
                ((Dictionary<string, object>)((List<object>)user["advStatuses"])[0])["clears"] = 1L;
            });
            const string Quest = Fullscreen + "QuestControl/";
            using (var game = GameSession.InShop(file))
            {
                HeroJobsTests.GoToTavern(game);
                game.Click("ViewManager/LayoutTavern/ViewTavernHud/contentPanel/TavernHudControl/QuestSlotsControl/content/QuestSlotControl0/button");
                Assert.True(game.RunUntil(() => game.Tree().Contains("forestCard"), 60), game.Tree());
                game.Click(Fullscreen + "TavernControl/CardsListHalfControl/cardsPanel/TavernCardsControl/listView/Content/forestCard/selectionButton");
                Assert.True(game.RunUntil(() => Playing() == "TutorialBossQuest" && game.Tree().Contains("The boss of this"), 300), "boss_quest did not start\n" + game.Tree());
                game.Click(Quest + "questDetail/adventureBossButton");
                game.Frames(30);
                SendTheor(game);
                Assert.True(game.RunUntil(() => (ServerTutorials(game, 2) & (1L << 12)) != 0, 300), "boss_quest not done\n" + game.Tree());
                // The first quest on the server is a boss fight.
                Assert.True((bool)((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First()["boss"]);
            }
        }

        // A player past equip_hero (every tutorial done but story_quest) whose Theor, no story begun, a short sword on, idles
        // in the tavern: the story-quest tutorial names him; a tap on another hero moves its text on and opens nothing; tap him
        // (his story quest's screen), Go: done.
        [Fact]
        public void StoryQuestTutorialNamesTheHeroAndEndsWithHisStoryQuest()
        {
            string file = NewPlayer(user =>
            {
                user["level"] = 4L;
                var flags = (Dictionary<string, object>)user["tutorials"];
                foreach (string key in flags.Keys.ToList()) flags[key] = -1L;
                // 43 % 32 = 11: only bit 11 of flag2 is clear, the bit checked at the end.
                flags["flag2"] = -1L & ~(1L << (43 % 32));
                // story 0 on every hero: no story begun; the first hero's weapon is then set to
                // the short sword.
                foreach (Dictionary<string, object> hero in (List<object>)user["customers"]) hero["story"] = 0L;
                ((Dictionary<string, object>)((Dictionary<string, object>)((List<object>)user["customers"])[0])["wp"])["u"] = "shortsword";
            });
            const string Theor = "ViewManager/LayoutTavern/ViewTavern/WorldRoot/NPCsRoot/theor";
            using (var game = GameSession.InShop(file))
            {
                HeroJobsTests.GoToTavern(game);
                Assert.True(game.RunUntil(() => Playing() == "TutorialStoryQuest" && game.Tree().Contains("Theor has a story to"), 900), "story_quest did not start\n" + game.Tree());
                game.Frames(30);
                // The highlight on Theor holds the input, so a tap on Garreth only moves the text on and opens no quest screen
                game.Tap("ViewManager/LayoutTavern/ViewTavern/WorldRoot/NPCsRoot/garreth");
                game.Frames(30);
                Assert.Contains("Tap Theor in the tavern", game.Tree());
                Assert.DoesNotContain("storyQuestTitle", game.Tree());
                game.Tap(Theor);
                Assert.True(game.RunUntil(() => game.Tree().Contains("storyQuestTitle \"A first errand\""), 120), game.Tree());
                game.Frames(30);
                game.Click(Fullscreen + "QuestControl/actionButton");
                // Besides the flag, the first quest must be Theor's story quest, "theor01".
                Assert.True(game.RunUntil(() => (ServerTutorials(game, 2) & (1L << 11)) != 0 && (string)game.user.Quests[0].Uid == "theor01", 300), "story_quest not done\n" + game.Tree());
                // No Tutorial object is left.
                Assert.Equal("", Playing());
            }
        }

        // On a quest's screen: its leader slot, Theor, then Go
        static void SendTheor(GameSession game)
        {
            game.Click(Fullscreen + "QuestControl/questersContent/QuestersControl/questersContent/QuesterControl/heroSelectionButton");
            game.Frames(30);
            game.Click(Fullscreen + "HeroControl/CardsListShortControl/cardsPanel/HeroCardsControl/listView/Content/theorCard/selectionButton");
            game.Frames(30);
            game.Click(Fullscreen + "QuestControl/actionButton");
        }

        static void PressSlot(GameSession game, int index)
        {
            GameObject content = Player.Host.Find(Slots);
            // Matched by the slot's Index, not by child order; First throws when no slot has it.
            CraftingSlotControl slot = content.GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
            game.Click(GameSession.PathOf(slot.button));
            game.Frames(30);
        }
    }
}
