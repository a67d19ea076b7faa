/*
 * Holds the shopkeeper's appearance as networked fields, one uid string per body part and colour,
 * plus the list of unlocked customization uids. The equipped check finds the part field by
 * reflection from the customization's family. EquipedCustomizations resolves each non-empty field
 * to its catalogue entry, and GetCustomization maps a part type to its field.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Shopkeeper : NetworkObject
	{
		[NetworkObjectAttributeAlias("gender")]
		public Field<string> gender;

		[NetworkObjectAttributeAlias("face")]
		public string face;
		[NetworkObjectAttributeAlias("tattoo")]
		public string tattoo;
		[NetworkObjectAttributeAlias("hair")]
		public string hair;
		[NetworkObjectAttributeAlias("hat")]
		public string hat;
		[NetworkObjectAttributeAlias("cape")]
		public string cape;
		[NetworkObjectAttributeAlias("wings")]
		public string wings;
		[NetworkObjectAttributeAlias("leftArm")]
		public string leftArm;

		[NetworkObjectAttributeAlias("color_skin")]
		public string color_skin;
		[NetworkObjectAttributeAlias("color_hair")]
		public string color_hair;
		[NetworkObjectAttributeAlias("color_shirt")]
		public string color_shirt;
		[NetworkObjectAttributeAlias("color_pants")]
		public string color_pants;
		[NetworkObjectAttributeAlias("color_eyes")]
		public string color_eyes;

		[NetworkObjectAttributeAlias("unlocks")]
		public List<object> unlocks;

		/// <summary>
		/// A null customization is never unlocked; otherwise its uid must be in unlocks, compared
		/// with Equals, so a string uid matches an equal string entry.
		/// </summary>
		public bool IsCustomizationUnlocked(ShopkeeperCustomizationData cData)
		{
			if (cData == null)
			{
				return false;
			}

			return unlocks.Contains(cData.uid);
		}

		public bool IsCustomizationEquiped(ShopkeeperCustomizationData cData)
		{
			if (cData == null)
			{
				return false;
			}

			// cData.family must be the exact name of one of this class's public fields, such as
			// hair or color_eyes, since the value is read through GetField.
			FieldInfo info = this.GetType().GetField(cData.family);
			object value = info.GetValue(this);

			// A customization with a null uid matches only when the field is null; an empty string
			// in the field does not count as null here.
			if (cData.uid == null && value == null)
			{
				return true;
			}
			else if (cData.uid == null)
			{
				return value == null;
			}

			// string.CompareTo(object) returns 0 only for an equal string, and a positive value
			// when the field is null.
			return cData.uid.CompareTo(value) == 0;
		}

		public List<ShopkeeperCustomizationData> EquipedCustomizations
		{
			get
			{
				List<ShopkeeperCustomizationData> list = new List<ShopkeeperCustomizationData>();

				// Entries are added in part order and then colour order, and null or empty fields
				// are skipped, so the list holds 0 to 12 entries; gender is not included.
				if (!string.IsNullOrEmpty(face))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[face]);
				if (!string.IsNullOrEmpty(tattoo))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[tattoo]);
				if (!string.IsNullOrEmpty(hair))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[hair]);
				if (!string.IsNullOrEmpty(hat))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[hat]);
				if (!string.IsNullOrEmpty(cape))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[cape]);
				if (!string.IsNullOrEmpty(wings))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[wings]);
				if (!string.IsNullOrEmpty(leftArm))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[leftArm]);

				if (!string.IsNullOrEmpty(color_skin))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[color_skin]);
				if (!string.IsNullOrEmpty(color_hair))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[color_hair]);
				if (!string.IsNullOrEmpty(color_shirt))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[color_shirt]);
				if (!string.IsNullOrEmpty(color_pants))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[color_pants]);
				if (!string.IsNullOrEmpty(color_eyes))
					list.Add(Game.instance.data.shopkeeperCustomizationsData[color_eyes]);

				return list;
			}
		}

		public string GetCustomization(ShopkeeperPartsContainer.PartTypes partType)
		{
			switch (partType)
			{
				case ShopkeeperPartsContainer.PartTypes.Cape:
					return cape;
				case ShopkeeperPartsContainer.PartTypes.Face:
					return face;
				case ShopkeeperPartsContainer.PartTypes.Hair:
					return hair;
				case ShopkeeperPartsContainer.PartTypes.Hat:
					return hat;
				case ShopkeeperPartsContainer.PartTypes.Tattoo:
					return tattoo;
				case ShopkeeperPartsContainer.PartTypes.Wings:
					return wings;
				case ShopkeeperPartsContainer.PartTypes.leftArm:
					return leftArm;
			}

			// Any part type not listed above trips the assertion and returns null.
			Debug.Assert(false, "Missing part, need to update the code!");
			return null;
		}
	}
}
