namespace Bellanor
{
	// What a tutorial goal waits for.
	public enum eTutorialEventType
	{
		/// <summary>
		/// Unity stores serialized enum fields by number, so reordering or inserting members
		/// changes saved goals.
		/// </summary>
		Longpress,
		UnlockItemGoal,
		LevelUpWorkerGoal,
		LevelUpPlayerGoal,
		Click,
	}
}
