/*
 * Credits one reward from an opened chest and raises ChestControl.isOpeningChest, which
 * ItemLevelUpEvent waits on. Payload keys are "u" for uid, "c" for quantity, "q" for quality and
 * "r" for whether the reward is a recipe. Ordinary items gain quantity at the given quality and
 * are created first if not held. Recipe rewards either add to the item's Crafted count or make the
 * item craftable.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class OpenChestEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("content")]
		public Dictionary<string, object> content;

		public OpenChestEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			string uid = content["u"] as string;
            long quantity = (long) content["c"];
            long quality = (long) content["q"];
            bool isItemRecipe = (bool) content["r"];

            // The flag is raised before the reward is applied, and this method does not lower it.
            ChestControl.isOpeningChest = true;
            if (!isItemRecipe)
            {
                InventoryItem ii = Game.instance.user.FindInventoryItemByUid(uid);
                if (ii == null)
                {
                    ii = InventoryItem.InitInventoryItem(uid, false);
                }

                ii.AddQuantityForQuality(quantity, quality);
            }
            else
            {
                InventoryItem ii = Game.instance.user.FindInventoryItemByUid(uid);
                // With a recipe, a positive quantity adds to Crafted (Crafted 4 plus quantity 2
                // gives 6). Zero or less unlocks crafting instead, creating the item with the
                // recipe flag set to true when it is not held.
                if (quantity > 0)
                {
                    ii.Crafted.value += quantity;
                }
                else
                {
                    if (ii == null)
                    {
                        InventoryItem.InitInventoryItem(uid, true);
                    }
                    else
                    {
                        ii.CanCraft.value = true;
                    }
                }
            }

            return base.Execute();
		}
	}
}
