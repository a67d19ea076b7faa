using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Turns a wheel (its local rotation around Y, in degrees) to a target angle over a time.
	/// </summary>
	public class WheelTweener : Tweener
	{
		readonly Transform _wheel;

		public WheelTweener(Transform wheel, double initialAngle) : base(initialAngle)
		{
			_wheel = wheel;
		}

		protected override void Apply(double value)
		{
			if (_wheel != null)
			{
				Vector3 angles = _wheel.localEulerAngles;
				angles.y = (float)(value % 360.0);
				_wheel.localEulerAngles = angles;
			}
		}
	}
}
