/*
 * Shows the user's energy as a 0–1 slider and an animated "current/max" text. Both are tweened
 * toward new values whenever energy or the modifiers change. Modifier changes matter because the
 * maximum comes from the energy_capacity modifier.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class EnergyControl : Control
	{
		public Slider energyBar;
		public TextMeshProUGUI energyText;

		private SliderTweener _energySliderTweener;
		private TextTweener _energyTextTweener;

		#region Control Lifecycle
		protected override void Start()
		{
			base.Start();
			Game.instance.user.Energy.onChange += OnEnergyChange;
			Game.instance.user.Modifier.onChange += OnModifierChange;

			// The slider works on a normalized ratio, so 30 energy out of 100 capacity shows as
			// 0.3.
			energyBar.minValue = 0;
			energyBar.maxValue = 1;

			long energy = (long)Game.instance.user.Energy;
			long maxEnergy = (long)Game.instance.user.Modifier.value["energy_capacity"];

			_energySliderTweener = new SliderTweener(energyBar, (double)energy / (double)maxEnergy);
			// The format puts the current value first, then a grey, smaller "/max" using
			// TextMeshPro rich-text tags.
			_energyTextTweener = new TextTweener(energyText, energy, "{0}" + "<#B6B6B4><size=-10>/" + maxEnergy);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			Game.instance.user.Energy.onChange -= OnEnergyChange;
			Game.instance.user.Modifier.onChange -= OnModifierChange;
		}
		#endregion

		#region Game Events
		private void OnEnergyChange(object sender, CallbackArg e)
		{
			UpdateUI();
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			UpdateUI();
		}
		#endregion

		#region Private Functions
		private void UpdateUI()
		{
			long energy = (long)Game.instance.user.Energy;
			long maxEnergy = (long)Game.instance.user.Modifier.value["energy_capacity"];
			_energySliderTweener.TweenTo((float)energy / (float)maxEnergy, 0.5);
			// The format is rebuilt because a modifier change can alter the capacity shown after
			// the slash.
			_energyTextTweener.format = "{0}" + "<#B6B6B4><size=-10>/" + maxEnergy;
			_energyTextTweener.TweenTo(energy, 0.5);

		}
		#endregion
	}
}
