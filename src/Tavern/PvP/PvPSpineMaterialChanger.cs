/*
 * Uses the named desaturate shader; UpdateMaterial resets its amount to zero and applies contrast
 * and color, and UpdateContrast changes only the amount once the material exists.
 */
using UnityEngine;

namespace Bellanor
{
	public class PvPSpineMaterialChanger : SpineMaterialChanger
	{
		public float saturate = 0;
		public float contrast = 1;

		protected override string materialToSet {
			get {
				return "Custom/SpineDesaturate";
			}
		}

		protected override void UpdateMaterial()
		{
			_mat.SetFloat("_Amount", 0);
			_mat.SetFloat("_Contrast", contrast);
			_mat.SetColor("_Color", color);
		}

		public void UpdateContrast(float value)
		{
			if (_mat != null)
				_mat.SetFloat("_Amount", value);
		}
	}
}
