/*
 * Holds one parsed bulk requirement: an item uid with the quality and quantity that BulkData.Build
 * reads for it.
 */
namespace Bellanor {
    public class BulkRequirementData {
        public string uid;
        public long quality;
        public long quantity;

        public BulkRequirementData() {}
    }
}
