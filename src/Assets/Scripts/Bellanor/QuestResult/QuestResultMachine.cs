/*
 * Drives the quest result screen as a chain of states that each run once, in this order: Init
 * fills the UI and quester rows, SlideBottom plays the lower slide, and HeroReturn steps through
 * the questers one at a time. Then HeroStatus and HeroXp flag all questers, SlideTop plays the
 * upper slide and music, and Gold waits for the gems tween. WaitForQuestersXp waits for every
 * quester's XP gain before QuestResultReward. QuestResultMachine starts in QuestResultInit. It
 * gives states access to the owning QuestResultControl, whose quest, animation and quester list
 * they read and write. States drive each quester's own machine by setting its transition flags.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	public class QuestResultMachine : Machine
	{
		/// <summary>
		/// Playback speed for the slide clips, so a 1 second clip takes about 3 seconds. Gold also
		/// divides 0.2 by it, which gives about 0.61.
		/// </summary>
		public static float ANIMATION_SPEED = 0.33f;

		private QuestResultControl _questResultControl;

		public QuestResultMachine (string name, QuestResultControl questResultControl) : base (name)
		{
			_questResultControl = questResultControl;
			TransitionTo<QuestResultInit> ();
		}

		public float animationSpeed { get { return ANIMATION_SPEED; } }
		public Quest quest { 
			get { 
				return _questResultControl.quest; 
			} 
		}

		public Animation anim { 
			get { 
				return _questResultControl.anim; 
			} 
		}

		public List<QuesterResultControl> questersList { 
			get { 
				return _questResultControl.questersList; 
			} 
		}

		public QuestResultControl Context {
			get {
				return _questResultControl;
			}
		}
	}

	public class QuestResultState : State
	{
		public QuestResultMachine Machine { get { return _Machine as QuestResultMachine; } }
	}

	public class QuestResultInit : QuestResultState
	{
		private AdventureData _advData;
		private QuestData _qstData;
		private Customer _leader;

		private QuestResultControl UI { get { return Machine.Context; } }
		private Quest quest { get { return Machine.quest; } }
		/// <summary>
		/// These lookups are cached on first access and reused for the life of the state.
		/// </summary>
		private AdventureData advData { get { if (_advData == null) { _advData = Game.instance.data.FindAdventure((string)quest.Uid); } return _advData; } }
		private QuestData qstData { get { if (_qstData == null) { _qstData = Game.instance.data.FindQuest((string)quest.Uid); } return _qstData; } }
		private Customer leader { get { if (_leader == null) { _leader = Game.instance.user.FindCustomerByUid (quest.Party [0]); } return _leader; } }

		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);

			UpdateUI ();
		}

		protected override State.Result Update ()
		{
			return State.Result.TransitionTo<QuestResultSlideBottom>();
		}

		private void UpdateUI ()
		{
			bool questIsSuccess = false;
			UI.isPveLootable = Quest.IsPveLootable (quest);

			int aliveCount = Machine.quest.Status.Count (x => x.alive);

			// Adventure and pve quests succeed when anyone survives, while story quests need every
			// quester alive. For example, with 1 of 3 alive an adventure succeeds and a story
			// fails. Other quest types always show as failed.
			if (Machine.quest.Type == "adventure" || Machine.quest.Type == "pve") {
				questIsSuccess = aliveCount > 0;

				if (quest.IsBoss == true) {
					UI.titleText.text = questIsSuccess ? Game.instance.text.GetText("quest_success_boss") : Game.instance.text.GetText("quest_failure_boss");
				}
				else {
					UI.titleText.text = questIsSuccess ? Game.instance.text.GetText("quest_success") : Game.instance.text.GetText("quest_failure");
				}
			} else if (Machine.quest.Type == "story") {
				questIsSuccess = aliveCount == Machine.quest.Status.Count;

				UI.titleText.text = questIsSuccess ? Game.instance.text.GetText("quest_success") : Game.instance.text.GetText("quest_failure");
			}

			UI.titleText.fontSharedMaterial = questIsSuccess ? UI.successMat : UI.failMat;
			UI.titleUnderlay.color = questIsSuccess ? UI.titleUnderlaySuccess : UI.titleUnderlayFail;
			UI.successParticlesRoot.gameObject.SetActive (questIsSuccess);

			//QUESTERS
			UI.questersList = new List<QuesterResultControl> ();
			long reward = 0;
			string rewardUid = string.Empty;
			string rewardType = string.Empty;
			for (int i = 0; i < quest.Status.Count; i++) {
				QuesterResultControl qc = Control.Clone<QuesterResultControl> (UI.questerResultPrefab, false);

				Customer custom = Game.instance.user.FindCustomerByUid (quest.Party [i]);

				// On acknowledged quests, oldLevel and oldXp are recorded only while still zero.
				// oldXp is skipped for level 1 heroes.
				if (quest.State == "ack") {
					if (custom.oldLevel == 0) {
						custom.oldLevel = custom.Level;
					}
					if (custom.oldXp == 0 && custom.Level != 1) {
						custom.oldXp = custom.Xp;
					}
				}

				qc.data = new QuesterResultControl.QuesterResultInfo (quest.Status [i], custom, i == 0 && quest.Type == "story", questIsSuccess && quest.Type == "story", quest.Type == "adventure" || quest.Type == "pve", quest.Type == "pve" ? quest.Uid.value : string.Empty, UI.isPveLootable);

				UI.questersList.Add (qc);

				qc.SetParent (UI.questersContent);

				// The total sums each quester's first loot entry, skipping gold, bpf and empty
				// entries. The uid and type come from the last counted quester. For example, 5
				// gems, 100 gold and 3 gems give 8.
				if (qc.status.loot.Count > 0) {
					var loot = qc.status.loot.First();
					if (loot != null && loot.amount > 0 && loot.type != "gold" && loot.type != "bpf") {
						reward += loot.amount;
						rewardUid = loot.rewardUid;
						rewardType = loot.type;
					}
				}			
			}

			UI.lootAmount = reward;
			UI.lootUid = rewardUid;
			UI.lootType = rewardType;

			// Set important loot
			if (Machine.quest.Type == "pve") {
				PveData pveData = Game.instance.data.FindPve ((string)Machine.quest.Uid);
				// A lootable pve quest shows its own loot icon and full count. An expired one
				// shows coins, with the count multiplied by the expired-loot-to-gold constant.
				if (UI.isPveLootable) {
					UI.questLoot.LoadAsync ("icon_" + pveData.loot);
					UI.totalLootAmountText.text = string.Format ("x{0}", Utils.FormatNumber (reward, ','));
				} else {
					UI.questLoot.LoadAsync ("icon_coin");
					UI.totalLootAmountText.text = string.Format ("x{0}", Utils.abreviateNumber (reward * Game.instance.data.Constants.pveExpiredLootToGold));
				}
			} else {
				// Non-pve quests show no count when there is no reward. Story quests always use
				// the gem icon, and other types load the reward's icon only when there is
				// something to show.
				UI.totalLootAmountText.text = (reward > 0) ? string.Format ("x{0}", reward.ToString ()) : string.Empty;
				if (Machine.quest.Type == "story") {
					UI.questLoot.LoadAsync ("icon_gem");
				} else if (reward > 0) {
					UI.questLoot.LoadAsync (rewardUid);
				}
			}
		}
	}

	public class QuestResultSlideBottom : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);

			// A wipe on any quest type, or any story quest, turns on the heal offer. It lowers the
			// gems HUD counter that the control raised in Start.
			if (Machine.quest.Status.Count(x => x.alive ) == 0) {
				Game.instance.playerHud.showGemsMode -= 1;
				Machine.Context.activateHeal = true;
			}
			else if (Machine.quest.Type == "story") {
				Game.instance.playerHud.showGemsMode -= 1;
				Machine.Context.activateHeal = true;
			}

			Machine.anim[Machine.Context.slideBottom.name].speed = Machine.animationSpeed;
			Machine.anim.Play (Machine.Context.slideBottom.name, PlayMode.StopAll);
		}

		protected override State.Result Update ()
		{		
			// The state waits until the slide stops, either by finishing or by the click catcher
			// jumping it to its end.
			if (Machine.anim.isPlaying) {
				return State.Result.Continue;
			}

			return State.Result.TransitionTo(new QuestResultHeroReturn(0));
		}
	}

	public class QuestResultHeroReturn : QuestResultState
	{
		/// <summary>
		/// Each instance handles one quester and then moves to a new instance for the next index.
		/// With 3 questers, indices 0, 1 and 2 are flagged and index 3 moves on to HeroStatus.
		/// </summary>
		private int _heroIndex;

		public QuestResultHeroReturn(int heroIndex)
		{
			_heroIndex = heroIndex;
		}

		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);
		}

		protected override State.Result Update ()
		{		
			if (_heroIndex < Machine.questersList.Count) {
				Machine.questersList[_heroIndex].machine.transitionToReturn = true;
				// When skipping, the next quester is flagged on the following update. Otherwise
				// the next state is wrapped in a 0.5 second CallbackInState.
				if (Machine.Context.skipAllAnims) return State.Result.TransitionTo(new QuestResultHeroReturn(_heroIndex+1));
				else return State.Result.TransitionTo(new TimerUtils.CallbackInState(0.5f, new QuestResultHeroReturn(_heroIndex+1)));
			}

			return State.Result.TransitionTo<QuestResultHeroStatus>();
		}
	}

	public class QuestResultHeroStatus : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);

			// This only raises flags on the quester machines. The state moves on at the next
			// update without waiting for them.
			foreach (QuesterResultControl qrc in Machine.questersList) {
				qrc.machine.transitionToStatus = true;
			}
		}

		protected override State.Result Update ()
		{
			return State.Result.TransitionTo<QuestResultHeroXp>();
		}
	}

	public class QuestResultHeroXp : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);

			foreach (QuesterResultControl qrc in Machine.questersList) {
				qrc.machine.transitionToXp = true;
			}
		}

		protected override State.Result Update ()
		{
			return State.Result.TransitionTo<QuestResultSlideTop>();
		}
	}

	public class QuestResultSlideTop : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);
			Machine.anim[Machine.Context.slideTop.name].speed = Machine.animationSpeed;
			Machine.anim.Play (Machine.Context.slideTop.name, PlayMode.StopAll);

			Quest q = Machine.Context.quest;

			bool isQuestSuccess = false;

			if (q.Type == "story") {
				// This repeats the success rule from QuestResultInit: story quests need every
				// quester alive, other types need at least one.
				isQuestSuccess = q.Status.Count(x => x.alive ) == q.Status.Count;
			}
			else {
				isQuestSuccess = q.Status.Count(x => x.alive ) >= 1;
			}

			if (isQuestSuccess) {
				Game.instance.soundManager.PlayMusicWithPriority (eMusicId.eMusic_QuestSuccess, eMusicPriority.high);
			}
			else {
				Game.instance.soundManager.PlayMusicWithPriority (eMusicId.eMusic_QuestFailure, eMusicPriority.high);
			}
		}

		protected override State.Result Update ()
		{
			if (Machine.anim.isPlaying) {
				return State.Result.Continue;
			}
			return State.Result.TransitionTo<QuestResultGold>();
		}
	}

	public class QuestResultGold : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);

			// The duration passed in is 0.2 divided by the animation speed.
			Machine.Context.TweenGold (0.2f / Machine.animationSpeed);
		}

		protected override State.Result Update ()
		{
			// Non-story quests have no tweener, so this state passes through on its first update.
			if (Machine.Context.gemsTweener != null && Machine.Context.gemsTweener.IsTweening) {
				return Result.Continue;
			}
			return State.Result.TransitionTo<QuestResultWaitForQuestersXp>();
		}
	}

	public class QuestResultWaitForQuestersXp : QuestResultState
	{
		protected override void TransitionIn (State previous)
		{
			base.TransitionIn (previous);
		}

		protected override State.Result Update ()
		{
			bool stillCheckingXp = false;
			// The screen advances only when every quester reports hasFinishedXpGain. It then
			// reaches QuestResultReward through a 0.25 second CallbackInState.
			foreach (QuesterResultControl qrc in Machine.Context.questersList) {
				if (!qrc.hasFinishedXpGain) {
					stillCheckingXp = true;
				}
			}

			if (stillCheckingXp) {
				return State.Result.Continue;
			}

			return State.Result.TransitionTo(new TimerUtils.CallbackInState(0.25f, new QuestResultReward()));
		}
	}
}
