/*
 * Confirms a stored item. It lowers the user's PredictedCount by one, then updates the held item
 * matched by the payload's "uid" or, if none is held, appends a new InventoryItem built from the
 * payload.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
    public class StoreItemEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("inventoryItem")]
        public Dictionary<string, object> inventoryItemData;

        public StoreItemEvent()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            // The decrement happens on every event and before the lookup, so 3 pending becomes 2.
            Game.instance.user.PredictedCount.Set(Game.instance.user.PredictedCount - 1);
            InventoryItem inventoryItem = Game.instance.user.FindInventoryItemByUid(inventoryItemData["uid"] as string);
            if (inventoryItem == null)
            {
                inventoryItem = new InventoryItem();
                inventoryItem.UpdateFrom(inventoryItemData);
                Game.instance.user.Inventory.Add(inventoryItem);
            }
            else
            {
                inventoryItem.UpdateFrom(inventoryItemData);
            }

            return base.Execute();
        }
    }
}
