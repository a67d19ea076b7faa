/*
 * Describes one way a hero is unlocked: a Type, a maximum level, and an untyped data payload.
 */
namespace Bellanor {
    public class HeroUnlockData {
        public enum Type {
            City,
            Achievement,
            Pvp,
            Package
        }

        public Type type;
        public long maxLevel;
        public object data;

        public HeroUnlockData() { }

        public HeroUnlockData(Type type, long maxLevel, object data) {
            this.type = type;
            this.maxLevel = maxLevel;
            this.data = data;
        }

        public AchievementData achievementData {
            get {
                // Each typed accessor returns data only when it is of that class, and returns null
                // otherwise, including when data is null.
                if (data is AchievementData) {
                    return data as AchievementData;
                }

                return null;
            }
        }

        public ImprovementData improvementData {
            get {
                if (data is ImprovementData) {
                    return data as ImprovementData;
                }

                return null;
            }
        }
    }
}
