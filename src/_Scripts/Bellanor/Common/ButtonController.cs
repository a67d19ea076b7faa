using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	/// <summary>
	/// The game's button: drives the UnityEngine.UI.Button of its GameObject (added when missing) and its texts.
	/// A press of that Button runs OnClick, which fires onClick, the event the controls listen to.
	/// </summary>
	public class ButtonController : MonoBehaviour
	{
		public TextMeshProUGUI buttonText;
		public TextMeshProUGUI titleText;

		public Material textNormal;
		public Material textDisabled;

		/// <summary>
		/// Free value a filter or a tab keeps with its button.
		/// </summary>
		public string userData;

		[System.NonSerialized]
		Button.ButtonClickedEvent _onClick;
		[System.NonSerialized]
		Button _buttonCache;
		[System.NonSerialized]
		Animation _animationCache;

		public Button.ButtonClickedEvent onClick
		{
			get
			{
				if (_onClick == null)
				{
					_onClick = new Button.ButtonClickedEvent();
				}
				return _onClick;
			}
		}

		protected Button _button
		{
			get
			{
				if (ReferenceEquals(_buttonCache, null)) // a Button destroyed with its window is still driven, as in Unity
				{
					_buttonCache = GetComponent<Button>();
					if (_buttonCache == null)
					{
						_buttonCache = gameObject.AddComponent<Button>();
					}
					_buttonCache.onClick.RemoveListener(OnClick);
					_buttonCache.onClick.AddListener(OnClick);
				}
				return _buttonCache;
			}
		}

		protected Animation _animation
		{
			get
			{
				if (_animationCache == null)
				{
					_animationCache = GetComponent<Animation>();
				}
				return _animationCache;
			}
		}

		public Button button
		{
			get { return _button; }
		}

		public Image image
		{
			get
			{
				Button b = _button;
				if (b.image == null)
				{
					b.image = GetComponent<Image>();
				}
				return b.image;
			}
		}

		public bool interactable
		{
			get { return _button.interactable; }
			set
			{
				_button.interactable = value;

				Material m = value ? textNormal : textDisabled;
				if (m != null)
				{
					textMaterial = m;
					titleMaterial = m;
				}
			}
		}

		public string text
		{
			set
			{
				if (buttonText != null)
				{
					buttonText.text = value;
				}
			}
		}

		public string title
		{
			get { return titleText != null ? titleText.text : null; }
			set
			{
				if (titleText != null)
				{
					titleText.text = value;
				}
			}
		}

		public Material textMaterial
		{
			get { return buttonText != null ? buttonText.fontSharedMaterial : null; }
			set
			{
				if (buttonText != null && value != null)
				{
					buttonText.fontSharedMaterial = value;
				}
			}
		}

		public Material titleMaterial
		{
			set
			{
				if (titleText != null && value != null)
				{
					titleText.fontSharedMaterial = value;
				}
			}
		}

		public SpriteState spriteState
		{
			set { _button.spriteState = value; }
		}

		public Sprite sprite
		{
			get { return image != null ? image.sprite : null; }
			set
			{
				if (image != null)
				{
					image.sprite = value;
				}
			}
		}

		protected virtual void Awake()
		{
			// hooks the Button of this GameObject
			if (_button != null && textNormal == null && buttonText != null)
			{
				textNormal = buttonText.fontSharedMaterial;
			}
		}

		protected virtual void Start()
		{
		}

		protected virtual void OnDestroy()
		{
			if (_buttonCache != null)
			{
				_buttonCache.onClick.RemoveListener(OnClick);
			}
		}

		/// <summary>
		/// The Button was pressed.
		/// </summary>
		protected virtual void OnClick()
		{
			onClick.Invoke();
		}
	}
}
