/*
 * Shows a clickable bubble over a module while the module's bin holds resource that the user can
 * store, and hides it otherwise. Setting module looks up the resource and the bin matching the
 * module's Id, then subscribes QuantityOnChange to changes in both. Start reads module.Data, so
 * module must be set before Start runs. QuantityOnChange also runs on modifier changes and on
 * enable; it fades the bubble in or out, sets its transparency and plays a store effect when the
 * quantity drops. A click sends one StoreResource server command at a time.
 */
using UnityEngine;
using System;
using System.Linq;

namespace Bellanor
{
	public class ModuleResourceBubble : InputBehaviour 
	{
		bool _isVisible = false;
		ServerCommand _command;
		Resource _resource;
		
		public System.Action onStoreResource;

		/// <summary>
		/// The setter switches the collider and the first child together, so a hidden bubble cannot
		/// be clicked; it needs _collider from Start.
		/// </summary>
		public bool isVisible 
		{ 
			get
			{
				return _isVisible;
			}
			internal set
			{
				_collider.enabled = value;
				transform.GetChild(0).gameObject.SetActive(value);
				_isVisible = value;
			}
		}

		private bool isClickable
		{
			get
			{
				return _bubbleSprite.enabled;
			}
		}

		private Animation _animation;
		private Bin _bin;

		private string _fadeInAnim = "BubbleResourceIn";
		private string _idleAnim = "BubbleResourceIdle";
		private string _fadeOutAnim = "BubbleResourceOut";
		private const float _transparancy = 0.35f;

		private BoxCollider2D _collider;
		private SpriteRenderer _bubbleSprite;
		private Module _module;
		private SpriteRenderer _resourceImage;

		/// <summary>
		/// Bin quantity seen at the last check; a lower new value counts as stored and drives the
		/// store effect.
		/// </summary>
		long _lastQuantity;

		public Module module
		{
			get
			{
				return _module;
			}
			set
			{
				// Unsubscribes from the previous bin and resource first, so they stop calling back
				// into this bubble.
				if (_module != null)
				{
					if (_bin != null)
					{
						_bin.Quantity.onChange -= QuantityOnChange;
					}

					if (_resource != null)
					{
						_resource.Stored.onChange -= QuantityOnChange;
					}
					
				}

				_module = value;				

				if (_module != null)
				{
					// The resource is looked up only while _resource is null, so later assignments
					// keep the first one found.
					if (_resource == null)
					{
						_resource = Game.instance.user.FindResourceByUid(module.Data.resource);
					}

					// Finds the bin by module Id; an empty Id or a missing resource leaves no bin
					// and no subscriptions.
					_bin = module.Id != string.Empty && _resource != null ? _resource.Bins.SingleOrDefault(x => x.Id == module.Id) : null;

					if (_bin != null)
					{
						//update when stored increase and (redundant) when bin quantity increases
						_bin.Quantity.onChange += QuantityOnChange;
						_resource.Stored.onChange += QuantityOnChange;
					}
				}
			}
		}

		protected override void Start()
		{			
			base.Start();
			_resourceImage = transform.GetChild(0).GetComponent<SpriteRenderer>();			
			_resourceImage.sprite = Game.instance.assets.GetTexture(module.Data.resource);
			_resourceImage.transform.localScale = new Vector3(1, 1, 1);
			_animation = GetComponent<Animation>();
			_command = new ServerCommand();
			_collider = GetComponent<BoxCollider2D>();
			// Starts at zero scale and hidden until InitBin or a quantity change shows it.
			transform.localScale = new Vector3(0, 0, 1);
			isVisible = false;			
			Game.instance.user.Modifier.onChange += OnModifierChange;
			_bubbleSprite = GetComponent<SpriteRenderer>();

			InitBin();
		}

		public void InitBin ()
		{
			if (_resource == null || _bin == null)
			{
				return;
			}

			if (_bin.Quantity > 0 && _resource.CanStore())
			{
				FadeIn();

				if (_bin.Quantity != module.Data.capacity)
				{
					_bubbleSprite.color = new Color(_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, _transparancy);
					_resourceImage.color = new Color(_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, _transparancy);
				}
			}

			// Seeds the baseline so that later drops are measured from the value at startup.
			_lastQuantity = _bin.Quantity.value;
		}

		void OnDestroy()
		{
			module = null;
			Game.instance.user.Modifier.onChange -= OnModifierChange;
		}

		void OnEnable()
		{
			if (_resource != null)
			{
				// Catches up on changes missed while disabled, because QuantityOnChange returns
				// early when the object is inactive.
				QuantityOnChange(null, null);
			}
		}

		public void FadeIn()
		{
			if(!Game.instance.user.CanCollectResources())
			{
				return;
			}

			transform.GetChild(0).gameObject.SetActive(true);

			// Coroutines cannot start on an inactive object; the fade-in is followed by the idle
			// loop.
			if (gameObject.activeInHierarchy)
			{
				StartCoroutine(AnimationUtils.PlayWithOptions(_animation, _fadeInAnim, delegate { _animation.Play(_idleAnim, PlayMode.StopAll); }));
			}

			isVisible = true;
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			QuantityOnChange(null, null);
		}

		private void QuantityOnChange(object sender, CallbackArg e)
		{
			// we will also receive callbacks for 0 additions

			if (!gameObject.activeInHierarchy || _bin == null)
			{
				return;
			}

			if (_bin.Quantity > 0 && _resource.CanStore())
			{
				if (!isVisible)
				{					
					FadeIn();
				}
				else
				{
					_animation.Play(_idleAnim, PlayMode.StopAll);
				}				 

				// A partly filled bin shows at 0.35 alpha and a full one at full alpha. For
				// example, with capacity 100, a quantity of 40 gives 0.35 and a quantity of 100
				// gives 1.
				if (_bin.Quantity != module.Data.capacity)
				{
					_bubbleSprite.color = new Color(_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, _transparancy);
					_resourceImage.color = new Color(_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, _transparancy);
				}
				else
				{
					_bubbleSprite.color = new Color(_bubbleSprite.color.r, _bubbleSprite.color.g, _bubbleSprite.color.b, 1);
					_resourceImage.color = new Color(_resourceImage.color.r, _resourceImage.color.g, _resourceImage.color.b, 1);
				}
			}
			else
			{
				if (isVisible)
				{
					if (_bin.Quantity == 0 || !_resource.CanStore())
					{
						FadeOut();
					}
				}
			}

			// For example, if the last quantity was 40 and the bin is now 0, the effect is played
			// for 40 units.
			if (_lastQuantity > _bin.Quantity)
			{
				Game.instance.fxManager.StoreResource(_resource, transform.GetChild(0), _lastQuantity - _bin.Quantity);
			}

			_lastQuantity = _bin.Quantity.value;
		}

		protected override void OnInputMouseUpAsButton()
		{
			if (_resource.CanStore())
			{
				StoreResource();
			}
		}

		public void StoreResource()
		{
			if(!Game.instance.user.CanCollectResources())
			{
				return;
			}

			if (!isClickable)
			{
				GameModule.UnselectCurrent(true);
				return;
			}

			// While an earlier command is still pending, clicks send nothing, so duplicate store
			// requests are avoided.
			if (!_command.isInCall)
			{
				_command.Send("command", "StoreResource", "resource", _resource.Uid, "moduleId", module.Id, "amount", _bin.Quantity.value);
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect, _resource.Uid, eSoundId.eSFX_GenericItemSelect, 1f, 1f);

				if (onStoreResource != null)
				{
					Utils.Fire(onStoreResource);
				}
			}
		}

		public void FadeOut()
		{
			isVisible = false;
			_animation.Play(_fadeOutAnim, PlayMode.StopAll);			
			// Only the visibility flag is cleared here; the fade-out animation handles the visual
			// exit.
			Debug.Assert(transform.childCount > 0, "Resource Bubble broken"); // one of the callers to store all the stuff might have destroyed the module's transform hierachy if this assert appears

			if (_bubbleSprite != null)
			{
				_bubbleSprite.enabled = true;
			}
		}
	}
}
