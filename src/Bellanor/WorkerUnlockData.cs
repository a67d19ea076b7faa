/*
 * Describes one way a worker unlocks, by city, achievement or improvement, with a level cap and a
 * source object.
 */
using System;

namespace Bellanor
{
	public class WorkerUnlockData {
		public enum Type {
			City,
			Achievement,
			Improvement,
		}

		public Type type;
		public long maxLevel;
		public object data;

		// Properties
		public AchievementData achievementData {
			// Each typed accessor returns null when data holds another type or is null.
			get { return data is AchievementData ? data as AchievementData : null; }
		}
		
		public ImprovementData improvementData {
			get { return data is ImprovementData ? data as ImprovementData : null; }
		}

		public WorkerUnlockData() { }
		
		public WorkerUnlockData(Type type, long maxLevel, object data) {
			this.type = type;
			this.maxLevel = maxLevel;
			this.data = data;
		}
	}
}
