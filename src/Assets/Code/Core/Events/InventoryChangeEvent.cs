/*
 * Applies a server update to one inventory item matched by uid. A held item is refreshed in place
 * from the event's data. Otherwise a new InventoryItem is built from that data and appended to the
 * user's inventory.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class InventoryChangeEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("uid")]
		public string uid;
		
		public InventoryChangeEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			InventoryItem inventoryItem = Game.instance.user.FindInventoryItemByUid(uid);
            if(inventoryItem == null)
            {
                inventoryItem = new InventoryItem();
                inventoryItem.UpdateFrom(data);
                Game.instance.user.Inventory.Add(inventoryItem);
            }
            else
            {
                inventoryItem.UpdateFrom(data);
            }
			return base.Execute();
		}
	}
}
