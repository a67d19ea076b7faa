/*
 * Holds one parsed bulk reward. BulkData.Build fills uid and quality only for Item rewards, and
 * fills quantity for every type.
 */
namespace Bellanor {
    public class BulkRewardData {
        public enum Type {
            Gold,
            Gems,
            Item
        }

        public Type type;
        public string uid;
        public long quality;
        public long quantity;

        public BulkRewardData() {}
    }
}
