using System.Collections.Generic;
using System.Linq;
using Bellanor;
using UnityEngine;
using Xunit;
using Player;

namespace Bellanor.Tests
{
    // Issue 9: crafting (P02), recipes (P03), item detail (P04), resources (P16), slots (P20), fusion (P21).
    public class CraftingJobsTests
    {
        const string Slots = "ViewManager/LayoutWorkshop/ViewWorkshop/workshopPanel/ShopHudControl/CraftingSlotsControl/content";
        const string Popup = "WindowManager/stacksManager/popupStack/stack/AlertPopupControl";

        // The shop hud's control of crafting slot `index` (the slots share one name in the tree); the player presses its button.
        static CraftingSlotControl SlotControl(int index)
        {
            GameObject content = Host.Find(Slots);
            return content.GetComponentsInChildren<CraftingSlotControl>().First(c => ((Slot)c.data).Index == index);
        }

        static void PressSlot(int index)
        {
            CraftingSlotControl slot = SlotControl(index);
            Assert.True(slot.button.interactable && slot.button.gameObject.activeInHierarchy);
            slot.button.onClick.Invoke();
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
                long gold = game.user.Gold;
                PressSlot(2);
                game.Frames(5);
                Assert.Contains("Slot add craft", game.Tree());

                game.Click(Popup + "/goldAdvanced");
                Assert.True(game.RunUntil(() => !game.user.FindSlotByIndex(2).Locked.value, 300), game.Tree());
                Assert.Equal(gold - 500, (long)game.user.Gold);
                Assert.False((bool)ServerSlot(game, 2)["locked"]);
                Assert.Equal(gold - 500, (long)game.server.User["gold"]);
                Assert.DoesNotContain("Slot add craft", game.Tree());
            }
        }
    }
}
