/*
 * Runs the full-screen level-up popup. It shows the level before the change, the gem reward from
 * the fame level data, and up to three decoration cards that unlock at the new level. Exiting is
 * blocked until the animator reaches its finished state, which Update polls for; OnExit then runs
 * the callback and removes the window. OnDestroy plays the gem effect, unlocks and shows the HUD,
 * and fires whatever callback is still set.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
	public class PlayerLevelUpPopupControl : Control
	{
		public TextMeshProUGUI		levelUp;
		public TextMeshProUGUI		playerLevel;
		public TextMeshProUGUI		reward1;
		public TextMeshProUGUI		reward2;
		public ButtonController 	OkButton;
		public ButtonController 	exitPanel;
		public Animator				animator;
		public ImageLoader			decoration1;
		public ImageLoader			decoration2;
		public ImageLoader			decoration3;
		public RectTransform		decorationPanel;
		public RectTransform		decoPanel1;
		public RectTransform		decoPanel2;
		public RectTransform		decoPanel3;
		public Image				gemImage;
		public TextMeshProUGUI		gemsAmountText;

		/// <summary>
		/// Holds a reference to each pending prefab-load helper for the life of the popup.
		/// </summary>
		private List<LoadDecoHelper> _decoLoaders = new List<LoadDecoHelper>();
		bool						_canExit;
		FameLevelData				_fData;

		public Action callback
		{
			get;
			set;
		}

		protected override void Start()
		{
			base.Start();

		    // The gem amount comes from the fame level of the current level. The level shown stays
		    // one lower until levelUpText writes the new one.
		    _fData = Game.instance.data.GetFameLevel(Game.instance.user.Level);
            Game.instance.playerHud.isGemsLocked = true;

            levelUp.text		= Game.instance.text.GetText("level_up", true, true, true);
			playerLevel.text	= (Game.instance.user.Level - 1).ToString();
			reward1.text		= Game.instance.text.GetText("level_up_reward_decoration", isUpper: true);
			reward2.text		= string.Format(Game.instance.text.GetText("level_up_reward_gems", isUpper: true),
			                            _fData.gems);
			gemsAmountText.text = String.Format("x{0}", _fData.gems);

			// Get the decoration cards to show
			List<ModuleData> templates	= new List<ModuleData>();
			foreach(var keyPair in Game.instance.data.Modules)
			{
				// Only the first ModuleData of each Modules entry is a candidate.
				templates.Add(keyPair.Value[0]);
			}
			
			long lvl = Game.instance.user.Level;

			// This keeps modules that unlock exactly at the current level, have the Appeal
			// speciality, and have a positive maximum and energy capacity.
			templates = templates.Where(x => lvl == x.levelRequirement && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal 
												&& x.maximum > 0 && x.energyCapacity > 0).ToList();
			
			// The list is sorted most expensive first. With five matches only the three costliest
			// are shown; with none, the decoration reward text and panel are hidden.
			templates.Sort((x,y) => y.cost.CompareTo(x.cost));
			
			ModuleData data1 = null;
			ModuleData data2 = null;
			ModuleData data3 = null;
			
			if (templates.Count>0)
			{
				data1 = templates[0];
			}
			if (templates.Count>1)
			{
				data2 = templates[1];
			}
			if (templates.Count>2)
			{
				data3 = templates[2];
			}
			
			decoPanel1.gameObject.SetActive(data1 != null);
			decoPanel2.gameObject.SetActive(data2 != null);
			decoPanel3.gameObject.SetActive(data3 != null);

			reward1.gameObject.SetActive(data1 != null);
			decorationPanel.gameObject.SetActive(data1 != null);
			
			if (data1 != null)
			{
				LoadDeco(data1,decoration1);
			}
			
			if (data2 != null)
			{
				LoadDeco(data2,decoration2);
			}
            
			if (data3 != null)
			{
				LoadDeco(data3,decoration3);
			}
            
			OkButton.text = Game.instance.text.GetText("ok", isUpper: true);
			OkButton.onClick.AddListener(OnExit);
			exitPanel.onClick.AddListener(OnExit);
			
			// The HUD stays hidden while the popup is up, and OnDestroy shows it again.
			Game.instance.playerHud.ShowUI(false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The gem effect starts at the gem icon, using the fullscreen stack camera for the
            // position.
            Game.instance.fxManager.GemsFxToGemsTarget(_fData.gems, gemImage.transform.position, WindowManager.instance.stacksManager.fullscreenStack.baseCanvas.worldCamera);
            Game.instance.playerHud.isGemsLocked = false;
            OkButton.onClick.RemoveListener(OnExit);
            
            Utils.Fire(callback);

		    Game.instance.playerHud.ShowUI(true, false);
        }


        void Update()
		{
			// Update polls animator layer 0 each frame until the state named AnimFinished is
			// current, and stops checking after that.
			if (!_canExit)
			{
				if (animator.GetCurrentAnimatorStateInfo(0).IsName("AnimFinished"))
				{
					PrepareToExit();
				}
			}

		}
		
		void OnExit()
		{
			// Clicks before the animation finishes are ignored.
			if (_canExit)
			{
				Utils.Fire(callback);
				// The callback is cleared so that the Utils.Fire in OnDestroy does not run it a
				// second time.
				callback = null;
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
		}
    
    
		void PrepareToExit()
		{
			_canExit = true;
			// Once exit is allowed, the Ok button replaces the full-panel click.
			OkButton.gameObject.SetActive(true);
			exitPanel.gameObject.SetActive(false);
		}

		public void levelUpText()
		{
			// This replaces the previous level written in Start with the current level.
			playerLevel.text	= (Game.instance.user.Level).ToString();
		}

		private void LoadDeco(ModuleData mData, ImageLoader image)
		{
			var decoToLoad						= Module.GetAssetName( mData.family, mData.level ) + "Card";
			
			// If a card prefab named after the module plus "Card" exists, the image loads
			// "invisible" and the prefab is instantiated under it. Otherwise the image loads the
			// module art directly.
			var previewDecoRenderInResources	= LoadingManager.instance.AssetExist(decoToLoad, typeof(GameObject));
			
			if ( previewDecoRenderInResources )
			{
				// Load preview from predefined preview settings
				image.LoadAsync("invisible");
				_decoLoaders.Add(new LoadDecoHelper(decoToLoad, image.transform));
			}
			else
			{
				image.LoadAsync(Module.GetAssetName( mData.family, mData.level ));
			}
		}

		private class LoadDecoHelper
		{
			private LoadingReference _decoPrefabRef;
			
			private Transform _parent;
			public LoadDecoHelper(string decoToLoad, Transform parent)
			{
				_parent	= parent;
				_decoPrefabRef = new LoadingReference
				{
					OnAsyncResult = OnDecoLoaded
				};
				_decoPrefabRef.LoadAsync(decoToLoad, typeof(GameObject));
			}

			private void OnDecoLoaded(LoadResult res)
			{
				// The handler removes itself on the first result, so it runs once. A failed load
				// leaves nothing under the image.
				_decoPrefabRef.OnAsyncResult -= OnDecoLoaded;
				if (res == LoadResult.Success)
				{
					var go		= _decoPrefabRef.Instanciate<GameObject>();
					var loader	= go.GetComponentInChildren<SpriteRendererLoader>();
					loader.LoadAsync();
					go.transform.SetParent(_parent, false);
					// The card is placed under the image at a fixed local offset. Its sprite
					// renderer, if one is on the root, gets a fixed sorting order.
					go.transform.localPosition = new Vector3(0, -140, 0);
                    
					SpriteRenderer spr = go.GetComponent<SpriteRenderer>();
					if (spr != null)
						spr.sortingOrder = 51;
				}
			}
		}

	}
}
