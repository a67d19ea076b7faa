/*
 * Sequences one hero result panel as a state machine owned by a QuesterResultControl, which
 * creates it on first use. It starts waiting until transitionToReturn is set from outside. It then
 * plays popIn and waits for the Animation to stop. Next it waits for transitionToStatus, sets the
 * hero's pose and shadow, and moves on to QuesterResultXpShow once animations end. The states read
 * all their UI and data through Context.
 */
using UnityEngine;

namespace Bellanor
{
	public class QuesterResultMachine : Machine
	{
		private QuesterResultControl _questerControl;
		public float animationSpeed
		{
			// Uses the speed constant from QuestResultMachine, so both machines play at the same
			// rate.
			get { return QuestResultMachine.ANIMATION_SPEED; }
		}

		public Animation anim
		{
			get { return this._questerControl.anim; }
		}

		public QuesterResultControl Context
		{
			get { return this._questerControl; }
		}

		public bool transitionToReturn;
		public bool transitionToXp;
		public bool transitionToStatus;
		public bool transitionToStatusPanel;
		
		public QuesterResultMachine(string name, QuesterResultControl questerControl) : base(name)
		{
			this._questerControl = questerControl;

			this.TransitionTo<QuesterResultWaitForReturn>();
		}
	}

	public class QuesterResultState : State
	{
		public QuesterResultMachine Machine
		{
			get { return this._Machine as QuesterResultMachine; }
		}
	}

	public class QuesterResultWaitForReturn : QuesterResultState
	{
        protected override Result Update()
        {
            if (this.Machine.transitionToReturn)
            {
                return Result.TransitionTo<QuesterResultReturn>();
            }

            return Result.Continue;
        }
    }

    public class QuesterResultReturn : QuesterResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);

			this.Machine.Context.heroPanel.gameObject.SetActive(true);
			// The speed is set before Play so popIn runs at animationSpeed from its first frame.
			this.Machine.anim[this.Machine.Context.popIn.name].speed = this.Machine.animationSpeed;
			this.Machine.anim.Play(this.Machine.Context.popIn.name, PlayMode.StopAll);

			if (this.Machine.Context.skipAllAnims == true)
			{
				// Moving popIn to its end lets skipAllAnims skip the pop-in.
				this.Machine.anim[this.Machine.Context.popIn.name].time = this.Machine.anim[this.Machine.Context.popIn.name].length;
			}
		}

		protected override Result Update()
		{
			// Waits on any clip playing on the Animation, not only popIn.
			if (this.Machine.anim.isPlaying)
			{
				return Result.Continue;
            }

			return Result.TransitionTo<QuestResultWaitForStatus>();
		}

		protected override void TransitionOut(State next)
		{
			base.TransitionOut(next);

			this.Machine.Context.IdleHero();
		}
	}

	public class QuestResultWaitForStatus : QuesterResultState
	{
		protected override Result Update()
		{
			if(this.Machine.transitionToStatus)
			{
				return Result.TransitionTo<QuesterResultStatus>();
			}

			return Result.Continue;
		}
	}

	public class QuesterResultStatus : QuesterResultState
	{
		protected override void TransitionIn(State previous)
		{
			base.TransitionIn(previous);

			// Living heroes fist pump with the normal shadow. Dead heroes that are not ready get
			// the injured pose and an opaque injured shadow. The rest idle.
			if (this.Machine.Context.status.alive)
			{
				this.Machine.Context.FistPump();
				this.Machine.Context.heroShadow.sprite = (this.Machine.Context.shadowNormal);
			}
			else if (!this.Machine.Context.hero.IsReady) //if hero is injured, then use the injured shadow
			{
				this.Machine.Context.InjuredHero();
				this.Machine.Context.heroShadow.sprite = (this.Machine.Context.shadowInjured);
				this.Machine.Context.heroShadow.color = Color.white;
			}
			else //if hero is not injured, then set the shadow back to normal
			{
				this.Machine.Context.IdleHero();
				this.Machine.Context.heroShadow.sprite = (this.Machine.Context.shadowNormal);
			}
		}

		protected override Result Update()
		{
			//Wait for the animation to end before moving on to XP
			if (this.Machine.Context.anim.isPlaying)
			{
				return Result.Continue;
			}

			return Result.TransitionTo<QuesterResultXpShow>();
		}
	}
}
