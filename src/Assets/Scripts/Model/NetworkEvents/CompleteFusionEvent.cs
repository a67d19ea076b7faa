/*
 * Applies a finished fusion to the user's fusion slot at the given index. Execute sets the slot's
 * uid and quality, then rebuilds its fusion item list with one new FusionItem per fItems entry.
 */
using System.Collections.Generic;
using Bellanor;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class CompleteFusionEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="index")]
        public long index;

        [NetworkEventAttribute(Alias="uid")]
        public string uid;
        
        [NetworkEventAttribute(Alias="quality")]
        public long quality;
        
        [NetworkEventAttribute(Alias="fItems")]
        public List<object> fItems;

        public CompleteFusionEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            Slot slot = Game.instance.user.FindFusionByIndex(index);
            slot.Uid.TrySetValue(uid);
            slot.Quality.TrySetValue(quality);
            // The list is cleared first so old items do not mix with the new ones; fItems must not
            // be null, or the loop below throws.
            slot.FusionItems.Clear();

            
            foreach(object o in fItems)
            {
                
                FusionItem fusionItem = new FusionItem();
                
                // An entry that is not a dictionary becomes null here and is passed to UpdateFrom
                // as null.
                Dictionary<string,object> dicFusionItem = o as Dictionary<string,object>;
                
                fusionItem.UpdateFrom(dicFusionItem);

                slot.FusionItems.Add(fusionItem);
           }
           return base.Execute();
        }
    }
}
