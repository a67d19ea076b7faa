/*
 * An abstract base plays one animation clip when a pointer goes down and another when it goes up,
 * so a pressed grid cell visibly sinks and rises. Two concrete layouts inherit that behaviour and
 * add only field references: a line with left and right texts and an image, and a square with two
 * texts, an image and a content transform.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Spine.Unity;
using TMPro;

namespace Bellanor {
    public abstract class DetailGenericGridControl : Control, IPointerDownHandler, IPointerUpHandler {

        public Animation anim;
        public AnimationClip contentDown;
        public AnimationClip contentUp;
        public Button selectionButton;

        #region IPointerDownHandler implementation

        public void OnPointerDown(PointerEventData eventData) {
            // Any clip still running, such as the up clip from a quick previous tap, is stopped
            // before the new clip starts.
            if (anim.isPlaying)
                anim.Stop();

            anim.Play(contentDown.name);
        }

        #endregion

        #region IPointerUpHandler implementation

        public void OnPointerUp(PointerEventData eventData) {
            if (anim.isPlaying)
                anim.Stop();

            anim.Play(contentUp.name);

        }

        #endregion
    }

    public class DetailGenericGridLineControl : DetailGenericGridControl
    {
		public TextMeshProUGUI leftText;
		public TextMeshProUGUI rightText;
		public ImageLoader image;
    }

	public class DetailGenericGridSquareControl : DetailGenericGridControl
	{
		public TextMeshProUGUI topLeftText;
		public TextMeshProUGUI bottomText;
		public ImageLoader image;
		public RectTransform content;
	}
}
