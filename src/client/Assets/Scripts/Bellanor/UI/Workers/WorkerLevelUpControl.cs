/*
 * Shows a clickable "level up" bubble for a worker, tracking visibility in _visible. FadeIn plays
 * the scaleIn trigger and a bubble sound when views are idle. PopIn jumps straight to idle, and
 * FadeOut plays scaleOut. FadeIn and PopIn do nothing if the bubble is already visible or the user
 * can't speak to a visitor. A press turns the glow on, and a release while it is still on opens a
 * ViewDetail for the worker. SetColor switches clickability by alpha.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class WorkerLevelUpControl : Control, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
	{
		private bool _visible;
		private Animator _animation;
		/// <summary>
		/// Looks up the Animator on first use and caches it.
		/// </summary>
		private Animator anim
		{
			get
			{
				if (_animation == null)
				{
					_animation = GetComponent<Animator>();
				}
				return _animation;
			}
		}
		
		/// <summary>
		/// Stays true until SetColor is given an alpha of 0.9 or less.
		/// </summary>
		private bool _isClickable = true;

		public Worker worker { get; set; }
		
		public TMPro.TextMeshProUGUI contextText;
		public Image shieldImage;
		public Image bubbleImage;
		public UIGlow buubleClickGlow;
		
		override protected void Start()
		{
			base.Start();
			contextText.text = Game.instance.text.GetText("level_up");
			
			// Hides the object at start unless FadeIn or PopIn has already made it visible.
			if (!_visible)
			{
				gameObject.SetActive(false);
			}
		}
		
		override protected void OnEnable()
		{
			base.OnEnable();
			
			// Reset if cleared
			if (_visible)
			{
				// Returns to idle rather than replaying the scale-in animation.
				PopInInternal();
			}
		}
		
		override protected void OnDestroy()
		{
			base.OnDestroy();
		}

		#region Drag & Drop
		virtual public void OnPointerDown(PointerEventData eventData)
		{
			if (_isClickable)
			{
				buubleClickGlow.enabled = true;
			}
		}
		
		virtual public void OnPointerUp(PointerEventData eventData)
		{
			if (_isClickable)
			{
				// The glow doubles as a press flag, because only pointer-down sets it and exit
				// clears it, so releasing after dragging out opens nothing.
				if (buubleClickGlow.enabled)
				{
					OnLevelUpClick();
				}

				buubleClickGlow.enabled = false;
			}
			else
			{
				// When not clickable, a release clears the current selection instead.
				GameModule.UnselectCurrent();
			}
		}
		
		virtual public void OnPointerExit(PointerEventData eventData)
		{
			if (_isClickable)
			{
				buubleClickGlow.enabled = false;
			}
		}
		#endregion
		
		private void OnLevelUpClick()
		{
			ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
			viewDetail.worker = worker;
			viewDetail.ViewShow();
			
			buubleClickGlow.enabled = false;
		}
		
		public void FadeIn()
		{
			if (!Game.instance.user.CanSpeakToVisitor() || _visible) { return; }
			
			gameObject.SetActive(true);
			_visible = true;
			
			anim.SetTrigger("scaleIn");
			
			// Playing appear sound when game is idle
			if(Game.instance.views.IsIdle())
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
		}
		
		private void PopInInternal()
		{
			gameObject.SetActive(true);
			_visible = true;
			
			anim.SetTrigger("idle");
		}
		
		public void PopIn()
		{
			if (!Game.instance.user.CanSpeakToVisitor() || _visible) { return; }
			
			PopInInternal();
		}
		
		public void FadeOut()
		{
			if (!_visible) { return; }
			
			_visible = false;
			
			// Only sets the trigger and never deactivates the object.
			if (anim != null)
			{
				anim.SetTrigger("scaleOut");
			}
		}
		
		public void SetColor(Color c)
		{
			// Example: alpha 0.5 hides the text and blocks clicks, while alpha 1 shows the text
			// and allows them.
			contextText.gameObject.SetActive(c.a > 0.9f);
			
			shieldImage.color = c;
			bubbleImage.color = c;

			_isClickable = c.a > 0.9f;
		}
	}
}
