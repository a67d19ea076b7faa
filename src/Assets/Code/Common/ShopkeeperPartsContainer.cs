/*
 * Dresses a Spine-animated shopkeeper. Start loads the color palettes once into static
 * dictionaries and finds one Attachment child per part type. It then clones each assigned material
 * and registers the clone as a custom material override, so recoloring changes only this instance.
 * UpdateShopkeeperParts reads the assigned Shopkeeper, or the current shop user's when none is
 * assigned, equips each part by customization uid, applies the five colors, and hides face, tattoo
 * and hair under a full-head hat. SetColor spreads an alpha over every clone and attachment. With
 * no assigned shopkeeper, the component subscribes to change callbacks on Game.instance.user's
 * shopkeeper and unsubscribes in OnDestroy.
 */
using UnityEngine;
using System.Collections.Generic;
using Spine.Unity;

namespace Bellanor
{
	public class ShopkeeperPartsContainer : MonoBehaviour
	{
		public enum PartTypes
		{
			Hair,
			Face,
			Tattoo,
			Hat,
			Cape,
			Wings,
            leftArm,
			/// <summary>
			/// Invalid has no entry in partTypeToName, so FindPart returns it when no family string
			/// matches.
			/// </summary>
			Invalid
		}
		
		public enum PartColor
		{
			Skin,
			Hair,
			Shirt,
			Pants,
			Eyes,
			Invalid
		}

		/// <summary>
		/// Holds a palette material's shader and color, plus the material itself, which skin
		/// recoloring copies properties from. The constructor reads mat.shader, so a null material
		/// throws.
		/// </summary>
		public struct CustomMaterialInfo
		{
			public Material material;
			public Shader shader;
			public Color color;

			public CustomMaterialInfo(Material mat)
			{
				material = mat;
				shader = mat.shader;
				color = mat.color;
			}
		}

		/// <summary>
		/// Static and shared by every instance. InitColors fills it with the same dictionaries as
		/// the private static palette fields, keyed by palette child object name.
		/// </summary>
		public static Dictionary<PartColor, Dictionary<string, CustomMaterialInfo>> PartsColors = new Dictionary<PartColor, Dictionary<string, CustomMaterialInfo>>();

		/// <summary>
		/// Each value is both the child transform name Start looks up and the family string
		/// FindPart matches. For example, family "hat" maps to PartTypes.Hat and to the child named
		/// "hat".
		/// </summary>
		public  static Dictionary<PartTypes, string> partTypeToName = new Dictionary<PartTypes, string>()
		{
			{PartTypes.Hair, "hair"},
			{PartTypes.Face, "face"},
			{PartTypes.Tattoo, "tattoo"},
			{PartTypes.Hat, "hat"},
			{PartTypes.Cape, "cape"},
			{PartTypes.Wings, "wings"},
            {PartTypes.leftArm, "leftArm"},
		};

		/// <summary>
		/// Passed to Attachment.ChangePart only when a part is equipped; clearing a part always
		/// passes false.
		/// </summary>
		public bool isBack = false;
		public Material skinMaterial;
		public Material hairMaterial;
		public Material shirtMaterial;
        public Material eyesMaterial;
        public Material pantsMaterial;

		/// <summary>
		/// Per-instance copies registered as overrides for the assigned materials, so color and
		/// shader changes do not reach the shared originals.
		/// </summary>
		private Material _skinMaterialClone;
		private Material _hairMaterialClone;
		private Material _shirtMaterialClone;
		private Material _pantsMaterialClone;
        private Material _eyesMaterialClone;

		/// <summary>
		/// Palette keys used when the shopkeeper's color is null. Each must exist as a child name
		/// in its palette prefab, or the dictionary lookup throws KeyNotFoundException.
		/// </summary>
		private string _defaultSkin = "color_skin_white";
		private string _defaultHair = "color_hair_orange";
		private string _defaultShirt = "color_shirt_green";
		private string _defaultPants = "color_pants_white";
        private string _defaultEyes = "color_eyes_black";

		/// <summary>
		/// Last color given to SetColor; Start reapplies it after the parts and colors are set.
		/// </summary>
		private Color _color = Color.white;
		private int _sortingScale = 1;

		/// <summary>
		/// Null until the first InitColors. A non-null skin dictionary alone marks all five as
		/// loaded.
		/// </summary>
		private static Dictionary<string, CustomMaterialInfo> _skinColors;
        private static Dictionary<string, CustomMaterialInfo> _hairColors;
        private static Dictionary<string, CustomMaterialInfo> _shirtColors;
        private static Dictionary<string, CustomMaterialInfo> _pantsColors;
        private static Dictionary<string, CustomMaterialInfo> _eyesColors;

		/// <summary>
		/// Start resets this to false and UpdateShopkeeperParts sets it to true at its end. It
		/// stays false if that method returns early because there is no user.
		/// </summary>
		private bool _isInit;
		public bool isInit { get { return _isInit; } set { _isInit = value; } }

		private Dictionary<PartTypes, Attachment> _attachments = new Dictionary<PartTypes, Attachment>();

		public Shopkeeper shopKeeper;
		/// <summary>
		/// The two branches differ on unexpected values. Without an assigned shopkeeper, only
		/// gender "f" counts as female. With one, anything but "m" does, so a null gender gives
		/// false in the first case and true in the second.
		/// </summary>
		public bool isFemale { get { return shopKeeper == null ? Game.instance.currentShopUser.Shopkeeper.gender == "f" : shopKeeper.gender != "m"; } }

		private SkeletonAnimation _skeleton;
        private Spine.Unity.Modules.SkeletonRendererCustomMaterials skmat;

        /// <summary>
        /// Remembers that a full-head hat hid the hair, so SetColor keeps hair alpha at 0 instead
        /// of applying the new alpha.
        /// </summary>
        private bool _headVisible = true;
		
		/// <summary>
		/// Order matters here. Attachments must be found and material clones made before
		/// UpdateShopkeeperParts, because the color methods return early while a clone is null.
		/// SetColor runs last so the stored alpha lands on the freshly colored clones.
		/// </summary>
		private void Start()
		{
			isInit = false;

			InitColors();

			foreach (KeyValuePair<PartTypes, string> t in partTypeToName)
			{
				// If no child has this name, trans is null and GetComponent throws before the
				// Assert runs.
				Transform trans = transform.Find(t.Value);
				_attachments[t.Key] = trans.GetComponent<Attachment>();
				Debug.Assert(_attachments[t.Key] != null);
			}

			// Only an unassigned container follows the logged-in user's shopkeeper. OnDestroy
			// tests the same condition before removing the handler.
			if (shopKeeper == null && Game.instance.user != null)
			{
				Game.instance.user.Shopkeeper.callbackContext.onChanges += OnShopkeeper;
			}

			// Must be present whenever any material field is set, since each override call below
			// goes through it.
			skmat = GetComponent<Spine.Unity.Modules.SkeletonRendererCustomMaterials>();

			if (skinMaterial)
            {
				_skinMaterialClone = Instantiate(skinMaterial);
				skmat.SetCustomMaterialOverride(skinMaterial, _skinMaterialClone);
			}

			if (hairMaterial)
            {
				_hairMaterialClone = Instantiate(hairMaterial);
				skmat.SetCustomMaterialOverride(hairMaterial, _hairMaterialClone);
			}

            if (pantsMaterial)
            {
				_pantsMaterialClone = Instantiate(pantsMaterial);
				skmat.SetCustomMaterialOverride(pantsMaterial, _pantsMaterialClone);
			}
			if (eyesMaterial)
            {
				_eyesMaterialClone = Instantiate(eyesMaterial);
				skmat.SetCustomMaterialOverride(eyesMaterial, _eyesMaterialClone);
			}
			if (shirtMaterial)
            {
				_shirtMaterialClone = Instantiate(shirtMaterial);
				skmat.SetCustomMaterialOverride(shirtMaterial, _shirtMaterialClone);
			}

			UpdateShopkeeperParts();
			SetColor(_color);
		}

		private void OnDestroy()
		{

			if (shopKeeper == null && Game.instance.user != null)
			{
				Game.instance.user.Shopkeeper.callbackContext.onChanges -= OnShopkeeper;
			}
			
		}

		private void OnShopkeeper(object sender, CallbackArgs e)
		{
			UpdateShopkeeperParts ();
		}

		/// <summary>
		/// Also fetches the SkeletonAnimation lazily, which ResetAllAnims and ShowOnlyPart depend
		/// on. Without a user the method returns before touching parts, and the clones keep their
		/// source colors.
		/// </summary>
		public void UpdateShopkeeperParts()
		{
			if (_skeleton == null)
            {
				_skeleton = GetComponent<SkeletonAnimation>();
			}

            if (Game.instance.user == null) return; // check for spawning partsContainer without user
			
			// An explicitly assigned shopkeeper takes priority over the current shop user's.
			Shopkeeper tempShopkeeper = shopKeeper == null ? Game.instance.currentShopUser.Shopkeeper : shopKeeper;

			foreach (PartTypes type in partTypeToName.Keys)
			{
				// A null uid, or one absent from shopkeeperCustomizationsData, clears that slot
				// instead of failing.
				string uid = tempShopkeeper.GetCustomization(type);
                if (uid != null && Game.instance.data.shopkeeperCustomizationsData.ContainsKey(uid))
                {
                    ShopkeeperCustomizationData cData = uid == null ? null : Game.instance.data.shopkeeperCustomizationsData[uid];
                    ChangePart(_attachments[type], cData);
                }
                else
                {
                    ChangePart(_attachments[type], null);
                }
			}
			
			// A null color name falls back to the default key. An unknown name throws
			// KeyNotFoundException from the palette lookup.
			ChangeSkinColor(tempShopkeeper.color_skin);
			ChangeHairColor(tempShopkeeper.color_hair);
			ChangeShirtColor(tempShopkeeper.color_shirt);
			ChangePantsColor(tempShopkeeper.color_pants);
			ChangeEyesColor(tempShopkeeper.color_eyes);

			// This runs after the color calls because those assign the palette color including its
			// alpha. UpdateVisibleHead then sets hair alpha for the hat. A null or unknown hat uid
			// shows the head.
			ShopkeeperCustomizationData hatCustomizationData = tempShopkeeper.hat == null || !Game.instance.data.shopkeeperCustomizationsData.ContainsKey(tempShopkeeper.hat) ? null : Game.instance.data.shopkeeperCustomizationsData [tempShopkeeper.hat];
            if (hatCustomizationData == null) {
                UpdateVisibleHead(true);
            } else {
                UpdateVisibleHead(!hatCustomizationData.fullHead);
            }

            isInit = true;
		}

        /// <summary>
        /// Sets hair alpha straight to 1 or 0 rather than to _color's alpha, and toggles the face
        /// and tattoo child objects along with it.
        /// </summary>
        private void UpdateVisibleHead(bool visible) {
            if (_hairMaterialClone)
            {
                _hairMaterialClone.SetColor("_Color", new Color(_hairMaterialClone.color.r, _hairMaterialClone.color.g, _hairMaterialClone.color.b, visible ? 1 : 0));
            }
            _headVisible = visible;
            _attachments[PartTypes.Face].gameObject.SetActive(visible);
            _attachments[PartTypes.Tattoo].gameObject.SetActive(visible);
        }

        /// <summary>
        /// With data, the slot gets the part uid, gender, facing and sorting scale. Null clears it
        /// with fixed arguments false, false and 1.
        /// </summary>
        private void ChangePart(Attachment attachment, ShopkeeperCustomizationData cData)
		{
			if (cData != null)
				attachment.ChangePart(cData.uid, isFemale, isBack, _sortingScale);
			else
				attachment.ChangePart(null, false, false, 1);
		}
		
		/// <summary>
		/// Needs _skeleton, which is set by UpdateShopkeeperParts. It resets each attachment, then
		/// restarts the current animation on track 0, looping, from time 0.
		/// </summary>
		public void ResetAllAnims()
		{
			foreach (Attachment attachment in _attachments.Values)
			{
				attachment.ResetAnim();
			}

			var animState = _skeleton.state;
			string animName = _skeleton.AnimationName;

			var trackEntry = animState.SetAnimation(0, animName, true);
			trackEntry.time = 0;
		}

		/// <summary>
		/// Linear scan comparing cData.family with partTypeToName values; the first match wins. An
		/// unmatched family returns Invalid, and a null cData throws.
		/// </summary>
		private PartTypes FindPart(ShopkeeperCustomizationData cData)
		{
			PartTypes type = PartTypes.Invalid;
			
			foreach (KeyValuePair<PartTypes, string> t in partTypeToName)
			{
				if (t.Value == cData.family)
				{
					type = t.Key;
					break;
				}
			}

			return type;
		}
		
		/// <summary>
		/// Unknown families are ignored. Removing a hat always restores the head, whatever the
		/// hat's fullHead flag was.
		/// </summary>
		public void UnEquipPart(ShopkeeperCustomizationData cData)
		{
			PartTypes type = FindPart(cData);

			if (type == PartTypes.Invalid)
			{
				return;
			}

            ChangePart(_attachments[type], null);

            if (type == PartTypes.Hat) {
                UpdateVisibleHead(true);
            }
		}
		
		/// <summary>
		/// Equips a part by its family. A hat with fullHead hides face, tattoo and hair, and any
		/// other hat shows them.
		/// </summary>
		public void ChangePart(ShopkeeperCustomizationData cData)
		{
			PartTypes type = FindPart(cData);

			if (type == PartTypes.Invalid)
			{
				return;
			}

			Attachment attachment = _attachments[type];
            ChangePart(attachment, cData);
            if (type == PartTypes.Hat) {
                UpdateVisibleHead(!cData.fullHead);
            }
		}

        /// <summary>
        /// Clears the attachment of every skeleton slot whose bone name differs from the part's
        /// name, then switches the animation to "idle".
        /// </summary>
        private void ShowOnlyPart(PartTypes partToShow) {
            foreach(Spine.Slot currentSlot in _skeleton.skeleton.Slots) {
                string boneName = currentSlot.Data.BoneData.name;
                if (boneName != partTypeToName[partToShow]) {
                    currentSlot.attachment = null;
                }
            }
            _skeleton.AnimationName = "idle";
        }

		/// <summary>
		/// Deactivates every attachment whose GameObject name equals the part's mapped name.
		/// </summary>
		private void HideAttachment(PartTypes typeToHide)
		{
			foreach (Attachment part in _attachments.Values)
			{
				if (part.gameObject.name == partTypeToName[typeToHide])
					part.gameObject.SetActive(false);
			}
			
		}

		/// <summary>
		/// PartColor.Invalid matches no case and changes nothing.
		/// </summary>
		public void ChangeColor(PartColor color, string colorName)
		{
			switch (color)
			{
				case PartColor.Skin:
					ChangeSkinColor(colorName);
					break;
				case PartColor.Hair:
					ChangeHairColor(colorName);
					break;
				case PartColor.Shirt:
					ChangeShirtColor(colorName);
					break;
				case PartColor.Eyes:
					ChangeEyesColor(colorName);
					break;
				case PartColor.Pants:
					ChangePantsColor(colorName);
					break;
			}
		}

		/// <summary>
		/// Only skin copies all properties from the palette material. The main texture is saved
		/// first and restored afterward because CopyPropertiesFromMaterial overwrites it with the
		/// palette's.
		/// </summary>
		private void ChangeSkinColor(string colorName)
		{
			if (!_skinMaterialClone)
				return;
			string skinColor = colorName == null ? _defaultSkin : colorName;
            var texture = _skinMaterialClone.mainTexture;
            _skinMaterialClone.shader = _skinColors[skinColor].shader;
			_skinMaterialClone.color = _skinColors[skinColor].color; 
            _skinMaterialClone.CopyPropertiesFromMaterial(_skinColors[skinColor].material);
            _skinMaterialClone.mainTexture = texture;
		}

		/// <summary>
		/// Replaces shader and full color, alpha included, so a hidden head reappears until
		/// UpdateVisibleHead or SetColor runs again.
		/// </summary>
		private void ChangeHairColor(string colorName)
        {
			if (!_hairMaterialClone)
				return;

			string hairColor = colorName == null ? _defaultHair : colorName;
            
            _hairMaterialClone.shader = _hairColors[hairColor].shader;
            _hairMaterialClone.color = _hairColors[hairColor].color;
		}

        private void ChangeShirtColor(string colorName) {
			if (!_shirtMaterialClone)
				return;

			string shirtColor = colorName == null ? _defaultShirt : colorName;

            _shirtMaterialClone.shader = _shirtColors[shirtColor].shader;
            _shirtMaterialClone.color = _shirtColors[shirtColor].color;
        }
        private void ChangeEyesColor(string colorName)
        {
			if (!_eyesMaterialClone)
				return;

			string eyesColor = colorName == null ? _defaultEyes : colorName;

			_eyesMaterialClone.shader = _eyesColors[eyesColor].shader;
            _eyesMaterialClone.color = _eyesColors[eyesColor].color;
        }

        private void ChangePantsColor(string colorName) {
			if (!_pantsMaterialClone)
				return;

			string pantsColor = colorName == null ? _defaultPants : colorName;

            _pantsMaterialClone.shader = _pantsColors[pantsColor].shader;
            _pantsMaterialClone.color = _pantsColors[pantsColor].color;
        }

		/// <summary>
		/// Runs its body once per process because the caches are static. Each palette prefab is
		/// cloned, every child's renderer material is recorded under the child's name, and the
		/// clone is then destroyed.
		/// </summary>
		private void InitColors()
		{
			if (_skinColors != null)
				return;
			
			_skinColors = new Dictionary<string, CustomMaterialInfo>();
			GameObject skinColors = Game.instance.assets.CloneGameObject("ShopkeeperSkinColors");
			foreach (Transform t in skinColors.transform)
			{
				_skinColors[t.name] = new CustomMaterialInfo(t.GetComponent<Renderer>().material);
			}
			PartsColors[PartColor.Skin] = _skinColors;
			Game.instance.DestroyObject(skinColors);
			
			_hairColors = new Dictionary<string, CustomMaterialInfo>();
			GameObject hairColors = Game.instance.assets.CloneGameObject("ShopkeeperHairColors");
			foreach (Transform t in hairColors.transform)
			{
				_hairColors[t.name] = new CustomMaterialInfo(t.GetComponent<Renderer>().material);
			}
			PartsColors[PartColor.Hair] = _hairColors;
			Game.instance.DestroyObject(hairColors);
			
			_shirtColors = new Dictionary<string, CustomMaterialInfo>();
			GameObject shirtColors = Game.instance.assets.CloneGameObject("ShopkeeperShirtColors");
			foreach (Transform t in shirtColors.transform)
			{
				_shirtColors[t.name] = new CustomMaterialInfo(t.GetComponent<Renderer>().material);
			}
			PartsColors[PartColor.Shirt] = _shirtColors;
			Game.instance.DestroyObject(shirtColors);
			
			_pantsColors = new Dictionary<string, CustomMaterialInfo>();
			GameObject pantsColors = Game.instance.assets.CloneGameObject("ShopkeeperPantsColors");
			foreach (Transform t in pantsColors.transform)
			{
				_pantsColors[t.name] = new CustomMaterialInfo(t.GetComponent<Renderer>().material);
			}
			PartsColors[PartColor.Pants] = _pantsColors;
			Game.instance.DestroyObject(pantsColors);
			
			_eyesColors = new Dictionary<string, CustomMaterialInfo>();
			GameObject eyesColors = Game.instance.assets.CloneGameObject("ShopkeeperEyesColors");
			foreach (Transform t in eyesColors.transform)
			{
				_eyesColors[t.name] = new CustomMaterialInfo(t.GetComponent<Renderer>().material);
			}
			PartsColors[PartColor.Eyes] = _eyesColors;
			Game.instance.DestroyObject(eyesColors);
		}

		/// <summary>
		/// Material clones take only c's alpha and keep their own RGB, while attachments receive
		/// the full color. For example, c with alpha 0.5 gives skin alpha 0.5, but hair stays at 0
		/// while the head is hidden.
		/// </summary>
		public void SetColor(Color c)
		{
			if (_skinMaterialClone != null)
				_skinMaterialClone.color = new Color(_skinMaterialClone.color.r, _skinMaterialClone.color.g, _skinMaterialClone.color.b, c.a);
			if (_hairMaterialClone != null)
				_hairMaterialClone.color = new Color(_hairMaterialClone.color.r, _hairMaterialClone.color.g, _hairMaterialClone.color.b, _headVisible ? c.a : 0);
            if (_shirtMaterialClone)
			    _shirtMaterialClone.color = new Color(_shirtMaterialClone.color.r, _shirtMaterialClone.color.g, _shirtMaterialClone.color.b, c.a);
			if (_pantsMaterialClone)
				_pantsMaterialClone.color = new Color(_pantsMaterialClone.color.r, _pantsMaterialClone.color.g, _pantsMaterialClone.color.b, c.a);
			if (_eyesMaterialClone)
				_eyesMaterialClone.color = new Color(_eyesMaterialClone.color.r, _eyesMaterialClone.color.g, _eyesMaterialClone.color.b, c.a);
			foreach (Attachment attachment in _attachments.Values)
			{
				attachment.SetColor(c);
			}
			_color = c;
		}
	}
}
