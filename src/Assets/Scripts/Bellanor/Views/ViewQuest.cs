using System.Collections.Generic;

namespace Bellanor
{
	/// <summary>
	/// The quest screen: opens QuestControl on a quest type (story quest, adventure, pve) and sends the heroes the player
	/// picked (StartQuest {quest: free quest slot index, uid, type, party: hero uids}); on a quest back from its run
	/// (collected), opens its result (QuestResultControl).
	/// </summary>
	public class ViewQuest : View
	{
		public QuestControl questPrefab;
		public QuestResultControl questResultPrefab;

		QuestControl _control;
		QuestResultControl _resultControl;

		public Quest quest { get; set; }
		public QuestData questData { get; set; }
		public AdventureData adventureData { get; set; }
		public PveInfo pveInfo { get; set; }
		public bool isFromPveControl { get; set; }

		/// <summary>
		/// The view shows a quest already running (its heroes are away).
		/// </summary>
		public bool isQuestReturn
		{
			get { return quest != null; }
		}

		public QuestControl GetQuestControl()
		{
			return _control;
		}

		protected override void OnViewShow()
		{
			if (isQuestReturn)
			{
				_resultControl = Control.Clone<QuestResultControl>(questResultPrefab, false);
				_resultControl.quest = quest;
				WindowManager.instance.SetFullScreenWindow(_resultControl);
				return;
			}

			_control = Control.Clone<QuestControl>(questPrefab, false);
			_control.quest = quest;
			_control.questData = questData;
			_control.adventureData = adventureData;
			_control.pveInfo = pveInfo;
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			RemoveFullScreenWindow(_resultControl);
			_control = null;
			_resultControl = null;
		}

		public void StartQuest(QuestData data, List<Dictionary<string, object>> heroes)
		{
			if (data != null)
			{
				SendStart(Quest.STORY, data.uid, heroes, false);
			}
		}

		public void StartAdventure(AdventureData data, List<Dictionary<string, object>> heroes, bool isBoss)
		{
			if (data != null)
			{
				SendStart(Quest.ADVENTURE, data.uid, heroes, isBoss);
			}
		}

		public void StartPve(PveInfo info, List<Dictionary<string, object>> heroes)
		{
			if (info != null && info.pveData != null)
			{
				SendStart(Quest.PVE, info.pveData.uid, heroes, false);
			}
		}

		void SendStart(string type, string uid, List<Dictionary<string, object>> heroes, bool isBoss)
		{
			Quest free = Game.instance.user.FindFreeQuest();
			if (free == null || heroes == null || heroes.Count == 0)
			{
				return;
			}

			List<object> party = new List<object>();
			foreach (Dictionary<string, object> hero in heroes)
			{
				object heroUid;
				if (hero.TryGetValue("uid", out heroUid))
				{
					party.Add(heroUid);
				}
			}

			Game.instance.ServerSend("command", "StartQuest",
				"quest", free.Index,
				"uid", uid,
				"type", type,
				"isBoss", isBoss,
				"party", party);

			ViewClose();

			// the quest list it was picked from closes too: the heroes are away
			ViewTavernPatron patron = Game.instance.views.GetView<ViewTavernPatron>();
			if (patron != null)
			{
				patron.ViewClose();
			}
		}
	}
}
