/*
 * Builds the lobby row of quest slots from the user's quest list, one `QuestSlotControl` per quest
 * up to and including the first locked one. When the list changes, it adds slots for newly
 * unlocked quests, plus the next slot after them.
 */
using UnityEngine;
using System.Linq;

namespace Bellanor
{
	public class QuestSlotsControl : Control
	{

		public QuestSlotControl questSlotPrefab;
		public RectTransform content;
		public static bool waitingForQuestComplete = false;

		protected override void Start()
		{
			base.Start();

			// Creation stops after the first locked quest, so that locked slot is shown but the
			// ones after it are not.
			for (int i = 0; i < Game.instance.user.Quests.Count; i++) {
				var quest = Game.instance.user.Quests[i];
				QuestSlotControl slot = Clone<QuestSlotControl>(questSlotPrefab,false);
				slot.data = quest;
				slot.SetParent(content);
				slot.gameObject.name = "QuestSlotControl" + i;
				if (quest.Locked) {
					break;
				}
			}
			Game.instance.user.Quests.onChildChange += OnQuestsUpdate;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (Game.instance.user != null)
				Game.instance.user.Quests.onChildChange -= OnQuestsUpdate;
		}

		void OnQuestsUpdate(object sender, CallbackArg e)
		{
			int unlockedQuests = Game.instance.user.Quests.Count(x => !x.Locked);
			if (unlockedQuests >= content.childCount) {
				// The bound `unlockedQuests + 1` adds one slot past the unlocked ones. For
				// example, with 3 unlocked quests and 3 children, index 3 (the next, locked slot)
				// is added. The list count keeps the index in range.
				for (int i = content.childCount; i < unlockedQuests + 1 && i < Game.instance.user.Quests.Count; i++) {
					var quest = Game.instance.user.Quests[i];
					QuestSlotControl slot = Clone<QuestSlotControl>(questSlotPrefab,false);
					slot.gameObject.name = "QuestSlotControl" + i;
					slot.data = quest;
					slot.SetParent(content);
				}
			}
		}
	}
}
