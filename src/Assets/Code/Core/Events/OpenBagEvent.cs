/*
 * Credits the contents of an opened bag from a compact payload, where "u" is the uid, "c" the
 * quantity and "q" the quality. Fragments go to the user's blueprint counter, and anything else
 * goes to an inventory item.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class OpenBagEvent : NetworkEvent
	{        
        /// <summary>
        /// Uid value that marks bag contents as blueprint fragments rather than an inventory item.
        /// </summary>
        public const string BLUEPRINT_FRAGMENT = "bpf";

		[NetworkEventAttributeAlias("content")]
		public Dictionary<string, object> content;

		public OpenBagEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			string uid = content["u"] as string;
            // Unboxing casts: "c" and "q" must arrive as boxed longs, or the cast throws
            // InvalidCastException.
            long quantity = (long) content["c"];
            long quality = (long) content["q"];

            if (uid != BLUEPRINT_FRAGMENT)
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
                // The fragment count grows by quantity, so 10 held plus 3 gives 13.
                Game.instance.user.bluePrintFragments.Set((long)Game.instance.user.bluePrintFragments + quantity);
            }

            return base.Execute();
		}
	}
}
