/*
 * Runs the inn lady who offers free gems. Start loads the gem icon, hooks the bubble click and
 * hides her. A click opens the free gems popup, and its onFree callback hides her again, blocks
 * input briefly and advances the game's disconnect mode.
 */
using UnityEngine;
using System.Collections;

namespace Bellanor
{
	public class InnLady : InputBehaviour 
	{
		public GameObject crytallBall;
		public GameObject crytallBallCover;
		public GameObject lady;
		public Animation anims;
		public AnimationClip ladyPopIn;
		public AiBubble gemBubble;
		public SpriteRendererLoader gemImage;
		public TMPro.TextMeshPro gemBubbleText;


		protected override void Start ()
		{
			base.Start ();
			gemImage.LoadAsync("icon_gem");

			gemBubble.OnClick += OnClick;
			ShowLady(false);
		}

		void OnEnable()
		{
			gemBubbleText.text = Game.instance.text.GetText("free", true, true, false);
		}

		void OnDestroy()
		{
			// Unhooks the handler added in Start, so the bubble keeps no callback into this
			// destroyed object.
			gemBubble.OnClick -= OnClick;
		}

		private void OnClick()
		{
			// Each click clones a fresh popup from the template held by the window manager.
			FreeGemsPopupControl FreeGemsControl = Control.Clone<FreeGemsPopupControl>(WindowManager.instance.PopupsControls.FreeGemsPopupControl, false);
			FreeGemsControl.onFree = OnGetFreeGems;
			WindowManager.instance.SetFullScreenWindow(FreeGemsControl, false, false);
		}
		

		private void OnGetFreeGems()
		{
			gemBubble.ScaleOut();
			WindowManager.instance.systemInputBlocker.BlockAll(0.8f);
			ShowLady(false);
			// The enum is cast to int and incremented, so it moves to the next declared value.
			Game.instance.disconnectMode = (Game.DisconnectMode)((int)Game.instance.disconnectMode +1);
		}

		private IEnumerator HackFadeInLady()
		{
			yield return new WaitForSeconds(2);
			ShowLady(true);
		}

		private IEnumerator HackFadeOutLady()
		{
			// Hides her after 5 seconds, then chains HackFadeInLady, so she shows again 7 seconds
			// after this starts.
			yield return new WaitForSeconds(5);
			ShowLady(false);
			StartCoroutine(HackFadeInLady());
		}

		private void ShowLady(bool visible)
		{
			// When this native flag is set, every request hides her, including one with visible
			// set to true.
			if (BellanorNative.isAmazon)
			{
				visible = false;
			}

			if (visible)
			{
				anims.Play(ladyPopIn.name);
				gemBubble.PopIn();
			}
			else
			{
				// Hiding turns the cover on and turns off the lady, the bubble's parent and the
				// ball; showing only plays the pop-in animation and pops the bubble.
				crytallBallCover.SetActive(true);
				lady.SetActive(false);
				gemBubble.transform.parent.gameObject.SetActive(false);
				crytallBall.SetActive(false);
			}
		}
	}
}
