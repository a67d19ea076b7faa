/*
 * Shows the city map: a background sprite plus one loaded prefab for each placed building family
 * and each decorative improvement, positioned by converting city data coordinates into a world
 * space centred on the map. ObjectInfo wraps an async asset load. When the load succeeds, OnLoaded
 * lets ViewCityMap parent the instance, set its sorting, hook clicks and add a name label, and
 * then LoadFinished lets BuildingInfo play spawn and boost fx and load an optional upgrade child.
 * While the view is shown, each city or boost change runs UpdateCityObjectInstance, where every
 * building compares its improvement level with what is spawned and then respawns, unspawns or
 * plays level-up fx. The view also focuses the camera on buildings and periodically sends random
 * customers walking along paths.
 */
namespace Bellanor
{
	using System.Collections.Generic;
	using System.Linq;
	using System;
	using UnityEngine;

	public class ViewCityMap : View
	{
		/// <summary>
		/// Holds one map object's world placement and its async-loaded instance; isSpawned is
		/// simply whether an instance exists, so it stays false while a load is still in flight.
		/// </summary>
		public class ObjectInfo
		{
			private GameObject _gameObject;
			private Rect _worldRect;
			private string _name;
			private bool _clickable;
			private ViewCityMap _viewCityMap;
			private Vector3 _namePosition;
			private string _currentAssetName;

			/// <summary>
			/// Raised only after a successful load, before LoadFinished runs.
			/// </summary>
			public System.Action<ObjectInfo> OnLoaded;

			/// <summary>
			/// Subscribed once in the constructor, so every LoadAsync on this reference reports
			/// back through OnObjectLoaded.
			/// </summary>
			private LoadingReference _loadRef = new LoadingReference();
			
			public ObjectInfo(ViewCityMap viewCityMap, string name, bool clickable, CityData _cityData, long x, long y, long w, long h)
			{
				_viewCityMap = viewCityMap;
				_name = name;
				_clickable = clickable;
				// Data coordinates run top-down from the map corner, while world coordinates run
				// bottom-up from the map centre, and x and y here are the object's centre. For a
				// 2000x1000 city and a building at x=100, y=200, w=300, h=100: x = 100+150-1000 =
				// -750 and y = (1000-200-50)-500 = 250. The long divisions truncate, so w=301 also
				// gives 150.
				_worldRect.x = x + w / 2 - _cityData.w / 2;
				_worldRect.y = (_cityData.h - y - h / 2) - _cityData.h / 2;
				_worldRect.width = w; // the width value is the width of the asset in the world
				_worldRect.height = h; // the height value is the height of the asset in the world

				_loadRef.OnAsyncResult += OnObjectLoaded;
				isLoading = false;
			}
			
			public string name
			{
				get { return _name; }
				set { _name = value; }
			}
			
			public bool clickable
			{
				get { return _clickable; }
				set { _clickable = value; }
			}
			
			public Rect worldRect
			{
				get { return _worldRect; }
				set { _worldRect = value; }
			}
			
			public GameObject gameObject
			{
				get { return _gameObject; }
				set { _gameObject = value; }
			}

			/// <summary>
			/// Puts every sprite under the UpgradeRoot child one step above the building's own
			/// renderer. With the building at order 1, as set in OnBuildingLoaded, they get 2.
			/// </summary>
			internal void UpdateSorting()
			{
				SpriteRenderer parent = gameObject.GetComponent<SpriteRenderer>();
				GameObject upgradeGO = gameObject.GetChildGameObject("UpgradeRoot");
				if(upgradeGO != null)
				{
					foreach(SpriteRenderer r in upgradeGO.GetComponentsInChildren<SpriteRenderer>())
					{
						r.sortingOrder = parent.sortingOrder + 1;
					}
				}
			}

			public ViewCityMap viewCityMap
			{
				get { return _viewCityMap; }
			}
			
			public bool isSpawned
			{
				get { return _gameObject != null; }
			}
			
			public Vector3 namePosition
			{
				get { return _namePosition; }
				set { _namePosition = value; }
			}

			/// <summary>
			/// Name of the asset that LoadAsync requests; the subclasses add a type prefix.
			/// </summary>
			public virtual string assetName
			{
				get { return name; }
			}

			/// <summary>
			/// Asset the live instance was created from. OnCityChange compares it with assetName to
			/// spot a model change, and UnspawnInstance clears it.
			/// </summary>
			public string currentAssetName
			{
				get { return _currentAssetName; }
				set { _currentAssetName = value; }
			}

			public bool isLoading { get; private set;}
			/// <summary>
			/// isLoading stays true until the load callback arrives, and SpawnInstance relies on it
			/// to avoid starting a second load.
			/// </summary>
			public void LoadAsync()
			{
				isLoading = true;

				_loadRef.LoadAsync(assetName, typeof(GameObject));
			}

			void OnObjectLoaded(LoadResult result)
			{
				// Cleared before the result check, so a failed load can be retried by a later
				// SpawnInstance.
				isLoading = false;
				if (result != LoadResult.SUCCESS)
					return;
					
				// create instance
				_gameObject = GameObject.Instantiate(_loadRef.GetAsset<GameObject>()) as GameObject;

				if (OnLoaded != null)
					OnLoaded(this);
				
				LoadFinished();
			}

			/// <summary>
			/// Hook called after OnLoaded handlers, so the instance is already parented and
			/// configured when it runs.
			/// </summary>
			protected virtual void LoadFinished()
			{
			}
		}

		/// <summary>
		/// A clickable building family whose shown model follows the city's current improvement
		/// tier, with an optional upgrade child and boost fx.
		/// </summary>
		public class BuildingInfo : ObjectInfo
		{
			private string _family;
			private BuildingCityData _buildingData;
			private List<ImprovementData> _improvementDatas;
			private GameObject _upgrade;
			private bool _isUpgraded;
			private long _firstInvestementAmout;
			private ImprovementData _currentImprovementData;
			private ImprovementData _nextImprovementData;
			private long _nextInvestmentAmout;
			private ImprovementData _previousImprovementData;
			private long _previousInvestmentAmout;
			private long _currentInvestementAmout;
			private GameCityObject _gameCityObject;
			private LoadingReference _loadUpgradeRef = new LoadingReference();

			// Always in editor mode for i&b purpose, we don't ever want to disable a going building upgrades, usefull for live capture
			public static bool ON_CITY_CHANGE_EDIT_UPGRADE = true;

			/// <summary>
			/// Decides which fx LoadFinished plays once the async load ends; OnCityChange resets it
			/// to eNoFx at the start of every call.
			/// </summary>
			private enum eFxToPlayAfterLoad
			{
				eBuildingSpawn,
				eNoFx
			};
			private eFxToPlayAfterLoad _fxToPlay = eFxToPlayAfterLoad.eNoFx;
			
			public BuildingInfo(ViewCityMap viewCityMap, CityData cityData, string family, List<ImprovementData> improvementDatas, BuildingCityData data) : base(viewCityMap, data.name, true, cityData, data.x, data.y, data.w, data.h)
			{
				_family = family;
				_improvementDatas = improvementDatas;
				_buildingData = data;
				// The improvement list must be non-empty, because its first entry sets the
				// threshold at which the building first appears.
				_currentInvestementAmout = Game.instance.currentCity.investments.GetInvestment(_family);
				_firstInvestementAmout = _improvementDatas[0].amount;
			}

			public override string assetName
			{
				// Only valid while a current improvement exists; OnCityChange spawns the building
				// only in that case.
				get { return "building_" + _currentImprovementData.assetName; }
			}

			public string family
			{
				get { return _family; }
			}
			
			public GameObject upgrade
			{
				get { return _upgrade; }
			}
			
			public BuildingCityData buildingData
			{
				get { return _buildingData; }
			}
			
			/// <summary>
			/// Read live each time, unlike currentInvestementAmout, which is a snapshot refreshed
			/// in OnCityChange.
			/// </summary>
			public long totalInvestement
			{
				get { return Game.instance.currentCity.investments.GetInvestment(_family); }
			}

			public long firstInvestementAmout
			{
				get { return _firstInvestementAmout; }
			}
			
			public ImprovementData currentImprovementData
			{
				get { return _currentImprovementData; }
			}
			
			public ImprovementData nextImprovementData
			{
				get { return _nextImprovementData; }
			}
			
			public long nextInvestmentAmout
			{
				get { return _nextInvestmentAmout; }
			}
			
			public ImprovementData previousImprovementData
			{
				get { return _previousImprovementData; }
			}
			
			public long previousInvestmentAmout
			{
				get { return _previousInvestmentAmout; }
			}
			
			public long currentInvestementAmout
			{
				get { return _currentInvestementAmout; }
				set { _currentInvestementAmout = value; }
			}

			/// <summary>
			/// Looked up on first use and cached, so the building must be spawned before this is
			/// read.
			/// </summary>
			GameCityObject gameCityObject
			{
				get
				{
					if (_gameCityObject == null)
						_gameCityObject = gameObject.GetComponent<GameCityObject>();
					return _gameCityObject;
				}
			}

			/// <summary>
			/// Refreshes the cached tier data from the current city and reconciles the spawned
			/// instance with it. When init is true, as on view init, spawn fx are suppressed.
			/// </summary>
			public void OnCityChange(bool init)
			{
				_fxToPlay = eFxToPlayAfterLoad.eNoFx;

				_currentInvestementAmout = Game.instance.currentCity.investments.GetInvestment(_family);
				_currentImprovementData = Game.instance.currentCity.GetImprovementData(_family);

				ImprovementData nextImprovementData = Game.instance.currentCity.GetNextFamilyImprovementData(_family);

				// True only when a next tier was already known and it has changed. On the very
				// first call _nextImprovementData is still null, so no level-up is reported.
				bool bLevelUp = (nextImprovementData != _nextImprovementData) && (_nextImprovementData != null);

				_nextImprovementData = nextImprovementData;

				if (_nextImprovementData != null)
				{
					_nextInvestmentAmout = _nextImprovementData.amount;
					_previousImprovementData = Game.instance.currentCity.GetPreviousImprovementData(_nextImprovementData);
					// Zero stands for "no previous tier", which keeps progress maths at a base of
					// 0 for the first tier.
					_previousInvestmentAmout = _previousImprovementData != null ? _previousImprovementData.amount : 0;
				}
				else
				{
					_nextInvestmentAmout = 0;
					_previousImprovementData = null;
					_previousInvestmentAmout = 0;
				}
				
				bool bSpawnOrUnspawnThisBuilding = false;
				// The building qualifies once its family's investment reaches the first tier's
				// amount or another tier is still ahead; it is removed if it has no current tier.
				if (totalInvestement >= firstInvestementAmout || nextImprovementData != null)
				{
					if (_currentImprovementData != null)
					{
						// SpawnInstance only starts a load, so isSpawned stays false until
						// OnBuildingLoaded runs and the fx flag is consumed later by LoadFinished.
						if (!isSpawned)
						{
							viewCityMap.SpawnInstance(this);
							bSpawnOrUnspawnThisBuilding = true;
							if (!init)
								_fxToPlay = eFxToPlayAfterLoad.eBuildingSpawn;
						}
						else if (currentAssetName != assetName)
						{
							// the new building is still spawning so it was LEVEL UP
							// so hard reset the instance with the new building with no fx called
							viewCityMap.UnspawnInstance(this);
							// The upgrade was parented under the old instance, so the flags are
							// reset to let LoadFinished load the upgrade again for the new model.
							_isUpgraded = false;
							_upgrade = null;
							viewCityMap.SpawnInstance(this);
							bSpawnOrUnspawnThisBuilding = true;
							if (!init)
								_fxToPlay = eFxToPlayAfterLoad.eBuildingSpawn;
						}
					}
					else if (isSpawned)
					{
						viewCityMap.UnspawnInstance(this);
					}
				}
				else if (isSpawned)
				{
					viewCityMap.UnspawnInstance(this);
				}

				// A freshly requested spawn is not spawned yet at this point, so this block only
				// touches an instance that already existed. New ones get their fx in LoadFinished.
				if (isSpawned)
				{
					// Handle level up 
					if (bLevelUp && !bSpawnOrUnspawnThisBuilding)
					{
						// Level up fx/sfx
						Game.instance.fxManager.BuildingPlayLevelUp(gameObject);
						Game.instance.soundManager.PlaySound(eSoundId.eSFX_BuildingLevelup);
					}
					
					// Handle boost fx
					SetBuildingBoostFx();
					
					if (ON_CITY_CHANGE_EDIT_UPGRADE)
					{
						string upgradeAssetName = _family + "_upgrade01";
						if (Game.instance.data.cityCustomizationsData.ContainsKey(upgradeAssetName))
						{
							ShowBuildingUpgrade(Game.instance.currentCity.IsCustomizationEquiped(Game.instance.data.cityCustomizationsData[upgradeAssetName]));
						}
					}
				}
			}
			
			/// <summary>
			/// Three cases: load the upgrade when it is wanted and not yet flagged, destroy it when
			/// it is unwanted, or refresh its boost fx when it is already present.
			/// </summary>
			public void ShowBuildingUpgrade(bool showUpgrade)
			{
				if (showUpgrade && !_isUpgraded)
				{
					_isUpgraded = true;
					// The handler removes itself in OnUpgradeLoaded, so adding it here on each
					// load keeps it a one-shot callback.
					_loadUpgradeRef.OnAsyncResult += OnUpgradeLoaded;
					// The upgrade asset follows the model name, while the customization key
					// follows the family: for family "townhall" the key is "townhall_upgrade01"
					// and the asset is the current assetName plus "_upgrade01".
					_loadUpgradeRef.LoadAsync(String.Format("{0}{1}", assetName, "_upgrade01"), typeof(GameObject));
				}
				else if (!showUpgrade && _isUpgraded)
				{
					_isUpgraded = false;
					Game.instance.DestroyObject(_upgrade);
					_upgrade = null;
				}
				else if(showUpgrade && _upgrade != null)
				{
					// upgrade is already loaded, just set the boost FX
					SetUpgradeBoostFx();
				}
			}
			
			protected override void LoadFinished()
			{
				// If the building just spawned then play the spawn fx
				if (_fxToPlay == eFxToPlayAfterLoad.eBuildingSpawn)
				{
					// Spawn fx play only when OnCityChange flagged a non-init spawn.
					Game.instance.fxManager.BuildingSpawn(gameObject);
				}
					
				SetBuildingBoostFx();
				
				string upgradeAssetName = _family + "_upgrade01";
				if (Game.instance.data.cityCustomizationsData.ContainsKey(upgradeAssetName))
				{
					ShowBuildingUpgrade(Game.instance.currentCity.IsCustomizationEquiped(Game.instance.data.cityCustomizationsData[upgradeAssetName]));
				}
			}

			void SetBuildingBoostFx()
			{
				if (isSpawned)
				{
					// At most one boost may carry this family as uid, since SingleOrDefault throws
					// when two match.
					CityBoost boost = Game.instance.currentCity.boosts.SingleOrDefault( x => x.uid == _currentImprovementData.family);
					if (boost != null && boost.isActive)
					{
						Game.instance.fxManager.BuildingStartBuildingBoost(gameObject); 
					}
					else
					{
						Game.instance.fxManager.BuildingStopBuildingBoost(gameObject);
					}
				}
			}

			/// <summary>
			/// Mirrors SetBuildingBoostFx for the upgrade child and resets boost triggers on both
			/// the building and the upgrade when starting.
			/// </summary>
			void SetUpgradeBoostFx()
			{
				if (isSpawned)
				{
					CityBoost boost = Game.instance.currentCity.boosts.SingleOrDefault( x => x.uid == _currentImprovementData.family);
					if (boost != null && boost.isActive)
					{
						Game.instance.fxManager.BuildingStartBuildingBoost(_upgrade);
	
						// reset trigger just to be sure
						Game.instance.fxManager.ResetBoostTriggers(gameObject);
						Game.instance.fxManager.ResetBoostTriggers(_upgrade);
					}
					else
					{
						Game.instance.fxManager.BuildingStopBuildingBoost(_upgrade);
					}
				}
			}
			
			void OnUpgradeLoaded(LoadResult result)
			{
				_loadUpgradeRef.OnAsyncResult -= OnUpgradeLoaded;
				// If the upgrade was hidden while loading, _isUpgraded is false and the loaded
				// asset is not instantiated.
				if (result != LoadResult.SUCCESS || !_isUpgraded)
					return;
				
				_upgrade = GameObject.Instantiate(_loadUpgradeRef.GetAsset<GameObject>()) as GameObject;
				// Passing false keeps the prefab's local transform, so the upgrade sits where it
				// was authored relative to the building.
				_upgrade.transform.SetParent(gameObject.transform, false);

				gameCityObject.isDirty = true;

				SetUpgradeBoostFx();

				// While the city editor is open, the camera is moved onto the building that just
				// got its upgrade.
				if (CityEditorControl.IS_VISIBLE)
				{
					viewCityMap.FocusOnBuilding(family);
				}
			}
		}

		public class ImprovementInfo : ObjectInfo
		{
			private ImprovementCityData _data;

			/// <summary>
			/// Improvements are created non-clickable, so they never get a click handler or a name
			/// label.
			/// </summary>
			public ImprovementInfo(ViewCityMap viewCityMap, CityData cityData, ImprovementCityData data) : base(viewCityMap, data.name, false, cityData, data.x, data.y, data.w, data.h)
			{
				_data = data;
			}

			public ImprovementCityData data
			{
				get { return _data; }
			}

			public override string assetName
			{
				get { return "improvement_" + name; }
			}
		}

		public Rect buildingZoomScreenRect = new Rect(0.1f,0.1f,0.25f,0.5f);
		
		private GameObject _city;
		private CityData _cityData;

		private Vector3 _previousCameraPos;
		private float _previousCameraZoom;

		//last dt
		private float _deltaTime;
	
		public Transform root;
		public IsoCamera isoCamera;
		public float spawnSpeed = 5f;
		public ImprovementNameControl improvementNamePrefab;
		public string focusBuilding;
		// Temp for the tuto 
		public GameObject pathsRoot;
		public GameObject npcsRoot;		
		
		/// <summary>
		/// Keyed by family, so each family has at most one building, and Add throws on a repeat.
		/// </summary>
		private Dictionary<string, BuildingInfo> _gameBuildings = new Dictionary<string, BuildingInfo>();
		private List<ImprovementInfo> _improvementsInstance = new List<ImprovementInfo>();
		/// <summary>
		/// Keyed by customer Uid, which is also the AI object's name, so OnAiGoOut can free the
		/// slot.
		/// </summary>
		private Dictionary<string, Customer> _customersInCity = new Dictionary<string, Customer>();
		/// <summary>
		/// One label per spawned clickable building, keyed by family; spawn adds it and unspawn
		/// removes it.
		/// </summary>
		private Dictionary<string, ImprovementNameControl> _improvementNames = new Dictionary<string, ImprovementNameControl>();

		protected override void OnViewInit()
		{
			_cityData = Game.instance.data.city;
			
			Sprite cityTexture = Game.instance.assets.GetTexture("map_" + _cityData.name);
			
			// The camera bounds are the map size centred on the origin, matching the worldRect
			// convention: 2000x1000 gives x=-1000 and y=-500.
			Rect cameraRect = new Rect();
			cameraRect.width = _cityData.w;
			cameraRect.height = _cityData.h;
			cameraRect.x -= cameraRect.width / 2;
			cameraRect.y -= cameraRect.height / 2;
			isoCamera.cameraRect = cameraRect;
			isoCamera.maxZoom = cityTexture.rect.height / 2f;
			
			_city = new GameObject(_cityData.name);
			SpriteRenderer spriteRenderer = _city.AddComponent<SpriteRenderer>();
			spriteRenderer.sprite = cityTexture;
			_city.transform.parent = root;
			// The lowest 16-bit sorting value keeps the map behind every object, which is placed
			// at order 1.
			spriteRenderer.sortingOrder = -32768;

			// Each family list's first entry supplies the family name, and only families this city
			// positions get a building.
			foreach (List<ImprovementData> improvementDatas in Game.instance.data.ImprovementFamilies.Values)
			{
				ImprovementData first = improvementDatas[0];
				
				string family = first.family;

				BuildingCityData buildingData = _cityData.GetBuildingData(family);
				if (buildingData != null)
				{
					BuildingInfo buildingInfo = new BuildingInfo(this, _cityData, family, improvementDatas, buildingData);
					_gameBuildings.Add(family, buildingInfo);
				}
			}

			foreach (ImprovementCityData data in _cityData.improvements)
			{
				ImprovementInfo improvementInfo = new ImprovementInfo(this, _cityData, data);
				_improvementsInstance.Add(improvementInfo);
			}
			
			// init=true makes the first pass spawn everything without spawn fx.
			UpdateCityObjectInstance(true);
		}

		void OnCityChange(object sender, EventArgs e)
		{
			UpdateCityObjectInstance(false);
		}

		protected override void OnViewShutdown()
		{
			foreach (KeyValuePair<string, ImprovementNameControl> pair in _improvementNames)
			{
				Control.Destroy(pair.Value);
			}
			_improvementNames.Clear();
		}

		protected override void OnViewShow()
		{
			// These subscriptions are undone in OnViewHide, so city changes refresh the map only
			// while the view is shown.
			Game.instance.user.City.onChange += OnCityChange;
			Game.instance.user.City.boosts.onChange += OnCityChange;
			foreach (KeyValuePair<string, ImprovementNameControl> pair in _improvementNames)
			{
				pair.Value.gameObject.SetActive(true);
			}
			
		}

		protected override void OnViewHide()
		{
			Game.instance.user.City.onChange -= OnCityChange;
			Game.instance.user.City.boosts.onChange -= OnCityChange;
			foreach (KeyValuePair<string, ImprovementNameControl> pair in _improvementNames)
			{
				if (pair.Value.ToString() != "null") // stupid but it can also fail, if the same ref is readded to the dictionnary for some reasons -_-
				{
					pair.Value.gameObject.SetActive(false);
				}
			}
		}

		public void UpdateCityObjectInstance(bool init)
		{
			foreach (BuildingInfo info in _gameBuildings.Values)
			{
				info.OnCityChange(init);
			}

			// Improvements whose names appear in the user's adventures list are hidden, and all
			// others are shown.
			List<object> adventures = Game.instance.user.Modifier.value["adventures"] as List<object>;

			foreach(ImprovementInfo info in _improvementsInstance)
			{
				if(adventures.Contains(info.name))
				{
					if(info.isSpawned)
						UnspawnInstance(info);
				}
				else
				{
					if(!info.isSpawned)
						SpawnInstance(info);
				}

			}
		}

		void SpawnInstance(ObjectInfo instance)
		{
			// A second request during a load is ignored; the OnLoaded subscription from the first
			// request still delivers the result.
			if (instance.isLoading)
				return; // already loading
				
			Debug.Assert(!instance.isSpawned);

			// Removing before adding leaves exactly one subscription however many times spawning
			// is requested.
			instance.OnLoaded -= OnBuildingLoaded;
			instance.OnLoaded += OnBuildingLoaded;
			instance.LoadAsync();
		}
		
		/// <summary>
		/// Finishes a successful load: records the asset name, finds where the label goes, parents
		/// the instance under the map and, for clickable objects, wires the click and the label.
		/// </summary>
		void OnBuildingLoaded(ViewCityMap.ObjectInfo instance)
		{
			instance.OnLoaded -= OnBuildingLoaded;
			
			GameObject gameObject = null;
			gameObject = instance.gameObject;
			if (gameObject != null)
			{
				instance.currentAssetName = instance.assetName;
			}

			GameCityObject gameCityObject = null;
			if(gameObject != null)
			{
				gameCityObject = gameObject.GetComponent<GameCityObject>();
				Transform nameRoot = gameObject.transform.Find("NameRoot");
				if (nameRoot != null)
				{
					instance.namePosition = nameRoot.position;
				}
				else
				{
					Rect world = instance.worldRect;
					// Without a NameRoot child, the label goes at y + height/2 of the world rect:
					// y=250 and height 100 give yMax 350, an offset of 50 and a label at 300. The
					// x offset is a seventh and a half of the width, so 40 for width 300.
					float offsetY = Mathf.Abs(world.yMin - world.yMax) / 2;
					instance.namePosition = new Vector3(gameObject.transform.position.x + (world.width / 7.5f), world.yMax - offsetY);
				}
			}
			else
			{
				// Fallback when no instance exists: a plain sprite object is built from the
				// texture with the same asset name, plus a GameCityObject.
				Sprite sprite = Game.instance.assets.GetTexture(instance.assetName);
				Sprite emptySprite = sprite;
				instance.gameObject = new GameObject(instance.name);
				SpriteRenderer spriteRenderer = instance.gameObject.AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = emptySprite;
				gameCityObject = instance.gameObject.AddComponent<GameCityObject>();
			}
			
			// set renderer foreground
			instance.gameObject.GetComponent<SpriteRenderer>().sortingOrder = 1;
			
			instance.gameObject.transform.SetParent(_city.transform, false);
			instance.gameObject.name = instance.assetName;

			gameCityObject.buildingInstance = instance;
						
			if (instance.clickable)
			{
				gameCityObject.onClick += OnInstanceClick;

				if(instance.gameObject.gameObject.GetComponent<PolygonCollider2D>() == null )
				{
					Logger.Log(LogCategory.Warning,"City building {0} don't have PolygonCollider2D in its prefabs, will have a loading perf hit", gameCityObject.name);
					var poly =  instance.gameObject.gameObject.AddComponent<PolygonCollider2D>();
					poly.isTrigger = true;
				}

				BuildingInfo info = instance as BuildingInfo;
				// The label shows the current tier or, before the first tier is reached, the next
				// one. A family can hold only one label, so UnspawnInstance must run before the
				// same building is spawned again.
				ImprovementNameControl cloneImprovementNameControl = Control.Clone<ImprovementNameControl>(improvementNamePrefab, false);
				cloneImprovementNameControl.improvement = info.currentImprovementData != null ? info.currentImprovementData : info.nextImprovementData;
				cloneImprovementNameControl.building = gameCityObject;
				WindowManager.instance.AddWorldHudControl(cloneImprovementNameControl);
				_improvementNames.Add(info.family, cloneImprovementNameControl);

				// Completes a FocusOnBuilding that had to spawn the building first.
				if (info != null && info.family == focusBuilding)
				{
					FocusOnBuilding(focusBuilding);
				}
			}
		}

		void UnspawnInstance(ObjectInfo instance)
		{
			// UnspawnInstance reverses OnBuildingLoaded: it unhooks the click, removes the label,
			// clears the asset name and drops the instance, so isSpawned becomes false.
			Debug.Assert(instance.isSpawned);

			if (instance.clickable)
			{
				instance.gameObject.GetComponent<GameCityObject>().onClick -= OnInstanceClick;
				BuildingInfo info = instance as BuildingInfo;
				ImprovementNameControl cloneImprovementNameControl = _improvementNames[info.family];
				Control.Destroy(cloneImprovementNameControl);
				_improvementNames.Remove(info.family);
			}

			instance.currentAssetName = null;
			
			Game.instance.DestroyObject(instance.gameObject);
			instance.gameObject = null;
		}

		// clickable result
		public void OnInstanceClick(GameCityObject gameObject)
		{
			BuildingInfo buildingInfo = gameObject.buildingInstance as BuildingInfo;
			if (buildingInfo != null)
			{
				// When no next tier exists the building is maxed, and its current tier is shown
				// with the maxed flag instead.
				bool isMaxedImprovement = false;
				ImprovementData improvementData = Game.instance.currentCity.GetNextFamilyImprovementData(buildingInfo.family);
				if (improvementData == null)
				{
					isMaxedImprovement = true;
					improvementData = Game.instance.currentCity.GetImprovementData(buildingInfo.family);
				}

				if (improvementData != null)
				{ 
					Game.instance.views.GetLayoutView<ViewCity>().OnImprovementControlClick(improvementData, isMaxedImprovement);
				}
			}
		}

		public void ShowBuildingUpgrade(string family, bool show)
		{
			// The indexer throws for a family that has no building on this map.
			BuildingInfo info = _gameBuildings[family];
			info.ShowBuildingUpgrade(show);
		}

		public void FocusOnBuilding(string family)
		{
			// The camera is saved only when no focus is active, so chained focuses still return to
			// the view from before the first one.
			if(string.IsNullOrEmpty(focusBuilding))
			{
				_previousCameraPos = isoCamera.position;
				_previousCameraZoom = isoCamera.zoom;
			}

			focusBuilding = family;
			
			// Ah ah very bad look-up like that
			BuildingInfo buildingInfo = _gameBuildings[family];
			
			// Not spawned yet: the load is started and OnBuildingLoaded calls back here once
			// focusBuilding matches.
			if(!buildingInfo.isSpawned)
			{
				SpawnInstance(buildingInfo);
				return;
			}
			
			// With an upgrade, townhall, tradersquare and cathedral use zoom 250 and other
			// families 150; the y offset is 150 for cathedral and 100 for the rest.
			if(buildingInfo.upgrade != null)
			{
				// +100 for town hall because we don't want to be too close to the upgrade.
				float targetZoom = 150f + (family == "townhall" || family == "tradersquare" || family == "cathedral" ? 100 : 0 ); // zoom closer than default zoom because where we want to focus is too far away
				float yAcc = 100f + (family == "cathedral" ? 50 : 0 ); // dirty hack to center the city camera because upgrade rect on x-axis is not enough over actual building rect
				isoCamera.SetWantedZoomAndPosition(targetZoom, buildingInfo.upgrade.transform.position.x, buildingInfo.upgrade.transform.position.y - yAcc, -1.0f);
			}
			else
			{
				// dirty acc on y is because upgraded building will cover the not upgraded one.
				isoCamera.SetWantedZoomAndPosition(150f, buildingInfo.gameObject.transform.position.x, buildingInfo.gameObject.transform.position.y - 50f, -1.0f);
			}

			// Locked mode holds the camera on the target until UnFocusBuilding switches back to
			// free mode.
			isoCamera.cameraMode = IsoCamera.CameraMode.Locked;
			
		}
		
		public void UnFocusBuilding()
		{
			// Does nothing when no building is focused, so it is safe to call repeatedly.
			if(!string.IsNullOrEmpty(focusBuilding))
			{
				focusBuilding = null;
				isoCamera.SetWantedZoomAndPosition(_previousCameraZoom, _previousCameraPos.x, _previousCameraPos.y, -1.0f);
				isoCamera.cameraMode = IsoCamera.CameraMode.Free;
			}
		}
		
		private void Update()
		{
			// Every spawnSpeed seconds (5 by default), up to 25 random picks look for an unlocked
			// customer who is not already walking.
			_deltaTime += Time.deltaTime;
			if(_deltaTime > spawnSpeed)
			{
				// Resetting to zero rather than subtracting drops any leftover time past the
				// interval.
				_deltaTime=0;
				for(int tries = 0; tries < 25; tries ++) // safe guard infinite loop
				{
					//Spawn random customer 
					int rand = UnityEngine.Random.Range(0, Game.instance.user.Customers.Count);
					Customer c = Game.instance.user.Customers[rand];
					if(!c.isLocked && !_customersInCity.ContainsKey(c.Uid))
					{
						SpawnCustomerInCity(c);
						_customersInCity[c.Uid] = c;
						break;
					}
				}
			}
		}

		void OnAiGoOut(CityAI ai)
		{
			// The object name equals the customer Uid, set in SpawnCustomerInCity, so removing it
			// lets that customer be picked again.
			ai.onAiGoOut -= OnAiGoOut;
			_customersInCity.Remove(ai.gameObject.name);
		}

		void SpawnCustomerInCity(Customer customer)
		{
			// Each child of pathsRoot is one path; with none, nothing is created.
			int path_count= pathsRoot.transform.childCount;
			if(0 == path_count)
				return;
			int path = UnityEngine.Random.Range(0,path_count);
			Transform tpath = pathsRoot.transform.GetChild(path);

			string assetName = "baseCityAi";
			CityAI cityAi = Game.instance.assets.CloneGameObject<CityAI>(assetName);
			cityAi.onAiGoOut += OnAiGoOut;
			cityAi.transform.SetParent(npcsRoot.transform);
			cityAi.transform.localPosition = Vector3.zero;

			cityAi.assetName = customer.data.miniAsset;
			cityAi.path = tpath;
			cityAi.gameObject.name = customer.Uid;
			cityAi.reverse = UnityEngine.Random.Range(0,2) == 0; 			// Unused but keep 
		}

		public void ResetBuildingsUpgrades()
		{
			// Reapplies the equipped state of every building's upgrade customization; families
			// without such a customization are skipped.
			foreach(BuildingInfo info in _gameBuildings.Values)
			{
				string upgradeAssetName = info.family + "_upgrade01";
				if (Game.instance.data.cityCustomizationsData.ContainsKey(upgradeAssetName))
				{
					info.ShowBuildingUpgrade(Game.instance.currentCity.IsCustomizationEquiped(Game.instance.data.cityCustomizationsData[upgradeAssetName]));
				}
			}
		}
	}
}
