using UnityEngine.UI;

namespace Bellanor
{
	/// <summary>
	/// Moves a slider's value to a target over a time.
	/// </summary>
	public class SliderTweener : Tweener
	{
		readonly Slider _slider;

		public SliderTweener(Slider slider, double initial) : base(initial)
		{
			_slider = slider;
			Apply(initial);
		}

		protected override void Apply(double value)
		{
			if (_slider != null)
			{
				_slider.value = (float)value;
			}
		}
	}
}
