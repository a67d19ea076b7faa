using System.Collections.Generic;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;
using Player;

namespace Bellanor.Tests
{
    // Issue 9 through the inventory screen: P02 craft from a free slot, the exceptional-quality upgrade; P04 the item detail.
    public class InventoryJobsTests
    {
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        const string Inventory = "WindowManager/stacksManager/fullscreenStack/stack/InventoryControl";
        const string Cards = Inventory + "/CardsListControl/cardsPanel/InventoryCardsControl/listView/Content";
        const string Event = "WindowManager/stacksManager/popupStack/stack/EventPopupControl";

        // The player presses crafting slot `index` in the shop hud (the slots share one name in the tree).
        static void PressSlot(int index)
        {
            CraftingSlotControl slot = Host.Find(Slots).GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
            slot.button.onClick.Invoke();
        }

        static Dictionary<string, object> ServerSlot(GameSession game, int index)
        {
            return ((List<object>)game.server.User["slots"]).Cast<Dictionary<string, object>>().First(s => (long)s["index"] == index);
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
                Assert.Contains(Cards.Split('/').Last(), tree);
                Assert.Contains("\"Short sword\"", tree);

                game.Click(Cards + "/shortswordCard/selectionButton");
                Assert.True(game.RunUntil(() => (string)ServerSlot(game, 1)["type"] == "item", 120), game.Tree());
                game.Frames(5);
                Assert.Equal("shortsword", (string)game.user.FindSlotByIndex(1).Uid);
                Assert.Equal("shortsword", (string)ServerSlot(game, 1)["uid"]);
                Assert.DoesNotContain("InventoryControl", game.Tree());
            }
        }
    }
}
