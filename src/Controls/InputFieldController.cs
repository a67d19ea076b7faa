/*
 * An InputField that fires onSelect and onDeselect after the base handling, and applies hideInput
 * to the touch keyboard when it is selected.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
	public class InputFieldController : InputField
	{
		public bool hideInput { get; set; }

		public Action onSelect { get; set; }

		public Action onDeselect { get; set; }

		public override void OnSelect(BaseEventData eventData)
		{
			// TouchScreenKeyboard.hideInput is static, so the most recently selected field decides
			// it for every keyboard; it is set before the base selection runs.
			TouchScreenKeyboard.hideInput = this.hideInput;

			base.OnSelect(eventData);
			Utils.Fire(this.onSelect);
		}

		public override void OnDeselect(BaseEventData eventData)
		{
			base.OnDeselect(eventData);
			Utils.Fire(this.onDeselect);
		}
	}
}
