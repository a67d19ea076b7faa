/*
 * Runs the quest-result screen as a chain of states on one machine, all reading and writing the
 * shared `Machine.Context`. The fixed sequence is reward toggles, then the slide animation, then
 * waiting for each quester's loot to show, then an idle state. From idle, flags on the context
 * pick a branch: loot-all with an extra-loot roulette, repair, or acknowledge. Repair and
 * acknowledge can hand off to a PvE progress view or a PvP skill unlock popup. Otherwise they stop
 * and call `OnExit`.
 */
using System.Linq;
using UnityEngine;
using Bellanor;

namespace Bellanor
{
	public class QuestResultReward : QuestResultState
	{
		QuestResultControl UI {
			get { return this.Machine.Context; }
		}
		/// <summary>
		/// For adventure and pve quests, every living quester starts with its reward toggle
		/// switched on; other quest types keep the toggle's existing state.
		/// </summary>
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			if ((string)this.Machine.quest.Type == "adventure" || (string)this.Machine.quest.Type == "pve") {
				foreach (var item in UI.questersList) {
					if (item.status.alive) {
						item.rewardToggle.isToggled = true;
					}
				}
			}
		}

		/// <summary>
		/// Moves on in the first update, so this state only does the setup in `TransitionIn`.
		/// </summary>
		protected override State.Result Update()
		{
			return State.Result.TransitionTo<QuestResultSlideBottom2>();
		}


	}

	public class QuestResultSlideBottom2 : QuestResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Sets the clip speed before playing it, so `animationSpeed` governs the whole slide.
			this.Machine.anim[this.Machine.Context.slideBottom2.name].speed = this.Machine.animationSpeed;
			this.Machine.anim.Play(this.Machine.Context.slideBottom2.name, PlayMode.StopAll);
		}

        protected override State.Result Update()
		{
			// `isPlaying` is true while any clip on this animation component runs, so the state
			// waits for the slide to finish.
			if (this.Machine.anim.isPlaying )
            {
				return State.Result.Continue;
            }
			else
            {
				foreach (QuesterResultControl item in this.Machine.Context.questersList) {
					// Each quester's own machine is told to switch to its status panel, which is
					// where its `hasShownLoot` flag is expected to be set.
					item.machine.transitionToStatusPanel = true;
				}
				return State.Result.TransitionTo<QuestResultShowTotalLoot>();
			}
		}
	}

	public class QuestResultShowTotalLoot : QuestResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
		}

		protected override State.Result Update()
		{
			// Blocks until every quester has shown its loot; if the list is empty, it moves on at
			// once.
			foreach (QuesterResultControl item in this.Machine.Context.questersList) {
				if (!item.hasShownLoot) {
					return State.Result.Continue;
				}
			}
			// The total loot panel shows only when some loot exists. For story quests, every
			// status entry must also be alive. For example, with 3 statuses and 2 alive, a story
			// quest hides the panel.
			this.Machine.Context.totalLootPanel.gameObject.SetActive(this.Machine.Context.lootAmount > 0 && ((string)this.Machine.Context.quest.Type != "story" || this.Machine.Context.quest.Status.Count( x=> x.alive) == this.Machine.Context.quest.Status.Count));
			this.Machine.Context.clickCatcher.gameObject.SetActive(false);
			return State.Result.TransitionTo<QuestResultIdle>();
		}

	}

	public class QuestResultIdle : QuestResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
		}

		/// <summary>
		/// Checks the flags in a fixed priority: loot-all wins over repair, and repair wins over
		/// acknowledge.
		/// </summary>
		protected override State.Result Update()
		{
			if (this.Machine.Context.lootAll) {
				return State.Result.TransitionTo<QuestResultLootAll>();
			}
			if (this.Machine.Context.repair) {
				return State.Result.TransitionTo<QuestResultRepair>();
			}
			if (this.Machine.Context.acknowledged) {
				return State.Result.TransitionTo<QuestResultAcknowledged>();
			}
			return State.Result.Continue;
		}
	}
		
	public class QuestResultAcknowledged : QuestResultState
	{
		/// <summary>
		/// Set only when this state stops on its own, so `TransitionOut` calls `OnExit` once. The
		/// PvE and PvP-skill states call `OnExit` themselves when they are entered.
		/// </summary>
		bool _shouldExit;
		protected override State.Result Update()
		{
			if (this.Machine.Context.pveLootCount > 0 && this.Machine.Context.isPveLootable) {
				return State.Result.TransitionTo<QuestPveEnd>();
			}
			if (this.Machine.Context.unlockPvPSkill) {
				return State.Result.TransitionTo<QuestUnlockPvpSkill>();
			}
			_shouldExit = true;
			return State.Result.Stop;
		}

		protected override void TransitionOut (State next)
		{
			// Clears the flag so that a later return to idle does not at once route back here.
			this.Machine.Context.acknowledged = false;
			if (_shouldExit)
				this.Machine.Context.OnExit ();
			base.TransitionOut (next);
		}
	}
		
	public class QuestResultRepair : QuestResultState
	{
		/// <summary>
		/// Created in `TransitionIn`; `Update` reads its `visible` flag to know when the player has
		/// closed the repair view.
		/// </summary>
		ViewRepair _view;

		bool _shouldExit;
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			_view = Game.instance.views.ViewCreate<ViewRepair>();
			_view.quest = this.Machine.Context.quest;
			_view.ViewShow();
		}
		protected override State.Result Update()
		{
			// Nothing else is decided until the repair view is hidden. After that, the same
			// routing as acknowledge applies.
			if (_view.visible) {
				return State.Result.Continue;
			}
			if (this.Machine.Context.pveLootCount > 0 && this.Machine.Context.isPveLootable) {
				return State.Result.TransitionTo<QuestPveEnd>();
			}
			if (this.Machine.Context.unlockPvPSkill) {
				return State.Result.TransitionTo<QuestUnlockPvpSkill>();
			}
			_shouldExit = true;
			return State.Result.Stop;
		}
		protected override void TransitionOut (State next)
		{
			this.Machine.Context.repair = false;
			if (_shouldExit)
				this.Machine.Context.OnExit ();
			base.TransitionOut (next);
		}
	}

	public class QuestPveEnd : QuestResultState
	{
		ViewPveProgress _view;

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Closes the result screen before opening the PvE progress view, which takes the
			// gathered loot count and the prediction flag from the context.
			this.Machine.Context.OnExit ();
			_view = Game.instance.views.ViewCreate<ViewPveProgress>();
			_view.itemsGathered = this.Machine.Context.pveLootCount;
			_view.isPrediction = this.Machine.Context.isPvePrediction;
			_view.ViewShow();
		}
		protected override State.Result Update()
		{
			return State.Result.Stop;
		}
	}

	public class QuestUnlockPvpSkill : QuestResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			this.Machine.Context.OnExit ();
			// Uses only the first quester's hero and picks its PvP power by story value minus one;
			// for example, a story value of 2 selects index 1.
			Customer c = this.Machine.Context.questersList [0].hero;
			DetailHeroPvpSkillControl.HeroPvpSkillInfo info = new DetailHeroPvpSkillControl.HeroPvpSkillInfo (c.pvpPowersInfo [((int)c.Story) - 1], c);
			PopupUtils.UnlockPvPSkillPopup (Machine.Context.unlockPvpSkillPrefab, info);
		}

		protected override State.Result Update ()
		{
			return State.Result.Stop;
		}
	}

	public class QuestResultLootAll : QuestResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Dead questers are marked as looted without a reward, so the wait in `Update` does
			// not block on them.
			foreach (var questerResultControl in this.Machine.Context.questersList) {
				if (questerResultControl.status.alive) {
					questerResultControl.LootReward ();
				} else {
					questerResultControl.hasLootedReward = true;
				}
			}
		}
		protected override State.Result Update()
		{
			foreach (var questerResultControl in this.Machine.Context.questersList) {
				if (!questerResultControl.hasLootedReward) {
					return State.Result.Continue;
				}
			}
			// Waits until every quester reports its reward looted before showing the extra-loot
			// stage.
			return State.Result.TransitionTo<QuestResultShowExtra>();
		}
	}

	public class QuestResultShowExtra : QuestResultState
	{
		/// <summary>
		/// Extra half-second pause after all roll rewards have shown, counted down with frame time.
		/// </summary>
		float startSpinDelay = 0.5f;
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			foreach (QuesterResultControl item in this.Machine.Context.questersList) {
				// Passes true when there is a single quester; the roll skips its spin in that
				// case.
				item.ShowRollReward (this.Machine.Context.questersList.Count == 1);
			}
			this.Machine.Context.titleText.text = Game.instance.text.GetText("quest_special_loot",true,true,false);
			this.Machine.Context.titleText.fontSharedMaterial = this.Machine.Context.extraLootMat;
			this.Machine.Context.titleUnderlay.color = this.Machine.Context.titleUnderlayExtraLoot;
			this.Machine.Context.successParticlesRoot.gameObject.SetActive (false);
			this.Machine.Context.extraLootParticlesRoot.gameObject.SetActive (true);
			this.Machine.Context.continueButton.text = Game.instance.text.GetText ("continue",true,true,false);
			this.Machine.Context.totalLootPanel.gameObject.SetActive (false);
			// Resets `skipRoll` so that a click on the click catcher during the roll can set it
			// again and end the spin early.
			this.Machine.Context.skipRoll = false;
			this.Machine.Context.clickCatcherButton.gameObject.SetActive (true);
			this.Machine.Context.continueButton.gameObject.SetActive (false);
		}
		protected override State.Result Update()
		{
			foreach (var questerResultControl in this.Machine.Context.questersList) {
				if (!questerResultControl.hasShownRollReward) {
					return State.Result.Continue;
				}
			}
			startSpinDelay -= Time.deltaTime;
			if (startSpinDelay > 0f) {
				return State.Result.Continue;
			} 
			return State.Result.TransitionTo<QuestResultRollExtra>();
		}

	}

	public class QuestResultRollExtra : QuestResultState
	{
		/// <summary>
		/// Interval growth factor applied after each full lap. Its value also sets the 2-second
		/// first phase in `_spinDuration`.
		/// </summary>
		const float SPIN_DURATION_MULTIPLIER = 2f;
		private int _currentIndex = 0;
		private bool _finishedSpin = false;
		private float _spinDuration = SPIN_DURATION_MULTIPLIER;
		private float _currentSpinTimeLeft = 0.1f;
		private float _baseSpinDuration = 0.1f;
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Starts the highlight on a random quester index taken from 0 up to, but not
			// including, `Count - 1`.
			_currentIndex = UnityEngine.Random.Range (0,this.Machine.Context.questersList.Count - 1);
		}

		protected override State.Result Update()
		{
			// On a skip or a single quester, each quester's highlight is set directly from whether
			// its second loot entry is selected, and the roulette is bypassed.
			if (this.Machine.Context.skipRoll || this.Machine.Context.questersList.Count == 1) {
				for (int i = 0; i < this.Machine.Context.questersList.Count; i++) {
					this.Machine.Context.questersList[i].SetRewardContentSelection (this.Machine.Context.questersList[i].status.loot[1].selected, true);
				}
				return State.Result.TransitionTo<QuestResultIdle>();
			}
			for (int i = 0; i < this.Machine.Context.questersList.Count; i++) {
				// Highlights only the quester at `_currentIndex` on every frame, which draws the
				// moving roulette marker.
				this.Machine.Context.questersList[i].SetRewardContentSelection (_currentIndex == i, true);
			}
			// Phase one lasts while `_spinDuration` stays above zero and ticks without stopping.
			// For example, with 3 questers it ticks every 0.1s, and wrapping from index 2 to 0
			// doubles the interval to 0.2s.
			if (!_finishedSpin) {
				_spinDuration -= Time.deltaTime;
				if (_spinDuration > 0f) {
					_currentSpinTimeLeft -= Time.deltaTime;
					if (_currentSpinTimeLeft < 0f) {
						Game.instance.soundManager.PlaySound (eSoundId.eSFX_RouletteTick);
						_currentIndex++;
						if (_currentIndex >= this.Machine.Context.questersList.Count) {
							_currentIndex = 0;
							_baseSpinDuration *= SPIN_DURATION_MULTIPLIER;
						}
						_currentSpinTimeLeft = _baseSpinDuration;
					}
				} else {
					// Phase two keeps ticking and slowing, and stops only when the marker lands on
					// a quester whose second loot entry is selected.
					_currentSpinTimeLeft -= Time.deltaTime;
					if (_currentSpinTimeLeft < 0f) {
						Game.instance.soundManager.PlaySound (eSoundId.eSFX_RouletteTick);
						_currentIndex++;
						if (_currentIndex >= this.Machine.Context.questersList.Count) {
							_currentIndex = 0;
							_baseSpinDuration *= SPIN_DURATION_MULTIPLIER;
						}

						if (this.Machine.Context.questersList[_currentIndex].status.loot.Count > 1 && this.Machine.Context.questersList[_currentIndex].status.loot[1].selected) {
							_finishedSpin = true;
						}
						_currentSpinTimeLeft = _baseSpinDuration;
					}

				}
				return State.Result.Continue;
			}
			return State.Result.TransitionTo<QuestResultIdle>();
		}

		/// <summary>
		/// Runs on both the skip and the spin exit. It clears `lootAll` so idle does not re-enter
		/// loot-all, applies the special loot effects, and restores the continue button.
		/// </summary>
		protected override void TransitionOut (State next)
		{
			base.TransitionOut (next);
			this.Machine.Context.lootAll = false;
			this.Machine.Context.ApplySpecialLootEffects ();
			this.Machine.Context.continueButton.gameObject.SetActive (true);
			this.Machine.Context.continueButton.text = Game.instance.text.GetText ("continue",true,true,false);
			this.Machine.Context.clickCatcherButton.gameObject.SetActive (false);
			Game.instance.soundManager.PlaySound (eSoundId.eSFX_AchievementUnlock);
			foreach (QuesterResultControl item in this.Machine.Context.questersList) {
				// Questers whose second loot entry was not the selected one have their reward
				// popped out.
				if (item.status.loot.Count > 1 && !item.status.loot [1].selected) {
					item.RewardPopOut ();
				}
			}
		}
	}
}
