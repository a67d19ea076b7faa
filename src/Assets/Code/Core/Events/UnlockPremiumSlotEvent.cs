/*
 * Marks the slot, quest or trade at index as premium, chosen by kind. An unknown kind changes
 * nothing but is still logged. Execute returns Stop directly.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class UnlockPremiumSlotEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("index")]
        public long index;

        [NetworkEventAttributeAlias("kind")]
        public string kind;

        public UnlockPremiumSlotEvent()
        {

        }

        public override NetworkEventExecuteResult Execute()
        {
            if (kind == "slots")
            {
                var slot = Game.instance.user.FindSlotByIndex(index);
                slot.Premium.Set(true);
            }
            else if (kind == "quests")
            {
                var questSlot = Game.instance.user.FindQuestByIndex(index);
                questSlot.Premium.Set(true);
            }
            else if (kind == "trades")
            {
                var trade = Game.instance.user.findTradeByIndex(index);
                trade.Premium.Set(true);
                // A premium trade also loses its cooldown: Cooldown becomes 0 and the local
                // completion time becomes -1.
                trade.Cooldown.Set(0);
                trade.CooldownLocalCompleteAt.Set(-1);
            }

            // The index is padded to two digits, so kind "trades" and index 7 log
            // "SlotPremium:trades:07".
            Analytics.LogEvent(string.Format("SlotPremium:{0}:{1}", kind, index.ToString("00")));
            return NetworkEventExecuteResult.Stop;
        }
    }
}
