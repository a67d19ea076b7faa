/*
 * Runs one quester's quest-result screen as a chain of states. First the XP bar or the max-level
 * text pops in. The chain then waits for the machine's transitionToXp flag and tweens the XP gain,
 * with a level-up animation after each level gained. Last, the status panel replaces the XP
 * display. The states share data through Machine.Context flags such as hasFinishedXpGain,
 * hasShownRollReward and skipAllAnims, and the idle state sends control back to the start while
 * hasFinishedXpGain is false.
 */
using UnityEngine;

namespace Bellanor
{
	public class QuesterResultXpShow : QuesterResultState
	{
		public QuesterResultXpShow()
		{
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// At max level the slider is still shown when the hero has an unlock; the max-level
			// text appears only when there is none.
			if (Machine.Context.hero.Level == Machine.Context.hero.maxLevel)
			{
				if (Machine.Context.hero.unlock != null)
				{
					Machine.Context.xpSlider.gameObject.SetActive(true);
				}
				else
				{
					Machine.Context.maxLevelText.gameObject.SetActive(true);
				}
			}
			else
			{
				Machine.Context.xpSlider.gameObject.SetActive(true);
			}
			Machine.Context.shieldLevel.gameObject.SetActive(true);
			Machine.Context.SetBlueXpBar();
			Machine.Context.statusPanel.gameObject.SetActive(false);
			// Playback speed follows the machine's animationSpeed; with skipAllAnims the clip time
			// is set to its full length so the pop-in ends at once.
			Machine.Context.anim[Machine.Context.infoPopIn.name].speed = Machine.animationSpeed;
			Machine.Context.anim.Play(Machine.Context.infoPopIn.name, PlayMode.StopAll);
			if (Machine.Context.skipAllAnims)
			{
				Machine.Context.anim[Machine.Context.infoPopIn.name].time = Machine.Context.anim[Machine.Context.infoPopIn.name].length;
			}
		}

		protected override Result Update()
		{
			// Stays here while the machine's animation is playing, then idles until the XP trigger
			// arrives.
			if (Machine.anim.isPlaying)
			{
				return Result.Continue;
			}
			return Result.TransitionTo<QuesterResultWaitForXp>();
		}
	}


	public class QuesterResultWaitForXp : QuesterResultState
	{
		public QuesterResultWaitForXp()
		{
		}

		protected override Result Update()
		{
			if (Machine.transitionToXp)
			{
				return Result.TransitionTo<QuesterResultXp>();
			}
			return Result.Continue;
		}
	}

	public class QuesterResultXp : QuesterResultState
	{
		public QuesterResultXp()
		{
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Tween duration scales inversely with speed: at animationSpeed 2 it is 0.1 seconds.
			// The callback only flags a level-up, and Update acts on it once the tween has
			// stopped.
			Machine.Context.TweenXp(0.2f / Machine.animationSpeed, () => {
				_levelUp = true;
			});
		}

		protected override Result Update()
		{
			if (!Machine.Context.xpTweener.IsTweening)
			{
				if (_levelUp)
				{
					return Result.TransitionTo<QuesterResultLevelUp>();
				}
				// Reached only when the tween ended without a level-up; the flag is set even if
				// transitionToStatusPanel is not yet true, so this state keeps polling until it
				// is.
				Machine.Context.hasFinishedXpGain = true;
				if (Machine.transitionToStatusPanel)
				{
					return Result.TransitionTo<QuestResultStatusPanel>();
				}
			}
			return Result.Continue;
		}

		private bool _levelUp;
	}

	public class QuesterResultLevelUp : QuesterResultState
	{
		public QuesterResultLevelUp()
		{
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			// Control returns to QuesterResultXp once the level-up animation reports completion,
			// so another XP tween runs after each level gained.
			Machine.Context.LevelUpHero(() => {
				_animFinished = true;
			});
		}

		protected override Result Update()
		{
			if (_animFinished)
			{
				return Result.TransitionTo<QuesterResultXp>();
			}
			return Result.Continue;
		}

		private bool _animFinished;
	}

	public class QuestResultStatusPanel : QuesterResultState
	{
		public QuestResultStatusPanel()
		{
		}

		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);
			Machine.Context.xpSlider.gameObject.SetActive(false);
			Machine.Context.shieldLevel.gameObject.SetActive(false);
			Machine.Context.maxLevelText.gameObject.SetActive(false);
			Machine.Context.statusPanel.gameObject.SetActive(true);
			// When the roll reward has already been shown, only the panels are swapped and the
			// reward pop-in is skipped.
			if (Machine.Context.hasShownRollReward)
			{
				return;
			}
			Machine.Context.canAnimLoot = true;
			Machine.Context.anim[Machine.Context.rewardPopIn.name].speed = Machine.animationSpeed;
			Machine.Context.anim.Play(Machine.Context.rewardPopIn.name, PlayMode.StopAll);
			if (Machine.Context.skipAllAnims)
			{
				Machine.Context.anim[Machine.Context.rewardPopIn.name].time = Machine.Context.anim[Machine.Context.rewardPopIn.name].length;
			}
		}

		protected override Result Update()
		{
			// Moves on to idle on the first update after the panel is set up.
			return Result.TransitionTo<QuesterResultIdle>();
		}
	}

	public class QuesterResultIdle : QuesterResultState
	{
		public QuesterResultIdle()
		{
		}

		protected override Result Update()
		{
			// If hasFinishedXpGain is false here, the whole XP sequence restarts from
			// QuesterResultXpShow.
			if (!Machine.Context.hasFinishedXpGain)
			{
				return Result.TransitionTo<QuesterResultXpShow>();
			}
			return Result.Continue;
		}
	}
}
