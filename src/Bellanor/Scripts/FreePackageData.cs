/*
 * Holds a free-package offer kind together with a minimum and a maximum gem amount, all filled by
 * the constructor.
 */
namespace Bellanor {
    public class FreePackageData {
        public enum Type {
            Tapjoy,
            TrialPay
        }

        public Type type;
        public int minGems;
        public int maxGems;

        public FreePackageData(Type type, int minGems, int maxGems) {
            this.type = type;
            this.minGems = minGems;
            this.maxGems = maxGems;
        }
    }
}
