/*
 * Network-synced placed module: family, level, limbo flag, position and orientation. Its catalogue
 * ModuleData is looked up through Game.instance.data and cached per level. Static helpers derive
 * asset names from family and level, hand out per-ModuleData UI material instances, and read costs
 * from ModuleData. IsBoosted scans the city's active boosts for one that targets this module's
 * discipline. The type property maps ModuleData.type strings to eModuleType and caches the result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class Module : NetworkObject
	{
		public const String LAYOUT      = "layout";
		public const String STOREFRONT  = "storefront";
		public const String WORKSHOP    = "workshop";
		public const String LIMBO       = "limbo";
		public const String ALL         = "all";

		/// <summary>
		/// The level that _Data was last loaded for. Data compares it with Level to decide when to
		/// reload.
		/// </summary>
		private Int64 _dataLevel;
		public String InstallId;

		[NetworkObjectAttributeAlias("id")]
		public String Id;

		[NetworkObjectAttributeAlias("family")]
		public Field<String> Family;

		[NetworkObjectAttributeAlias("level")]
		public Field<Int64> Level;

		[NetworkObjectAttributeAlias("inLimbo")]
		public Field<Boolean> inLimbo;

		[NetworkObjectAttributeAlias("x")]
		public Field<Int64> X;

		[NetworkObjectAttributeAlias("y")]
		public Field<Int64> Y;

		[NetworkObjectAttributeAlias("o")]
		public Field<Int64> O;

		public bool tryPlace;
		public bool isWaitingForServerInstall;

		private ModuleData _Data;

		public ModuleData Data
		{
			get
			{
				// Reloads when there is no cached data yet or when Level has changed since the
				// last lookup. A level-up therefore picks up the new ModuleData on the next read.
				if ((_Data == null) || (_dataLevel != Level))
				{
					_Data = Game.instance.data.FindModule(Family,Level);
					_dataLevel = Level;
				}

				return _Data;
			}
		}

		public ModuleSpecialityData speciality { get { return Game.instance.data.FindModuleSpeciality(Data); } }
		
		public static Boolean ModuleIsPackageOnly(ModuleData mData)
		{
			// A module counts as package-only exactly when its level requirement equals 99.
			return mData.levelRequirement == 99;
		}
		
		public static Boolean ModuleIsPackageOnlyAndInLimbo(ModuleData mData)
		{
			// True only when the module is package-only and the user already holds a module of the
			// same family in limbo.
			return ModuleIsPackageOnly(mData) && (Game.instance.user.FindBestModuleByFamilyInLimbo(mData.family) != null);
		}
		
		public string Discipline { get { return Data.DisciplineUid; } }
		
		public Boolean IsBoosted
		{
			get
			{
				// Only active boosts that carry improvement data are considered. Boosts without it
				// are skipped, not treated as null.
				foreach (var boost in Game.instance.user.City.boosts.Where(x => x.isActive && x.improvementData != null))
				{
					foreach (var influenceData in boost.improvementData.collectives)
					{
						// Only Discipline and DisciplineCapacity collective boosts can mark a
						// module as boosted. Other boost types are ignored here.
						if (influenceData.collectiveBoostType == BoostData.CollectiveBoostType.Discipline ||
						    influenceData.collectiveBoostType == BoostData.CollectiveBoostType.DisciplineCapacity)
						{
							// A non-negative index means this module's discipline uid appears in
							// the boost's modifies list.
							if (Utils.FastIndexOf(influenceData.modifies, this.Discipline) >= 0)
							{
								return true;
							}
						}
					}
				}
				
				return false;
			}
		}

		/// <summary>
		/// Number of consecutive levels that share one asset.
		/// </summary>
		private static Int32 ASSET_CHANGE_STEP = 5;

		public String GetAssetName()
		{
			return GetAssetName(Family, Level);
		}
		
		public static long GetAssetLevel(long level) {
			// Integer division groups levels into blocks of five. Levels 1–5 map to 1, 6–10 to 2,
			// and 11 to 3. Level 0 also maps to 1, because (0-1)/5 truncates to 0.
			long CustLevelInterval = (level - 1) / ASSET_CHANGE_STEP + 1;
			return CustLevelInterval;
		}

		public static String GetAssetName(String family, Int64 level)
		{
			// The family string is followed by the asset level zero-padded to two digits, so level
			// 7 yields the suffix "02".
			return String.Format("{0}{1,2:00}", family, GetAssetLevel(level));
		}

		public static String GetAssetName(ModuleData data)
		{
			return GetAssetName(data.family, (Int64)data.level);
		}

		public const String OBJECT_TYPE      = "object";
		public const String FLOOR_TYPE       = "floor";
		public const String WALL_TYPE        = "wall";
		public const String EXTERIOR_TYPE    = "exterior";

		private static Dictionary<int, Material> _materials = new Dictionary<int, Material>();

		/// <summary>
		/// Returns one cached material instance per ModuleData hash code. The first call for a size
		/// tries a size-specific material and otherwise falls back to the default card material.
		/// </summary>
		public static Material GetUiMaterial(ModuleData moduleData)
		{
			// Try the local cache first
			if (_materials.ContainsKey(moduleData.GetHashCode()))
				return _materials[moduleData.GetHashCode()];

			// Try to find a module material of the module's dimensions
			String typeString = String.Format("Materials/ModuleCard{0}x{1}", moduleData.width, moduleData.height);
			Material mat = Resources.Load<Material>(typeString);
			
			// If we don't find one get the default
			if (mat == null)
			{
				mat = Resources.Load<Material>("Materials/ModuleCardDefault");
			}

			// Instantiate it to allow multiple simultaneous uses of the same material
			Material instanceMaterial = (Material)UnityEngine.Object.Instantiate(mat);
			
			// The instance is stored under the hash code, so later calls for the same ModuleData
			// return this same instance rather than a fresh copy.
			_materials[moduleData.GetHashCode()] = instanceMaterial;

			return instanceMaterial;
		}

		private eModuleType _type = eModuleType.eInvalid;

		public eModuleType type
		{
			get
			{
				// A resolved type is cached for the module's lifetime. Unlike Data, it is not
				// recomputed when Level changes.
				if (_type != eModuleType.eInvalid)
					return _type;

				if( Data.type == OBJECT_TYPE )
				{
					_type = eModuleType.eObject;
				}
				else if( Data.type == FLOOR_TYPE )
				{
					_type = eModuleType.eFloor;
				}
				else if( Data.type == WALL_TYPE )
				{
					_type = eModuleType.eWall;
				}
				else if( Data.type == EXTERIOR_TYPE )
				{
					_type = eModuleType.eExterior;
				}

				// If Data.type matches none of the four strings, _type stays eInvalid, the assert
				// fires, and the next read attempts the mapping again.
				Debug.Assert(_type != eModuleType.eInvalid);
				
				return _type;
			}
		}

		public static Int64 GetPurchaseGemCost( ModuleData moduleData )
		{
			// Both purchase and upgrade costs currently read the same cost field of ModuleData.
			return moduleData.cost;
		}

		public static Int64 GetUpgradeGemCost( ModuleData moduleData )
		{
			return moduleData.cost;
		}
	}
}
