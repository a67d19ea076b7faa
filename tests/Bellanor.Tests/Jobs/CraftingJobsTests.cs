using System.Collections.Generic;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;
using Player;

namespace Bellanor.Tests
{
    // Crafting, recipes, item detail, resources, slots, fusion.
    public class CraftingJobsTests
    {
        /// <summary>
        /// The parent of the crafting slot controls. Its children share one name, so SlotControl
        /// searches it by each control's Slot.Index rather than by a fixed path.
        /// </summary>
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        /// <summary>
        /// Alerts come up in one of two stacks: small confirmations in popupStack, and full-screen
        /// dialogs such as speed-up and cancel in fullscreenStack. Each test uses the stack its
        /// dialog opens in.
        /// </summary>
        const string Popup = "WindowManager/stacksManager/popupStack/stack/AlertPopupControl";
        const string FullPopup = "WindowManager/stacksManager/fullscreenStack/stack/AlertPopupControl";
        const string Inventory = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl";
        /// <summary>
        /// Each recipe card in the inventory list is named after its item uid plus "Card", for
        /// example "shortswordCard".
        /// </summary>
        const string Cards = Inventory + "/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content";

        // The shop hud's control of crafting slot `index` (the slots share one name in the tree); the player presses its button.
        static CraftingSlotControl SlotControl(int index)
        {
            GameObject content = Host.Find(Slots);
            // First throws if no slot has that index, so a missing slot fails the test at this
            // point. The cast assumes every control under content is bound to a Slot.
            return content.GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
        }

        static void PressSlot(int index)
        {
            CraftingSlotControl slot = SlotControl(index);
            // Host.Click returns false when there is no active, pressable button at the path. The
            // assert turns that into a failure that names the slot.
            Assert.True(Host.Click(GameSession.PathOf(slot.button)), "slot " + index + " cannot be pressed");
        }

        static Dictionary<string, object> ServerSlot(GameSession game, int index)
        {
            return ((List<object>)game.server.User["slots"]).Cast<Dictionary<string, object>>().First(s => (long)s["index"] == index);
        }

        [Fact]
        public void UnlockTheNextCraftingSlotWithGold()
        {
            using (var game = GameSession.InShop())
            {
                // The gold is read before the press, because the test expects exactly 500 to be
                // taken for unlocking slot 2.
                long gold = game.user.Gold;
                PressSlot(2);
                // Five frames give the "Add crafting slot" popup time to open before the tree is
                // searched for its text.
                game.Frames(5);
                Assert.Contains("Add crafting slot", game.Tree());

                game.Click(Popup + "/goldAdvanced");
                // RunUntil steps one frame at a time for up to 300 frames, stopping as soon as the
                // client slot is unlocked. On a timeout the tree is printed as the message.
                Assert.True(game.RunUntil(() => !game.user.FindSlotByIndex(2).Locked.value, 300), game.Tree());
                Assert.Equal(gold - 500, (long)game.user.Gold);
                Assert.False((bool)ServerSlot(game, 2)["locked"]);
                // The client's gold and the server's gold must drop by the same 500, so the unlock
                // was sent and not only shown.
                Assert.Equal(gold - 500, (long)game.server.User["gold"]);
                Assert.DoesNotContain("Add crafting slot", game.Tree());
            }
        }

        // The player presses the free crafting slot `index`: the inventory screen opens on the recipes, whose card of `item`
        // starts crafting it there.
        static void PressRecipe(GameSession game, int index, string item)
        {
            PressSlot(index);
            // The inventory screen needs frames to open and fill its card list before a card can
            // be clicked.
            game.Frames(10);
            game.Click(Cards + "/" + item + "Card/selectionButton");
        }

        static void StartCraft(GameSession game, int index, string item)
        {
            PressRecipe(game, index, item);
            // The server's slot "type" becomes "item" once it accepts the craft. Waiting on the
            // server confirms that the request got there, not just that the client drew it.
            Assert.True(game.RunUntil(() => (string)ServerSlot(game, index)["type"] == "item", 120), "the craft was not taken");
            game.Frames(5);
        }

        [Fact]
        public void CraftSpeedUpWithGemsAndCollectIntoTheInventory()
        {
            using (var game = GameSession.InShop())
            {
                long gems = game.user.Gems;
                // Q is read before the craft, so the collect later can be checked as exactly one
                // more sword.
                long stored = game.user.FindInventoryItemByUid("shortsword").Q;
                // the inventory screen opened from the slot and closed again: it goes without a crash report to the server
                PressSlot(0);
                game.Frames(10);
                game.Click(Inventory + "/CardsListControl/CardsListExitButton");
                game.Frames(10);
                Assert.DoesNotContain("InventoryControl", game.Tree());
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"ReportError\""));

                StartCraft(game, 0, "shortsword");
                Assert.Equal("shortsword", (string)game.user.FindSlotByIndex(0).Uid);
                Assert.False(game.user.FindSlotByIndex(0).Done);

                PressSlot(0);
                game.Frames(5);
                Assert.Contains("Speed up item", game.Tree());
                // The gems button shows its own confirmation inside the same popup. Two frames let
                // that confirmation appear before it is pressed.
                game.Click(FullPopup + "/gemsButton");
                game.Frames(2);
                game.Click(FullPopup + "/gemsConfirm/confirmButton");
                Assert.True(game.RunUntil(() => game.user.FindSlotByIndex(0).Done, 120));
                // The client marks the slot Done first. These frames let the server's reply arrive
                // before the client's gems are compared with the server's.
                game.Frames(30); // the server's answer
                Assert.True((long)game.user.Gems < gems);
                Assert.Equal((long)game.user.Gems, (long)game.server.User["gems"]);

                PressSlot(0);
                // Pressing a finished slot collects its item into the inventory, so the sword
                // count grows by one.
                Assert.True(game.RunUntil(() => game.user.FindInventoryItemByUid("shortsword").Q == stored + 1, 120), game.Tree());
                // Once collected, the server's slot has no type left. Here it may be null or
                // empty.
                Assert.True(string.IsNullOrEmpty((string)ServerSlot(game, 0)["type"]));
                Assert.Equal(stored + 1, (long)((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == "shortsword")["q"]);
                game.Frames(5);
                // The slot control is back to its idle look, shown by its idle text being active
                // in the hierarchy.
                Assert.True(SlotControl(0).idleText.gameObject.activeInHierarchy);
                Assert.True(game.user.FindSlotByIndex(0).IsFree);
            }
        }

        static Dictionary<string, object> ServerResource(GameSession game, string uid)
        {
            return ((List<object>)game.server.User["resources"]).Cast<Dictionary<string, object>>().First(r => (string)r["uid"] == uid);
        }

        // The bubble over the iron bin grows in (its clip BubbleResourceIn) and the player taps it: that bin goes into
        // storage; then the player taps the hud's wood counter (Unity's OnMouseDown): the wood of the bins goes into storage.
        [Fact]
        public void CollectResourcesFromTheBinsIntoStorage()
        {
            using (var game = GameSession.InShop())
            {
                Resource iron = game.user.FindResourceByUid("iron"), wood = game.user.FindResourceByUid("wood");
                // Stored is what the storage holds, and TotalAmount is what still waits in the
                // bins. Collecting moves all of the bins' amount into storage.
                long ironStored = iron.Stored, ironInBins = iron.TotalAmount, woodStored = wood.Stored, woodInBins = wood.TotalAmount;
                Assert.True(ironInBins > 0 && woodInBins > 0);
                // The bubble's grow-in clip plays during these frames before the tap.
                game.Frames(15);
                // Tap presses and releases on the object's collider through the mouse messages,
                // not a UI button.
                game.Tap("ViewManager/LayoutWorkshop/ViewShop/WorldRoot/ModulesRoot/ironbin01root/ironbin01/BubbleRoot/ModuleResourceBubble(Clone)");
                Assert.True(game.RunUntil(() => iron.Stored == ironStored + ironInBins, 120), game.Tree());
                // After collecting, the iron bins are empty.
                Assert.Equal(0, iron.TotalAmount);
                Assert.Equal(ironStored + ironInBins, (long)ServerResource(game, "iron")["stored"]);

                // The hud has one ResourceQuantityControl per resource, and they share a name, so
                // the wood counter is picked by its data's uid.
                ResourceQuantityControl counter = Host.Find("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl")
                    .GetComponentsInChildren<ResourceQuantityControl>().First(r => ((Resource)r.data).Uid == "wood");
                // Tapping the counter raises OnMouseDown on it, which collects the wood from every
                // bin.
                game.Tap(GameSession.PathOf(counter));
                Assert.True(game.RunUntil(() => wood.Stored == woodStored + woodInBins, 120), game.Tree());
                Assert.Equal(woodStored + woodInBins, (long)ServerResource(game, "wood")["stored"]);
                game.Frames(30);
                // Worked example: with 10 wood stored and 5 in the bins, the counter shows "15"
                // once the frames have let the text update.
                Assert.Equal((woodStored + woodInBins).ToString(), counter.resourceQuantity.text);
            }
        }

        [Fact]
        public void CancelACraftGivesBackHalfItsResources()
        {
            using (var game = GameSession.InShop())
            {
                Resource iron = game.user.FindResourceByUid("iron");
                long ironBefore = iron.Stored;
                StartCraft(game, 1, "shortsword");
                // Starting a short sword craft takes 3 iron at once on the client.
                Assert.Equal(ironBefore - 3, (long)iron.Stored);

                PressSlot(1);
                game.Frames(5);
                // The negative button of the slot's full-screen dialog cancels the craft. It asks
                // again in a small popup, whose positive button confirms.
                game.Click(FullPopup + "/negativeButton");
                game.Frames(5);
                game.Click(Popup + "/positiveButton");
                // With 20 iron, the craft leaves 17 and the cancel brings it to 18, which is
                // ironBefore - 2. The slot must also be free before the wait ends.
                Assert.True(game.RunUntil(() => game.user.FindSlotByIndex(1).IsFree && iron.Stored == ironBefore - 2, 120), game.Tree());
                // Here the server's slot type is checked to be exactly null after the cancel.
                Assert.Null(ServerSlot(game, 1)["type"]);
                Assert.Equal(ironBefore - 2, (long)ServerResource(game, "iron")["stored"]);
            }
        }

        [Fact]
        public void UnlockARecipeWithABlueprintFragment()
        {
            using (var game = GameSession.InShop())
            {
                // The hand axe recipe is not in the inventory at the start, so the unlock is what
                // makes it appear.
                Assert.Null(game.user.FindInventoryItemByUid("handaxe"));
                long fragments = game.user.bluePrintFragments;
                // the bartender in the tavern shows the blueprints
                game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
                // IsIdle waits for the view change into the tavern to finish before anything in it
                // is tapped.
                Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
                const string Barman = "ViewManager/LayoutTavern/ViewTavern/WorldRoot/NPCsRoot/barman";
                // The barman is placed in the tavern's world some frames after the view is shown,
                // so the test waits for him.
                Assert.True(game.RunUntil(() => Host.Find(Barman) != null, 120), game.Tree());
                game.Tap(Barman);
                game.Frames(10);
                // This local Cards hides the class constant. It points at the blueprint list, not
                // the inventory.
                const string Cards = "WindowManager/stacksManager/fullscreenStack/stack/BlueprintsControl/CardsListShortControl/cardsPanel/BlueprintsCardsControl/listView/Content";
                game.Click(Cards + "/handaxeCard/selectionButton");
                game.Frames(5);
                game.Click(Popup + "/positiveButton");
                // The && keeps CanCraft from being read while the item is still missing.
                Assert.True(game.RunUntil(() => game.user.FindInventoryItemByUid("handaxe") != null && game.user.FindInventoryItemByUid("handaxe").CanCraft, 120), game.Tree());
                Assert.Equal(fragments - 1, (long)game.user.bluePrintFragments);
                // The server keeps the blueprint fragments under the key "bpf".
                Assert.Equal(fragments - 1, (long)game.server.User["bpf"]);
            }
        }

        [Fact]
        public void TooLittleGoldLeavesTheSlotToGems()
        {
            // The user dictionary is changed before the server starts. The value is a long, as
            // parsed JSON numbers are.
            using (var game = GameSession.InShop(user => user["gold"] = 100L)) // a player who spent nearly all gold
            {
                // Gems changed by the start-up steps are not final until startUpManager is
                // finished, so the gems are read only after that.
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 1200)); // the start's own gem changes are read until then
                long gems = game.user.Gems;

                PressSlot(2);
                game.Frames(5);
                // The tree marks the gold button disabled, and Host.Click refuses a disabled
                // button, so gold cannot pay.
                Assert.Contains("goldAdvanced [button, disabled]", game.Tree());
                Assert.False(Host.Click(Popup + "/goldAdvanced"));

                game.Click(Popup + "/BuyWithGemsCraftSlotButton");
                // The first press only arms the gem price, and the second press buys.
                game.Click(Popup + "/BuyWithGemsCraftSlotButton"); // the gems price asks for a second press
                Assert.True(game.RunUntil(() => !game.user.FindSlotByIndex(2).Locked.value, 120), game.Tree());
                Assert.Equal(gems - 10, (long)game.user.Gems);
                Assert.Equal(gems - 10, (long)game.server.User["gems"]);
                // Paying with gems leaves the 100 gold untouched on the server.
                Assert.Equal(100L, (long)game.server.User["gold"]);
                // Only the next slot in order is unlocked, so slot 3 stays locked.
                Assert.True(game.user.FindSlotByIndex(3).Locked.value);
            }
        }

        [Fact]
        public void ACraftTheServerRefusesEndsOutOfSync()
        {
            using (var game = GameSession.InShop())
            {
                // the server's iron is gone (spent on another device); the client still shows its old stock
                ServerResource(game, "iron")["stored"] = 0L;
                // PressRecipe does not wait for the server, so the client has already put the
                // craft in slot 0 on its own.
                PressRecipe(game, 0, "shortsword");
                Assert.Equal("shortsword", (string)game.user.FindSlotByIndex(0).Uid);

                // When the server refuses the craft, the client shows an "Out of sync" alert. The
                // test polls the tree text until it appears.
                Assert.True(game.RunUntil(() => game.Tree().Contains("title \"Out of sync\""), 120), game.Tree());
                Assert.True(string.IsNullOrEmpty((string)ServerSlot(game, 0)["type"]));
                // The server's refusal leaves its slot empty and its iron at 0.
                Assert.Equal(0L, (long)ServerResource(game, "iron")["stored"]);
            }
        }

        /// <summary>
        /// The module options panel in the shop hud. It shows the selected module's name, refill
        /// button and fusion slots.
        /// </summary>
        const string Options = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/ModuleOptionsControl";

        // The player presses a module of the shop (once its bin bubble is gone, a press selects it): its options show in the hud.
        static void SelectModule(GameSession game, string id)
        {
            GameModule module = WorldModule(id);
            // The first tap may only collect the bin's bubble. Up to three taps, 30 frames apart,
            // are allowed before the options must be shown.
            for (int i = 0; i < 3 && !Shown(Options); i++)
            {
                game.Tap(GameSession.PathOf(module));
                game.Frames(30);
            }
            Assert.True(Shown(Options), game.Tree());
        }

        static bool Shown(string path)
        {
            GameObject go = Host.Find(path);
            // Host.Find gives null for a path that is not in the tree. An object that exists but
            // is inactive also counts as not shown.
            return go != null && go.activeInHierarchy;
        }

        // The shop's game module `id` in the iso world.
        static GameModule WorldModule(string id)
        {
            ViewShop shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
            // Modules are placed in the shop's world some time after it opens, so the test waits
            // up to 1200 frames for this one.
            Assert.True(Host.RunUntil(() => shop.FindGameModule(id) != null, 1200), "the module " + id + " was not placed in the shop");
            return shop.FindGameModule(id);
        }

        [Fact]
        public void RefillAResourceBinWithGems()
        {
            using (var game = GameSession.InShop(user => user["gems"] = 1000L)) // a player who bought gems
            {
                Resource iron = game.user.FindResourceByUid("iron");
                long storage = iron.Storage;
                // The refill button only exists while the storage is not full, so this checks the
                // test's precondition.
                Assert.True(iron.Stored < storage);
                SelectModule(game, "module_3");
                Assert.Contains("nameTxt \"Iron bin\"", game.Tree());
                // The price is for the missing amount. With a storage of 50 and 30 stored, it is
                // GemCost(20).
                long cost = iron.GemCost(storage - iron.Stored);
                Assert.Contains("refillGemsTxt \"" + cost + "\"", game.Tree());

                // The first press only asks for confirmation and spends nothing. The test checks
                // this by the gems staying at 1000.
                game.Click(Options + "/refillBtn");
                game.Frames(3);
                Assert.Contains("titleText \"Confirm\"", game.Tree());
                Assert.Equal(1000L, (long)game.user.Gems);
                game.Click(Options + "/refillBtn");
                Assert.True(game.RunUntil(() => (long)ServerResource(game, "iron")["stored"] == storage, 120), game.Tree());
                // The server is checked first, then the client, once it has read the reply: the
                // iron is full and exactly the cost is gone.
                Assert.True(game.RunUntil(() => iron.Stored == storage && game.user.Gems == 1000 - cost, 120), game.Tree());
                Assert.Equal(1000 - cost, (long)game.server.User["gems"]);
                game.Frames(5);
                // A full storage removes the refill button from the panel.
                Assert.DoesNotContain("refillBtn", game.Tree()); // a full storage has nothing to refill
            }
        }

        [Fact]
        public void RefillNeedsTheGemsItCostsAndCanBeCancelled()
        {
            using (var game = GameSession.InShop(user => user["gems"] = 0L)) // a player who spent all gems
            {
                Resource iron = game.user.FindResourceByUid("iron");
                // Selecting the module collects its bin's bubble first, so Stored is read only
                // after that.
                SelectModule(game, "module_3"); // its bin's bubble is collected first
                long stored = iron.Stored, gems = game.user.Gems;
                // The test's premise is that the refill costs more gems than the player has.
                Assert.True(iron.GemCost(iron.Storage - stored) > gems);

                // too few gems: the game offers to buy some and sends nothing
                game.Click(Options + "/refillBtn");
                game.Frames(5);
                Assert.Contains("title \"Not enough gems\"", game.Tree());
                game.Frames(30);
                // These frames give any request time to arrive. The server's iron and gems stay as
                // they were, so nothing was sent.
                Assert.Equal(stored, (long)ServerResource(game, "iron")["stored"]);
                Assert.Equal(gems, (long)game.server.User["gems"]);
            }
            // A second, separate session with gems to spend checks the cancel path.
            using (var game = GameSession.InShop(user => user["gems"] = 1000L))
            {
                Resource iron = game.user.FindResourceByUid("iron");
                SelectModule(game, "module_3");
                long stored = iron.Stored;
                // the confirmation's cancel, shown once pressed: the button is back to a first press
                Assert.False(Host.Click(Options + "/refillBtn/cancelButton"));
                game.Click(Options + "/refillBtn");
                game.Frames(3);
                game.Click(Options + "/refillBtn/cancelButton");
                game.Frames(3);
                // After the cancel the confirmation is gone, and the next press starts from a
                // first press again.
                Assert.DoesNotContain("titleText \"Confirm\"", game.Tree());
                game.Frames(30);
                Assert.Equal(stored, (long)ServerResource(game, "iron")["stored"]);
                Assert.Equal(1000L, (long)game.server.User["gems"]);
            }
        }

        // A craft short of iron opens Missing components; its refill asks in the row (hidden until then): the click
        // catcher around the confirmation cancels it and nothing is bought; Confirm refills the iron once, for its gem
        [Fact]
        public void RefillAMissingComponentOnceConfirmed()
        {
            // The player has 99 gems and no iron, so the short sword recipe is missing its 3 iron.
            using (var game = GameSession.InShop(user => { user["gems"] = 99L; ((List<object>)user["resources"]).Cast<Dictionary<string, object>>().First(r => (string)r["uid"] == "iron")["stored"] = 0L; }))
            {
                // The path to the iron row in Missing components, kept with a trailing slash so
                // that child names can be appended.
                const string Iron = "WindowManager/stacksManager/fullscreenStack/stack/MissingComponentsControl/itemContent/MissingComponentControl/";
                PressSlot(1);
                game.Frames(10);
                game.Click(Cards + "/shortswordCard/selectionButton");
                game.Frames(10);
                Assert.Contains("componentQuantity \"0 / 3\"", game.Tree());
                // The row's confirmation is hidden until its refill button is pressed.
                Assert.DoesNotContain("refillConfirm", game.Tree());
                game.Click(Iron + "refillButton");
                game.Frames(3);
                // The exit button is the click catcher around the confirmation, and pressing it
                // cancels without buying.
                game.Click(Iron + "refillConfirm/exitButton");
                game.Frames(30);
                Assert.DoesNotContain("refillConfirm", game.Tree());
                Assert.Equal(0L, (long)ServerResource(game, "iron")["stored"]);
                Assert.Equal(99L, (long)game.server.User["gems"]);
                game.Click(Iron + "refillButton");
                game.Frames(3);
                game.Click(Iron + "refillConfirm/confirmButton");
                // A confirmed refill takes the iron from 0 / 3 to 3 / 3 and the gems from 99 to
                // 98, one gem.
                Assert.True(game.RunUntil(() => game.Tree().Contains("componentQuantity \"3 / 3\"") && (long)game.server.User["gems"] == 98, 120), game.Tree());
                Assert.DoesNotContain("refillConfirm", game.Tree());
                // After the purchase the confirmation is gone, so a second confirm cannot be
                // pressed.
                Assert.False(Host.Click(Iron + "refillConfirm/confirmButton"));
                game.Frames(30);
                // After more frames the server still has 98 gems, so the refill was bought once.
                Assert.Equal(98L, (long)game.server.User["gems"]);
            }
        }

        static void GoToTavern(GameSession game)
        {
            game.Click("ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/TavernButton");
            // The test waits until the game state is the tavern and the view change has finished.
            Assert.True(game.RunUntil(() => Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.views.IsIdle(), 300), game.Tree());
        }

        /// <summary>
        /// The path to the quest slot controls, with a trailing slash so that a slot name can be
        /// appended.
        /// </summary>
        const string QuestSlots = "ViewManager/LayoutTavern/ViewTavernHud/contentPanel/TavernHudControl/QuestSlotsControl/content/";

        static Dictionary<string, object> ServerQuest(GameSession game, int index)
        {
            return ((List<object>)game.server.User["quests"]).Cast<Dictionary<string, object>>().First(s => (long)s["index"] == index);
        }

        [Fact]
        public void UnlockTheNextQuestSlotWithGold()
        {
            using (var game = GameSession.InShop())
            {
                long gold = game.user.Gold;
                GoToTavern(game);
                // QuestSlotControl1 is the slot with index 1, the next one to unlock.
                game.Click(QuestSlots + "QuestSlotControl1/button");
                game.Frames(5);
                Assert.Contains("Add quest slot", game.Tree());
                game.Click(Popup + "/goldAdvanced");
                Assert.True(game.RunUntil(() => !(bool)ServerQuest(game, 1)["locked"], 120), game.Tree());
                // Unlocking the quest slot with gold costs 1000. The test waits for both the
                // unlock and the gold drop on the client.
                Assert.True(game.RunUntil(() => !game.user.FindQuestByIndex(1).Locked.value && game.user.Gold == gold - 1000, 120), game.Tree());
                Assert.Equal(gold - 1000, (long)game.server.User["gold"]);
            }
        }

        [Fact]
        public void TooFewGemsForAQuestSlotSendNothing()
        {
            using (var game = GameSession.InShop(user => user["gems"] = 5L)) // a player who spent all but 5 gems
            {
                GoToTavern(game);
                game.Click(QuestSlots + "QuestSlotControl1/button");
                game.Frames(5);
                // With only 5 gems, the gem price of the quest slot cannot be paid.
                game.Click(Popup + "/BuyWithGemsButton");
                game.Frames(3);
                Assert.Contains("title \"Not enough gems\"", game.Tree());
                game.Frames(30);
                // No UnlockNextSlot request may reach the server, and both copies of slot 1 stay
                // locked.
                Assert.DoesNotContain(game.server.Frames(), f => f.Contains("\"UnlockNextSlot\""));
                Assert.True((bool)ServerQuest(game, 1)["locked"]);
                Assert.True(game.user.FindQuestByIndex(1).Locked.value);
            }
        }

        [Fact]
        public void UnlockTheNextTradeSlotWithGemsBelowItsLevel()
        {
            using (var game = GameSession.InShop())
            {
                // The test waits for the start-up to finish so that the gems and gold read next
                // are final.
                Assert.True(game.RunUntil(() => Game.instance.startUpManager.isFinished, 1200));
                long gems = game.user.Gems, gold = game.user.Gold;
                game.Click("ViewManager/LayoutWorkshop/ViewNavigation/navigationPanel/NavigationControl/tradeHouse");
                // The market window is open once a TradingSlotControl appears in the tree, within
                // 100 frames.
                Assert.True(game.RunUntil(() => game.Tree().Contains("TradingSlotControl"), 100), game.Tree());
                game.Frames(5);
                // the market's second trade slot, locked (the slots share one name in the tree: "name#k"); the player presses it
                TradingSlotControl slot = Host.Find("WindowManager/stacksManager/fullscreenStack/stack/TradeControl/contextContent/TradingSlotsControl/userContent")
                    .GetComponentsInChildren<TradingSlotControl>().First(t => ((Trade)t.data).Index == 1);
                // The trade slots share one name, so the slot with index 1 is pressed through its
                // "name#k" path.
                game.Click(GameSession.PathOf(slot.button));
                game.Frames(5);
                Assert.Contains("Add trade slot", game.Tree());
                // its gold price waits for level 8 (the player is 5)
                Assert.Contains("goldAdvanced [button, disabled]", game.Tree());
                game.Click(Popup + "/BuyWithGemsButton");
                // As with the crafting slot, the gem price arms on the first press and buys on the
                // second.
                game.Click(Popup + "/BuyWithGemsButton"); // the gems price asks for a second press
                Assert.True(game.RunUntil(() => !game.user.findTradeByIndex(1).Locked.value && game.user.Gems == gems - 20, 300), game.Tree());
                Assert.False((bool)((List<object>)game.server.User["trades"]).Cast<Dictionary<string, object>>().First(t => (long)t["index"] == 1)["locked"]);
                // The trade slot costs 20 gems, and the server's gold is unchanged.
                Assert.Equal(gems - 20, (long)game.server.User["gems"]);
                Assert.Equal(gold, (long)game.server.User["gold"]);
            }
        }

        static Dictionary<string, object> ServerFusion(GameSession game, int index)
        {
            return ((List<object>)game.server.User["fusions"]).Cast<Dictionary<string, object>>().First(s => (long)s["index"] == index);
        }

        static void PressFusionSlot(int index)
        {
            // The fusion slots in the module options also use CraftingSlotControl, bound to Slot
            // data with an Index.
            CraftingSlotControl slot = Host.Find(Options).GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
            Assert.True(Host.Click(GameSession.PathOf(slot.button)), "fusion slot " + index + " cannot be pressed");
        }

        const string Fusion = "WindowManager/stacksManager/fullscreenStack/stack/FusionControl";

        static Dictionary<string, object> ServerItem(GameSession game, string uid)
        {
            return ((List<object>)game.server.User["inventory"]).Cast<Dictionary<string, object>>().First(i => (string)i["uid"] == uid);
        }

        // The player presses the free fusion slot `index`, adds a short sword of great quality from the inventory and fuses it.
        static void StartFusion(GameSession game, int index)
        {
            PressFusionSlot(index);
            game.Frames(10);
            // The fusion window's add button opens the inventory to pick an item, and the frames
            // let it fill.
            game.Click(Fusion + "/addButton");
            game.Frames(10);
            Assert.Contains("\"Short sword\"", game.Tree());
            game.Click("WindowManager/stacksManager/fullscreenStack/stack/InventoryControl/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content/shortswordCard/selectionButton");
            game.Frames(10);
            game.Click(Fusion + "/fuseButton");
            // The server's fusion slot takes the type "fusion" first. The client's copy is then
            // awaited separately.
            Assert.True(game.RunUntil(() => (string)ServerFusion(game, index)["type"] == "fusion", 120), game.Tree());
            Assert.True(game.RunUntil(() => (string)game.user.FindFusionByIndex(index).Type == "fusion", 120), game.Tree());
            game.Frames(5);
        }

        // The player selects the shop's fusion module and unlocks its first fusion slot (its price: no gems).
        static void UnlockTheFirstFusionSlot(GameSession game)
        {
            SelectModule(game, "module_8");
            PressFusionSlot(0);
            game.Frames(5);
            Assert.Contains("Add fusion slot", game.Tree());
            // The first fusion slot is unlocked through the gems button, whose price is no gems.
            game.Click(Popup + "/gemsAdvanced");
            Assert.True(game.RunUntil(() => !game.user.FindFusionByIndex(0).Locked.value, 120), game.Tree());
            Assert.False((bool)ServerFusion(game, 0)["locked"]);
            game.Frames(10);
        }

        [Fact]
        public void UnlockAFusionSlotAndFuseItems()
        {
            using (var game = GameSession.InShop())
            {
                UnlockTheFirstFusionSlot(game);

                InventoryItem sword = game.user.FindInventoryItemByUid("shortsword");
                long total = sword.TotalQuantity();
                StartFusion(game, 0);
                // The server's first fused item records the quality q of the sword taken. The
                // collect should add one sword at quality q + 1.
                long q = (long)((Dictionary<string, object>)((List<object>)ServerFusion(game, 0)["fItems"])[0])["q"];
                Assert.True(game.RunUntil(() => sword.TotalQuantity() == total - 1, 60));

                // speed it up with gems: the fusion is done and the game shows its completion popup; its collect opens the
                // fusion, whose collect gives a short sword of the next quality
                long better = sword.GetQuantityField(q + 1);
                PressFusionSlot(0);
                game.Frames(5);
                game.Click(FullPopup + "/gemsButton");
                game.Frames(2);
                game.Click(FullPopup + "/gemsConfirm/confirmButton");
                Assert.True(game.RunUntil(() => game.user.FindFusionByIndex(0).Done, 120), game.Tree());
                // (the popup's buttons are wired at its Start: wait for their texts, as the player waits to see them)
                Assert.True(game.RunUntil(() => game.Tree().Contains("buttonText \"Call to action collect\""), 120), game.Tree());
                // The completion popup's collect button opens the fusion window, where the
                // fusion's own collect gives the item.
                game.Click("WindowManager/stacksManager/popupStack/stack/EventPopupControl/positiveButton2");
                game.Frames(10);
                game.Click(Fusion + "/collectButton");
                Assert.True(game.RunUntil(() => string.IsNullOrEmpty((string)ServerFusion(game, 0)["type"]), 120), game.Tree());
                Assert.True(game.RunUntil(() => sword.GetQuantityField(q + 1) == better + 1, 120), game.Tree());
                // The server stores each quality's count under "q" plus the quality. For example,
                // with q = 2 the key is "q3".
                Assert.Equal(better + 1, (long)ServerItem(game, "shortsword")["q" + (q + 1)]);
                // One sword went into the fusion and one came back at a better quality, so the
                // total count is where it started.
                Assert.Equal(total, sword.TotalQuantity());

                // the slot is free again: a second fusion starts from it
                Assert.True(game.RunUntil(() => game.user.FindFusionByIndex(0).IsFree, 60), game.Tree());
                // The module is selected again so that its fusion slots are in the hud before the
                // second fusion starts.
                SelectModule(game, "module_8");
                StartFusion(game, 0);
                Assert.Equal(total - 1, sword.TotalQuantity());
            }
        }

        [Fact]
        public void CancelAFusionGivesItsItemsBack()
        {
            using (var game = GameSession.InShop())
            {
                UnlockTheFirstFusionSlot(game);
                InventoryItem sword = game.user.FindInventoryItemByUid("shortsword");
                long total = sword.TotalQuantity();
                StartFusion(game, 0);
                Assert.Equal(total - 1, sword.TotalQuantity());

                PressFusionSlot(0);
                game.Frames(5);
                // Cancelling a fusion goes through the same two steps as cancelling a craft: the
                // full-screen negative button, then the small popup's confirm.
                game.Click(FullPopup + "/negativeButton");
                game.Frames(5);
                game.Click(Popup + "/positiveButton");
                Assert.True(game.RunUntil(() => string.IsNullOrEmpty((string)ServerFusion(game, 0)["type"]), 120), game.Tree());
                // The slot must be free and the sword count back to what it was before the fusion.
                Assert.True(game.RunUntil(() => game.user.FindFusionByIndex(0).IsFree && sword.TotalQuantity() == total, 120), game.Tree());
                // After a cancel, the server's fusion slot holds no fused items.
                Assert.Equal(0, ((List<object>)ServerFusion(game, 0)["fItems"]).Count);
            }
        }
    }
}
