/*
 * Carries one quest reward's kind, uid, quantity and quality; the constructor takes quantity
 * before quality and stores each argument unchanged.
 */
namespace Bellanor
{
    public class QuestRewardData
    {
        public enum Type
        {
            None,
            Gold,
            Gems,
            Item,
            Recipe
        }

        public Type type;
        public string uid;
        public long qty;
        public long quality;

        public QuestRewardData(Type type, string uid, long qty, long qual)
            {
            this.type = type;
            this.uid = uid;
            this.qty = qty;
            this.quality = qual;
            }
    }
}
