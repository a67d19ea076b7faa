/*
 * A floor tile in the shop editor strip. When it has data, it loads the icon named "icon_shop"
 * plus the item's uid. A click passes the tile's item to onSelected subscribers, which
 * ShopEditorControl routes into its selection.
 */
using UnityEngine;

namespace Bellanor
{
	public class ShopEditorFloorTileControl : ObjectControl
	{
		public ButtonController selectionButton;
		public ImageLoader		floorImage;

		public System.Action<ShopCustomizationData> onSelected;

		public bool highlight { get; set; }

		/// <summary>
		/// Null when data is not a ShopCustomizationData.
		/// </summary>
		ShopCustomizationData cData
		{
			get { return data as ShopCustomizationData; }
		}

		protected override void Start()
		{
			base.Start();
			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			selectionButton.onClick.RemoveListener(OnSelection);
		}

		protected override void OnUpdateUI()
		{
			if (data != null)
			{
				floorImage.LoadAsync(string.Format("icon_shop{0}", cData.uid));
			}
		}

		void OnSelection()
		{
			Utils.Fire<ShopCustomizationData>(onSelected, cData);
		}
	}
}
