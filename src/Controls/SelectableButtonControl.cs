/*
 * Base class for selectable buttons that play a press clip on pointer down and a release clip on
 * pointer up.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{
	public abstract class SelectableButtonControl : SelectableObjectControl, IPointerDownHandler, IPointerUpHandler
	{
		public Animation anim;
		public AnimationClip buttonDown;
		public AnimationClip buttonUp;
		public Button selectionButton;

		public void OnPointerDown(PointerEventData eventData)
		{
			// Stopping first rewinds whatever clip is playing, so each press or release clip
			// starts from its beginning.
			if (this.anim.isPlaying)
			{
				this.anim.Stop();
			}

			this.anim.Play(this.buttonDown.name);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (this.anim.isPlaying)
			{
				this.anim.Stop();
			}

			this.anim.Play(this.buttonUp.name);
		}
	}
}
