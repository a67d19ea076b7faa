/*
 * Starts a fusion on the fusion slot at index, with a null uid passed to BeginCrafting. It then
 * builds one FusionItem per fItems entry and appends each to the slot's FusionItems.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class StartFusionEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long index;

		[NetworkEventAttributeAlias("type")]
		public string type;

		[NetworkEventAttributeAlias("uid")]
		public string uid;

		[NetworkEventAttributeAlias("begin")]
		public long begin;

		[NetworkEventAttributeAlias("end")]
		public long end;

		[NetworkEventAttributeAlias("secondsCompletedIn")]
		public long secondsCompletedIn;

        [NetworkEventAttributeAlias("fItems")]
        public List<object> fItems;
		
		public StartFusionEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
            Slot slot = Game.instance.user.FindFusionByIndex(index);
			slot.BeginCrafting(type, null, begin, end, secondsCompletedIn, false);

            // Entries are appended to what FusionItems already holds. Each entry goes through an
            // as cast, so one that is not a dictionary reaches UpdateFrom as null.
            foreach(var fI in fItems)
            {
                FusionItem f = new FusionItem();
                f.UpdateFrom(fI as Dictionary<string, object>);
                slot.FusionItems.Add(f);
            }

            return base.Execute();
		}
	}
}
