/*
 * Renders one line of a PvP battle log as rich text and, when asked to, fades it out and then
 * removes itself. OnUpdateUI reads the attached PvPLogData and builds a coloured sentence from the
 * hero, the stance and the moveData values. Initialize starts a small state machine that waits in
 * FadeOutIn and then moves to FadeOut. UpdateFsm only advances that machine while the data's
 * fadeOut flag is set. When the machine stops, OnMachineStop fires the owner's callback and
 * destroys the component.
 */
using UnityEngine;
using System.Collections.Generic;
using Priority = Bellanor.Scheduler.Priority;

namespace Bellanor
{
	public class PvPLogControl : ObjectControl
	{
		public TMPro.TextMeshProUGUI text;
		public ImageLoader skillIcon;

		Machine machine;

		string whiteColor = StylesUtils.MATERIAL_PVP_NONE;
		string allyColor = StylesUtils.MATERIAL_PVP_ALLY;
		string enemyColor = StylesUtils.MATERIAL_PVP_ENEMY;
		string skillColor = StylesUtils.MATERIAL_PVP_SKILL;
		string debuffColor = StylesUtils.MATERIAL_PVP_DEBUFF;
		/// <summary>
		/// Wraps a power number in a sprite and a glowing font tag; it is used only for Result-type
		/// logs.
		/// </summary>
		string powerFormat = "( <sprite=4> <font=\"Trans800 SDF\" material=Trans800 Yellow Glow>{0}</font> )";

		/// <summary>
		/// These accessors cast data on every read, so data must be a PvPLogData before UI updates
		/// or FSM ticks run.
		/// </summary>
		PvPHero hero { get { return (data as PvPLogData).hero; } }
		Type type { get { return (data as PvPLogData).type; } }
		PvPHeroView.FightStance stance { get { return (data as PvPLogData).stance; } }
		Dictionary<string, object> moveData { get { return (data as PvPLogData).moveData; } }
		bool fadeOut { get { return (data as PvPLogData).fadeOut; } }
		System.Action<PvPLogControl> onFadedOut { get { return (data as PvPLogData).onFadedOut; } }
		PvPHero victoryTarget { get { return (data as PvPLogData).victoryTarget; } }

		public enum Type
		{
			Battle,
			Result
		}

		public class PvPLogData
		{
			public PvPHero hero;
			public Type type;
			public PvPHeroView.FightStance stance;
			public Dictionary<string, object> moveData;
			public bool fadeOut;
			public System.Action<PvPLogControl> onFadedOut;
			public PvPHero victoryTarget;

			/// <summary>
			/// The `as` cast leaves moveData null unless a Dictionary&lt;string, object&gt; is
			/// passed, and every stance except Die-without-victoryTarget then fails when OnUpdateUI
			/// indexes it.
			/// </summary>
			public PvPLogData (PvPHero hero, Type type, PvPHeroView.FightStance stance, object moveData, bool fadeOut = false, System.Action<PvPLogControl> onFadedOut = null, PvPHero victoryTarget = null)
			{
				this.hero = hero;
				this.type = type;
				this.stance = stance;
				this.moveData = moveData as Dictionary<string, object>;
				this.fadeOut = fadeOut;
				this.onFadedOut = onFadedOut;
				this.victoryTarget = victoryTarget;
			}
		}

		protected override void Initialize ()
		{
			base.Initialize ();
			// The machine is created only once, so later calls to Initialize reuse it and just
			// restart it in FadeOutIn.
			if (machine == null)
				machine = new Machine ("pvpLogFadeOut");
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Priority.Fsm);
			// The line waits 3 seconds at full opacity and then fades over 0.5 seconds.
			machine.TransitionTo (new FadeOutIn (this, 3f, 0.5f));
			machine.onStop += OnMachineStop;
			// Resets the alpha to 1, because FadeOut stops as soon as alpha reaches 0.
			text.color = Color.white;
		}

		protected override void Shutdown ()
		{
			base.Shutdown ();
			if (machine != null)
				machine.onStop -= OnMachineStop;
			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

		class FadeOutIn : State
		{
			float _time;
			float _fadeOutInTime;
			float _fadeOutTime;
			PvPLogControl _log;

			public FadeOutIn (PvPLogControl log, float fadeOutInTime, float fadeOutTime)
			{
				_log = log;
				_fadeOutInTime = fadeOutInTime;
				_fadeOutTime = fadeOutTime;
			}

			/// <summary>
			/// The counter is compared before it is incremented, so the transition fires on the
			/// first frame after the accumulated time reaches _fadeOutInTime.
			/// </summary>
			protected override Result Update ()
			{
				if (_time >= _fadeOutInTime)
					return Result.TransitionTo (new FadeOut (_log, _fadeOutTime));
				
				_time += Time.deltaTime;
				return Result.Continue;
			}
		}

		/// <summary>
		/// The first call cuts any remaining wait short with a 1-second fade. A call made while
		/// already fading stops the machine at once, which runs OnMachineStop.
		/// </summary>
		public void LogFadeOut ()
		{
			if (!machine.InIn<FadeOut>())
				machine.TransitionTo (new FadeOut (this, 1f));
			else if (machine.InIn<FadeOut>())
				machine.Stop ();
		}

		class FadeOut : State
		{
			float _time;
			float _fadeOutTime;
			PvPLogControl _log;

			public FadeOut (PvPLogControl log, float fadeOutTime)
			{
				_log = log;
				_fadeOutTime = fadeOutTime;
			}

			/// <summary>
			/// The fade always runs from alpha 1, whatever the current alpha is. With _fadeOutTime
			/// 0.5, alpha is 0.5 after 0.25 s. It reaches 0 once _time ≥ 0.5, because Lerp clamps,
			/// and the next frame stops the machine.
			/// </summary>
			protected override Result Update ()
			{
				if (_log == null || !_log.IsActive () || _log.text == null)
					return Result.Stop;

				if (_log.text.color.a == 0)
					return Result.Stop;

				_time += Time.deltaTime;
				Color color = new Color (_log.text.color.r, _log.text.color.g, _log.text.color.b, Mathf.Lerp(1f, 0f, _time / _fadeOutTime));
				_log.text.color = color;
				return Result.Continue;
			}
		}

		void OnMachineStop (object sender, Machine.EventArgs e)
		{
			Utils.Fire (onFadedOut, this);
			Destroy (this);
		}

		void UpdateFsm ()
		{
			// Logs with fadeOut false, such as those created with the constructor defaults, never
			// advance and so stay visible.
			if (fadeOut && machine.started)
				machine.Update ();
		}

		protected override void OnUpdateUI ()
		{
			// The final text has the form nameColour+name, then heroPrefix+message, then
			// color+value. Stances not matched below leave message and value empty.
			string heroPrefix = whiteColor;
			string color = whiteColor;
			string message = string.Empty;
			string value = string.Empty;

			skillIcon.gameObject.SetActive (stance == PvPHeroView.FightStance.Skill);
			switch (stance) {
			case PvPHeroView.FightStance.Buff:
				// The values are unboxed as long, so moveData must hold boxed longs. For example,
				// oldPower 1200 and newPower 1500 show a gain of 300.
				message = string.Format ("{0} <sprite=4> {1}", Game.instance.text.GetText ("pvp_power_gained"), Utils.abreviateNumber ((long) moveData ["newPower"] - (long) moveData ["oldPower"]));
				color = string.Empty;
				value = type == Type.Result? string.Format(powerFormat, Utils.abreviateNumber ((long)moveData ["newPower"])) : string.Empty;
				break;
			case PvPHeroView.FightStance.Debuff:
				message = string.Format ("{0} <sprite=4> {1}", Game.instance.text.GetText ("pvp_power_lost"), Utils.abreviateNumber ((long) moveData ["oldPower"] - (long) moveData ["newPower"]));
				color = string.Empty;
				value = type == Type.Result? string.Format(powerFormat, Utils.abreviateNumber ((long)moveData ["newPower"])) : string.Empty;
				break;
			case PvPHeroView.FightStance.Skill:
				message = Game.instance.text.GetText ("pvp_triggered");
				color = skillColor;

				PvpPowerData powerData = Game.instance.data.FindPvPPower (moveData ["skill"] as string);
				value = Game.instance.text.GetPvpPowerName (powerData);
				skillIcon.LoadAsync (powerData.assetName);
				break;
			case PvPHeroView.FightStance.Break:
				string itemName = moveData ["item"] as string;
				message = Game.instance.text.GetText ("pvp_broke");
				color = debuffColor;
				value = Utils.FormatTitle (Game.instance.text.GetItemNameByUid (itemName));
				break;
			case PvPHeroView.FightStance.Die:
				if (victoryTarget != null) {
					long attPower = (long) moveData["attPower"];
					long defPower = (long) moveData["defPower"];
					// The defeated hero's power comes from attPower when that hero is an Ally and
					// from defPower otherwise. The killer's power uses the same rule based on
					// victoryTarget.
					string heroName = string.Format ("{0} {1}{2}", ((int)hero.heroType == (int)HeroType.Ally ? allyColor : enemyColor) + hero.hero.data.name, whiteColor, type == Type.Result? string.Format(powerFormat, Utils.abreviateNumber ((int)hero.heroType == (int) HeroType.Ally ? attPower : defPower)) : string.Empty);
					string killerPwText = type == Type.Result? string.Format(powerFormat, Utils.abreviateNumber ((int)victoryTarget.heroType == (int) HeroType.Ally ? attPower : defPower)) : string.Empty;

					message = string.Format ("{0} {1}", killerPwText, string.Format(Game.instance.text.GetText ("pvp_defeated_target"), heroName));
				} else {
					heroPrefix = debuffColor;
					message = Game.instance.text.GetText ("pvp_defeated");
				}
				break;
			}

			text.gameObject.SetActive (true);
			// When victoryTarget is set, the sentence begins with the victor's name and colour.
			// Otherwise it begins with the hero's name and colour.
			text.text = string.Format("{0}{1} {2}{3} {4}{5}",victoryTarget != null ? 
				(int)victoryTarget.heroType == (int)HeroType.Ally ? allyColor : enemyColor
				: (int)hero.heroType == (int)HeroType.Ally ? allyColor : enemyColor, victoryTarget != null ? victoryTarget.hero.data.name : hero.hero.data.name,
				heroPrefix, message,
				color, value);
		}
	}
}
