using System.Collections.Generic;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;
using Player;

namespace Bellanor.Tests
{
    // Through the inventory screen: craft from a free slot, the exceptional-quality upgrade; the item detail.
    public class InventoryJobsTests
    {
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        const string Inventory = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl";
        const string Cards = Inventory + "/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content";
        const string Detail = "WindowManager/stacksManager/fullscreenStack/stack/DetailItemControl";
        const string Event = "WindowManager/stacksManager/popupStack/stack/EventPopupControl";

        // The player presses crafting slot `index` in the shop hud (the slots share one name in the tree).
        static void PressSlot(int index)
        {
            // found by its data's Index, not its place under content; First throws when no slot
            // has that index, failing the test before any click
            CraftingSlotControl slot = Host.Find(Slots).GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
            // Host.Click returns false when the button cannot be pressed; the message names the
            // slot
            Assert.True(Host.Click(GameSession.PathOf(slot.button)), "slot " + index + " cannot be pressed");
        }

        static bool Shown(string path)
        {
            GameObject go = Host.Find(path);
            // a missing object counts as hidden, and so does one whose parent is off, since
            // activeInHierarchy looks up the tree
            return go != null && go.activeInHierarchy;
        }

        static Dictionary<string, object> ServerSlot(GameSession game, int index)
        {
            // the server's numbers are boxed as long, so they are unboxed as long; First throws
            // when no slot has the index
            return ((List<object>)game.server.User["slots"]).Cast<Dictionary<string, object>>().First(s => (long)s["index"] == index);
        }

        // the second slot's craft, sped up with gems to done
        static void SpeedUpSlot(GameSession game)
        {
            PressSlot(1);
            game.Frames(5);
            game.Click("WindowManager/stacksManager/fullscreenStack/stack/AlertPopupControl/gemsButton");
            game.Frames(2);
            game.Click("WindowManager/stacksManager/fullscreenStack/stack/AlertPopupControl/gemsConfirm/confirmButton");
            // fails the test when the client's slot is not done within the limit
            Assert.True(game.RunUntil(() => game.user.FindSlotByIndex(1).Done, 120));
            // frames for the done state to reach the slot's view before it is pressed again
            game.Frames(30);
        }

        // the item's detail, from the inventory screen that a slot's button opens (its inventory mode)
        static void OpenItemDetail(GameSession game, string uid)
        {
            PressSlot(1);
            game.Frames(10);
            // the inventory tab, not the crafting one, is where a card opens the item's detail
            game.Click(Inventory + "/CardsListControl/contextPanel/InventoryFiltersControl/modeToggleGroup/toggles/inventory");
            game.Frames(10);
            // a card is named by the item's uid followed by "Card"
            game.Click(Cards + "/" + uid + "Card/selectionButton");
            game.Frames(10);
        }

        static Dictionary<string, object> ServerItem(GameSession game, string uid)
        {
            return ((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid);
        }

        [Fact]
        public void CraftFromAFreeSlotThroughTheInventoryScreen()
        {
            using (var game = GameSession.InShop())
            {
                PressSlot(1);
                game.Frames(10);
                string tree = game.Tree();
                // the tree is read once for both checks; the last part of the Cards path is the
                // list's Content
                Assert.Contains(Cards.Split('/').Last(), tree);
                Assert.Contains("\"Short sword\"", tree);

                game.Click(Cards + "/shortswordCard/selectionButton");
                Assert.True(game.RunUntil(() => (string)ServerSlot(game, 1)["type"] == "item", 120), game.Tree());
                game.Frames(5);
                Assert.Equal("shortsword", (string)game.user.FindSlotByIndex(1).Uid);
                Assert.Equal("shortsword", (string)ServerSlot(game, 1)["uid"]);
                // picking the card closes the inventory screen
                Assert.DoesNotContain("InventoryControl", game.Tree());
            }
        }

        // In a world where every craft comes out one quality better (exceptionalCraftChance 1), the craft collected shows the
        // exceptional popup once; its upgrade for gems makes it one better again, and OK ends it (it does not open again); the
        // level up of that fifth craft follows (level 1's unlock) and the client keeps the upgraded item.
        [Fact]
        public void UpgradeTheLastStoredItemOfExceptionalQuality()
        {
            using (var game = GameSession.InShop(server => server.World["exceptionalCraftChance"] = 1.0))
            {
                // the stored count of that quality, read before the craft adds to it
                long great = game.user.FindInventoryItemByUid("shortsword").Q1;
                PressSlot(1);
                game.Frames(10);
                game.Click(Cards + "/shortswordCard/selectionButton");
                // quality 1 on the slot: the craft came out one better, as the world's chance of 1
                // makes every craft
                Assert.True(game.RunUntil(() => (long)game.user.FindSlotByIndex(1).Quality == 1, 120), game.Tree());
                SpeedUpSlot(game);
                PressSlot(1);
                Assert.True(game.RunUntil(() => game.Tree().Contains("gemsBannerTitle \"Upgrade to\"") && game.Tree().Contains("gemsButton [button]"), 300), game.Tree());
                long gems = game.user.Gems;
                // collecting put the exceptional craft in q1, one more than the great count read
                // before the craft
                Assert.Equal(great + 1, (long)ServerItem(game, "shortsword")["q1"]);
                Assert.DoesNotContain("gemsConfirm", game.Tree()); // its Confirm shows only once the gems button is pressed
                game.Click(Event + "/gemsButtonContent/gemsButton");
                game.Frames(3);
                game.Click(Event + "/gemsConfirm/confirmButton");
                Assert.True(game.RunUntil(() => (long)game.user.FindInventoryItemByUid("shortsword").Q2 == 1, 120), game.Tree());
                Assert.DoesNotContain("gemsButton [button]", game.Tree()); // upgraded: its gems button goes with its content
                InventoryItem sword = game.user.FindInventoryItemByUid("shortsword");
                // the upgrade takes the collected one out of q1 and puts it in q2: q1 goes from
                // great + 1 back to great, q2 from 0 to 1
                Assert.Equal(great, (long)sword.Q1);
                Assert.Equal(gems - 1, (long)game.server.User["gems"]); // a Great level-1 item: 1 gem
                // Find is called twice because the button is null until the popup builds it
                Assert.True(game.RunUntil(() => Host.Find(Event + "/positiveButton1") != null && Host.Find(Event + "/positiveButton1").activeInHierarchy, 300), game.Tree());
                game.Click(Event + "/positiveButton1"); // OK: the popup ends, the events after it are read: the fifth craft's level up
                Assert.True(game.RunUntil(() => game.Tree().Contains("middleDescription \"+25%\""), 300), game.Tree()); // level 1's unlock
                // the second OK closes the level up
                game.Click(Event + "/positiveButton1");
                game.Frames(60);
                Assert.DoesNotContain("EventPopupControl", game.Tree());
                // sword is the object read before the popups closed: the OKs and level up have not
                // taken its upgrade back
                Assert.Equal(1L, (long)sword.Q2); // the client keeps the upgrade
                Assert.Equal(great, (long)sword.Q1);
                Assert.Equal(1L, (long)ServerItem(game, "shortsword")["q2"]);
                Assert.Equal(great, (long)ServerItem(game, "shortsword")["q1"]);
            }
        }

        // The short sword's detail shows its mastery's progress (4 of the 5 crafts of its first level); the fifth craft
        // collected raises its level: the level's unlock is shown (+25% price), and the detail counts toward the next level.
        [Fact]
        public void TheFifthCraftOfAnItemRaisesItsMastery()
        {
            using (var game = GameSession.InShop())
            {
                OpenItemDetail(game, "shortsword");
                Assert.Contains("itemProgressText \"4/5\"", game.Tree());
                game.Click(Detail + "/exitButton");
                game.Frames(10);
                PressSlot(1);
                game.Frames(10);
                // the crafting tab, where OpenItemDetail picks the inventory one
                game.Click(Inventory + "/CardsListControl/contextPanel/InventoryFiltersControl/modeToggleGroup/toggles/crafting");
                game.Frames(10);
                game.Click(Cards + "/shortswordCard/selectionButton");
                Assert.True(game.RunUntil(() => (string)game.user.FindSlotByIndex(1).Type == "item", 120), game.Tree());
                SpeedUpSlot(game);
                PressSlot(1);
                Assert.True(game.RunUntil(() => game.Tree().Contains("middleDescription \"+25%\""), 300), game.Tree());
                Assert.Contains("topText \"Item level up price description\"", game.Tree());
                game.Click(Event + "/positiveButton1");
                // the level rises to 1 only after the OK
                Assert.True(game.RunUntil(() => (long)game.user.FindInventoryItemByUid("shortsword").Level == 1, 120), game.Tree());
                Assert.Equal(1L, (long)ServerItem(game, "shortsword")["level"]);

                OpenItemDetail(game, "shortsword");
                // the progress starts again toward the next level: 0 of its 5 crafts
                Assert.Contains("itemProgressText \"0/5\"", game.Tree());
            }
        }

        [Fact]
        public void FavouriteAndDisableAnItemFromItsDetail()
        {
            using (var game = GameSession.InShop())
            {
                OpenItemDetail(game, "shortsword");
                Assert.Contains("itemNameTxt \"Short Sword\"", game.Tree());

                game.Click(Detail + "/favButton");
                // the server's flag is waited for first; the client reads it back within the 10
                // frames after
                Assert.True(game.RunUntil(() => (bool)ServerItem(game, "shortsword")["favorite"], 120), game.Tree());
                game.Frames(10);
                Assert.True((bool)game.user.FindInventoryItemByUid("shortsword").IsFavorite.value);

                game.Click(Detail + "/disableButton");
                // Convert.ToInt64 takes whatever numeric type (or bool) the server boxed
                // "disabled" as, where an unboxing cast needs exactly a long
                Assert.True(game.RunUntil(() => System.Convert.ToInt64(ServerItem(game, "shortsword")["disabled"]) != 0, 120), game.Tree());
                game.Frames(10);
                // any disabled quality sets a bit, so nonzero is enough
                Assert.NotEqual(0L, (long)game.user.FindInventoryItemByUid("shortsword").DisabledQualities);
            }
        }

        [Fact]
        public void TrashAnItemFromItsDetail()
        {
            using (var game = GameSession.InShop())
            {
                long stored = game.user.FindInventoryItemByUid("shortsword").Q;
                OpenItemDetail(game, "shortsword");
                game.Click(Detail + "/trashButton");
                game.Frames(5);
                game.Click("WindowManager/stacksManager/popupStack/stack/AlertPopupControl/positiveButton");
                game.Frames(5);
                // the confirmation above is asked only for the first trash
                game.Click(Detail + "/trashButton"); // a second press trashes one more without asking
                game.Frames(5);
                // the client counts both trashes at once (stored - 2) while the server still holds
                // stored: they reach the server only when the detail closes
                Assert.Equal(stored - 2, (long)game.user.FindInventoryItemByUid("shortsword").Q);
                Assert.Equal(stored, (long)ServerItem(game, "shortsword")["q"]);
                game.Click(Detail + "/exitButton");
                // the exit sends the trashes, and only then does the server's q fall to stored - 2
                Assert.True(game.RunUntil(() => (long)ServerItem(game, "shortsword")["q"] == stored - 2, 120), game.Tree());
                game.Frames(10);
                Assert.Equal(stored - 2, (long)game.user.FindInventoryItemByUid("shortsword").Q);
                Assert.DoesNotContain("DetailItemControl", game.Tree());
            }
        }

        // the detail's first resource tooltip shows the resource's name, placed on the HUD without a crash report to the server
        [Fact]
        public void AResourceTooltipOfTheItemDetailShowsItsName()
        {
            using (var game = GameSession.InShop())
            {
                OpenItemDetail(game, "shortsword");
                // "#0" picks the first of the resource elements that share one name
                game.Click(Detail + "/resourcesContent/DetailItemElementControl#0/tooltipButton");
                game.Frames(30);
                Assert.Contains("tooltip \"Iron\"", game.Tree());
                // a tooltip placed wrongly on the HUD would show as a ReportError frame sent to
                // the server
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"ReportError\""));
            }
        }

        [Fact]
        public void TrashAsksUntilConfirmedAndStopsAtTheLastItem()
        {
            using (var game = GameSession.InShop())
            {
                const string Confirm = "WindowManager/stacksManager/popupStack/stack/AlertPopupControl";
                OpenItemDetail(game, "ironcap");

                // a cancelled confirmation trashes nothing, and the next press asks again
                game.Click(Detail + "/trashButton");
                game.Frames(5);
                game.Click(Confirm + "/negativeButton");
                game.Frames(5);
                // the cancel left the one cap held
                Assert.Equal(1L, (long)game.user.FindInventoryItemByUid("ironcap").Q);
                game.Click(Detail + "/trashButton");
                game.Frames(5);
                game.Click(Confirm + "/positiveButton");
                game.Frames(5);

                // the last one is gone: the button no longer trashes
                Assert.Equal(0L, (long)game.user.FindInventoryItemByUid("ironcap").Q);
                Assert.Contains("trashButton [button, disabled]", game.Tree());
                // Host.Click returns false on a disabled button, so nothing is sent
                Assert.False(Host.Click(Detail + "/trashButton"));
                game.Click(Detail + "/exitButton");
                // the server sees the last trash only after the detail is left
                Assert.True(game.RunUntil(() => (long)ServerItem(game, "ironcap")["q"] == 0, 120), game.Tree());
            }
        }

        [Fact]
        public void MakeACraftingSlotPremiumFromTheInventoryBanner()
        {
            using (var game = GameSession.InShop())
            {
                const string Premium = "WindowManager/stacksManager/popupStack/stack/PremiumSlotsPopupControl(Clone)";
                // the price is read from the client before anything is bought, to check against
                // the shown button and the gems taken
                long gems = game.user.Gems, cost = game.user.GetNextAutoSlotPrice("slots");
                Assert.True(cost > 0);
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 1200)); // the start's own gem changes are read until then
                PressSlot(0);
                game.Frames(10);
                game.Click(Inventory + "/CardsListControl/InventoryBannerControl/upgradeButton");
                game.Frames(5);
                // the banner's popup shows the same price
                Assert.Contains("buttonText \"" + cost + "\"", game.Tree());
                // the purchase takes two presses of the same button, a few frames apart
                game.Click(Premium + "/payButton");
                game.Frames(3);
                game.Click(Premium + "/payButton");
                Assert.True(game.RunUntil(() => (bool)ServerSlot(game, 0)["premium"], 120), game.Tree());
                game.Frames(10);
                Assert.True((bool)game.user.FindSlotByIndex(0).Premium.value);
                // the server took exactly the cost read before the press
                Assert.Equal(gems - cost, (long)game.server.User["gems"]);
                Assert.False(Shown(Inventory + "/CardsListControl/InventoryBannerControl/upgradeButton")); // the slot is premium now
                game.Click(Inventory + "/CardsListControl/CardsListExitButton");
                Assert.True(game.RunUntil(() => game.user.Gems == gems - cost, 300), "gems " + (long)game.user.Gems); // read once back in the shop
            }
        }
    }
}
