/*
 * Renders one item tile in four sizes, drawn either through sprite renderers or through maskable
 * UI images, with an optional shadow, blueprint overlay, quality-coloured glow and quality
 * particle effect. Each look-changing property stores its value and re-renders only when the value
 * changes and data is bound; quality refreshes just glow and effects. OnUpdateUI switches the
 * active content and then loads the image and shadow. Glow and effects wait, through
 * _imageIsLoaded, for the image's onLoaded callback. The item name and quality come from whichever
 * data type is bound.
 */
using System;
using UnityEngine;
using System.Linq;

namespace Bellanor
{
	public class ItemControl : ObjectControl {
		public enum Size {Tiny, Small, Normal, Large}
		
		/// <summary>
		/// Per-size glow, effect and shadow settings, looked up by casting Size to an index into
		/// _sizeParams.
		/// </summary>
		public struct SizeParams {
			public bool hasEffects;
			public UIGlow.SamplingType samplingType;
			public float samplingOffset;
			public float intensity;
			public bool inner;
			public bool outer;
			public float shadowOffset;
			
			public SizeParams(bool hasEffects, UIGlow.SamplingType samplingType, float samplingOffset, float intensity, bool inner, bool outer, float shadowOffset) {
				this.hasEffects = hasEffects;
				this.samplingType = samplingType;
				this.samplingOffset = samplingOffset;
				this.intensity = intensity;
				this.inner = inner;
				this.outer = outer;
				this.shadowOffset = shadowOffset;
			}
		}
		
		public Transform spriteModeContent;
		public SpriteRendererLoader spriteItemImage;
		public SpriteRendererLoader spriteItemShadow;
		public SpriteRendererLoader spriteItemRecipe;
		public RectTransform qualityFxContent;
		public UIGlow spriteGlow;
			
		public Transform maskableModeContent;
		public ImageLoader maskableItemImage;
		public ImageLoader maskableItemShadow;
		public ImageLoader maskableItemRecipe;
		public UIGlow maskableGlow;
		
		/// <summary>
		/// Effect prefabs for each size, one per quality 1 to 6, stored at index quality minus one.
		/// </summary>
		public GameObject[] qualitiesFxTiny = new GameObject[6];
		public GameObject[] qualitiesFxSmall = new GameObject[6];
		public GameObject[] qualitiesFxRegular = new GameObject[6];
		public GameObject[] qualitiesFxBig = new GameObject[6];
		
		/// <summary>
		/// Glow colours indexed by quality 0 to 6.
		/// </summary>
		public Color[] qualitiesColor = new Color[7];
		/// <summary>
		/// Rows must stay in Size enum order, because sizeParams indexes this array by (int)size.
		/// Tiny has no effects and no shadow offset.
		/// </summary>
		private static SizeParams[] _sizeParams = new SizeParams[]{
			new SizeParams(false, UIGlow.SamplingType.Cross,    2.5f,   3, false, true, 0),    // Tiny
			new SizeParams(true, UIGlow.SamplingType.Cross,     4,      2, true, true, 2),     // Small
			new SizeParams(true, UIGlow.SamplingType._3x3,      3,      1.5f, true, true, 4),  // Normal
			new SizeParams(true, UIGlow.SamplingType._5x5,      1.25f,  1.25f, true, true, 6)       // Large
		};
		
		private Size _size = Size.Normal;
		private bool _isBlueprint = false;
		private bool _isHalfDesaturated = false;
		private bool _isDesaturated = false;
		private bool _isDark = false;
		private bool _isGlowing = true;
		private bool _hasEffects = true;
		private bool _hasShadow = true;
		private bool _isMaskable = false;
		private int _quality = 0;
		private Color _color;
		private bool _imageIsLoaded = false;
		
		public Size size
		{
			get { return _size; }
			set
			{
				if (_size != value)
				{
					_size = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isBlueprint
		{
			get { return _isBlueprint; }
			set
			{
				if (_isBlueprint != value)
				{
					_isBlueprint = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isHalfDesaturated
		{
			get { return _isHalfDesaturated; }
			set
			{
				if (_isHalfDesaturated != value)
				{
					_isHalfDesaturated = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isDesaturated
		{
			get { return _isDesaturated; }
			set
			{
				if (_isDesaturated != value)
				{
					_isDesaturated = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isDark
		{
			get { return _isDark; }
			set
			{
				if (_isDark != value)
				{
					_isDark = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isGlowing
		{
			get { return _isGlowing; }
			set
			{
				if (_isGlowing != value)
				{
					_isGlowing = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool hasEffects
		{
			get { return _hasEffects; }
			set
			{
				if (_hasEffects != value)
				{
					_hasEffects = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool hasShadow
		{
			get { return _hasShadow; }
			set
			{
				if (_hasShadow != value)
				{
					_hasShadow = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		public bool isMaskable
		{
			get { return _isMaskable; }
			set
			{
				if (_isMaskable != value)
				{
					_isMaskable = value;
					if (data != null)
						UpdateUI();
				}
			}
		}
		
		private SizeParams sizeParams
		{
			get { return _sizeParams[(int)size]; }
		}
		
		public int quality
		{
			get { return _quality; }
			set
			{
				if (_quality != value)
				{
					_quality = value;
					// Only glow and effects depend on quality, so a full UpdateUI is not needed.
					// Without bound data the value is just stored.
					if (data != null)
					{
						UpdateGlow();
						UpdateFX();
					}
				}
			}
		}
		
		
		public Color color
		{
			get { return _color; }
			
			set
			{
				if (_color != value)
				{
					_color = value;
					if (data != null)
					{
						// The colour goes to whichever image loader matches the current mask mode.
						if (!isMaskable)
							spriteItemImage.SetColor(_color, true);
						else
							maskableItemImage.SetColor(_color, true);
					}
				}
			}
		}
		
		public SpriteLoader itemImage
		{
			get { return !isMaskable ? (SpriteLoader)spriteItemImage : (SpriteLoader)maskableItemImage; }
		}
		
		/// <summary>
		/// Both loaders report to OnImageLoaded, so glow and effects follow whichever mode finishes
		/// loading. Shutdown removes these handlers.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			spriteItemImage.onLoaded += OnImageLoaded;
			maskableItemImage.onLoaded += OnImageLoaded;
		}
		
		protected override void Shutdown()
		{
			base.Shutdown();
			
			// Backing fields are restored to their initial values without going through the
			// setters, so no re-render happens during shutdown.
			_size = Size.Normal;
			_isBlueprint = false;
			_isHalfDesaturated = false;
			_isDesaturated = false;
			_isDark = false;
			_isGlowing = true;
			_hasEffects = true;
			_hasShadow = true;
			_isMaskable = false;
			
			_quality = 0;
			
			data = null;
			_imageIsLoaded = false;
			
			spriteItemImage.onLoaded -= OnImageLoaded;
			maskableItemImage.onLoaded -= OnImageLoaded;
		}
		
		protected override void OnUpdateUI()
		{
			spriteModeContent.gameObject.SetActive(!isMaskable);
			maskableModeContent.gameObject.SetActive(isMaskable);
			
			UpdateImage();
			UpdateShadow();
			UpdateGlow();
			UpdateFX();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			
			// Scales are recomputed from the new rect so the images keep their size relative to
			// the tile.
			itemImage.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1);
			recipeImage.transform.localScale = new Vector3(scaleFactorRecipe, scaleFactorRecipe, 1);
			
			shadowImage.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1);
			if (!isMaskable)
				shadowImage.transform.localPosition = new Vector3(shadowOffset, -shadowOffset, 0.1f);
		}
		
		private void OnImageLoaded(bool alreadyLoaded)
		{
			_imageIsLoaded = true;
			// A load that was already complete only sets the flag, since OnUpdateUI calls
			// UpdateGlow and UpdateFX right after UpdateImage. A later completion triggers them
			// here.
			if (!alreadyLoaded)
			{
				UpdateGlow();
				UpdateFX();
			}
		}
		
		private float scaleFactor
		{
			get 
			{ 
				if (isMaskable) 
					return 0.85f;
				
				// For a 128 by 100 rect this gives 100 * 0.390625 = 39.0625, or 23.4375 for a
				// blueprint. Maskable tiles use a fixed 0.85.
				return minRectSize * 0.390625f * (isBlueprint ? 0.6f : 1); 
			}
		}
		
		private float scaleFactorRecipe
		{
			get 
			{ 
				if (isMaskable) 
					return 1.25f;
				
				// Normal and Large use 0.48 of the rect's smaller side and Tiny and Small use 1.4,
				// so a 100-unit tile gets 48 or 140.
				return minRectSize * ((int)size >= (int)Size.Normal ? 0.48f : 1.4f ); 
			}
		}
		
		private float minRectSize
		{
			get { return Mathf.Min(rectTransform.rect.width, rectTransform.rect.height); }
		}
		
		private float shadowOffset
		{
			get { return sizeParams.shadowOffset; }
		}
		
		private void UpdateImage()
		{
			// The flag is cleared before loading so glow and effects stay reset until the new
			// image reports that it has loaded.
			_imageIsLoaded = false;
			
			string name = imageName;
			if (!string.IsNullOrEmpty(name))
			{
				itemImage.gameObject.SetActive(true);
				// Normal and Large load the full image. Small passes both the full name and the
				// _icon name. Tiny passes the _icon name with an empty second name.
				if ((int)size >= (int)Size.Normal)
					itemImage.LoadAsync(name);
				else if ((int)size >= (int)Size.Small)
					itemImage.LoadAsync(name, string.Format("{0}_icon", name));
				else
					itemImage.LoadAsync(string.Format("{0}_icon", name), string.Empty);
				
				if (isBlueprint)
				{
					recipeImage.gameObject.SetActive(true);
					if ((int)size >= (int)Size.Normal)
						recipeImage.LoadAsync("recipe");
					else
						recipeImage.LoadAsync("recipe_small");
				}
				else
				{
					recipeImage.gameObject.SetActive(false);
				}
				
				itemImage.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1);
				recipeImage.transform.localScale = new Vector3(scaleFactorRecipe, scaleFactorRecipe, 1);
			}
			else
			{
				// imageName is null for unsupported data types, which ends up in this branch.
				recipeImage.gameObject.SetActive(false);
				itemImage.gameObject.SetActive(false);
				itemImage.LoadAsync("invisible");
			}			
		}
		
		private void UpdateShadow()
		{
			string name = imageName;
			// Shadows need a name, a size of Small or larger, and hasShadow. The offset from
			// sizeParams shifts the sprite shadow right and down, by 4 units for Normal.
			if (!string.IsNullOrEmpty(name) && (int)size >= (int)Size.Small && hasShadow)
			{
				shadowImage.gameObject.SetActive(true);
				if ((int)size >= (int)Size.Normal)
					shadowImage.LoadAsync(name);
				else if ((int)size >= (int)Size.Small)
					shadowImage.LoadAsync(name, string.Format("{0}_icon", name));
				else
					shadowImage.LoadAsync(string.Format("{0}_icon", name), string.Empty);
					
				shadowImage.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1);
				if (!isMaskable)
					shadowImage.transform.localPosition = new Vector3(shadowOffset, -shadowOffset, 1);
			}
			else
			{
				shadowImage.gameObject.SetActive(false);
				shadowImage.LoadAsync("invisible");
			}			
		}
		
		private UIGlow glow
		{
			get { return !isMaskable ? (UIGlow) spriteGlow : (UIGlow) maskableGlow; }
		}
		
		private void UpdateGlow()
		{
			if (isGlowing && _imageIsLoaded)
			{
				// Quality is capped at 6 to stay within the seven qualitiesColor entries.
				int glowQuality = Math.Min(imageQuality, 6);
				Color qualityColor = qualitiesColor[glowQuality];
				glow.color = qualityColor;
				
				glow.samplingOffset = sizeParams.samplingOffset;
				glow.intensity = sizeParams.intensity;
				glow.innerGlow = sizeParams.inner;
				glow.outerGlow = sizeParams.outer;
				
				if (isDesaturated)
				{
					// Desaturated tiles glow white for any quality above 0 and black for quality
					// 0, with saturation fully removed.
					glow.color = glowQuality > 0 ? Color.white : Color.black;
					glow.brightness = 0;
					glow.saturation = -1;
					glow.contrast = 0;
				}
				else if (isHalfDesaturated)
				{
					glow.brightness = 0;
					glow.saturation = -.5f;
					glow.contrast = 0;
				}
				else if (isDark)
				{
					glow.brightness = -.5f;
					glow.saturation = -1;
					glow.contrast = -.4f;
				}
				else if (glowQuality > 0)
				{
					glow.brightness = .1f;
					glow.saturation = .2f;
					glow.contrast = .2f;
				}
				else
				{
					glow.brightness = 0;
					glow.saturation = 0;
					glow.contrast = 0;				
				}
				
				glow.alpha = 1;
				
				glow.samplingType = sizeParams.samplingType;

			}
			else
			{
				// Before the image loads, or when glowing is off, the glow is reset and only
				// desaturation and the sampling type are kept.
				glow.Reset();
			
				if (isDesaturated)
				{
					glow.saturation = -1;
				}
				
				glow.samplingType = sizeParams.samplingType;
			}
		}
		
		private void UpdateFX()
		{
			int fxQuality = Math.Min(imageQuality, 6);
			// Existing effects are destroyed first, so a tile carries at most one effect instance.
			Utils.DestroyChildren(qualityFxContent, true);
			if (hasEffects)
			{
				// Effects need a size that allows them (not Tiny), a quality above 0, no
				// desaturation, sprite mode and a loaded image. Because fxQuality is above 0,
				// GetFx's index is 0 or more.
				if (sizeParams.hasEffects && fxQuality > 0 && !isDesaturated && !isMaskable && _imageIsLoaded) 
				{
					GameObject prefab = GetFx(fxQuality);
					if (prefab != null)
					{
						GameObject fx = (GameObject) GameObject.Instantiate(prefab);
						fx.transform.SetParent(qualityFxContent, false);
					}
				}
			}
		}
		
		private GameObject GetFx(int quality)
		{
			int fxQuality = Math.Min(quality, 6);
			switch(size)
			{
				case Size.Tiny:
					return qualitiesFxTiny[fxQuality-1];

				case Size.Small:
					return qualitiesFxSmall[fxQuality-1];

				case Size.Normal:
					return qualitiesFxRegular[fxQuality-1];
				
				case Size.Large:
					return qualitiesFxBig[fxQuality-1];
			}
			
			return null;
		}
		
		private string imageName
		{
			get
			{
				// Each supported data type supplies its own uid. Any other type yields null, which
				// hides the image and shadow.
				if (data is ItemData)
					return (data as ItemData).uid;
				if (data is InventoryItem)
					return (data as InventoryItem).Uid;
				if (data is InventoryItemProxy)
					return (data as InventoryItemProxy).Uid;
				if (data is TradeItemData)
					return (data as TradeItemData).ItemUid;
				if (data is TradeData)
					return (data as TradeData).Uid;			
				return null;
			}
		}
		
		private int imageQuality
		{
			get
			{
				// Proxies and trade data carry their own quality; other data falls back to the
				// quality property. An ItemData tile set to quality 3 glows with
				// qualitiesColor[3].
				if (data is InventoryItemProxy)
					return (data as InventoryItemProxy).Quality;
				else if (data is TradeItemData)
					return Convert.ToInt32((data as TradeItemData).Quality);
				if (data is TradeData)
					return Convert.ToInt32((data as TradeData).Quality);			
				else
					return quality;
			}
		}
		
		/// <summary>
		/// Like itemImage and glow, the shadow and recipe loaders follow isMaskable, so changing
		/// the mode redirects every later load.
		/// </summary>
		private SpriteLoader shadowImage
		{
			get { return !isMaskable ? (SpriteLoader)spriteItemShadow : (SpriteLoader)maskableItemShadow; }
		}
		
		private SpriteLoader recipeImage
		{
			get { return !isMaskable ? (SpriteLoader)spriteItemRecipe : (SpriteLoader)maskableItemRecipe; }
		}
	}

}
