using System;
using UnityEngine;

namespace Bellanor
{
	// The clickable bubble over a character's head (prefab "ai_bubble"): a bubble sprite holding an icon
	// (or a countdown in timer mode). ScaleIn/ScaleOut show and hide it with a scale animation, PopIn shows
	// it at once. A press then release on it (OnMouseDown, OnMouseUp, from BubbleClicker) fires OnClick.
	public class AiBubble : MonoBehaviour
	{
		private const float ScaleDuration = 0.2f;

		public SpriteRenderer bubbleImage;
		public SpriteRenderer innerImage;
		public SpriteRenderer outlineImage;
		public TMPro.TextMeshPro timerText;

		public event Action OnClick;
		public event Action<bool> onVisibleChange;

		private bool _isVisible;
		private bool _pressed;
		private float _scale = 1f;
		private float _targetScale = 1f;
		private bool _timerMode;
		private DateTime _timerEnd;

		public bool isVisible
		{
			get { return _isVisible; }
		}

		public void ScaleIn()
		{
			SetVisible(true);
			if (_scale >= 1f)
				_scale = 0f;
			_targetScale = 1f;
			ApplyScale();
		}

		public void PopIn()
		{
			SetVisible(true);
			_scale = _targetScale = 1f;
			ApplyScale();
		}

		public void ScaleOut()
		{
			_targetScale = 0f;
			_pressed = false;
			if (!gameObject.activeInHierarchy)
			{
				_scale = 0f;
				SetVisible(false);
			}
		}

		public void UpdateInnerImage(string spriteName, bool useOutline = true)
		{
			if (innerImage != null)
				innerImage.sprite = Game.instance.assets.GetTexture(spriteName);
			if (outlineImage != null)
				outlineImage.enabled = useOutline;
		}

		public void UpdateInnerImageScale(Vector3 scale)
		{
			if (innerImage != null)
				innerImage.transform.localScale = scale;
		}

		public void SetColor(Color color)
		{
			if (bubbleImage != null)
				bubbleImage.color = color;
			if (innerImage != null)
				innerImage.color = color;
			if (outlineImage != null)
				outlineImage.color = color;
		}

		// Shows the time left until `end` instead of the icon (or the icon again when enable is false).
		public void SetTimerMode(bool enable, DateTime end)
		{
			_timerMode = enable;
			_timerEnd = end;
			if (innerImage != null)
				innerImage.gameObject.SetActive(!enable);
			if (timerText != null)
				timerText.gameObject.SetActive(enable);
			UpdateTimer();
		}

		public void OnMouseDown()
		{
			if (_isVisible)
				_pressed = true;
		}

		public void OnMouseUp()
		{
			bool click = _pressed && _isVisible;
			_pressed = false;
			if (click)
				Utils.Fire(OnClick);
		}

		public void OnMouseExit()
		{
			_pressed = false;
		}

		void Update()
		{
			if (_scale != _targetScale)
			{
				float step = Time.deltaTime / ScaleDuration;
				_scale = _targetScale > _scale ? Mathf.Min(_targetScale, _scale + step) : Mathf.Max(_targetScale, _scale - step);
				ApplyScale();
				if (_scale <= 0f && _targetScale <= 0f)
					SetVisible(false);
			}
			if (_timerMode)
				UpdateTimer();
		}

		private void UpdateTimer()
		{
			if (_timerMode && timerText != null)
				timerText.text = Utils.FormatTimeSpanShort(_timerEnd - DateTime.Now);
		}

		private void ApplyScale()
		{
			transform.localScale = new Vector3(_scale, _scale, 1f);
		}

		private void SetVisible(bool visible)
		{
			if (visible && !gameObject.activeSelf)
				gameObject.SetActive(true);
			if (_isVisible == visible)
				return;
			_isVisible = visible;
			if (onVisibleChange != null)
				onVisibleChange(visible);
		}
	}
}
