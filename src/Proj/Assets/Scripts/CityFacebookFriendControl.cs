/*
 * Displays one Facebook friend as a selectable list row, reading an Info record through the
 * inherited data property. OnUpdateUI loads the profile picture once per newly assigned Info and
 * puts the name in one of two labels. It also shows the checkmark from the Info's selection flag
 * and shades the row by its index. Start hooks OnUpdateUI to the Info's forceUpdate callback, so
 * data must already hold an Info by then; the list owner can change isSelected and fire
 * forceUpdate to redraw the row.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using Opencoding.Console;

namespace Bellanor {
	public class CityFacebookFriendControl : SelectableObjectControl {
		/// <summary>
		/// Per-row model shared by the list owner and this row; changes made by either side are
		/// seen by the other through the same object.
		/// </summary>
		public class Info {
			public int						index;
			public FacebookFriendData 		friendData;
			public bool 					isSelected;

			public Texture					profilePicture;

			/// <summary>
			/// Start attaches OnUpdateUI here and OnDestroy detaches it, so invoking it redraws the
			/// row.
			/// </summary>
			public Action forceUpdate;

			public Info(FacebookFriendData fData, int index) {
				this.friendData 	= fData;
				this.index 			= index;
			}
		}

		public RawImage profilePicture;
		public TMPro.TextMeshProUGUI profileName;
		public UnityEngine.UI.Text asianFallbackName;
		public UnityEngine.UI.Image checkmark;
		public UnityEngine.UI.Image background;
		public UnityEngine.UI.Image checkmarkBackground;
		public Material lightMat;
		public Material darkMat;
		public ButtonController selectionButton;

		private bool _isLoaded;
		private WebAssetLoader _waLoader = new WebAssetLoader();

		public override object data 
		{ 
			get {
				return base.data; 
			}
			set {
				// Only assigning a different object clears _isLoaded; reassigning the same Info
				// keeps the picture already loaded.
				if(data != value) {
					_isLoaded = false;
				}

				base.data = value; 
			}
		}

		private FacebookFriendData friendData {
			get {
				// These accessors tolerate a null data: they return null, 0 or false, and the
				// setter ignores writes.
				if(data == null) {
					return null;
				}

				return ((Info)data).friendData;
			}
		}

		private int index {
			get {
				if(data == null) {
					return 0;
				}

				return ((Info)data).index;
			}
		}

		private bool isSelected {
			get {
				if(data == null) 
					return false;

				return ((Info)data).isSelected;
			}
			set {
				if(data == null) 
					return;

				((Info)data).isSelected = value;
			}
		}
		protected override void Start ()
		{
			base.Start ();
			selectionButton.onClick.AddListener(OnSelection);
			((Info)data).forceUpdate += OnUpdateUI;
		}

		protected override void OnDestroy() {
			base.OnDestroy ();
			selectionButton.onClick.RemoveListener(OnSelection);
			((Info)data).forceUpdate -= OnUpdateUI;
		}

		protected override void OnUpdateUI ()
		{
			if(friendData != null) {
				// Load their profile picture
				if(!_isLoaded) {
					// Set before the request starts, so further OnUpdateUI calls while it is
					// pending do not start another load.
					_isLoaded = true;
					_waLoader.Load(friendData.pictureUrl, www => {
						// Any exception while assigning the texture is caught and dropped, leaving
						// the previous texture in place.
						try {
							profilePicture.texture = www.texture;
						} catch(Exception) {
						}
					});
				}

				// Only one label ever holds text: Asian names go to the fallback Text with the
				// game's Asian font and the TextMeshPro label is cleared, otherwise the reverse.
				if(Game.instance.IsAsianLanguage(friendData.name)) {
					profileName.text = string.Empty;
					asianFallbackName.font = Game.instance.asianFont;
					asianFallbackName.text = friendData.name;
				} else {
					profileName.text = friendData.name;
					asianFallbackName.text = string.Empty;
				}

				checkmark.gameObject.SetActive(isSelected);

				// Even indices use the light material and odd ones the dark, so rows 0, 1, 2 shade
				// light, dark, light.
				bool isLightMat = index % 2 == 0;
				background.material = isLightMat ? lightMat : darkMat;
				checkmarkBackground.material = isLightMat ? lightMat : darkMat;
			}
		}

		private void OnSelection() {
			// Flips the flag in the shared Info first, then sets the inherited selected property
			// to true on every click.
			isSelected = !isSelected;
			selected = true;
		}
	}
}
