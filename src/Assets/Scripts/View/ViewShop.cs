/*
 * Runs the shop's isometric world: it builds the floor, the ground, the painted floor tiles and
 * the walls from the layout for the current shop level, then fills that floor with modules and
 * characters. Modules first appear as cheap footprint proxies. A proxy that reports itself visible
 * is queued, and Update drains that queue into asynchronous loads whose callbacks spawn the real
 * GameModule and add it to the floor. The counter module skips the proxy step and is loaded
 * directly, and its load callback is what spawns the queued visitors, workers, bulks and the
 * shopkeeper. Characters are tracked in uid-keyed dictionaries, and each one's go-out event
 * removes it again. Change events on the shop user's level, modules, visitors, bulk and shopkeeper
 * gender drive rebuilds, placements and respawns.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Bellanor.NPC;

namespace Bellanor
{
    /// <summary>
    /// Works on the world, environment and NPC roots, the two cameras, the current floor and the
    /// async node list inherited from ViewIsoWorldBase, so most methods here assume Start has
    /// already run UpdateWorld and a floor exists.
    /// </summary>
    public class ViewShop : ViewIsoWorldBase
    {
        /// <summary>
        /// Layout table read in Start. It is looked up by keys built from the shop level, such as
        /// "layout01" or "layout02", whenever the floor is rebuilt.
        /// </summary>
        private LayoutData _storeFrontLayouts;
        GameObject _modulesRoot;
        private Vector2i[] _visitorsStartPos;
        private Vector2i[] _visitorsDestroyPos;
        private const int NUM_VISITOR_START_POS = 3;
        /// <summary>
        /// Visitors waiting to become AIs. SpawnVisitor adds to it, and SpawnVisitors turns every
        /// entry into an AI and then empties it.
        /// </summary>
        private List<Visitor> _visitorsToSpawn = new List<Visitor>();
        /// <summary>
        /// Visitor AIs currently in the shop, keyed by visitor uid. A pass-by AI is moved into this
        /// table when its customer turns into a real visitor.
        /// </summary>
        private Dictionary<string, VisitorAI> _visitorsInShop = new Dictionary<string, VisitorAI>();
        /// <summary>
        /// AIs walking past the shop, keyed by customer uid. SpawnPassByVisitor checks both this
        /// table and _visitorsInShop so the same customer is not picked twice at once.
        /// </summary>
        private Dictionary<string, VisitorAI> _passByAiInShop = new Dictionary<string, VisitorAI>();
        private ShopKeeperAI _shopkeeper;
        /// <summary>
        /// Seconds accumulated only while NPCs are shown. When it passes TIME_TO_SPWAWN_PASS_BY_AI,
        /// one pass-by spawn is attempted and the timer goes back to zero.
        /// </summary>
        private float _passByAiTimer;
        /// <summary>
        /// Also used in Start as the wait between the scripted NPC's speech-bubble steps.
        /// </summary>
        private const float TIME_TO_SPWAWN_PASS_BY_AI = 10f;
        /// <summary>
        /// Worker AIs keyed by employee uid. OnAiGoOut removes entries by the AI's GameObject name.
        /// </summary>
        private Dictionary<string, WorkerAI> _workersInShop = new Dictionary<string, WorkerAI>();
        /// <summary>
        /// Bulk AIs keyed by bulk uid. An existing entry is reused rather than duplicated when the
        /// bulk visits again.
        /// </summary>
        private Dictionary<string, BulkAI> _bulksInWorld = new Dictionary<string, BulkAI>();

        /// <summary>
        /// Employees queued by SpawnWorker. SpawnWorkers consumes the whole queue and clears it.
        /// </summary>
        private List<Employee> _employeesToSpawn = new List<Employee>();
        /// <summary>
        /// Bulks queued by SpawnBulk, but only while in the Visit state. SpawnBulks consumes and
        /// clears it.
        /// </summary>
        private List<Bulk> _bulksToSpawn = new List<Bulk>();
        private GameObject _ground;
        /// <summary>
        /// Signature shared by SpawnModule and TryPlaceModoleLoaded, so an AsyncModuleLoader can
        /// hand its loaded reference to either one.
        /// </summary>
        private delegate GameModule LoadModuleCallback(Module module, bool moveCamera, LoadingReference loadingRef);

        /// <summary>
        /// FIFO of modules whose proxy became visible. Update always takes index 0, so modules load
        /// in the order their proxies were seen.
        /// </summary>
        private List<Module> _modulesToLoad = new List<Module>();
        /// <summary>
        /// One proxy per module id. The entry is removed when its module is queued, and IsReady
        /// gives every remaining proxy a staggered auto-load timer and then clears the table.
        /// </summary>
        private Dictionary<string, GameModuleProxy> _moduleProxies = new Dictionary<string, GameModuleProxy>();
        /// <summary>
        /// Loaders in flight, keyed by module id. SpawnModuleInternal removes each entry, so an
        /// empty table is part of the IsReady test, and Clean shuts down every loader still listed.
        /// </summary>
        private Dictionary<string, AsyncModuleLoader> _loadingModules = new Dictionary<string, AsyncModuleLoader>();
        /// <summary>
        /// True until the view is first disabled. While it is true, IsReady waits for the AIs and
        /// module loads to finish.
        /// </summary>
        private bool _isFirstLoading = true;
        /// <summary>
        /// Filled in OnViewInit with one entry per direct child of moveArrowsRoot.
        /// </summary>
        private List<SortingOrderHelper> _moveArrows;
        private GameObject _floorRoot;
        private GameObject _wallsRoot;

        private FloorPainter _floorPainter;
        private WallPainter _wallPainter;
        public GameObject floorTilePrefab;
        public Transform moveArrowsRoot;

        /// <summary>
        /// Shuffled copy of the city's members. It is walked round-robin through
        /// _currentCityMemberIndex to pick pass-by shopkeepers.
        /// </summary>
        private List<CityMember> _cityMembers;
        private int _currentCityMemberIndex;
        private WorkerManager _workerManager;
        private const int MINUTES_BETWEEN_PASSBYSHOPKEEPERS_ROTATION = 3;
        /// <summary>
        /// Set when the object is constructed, so the first shopkeeper pass-by needs more than
        /// SECONDS_SPAWN_SHOPKEEPER_PASSBY seconds from then. SpawnPassByVisitor can also set it
        /// into the future to add the rotation pause.
        /// </summary>
        private DateTime _timeSinceLastShopKeeperPassBy = DateTime.Now;
        /// <summary>
        /// Tick count taken when the counter load starts. OnCounterLoaded subtracts it to log how
        /// long the load took.
        /// </summary>
        private long _waitForCounter;
        /// <summary>
        /// Single reference used for the counter asset. The same reference is later passed to
        /// SpawnModule, which instantiates from it.
        /// </summary>
        private LoadingReference _counterRef = new LoadingReference();

        /// <summary>
        /// Created on first access from the FloorPainter asset, parented to the world root and left
        /// inactive until SetWallPainter switches to it. Start and SpawnFloor both touch it, so it
        /// exists before any tile is registered.
        /// </summary>
        public FloorPainter floorPainter
        {
            get
            {
                if (_floorPainter == null)
                {
                    _floorPainter = Game.instance.assets.CloneGameObject<FloorPainter>("FloorPainter");
                    _floorPainter.transform.SetParent(_worldRoot.transform, false);
                    _floorPainter.viewShop = this;
                    _floorPainter.gameObject.SetActive(false);
                }

                return _floorPainter;
            }
        }

        /// <summary>
        /// Uses the same lazy pattern as floorPainter. CreateGround and SpawnWalls access it, so it
        /// exists before any wall registers with it.
        /// </summary>
        public WallPainter wallPainter
        {
            get
            {
                if (_wallPainter == null)
                {
                    _wallPainter = Game.instance.assets.CloneGameObject<WallPainter>("WallPainter");
                    _wallPainter.transform.SetParent(_worldRoot.transform, false);
                    _wallPainter.viewShop = this;
                    _wallPainter.gameObject.SetActive(false);
                }

                return _wallPainter;
            }
        }

        /// <summary>
        /// Set to floorPainter in Start. SetWallPainter deactivates it without a null check, so it
        /// must be set before painting is switched.
        /// </summary>
        public BasePainter currentPainter { get; private set; }

        public enum ShopMode
        {
            eShopMode,
            eEditMode
        };

        private ShopMode _mode = ShopMode.eShopMode;
        /// <summary>
        /// Setting the mode shows or hides the module root and the NPC root together. Update
        /// separately keeps the NPC root hidden for as long as the mode is eEditMode.
        /// </summary>
        public ShopMode mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
                switch (_mode)
                {
                    case ShopMode.eShopMode:
                        _modulesRoot.SetActive(true);
                        _npcsRoot.SetActive(true);
                        break;
                    case ShopMode.eEditMode:
                        _modulesRoot.SetActive(false);
                        _npcsRoot.SetActive(false);
                        break;
                }
            }
        }

        public ShopEditorControl shopEditor { get; set; }

        public List<SortingOrderHelper> MoveArrows
        {
            get { return _moveArrows; }
        }

        public override bool poolView
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true once every AI reports loaded and no module loader is pending, or right away
        /// once the view has been disabled for the first time. Each true return also hands out
        /// auto-load timers and asks for two asset bundles.
        /// </summary>
        public override bool IsReady() 
        {
            // OnDisable clears _isFirstLoading, which is what makes every later call return true
            // without waiting.
            bool loaded = (BaseAI.AllAIsLoaded() && this._loadingModules.Count == 0) || !_isFirstLoading;
			if (loaded)
			{
				// needs to be delayed for start animation too.
				float delay = 5;
				// Staggers the remaining proxies in the dictionary's enumeration order: the first
				// gets 5 s, the next 5.2 s, then 5.4 s, so their real modules start loading one
				// after another.
				foreach (GameModuleProxy gmp in this._moduleProxies.Values)
				{
					gmp.autoLoadTimer = delay;
					delay += 0.2F;
				}
				// After clearing, later calls find no proxies, so each proxy gets its timer only
				// once. Update's own Remove keeps modules that are already queued out of this
				// loop.
				this._moduleProxies.Clear();

                // These bundle loads are requested on every call that returns true, not only the
                // first.
                LoadingManager.instance.ForceLoadAssetBundle("ViewTavern", typeof(GameObject));
                LoadingManager.instance.ForceLoadAssetBundle("barman_front", typeof(GameObject));
			}
            return loaded;
        }

        public void ShowModules(bool visible)
        {
            _modulesRoot.SetActive(visible);
        }

        /// <summary>
        /// Deactivates the current painter before making the chosen one current, activating it and
        /// calling StartPaint. Passing the mode that is already active simply restarts the same
        /// painter.
        /// </summary>
        public void SetWallPainter(bool wallPainterMode)
        {
            currentPainter.gameObject.SetActive(false);

            BasePainter newPainter = null;

            if (wallPainterMode)
            {
                newPainter = wallPainter;
            }
            else
            {
                newPainter = floorPainter;
            }

            currentPainter = newPainter;
            currentPainter.gameObject.SetActive(true);
            currentPainter.StartPaint();
        }

        override protected string WorldName
        {
            get
            {
                return "Shop";
            }
        }

        /// <summary>
        /// Builds the shared interactive NPC list once, then sets up the world: it reads the layout
        /// data, subscribes to level and module changes, creates the module root, builds the floor
        /// through UpdateWorld and shuffles the city members for the pass-by rotation.
        /// </summary>
        protected override void Start()
        {
            // The list is static, so only the first ViewShop to start builds it. Later instances
            // reuse the same entries and their spawn state.
            if (s_interactiveNPCs == null)
            {
                s_interactiveNPCs = new List<InteractiveNPC>();

                InteractiveNPC testNPC = new InteractiveNPC();
                testNPC.Uid = "yue";
                testNPC.MiniAsset = "yue";
                testNPC.HdAsset = "yue_dialog";
                testNPC.Level = "55";
                testNPC.Name = "yue_name";
                testNPC.Class = "class_fighter";
                testNPC.Dialog = new List<string>() { "yue_speech_intro1", "yue_speech_intro2", "yue_speech_intro3" };
                testNPC.Background = "yue_description";
                testNPC.WanderingWaypointGroupIndex = 0;
                testNPC.OnTalkedToAction = InteractiveNPC.EOnTalkedToAction.LeaveScene;
                testNPC.SpawnTrigger = InteractiveNPC.ESpawnTrigger.Timer;
                // A 180 s delay combined with a last spawn time of -180 s means Update's test, 0 -
                // (-180) >= 180, already passes at Time.time 0, so this NPC spawns on the very
                // first Update.
                testNPC.SpawnDelay = 60f * 3f;
                testNPC.LastSpawnTime = -60f * 3f;
                s_interactiveNPCs.Add(testNPC);

                List<string> testAnimationList = new List<string>();
                testAnimationList.Add("idle_staff_ground_pound");
                testAnimationList.Add("idle_staff_pose");
                testAnimationList.Add("idle_staff_raise");
                testAnimationList.Add("idle_staff_spin");

                // The behaviour is one sequence. The NPC enters, then runs three rounds of moving
                // to a random waypoint, showing a quest bubble for TIME_TO_SPWAWN_PASS_BY_AI
                // seconds and hiding it. The first two rounds also play two random animations from
                // the list and reset to idle, and the sequence ends with the NPC leaving.
                testNPC.DefaultBehaviour.EnterSceneAtRandomEntrance();
                testNPC.DefaultBehaviour.MoveToRandomWaypoint();
                testNPC.DefaultBehaviour.ActivateSpeechBubble("icon_quest");
                testNPC.DefaultBehaviour.Wait(TIME_TO_SPWAWN_PASS_BY_AI);
                testNPC.DefaultBehaviour.DeactivateSpeechBubble();
                testNPC.DefaultBehaviour.PlayAnimation(testAnimationList);
                testNPC.DefaultBehaviour.PlayAnimation(testAnimationList);
                testNPC.DefaultBehaviour.PlayResetAnimation("idle");

                testNPC.DefaultBehaviour.MoveToRandomWaypoint();
                testNPC.DefaultBehaviour.ActivateSpeechBubble("icon_quest");
                testNPC.DefaultBehaviour.Wait(TIME_TO_SPWAWN_PASS_BY_AI);
                testNPC.DefaultBehaviour.DeactivateSpeechBubble();
                testNPC.DefaultBehaviour.PlayAnimation(testAnimationList);
                testNPC.DefaultBehaviour.PlayAnimation(testAnimationList);
                testNPC.DefaultBehaviour.PlayResetAnimation("idle");

                testNPC.DefaultBehaviour.MoveToRandomWaypoint();
                testNPC.DefaultBehaviour.ActivateSpeechBubble("icon_quest");
                testNPC.DefaultBehaviour.Wait(TIME_TO_SPWAWN_PASS_BY_AI);
                testNPC.DefaultBehaviour.DeactivateSpeechBubble();

                testNPC.DefaultBehaviour.ExitScene();

                // Serializes the finished sequence with JsonUtility and writes it to the log. The
                // JSON is not kept.
                string serializedStateMachine = JsonUtility.ToJson((object)testNPC.DefaultBehaviour);

                Debug.Log("json:" + serializedStateMachine);
            }

            using (new SimpleScopeProfiler("ViewShop.Start()"))
            {
                base.Start();

                _storeFrontLayouts = Game.instance.data.storeFrontLayout;
                // UpdateWorld looks up a layout in this table, so it must be present before that
                // call.
                Debug.Assert(_storeFrontLayouts != null);

                // Both subscriptions are removed again in OnDestroy.
                Game.instance.currentShopUser.ShopLevel.onChange += OnLevelChange;
                Game.instance.currentShopUser.Modules.onChange += OnModulesChange;

                // Created before UpdateWorld, which destroys its children and places module
                // proxies under it.
                _modulesRoot = new GameObject();
                _modulesRoot.name = "ModulesRoot";
                _modulesRoot.transform.parent = _worldRoot.transform;
                _modulesRoot.transform.localPosition = Vector3.zero;

                _visitorsStartPos = new Vector2i[NUM_VISITOR_START_POS];
                _visitorsStartPos[0] = new Vector2i(58, 7);
                _visitorsStartPos[1] = new Vector2i(1, 9);
                _visitorsStartPos[2] = new Vector2i(58, 11);

                _visitorsDestroyPos = new Vector2i[NUM_VISITOR_START_POS];
                _visitorsDestroyPos[0] = new Vector2i(1, 7);
                _visitorsDestroyPos[1] = new Vector2i(58, 9);
                _visitorsDestroyPos[2] = new Vector2i(1, 11);

                // SpawnModule and RespawnModule call into this manager to refresh working modules,
                // so it is fetched before any module can spawn.
                _workerManager = GetComponent<WorkerManager>();

                // Builds the floor, ground, tiles, walls and module proxies, and starts the
                // counter load that later spawns the characters.
                UpdateWorld();

                (Game.instance.user.Shopkeeper.gender as Field).onChange += OnShopkeeperGenderChange;

                City city = Game.instance.user.City;

                // A copy is taken before shuffling, so the city's own member collection keeps its
                // order.
                _cityMembers = city.members.ToList<CityMember>();
                _cityMembers.FastShuffle();

                // Reading floorPainter here also forces it to be created.
                currentPainter = floorPainter;
            }
        }

        /// <summary>
        /// Reacts only to insertions into the shop user's module list. An inserted module flagged
        /// tryPlace is loaded, dropped at the first free spot, and the camera moves to it. Every
        /// other kind of change is ignored.
        /// </summary>
        private void OnModulesChange(object sender, CallbackArg e)
        {
            FieldListInsertedArg inserted = e as FieldListInsertedArg;
            if (inserted != null)
            {
                Module module = inserted.newValue as Module;

                if (module != null && module.tryPlace)
                {
                    TryPlaceModule(module, true);
                }
            }
        }

        /// <summary>
        /// Once the asset has loaded, spawns the module and scans the grid for the first position
        /// that ValidateModulePos accepts. The scan runs i ascending in the outer loop and j
        /// ascending in the inner loop, both from 0 to N - 2 where N is ShopSizeInGraphicsTile
        /// times SubTilesInGraphicsTiles, so (0,5) is tried before (1,0). If no position validates,
        /// the module keeps the position that LoadFromModule gave it.
        /// </summary>
        private GameModule TryPlaceModoleLoaded(Module module, bool moveCamera, LoadingReference loadRef)
        {
            GameModule gameModule = SpawnModuleInternal(module, loadRef);

            // Find a free node to dump it
            bool found = false;
            for (int i = 0; i < LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles - 1; ++i)
            {
                // The found flag is how the inner loop's break also ends the outer loop.
                if (found == true)
                {
                    break;
                }

                for (int j = 0; j < LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles - 1; ++j)
                {
                    if (_currentFloor.ValidateModulePos(new Vector2i(i, j), gameModule) == eValidateTileId.eValid)
                    {
                        gameModule.IsoPosition = new Vector2i(i, j);
                        found = true;
                        break;
                    }
                }
            }

            gameModule.UpdatePos();
            gameModule.isNewUsingGems = false;

            // There are two outcomes. With the view active, the module waits in NewLimbo for the
            // player and tryPlace is cleared. With the view inactive, the module blocks its nodes
            // and commits the move at once, and tryPlace stays set.
            if (gameObject.activeInHierarchy)
            {
                gameModule.state = GameModule.State.NewLimbo;
                GameModule.UnselectCurrent(true);

                module.tryPlace = false;

                // The camera only moves when a valid spot was actually found.
                if (found && moveCamera)
                {
                    _isoCamera.SetPosition(gameModule.transform.position.x, gameModule.transform.position.y);
                }
            }
            else
            {
                _currentFloor.BlockNodesForModule(gameModule.IsoPosition, module);
                gameModule.ExecuteMove();
            }
            return gameModule;
        }

        private void TryPlaceModule(Module module, bool moveCamera)
        {
            // Unlike the loads started from Update, this loader is not entered in _loadingModules.
            // Its callback runs whenever the asset finishes loading.
            new AsyncModuleLoader(module, moveCamera, TryPlaceModoleLoaded);
        }

        /// <summary>
        /// Removes the three handlers added in Start. ShutDownModules then handles the module
        /// objects through GameModule's static state.
        /// </summary>
        private void OnDestroy()
        {
            Game.instance.currentShopUser.ShopLevel.onChange -= OnLevelChange;
            (Game.instance.user.Shopkeeper.gender as Field).onChange -= OnShopkeeperGenderChange;
            Game.instance.currentShopUser.Modules.onChange -= OnModulesChange;

            _camera = null;

            GameModule.ShutDownModules(true);
        }

        /// <summary>
        /// From now on IsReady stops waiting for AIs and module loads.
        /// </summary>
        private void OnDisable()
        {
            _isFirstLoading = false;
        }

        protected override void Update()
        {
            // Any timer-triggered NPC that is not in the scene spawns once SpawnDelay seconds have
            // passed since LastSpawnTime. Storing the current time restarts its wait.
            for (int i = 0; i < s_interactiveNPCs.Count; i++)
            {
                InteractiveNPC npc = s_interactiveNPCs[i];

                if (npc.InScene == false && npc.SpawnTrigger == InteractiveNPC.ESpawnTrigger.Timer)
                {
                    float TimeNow = UnityEngine.Time.time;
                    if (TimeNow - npc.LastSpawnTime >= npc.SpawnDelay)
                    {
                        npc.LastSpawnTime = TimeNow;
                        SpawnInteractiveNPC(npc);
                    }
                }
            }

            // Normally one module is taken per frame. While ViewManager reports a transition, up
            // to 500 are taken per frame so the queue drains quickly.
            int numModulesPerFrame = 1;
            if (ViewManager.instance.IsInTransition())
            {
                numModulesPerFrame = 500;
            }

            for (int i = 0; i < numModulesPerFrame; ++i)
            {
                if (_modulesToLoad.Count > 0)
                {
                    Module module = _modulesToLoad[0];
                    // The loader calls SpawnModule with moveCamera false once the asset has
                    // arrived.
                    AsyncModuleLoader loader = new AsyncModuleLoader(module, false, SpawnModule);
                    // Registering the loader lets IsReady and Clean see the pending load.
                    // SpawnModuleInternal removes the entry again when it spawns the module.
                    if (!string.IsNullOrEmpty(module.Id))
                        _loadingModules[module.Id] = loader;

                    _modulesToLoad.RemoveAt(0);
                    // Dropping the proxy entry keeps IsReady from also giving this module an
                    // auto-load timer.
                    _moduleProxies.Remove(module.Id);
                }
            }

            // In edit mode or with the camera disabled, the NPC root is hidden, the pass-by timer
            // stops and base.Update is skipped altogether.
            if (isCameraDisabled || mode == ShopMode.eEditMode)
            {
                if (_npcsRoot.gameObject.activeInHierarchy)
                {
                    _npcsRoot.gameObject.SetActive(false);
                }
            }
            else
            {
                if (!_npcsRoot.gameObject.activeInHierarchy)
                {
                    _npcsRoot.gameObject.SetActive(true);
                }

                // At 60 fps the timer passes 10 s after about 601 frames. It is then reset to 0,
                // and any fraction above 10 s is dropped.
                _passByAiTimer += Time.deltaTime;
                if (_passByAiTimer > TIME_TO_SPWAWN_PASS_BY_AI)
                {
                    SpawnPassByVisitor();
                    _passByAiTimer = 0;
                }

                base.Update();
            }
        }

        /// <summary>
        /// Rebuilds the floor for a new shop level while keeping the existing GameModule objects.
        /// Modules are shut down, the environment is cleared, and a new floor, ground and nav mesh
        /// are built. The AIs are then moved onto the new floor, nodes are blocked, and the same
        /// module objects are added back and re-initialised.
        /// </summary>
        private void OnLevelChange(object sender, CallbackArg e)
        {
            GameModule.UnselectCurrent(true);

            // Keep a list to delete them afterwards
            GameModule[] currentModulesObject = _modulesRoot.GetComponentsInChildren<GameModule>();
            // The array is collected before ShutDown and reused below, so the very same objects
            // return on the new floor.
            foreach (GameModule module in currentModulesObject)
            {
                module.ShutDown();
            }

            List<GameObject> childs = new List<GameObject>();
            // Children are copied to a list first, so destroying them does not change the
            // transform hierarchy while it is being enumerated.
            foreach (Transform child in _envRoot.transform)
            {
                childs.Add(child.gameObject);
            }
            childs.ForEach(delegate(GameObject child)
            {
                Game.instance.DestroyObject(child);
            });

            // The key uses the next level number padded to two digits, so ShopLevel 2 gives
            // "layout03" and ShopLevel 9 gives "layout10".
            string layoutKey = String.Format("{0}{1:D2}", "layout", Game.instance.currentShopUser.ShopLevel + 1);
            _currentFloor = new Floor(_storeFrontLayouts.GetLayout(layoutKey));
            _currentFloor.Setup(_camera, _worldRoot.transform);

            // CreateGround replaces the ground prefab only when its name changes for the new
            // level, and it respawns the floor tiles and walls every time.
            CreateGround();

            UpdateNavMesh();

            // Moves every tracked AI onto the new floor and resets its exit position.
            UpdateAIs();

            // Node blocking for all placed modules is taken from the data before the objects are
            // added back. Limbo modules are left out of both loops.
            foreach (Module module in Game.instance.currentShopUser.Modules)
            {
                if (module.inLimbo)
                {
                    continue;
                }

                _currentFloor.BlockNodesForModule(module);
            }

            foreach (GameModule module in currentModulesObject)
            {
                if (module.module.inLimbo)
				{
					continue;
				}

				_currentFloor.AddModule(module);
                module.Init();
            }

            // Runs every async loader found anywhere under this view, including the ones in the
            // new ground.
            _asynNodes = base.transform.GetComponentsInChildren<AsyncGameobjectLoader>();
            if (_asynNodes != null && _asynNodes.Length > 0)
            {
                for (int i = 0; i < _asynNodes.Length; ++i)
                {
                    _asynNodes[i].Load();
                }
            }

            // Static sorting is refreshed last, after the ground, walls and modules are all in
            // place.
            SortingManager sortingManager = Bootstrap.instance.GetSingleObject(Bootstrap.ObjectCacheType.SortingManager) as SortingManager;
            sortingManager.UpdateStaticSorting();
        }

        /// <summary>
        /// Builds the scene object for a module: a wrapper root under _modulesRoot holds the
        /// GameModule instantiated from the loaded reference. When instantiation returns null, it
        /// falls back to the generic "GameModule" prefab and loads the sprite by asset name. It
        /// returns null when the module or its data is null. It does not add the module to the
        /// floor, which is left to callers. RespawnModule later destroys the wrapper as the
        /// GameModule's parent.
        /// </summary>
        private GameModule SpawnModuleInternal(Module module, LoadingReference prefab)
        {
            if (module == null || module.Data == null)
            {
                return null;
            }

            GameObject moduleRoot = Game.instance.assets.CloneGameObject("GameModuleRoot");
            moduleRoot.transform.parent = _modulesRoot.transform;
            moduleRoot.transform.localPosition = Vector3.zero;
            moduleRoot.transform.localScale = Vector3.one;

            // The wrapper is named after the module's asset name with "root" appended.
            moduleRoot.name = module.GetAssetName() + "root";

            GameModule gameModule = null;
            GameObject obj = prefab.Instanciate<GameObject>();

            if (obj != null)
            {
                gameModule = obj.GetComponent<GameModule>();
            }
            else
            {
                obj = Game.instance.assets.CloneGameObject("GameModule");
                gameModule = obj.GetComponent<GameModule>();
                gameModule.LoadSprite(module.GetAssetName());
            }

            gameModule.transform.parent = moduleRoot.transform;
            gameModule.transform.localPosition = Vector3.zero;
            gameModule.transform.localScale = Vector3.one;
            gameModule.isoWorld = this;
            gameModule.isoCamera = _camera;
            // LoadFromModule runs after the object is parented and wired to the world and camera.
            gameModule.LoadFromModule(module);

            gameModule.gameObject.name = module.GetAssetName();

            // Every module needs a trigger PolygonCollider2D. Adding one at runtime works, but it
            // is logged as a slow path.
            PolygonCollider2D collider = gameModule.gameObject.GetComponent<PolygonCollider2D>();
            if (collider == null)
            {
                Logger.Log(LogCategory.Warning, "Game module {0} don't have PolygonCollider2D in it's prefabs, will have a loading perf hit", gameModule.name);

                collider = gameModule.gameObject.AddComponent<PolygonCollider2D>();
                collider.isTrigger = true;
            }

            gameModule.UpdatePos();

            gameModule.LoadSprite();

            // This removal is what lets _loadingModules become empty for IsReady.
            if (!string.IsNullOrEmpty(module.Id))
                _loadingModules.Remove(module.Id);

            return gameModule;
        }
        /// <summary>
        /// Shared by every ViewShop instance. Start builds it once, and Update scans it each frame.
        /// </summary>
        private static List<InteractiveNPC> s_interactiveNPCs = null;

        /// <summary>
        /// Callback for the loads queued from Update and for the counter. Limbo modules are
        /// skipped. A module at exactly (65536, 65536) is handed to TryPlaceModule for a grid
        /// search without moving the camera, and null is returned. Any other module is spawned and
        /// added to the floor.
        /// </summary>
        private GameModule SpawnModule(Module module, bool moveCamera, LoadingReference prefab)
        {
            if (module.inLimbo)
            {
                return null;
            }

            if (module.X == 65536 && module.Y == 65536)
            {
                TryPlaceModule(module, false);
                return null;
            }

            GameModule gameModule = SpawnModuleInternal(module, prefab);
            if (gameModule == null)
            {
                return null;
            }

            gameModule.UpdatePos();

            _currentFloor.AddModule(gameModule);

            // Spawning a Discipline module triggers a refresh of the worker manager's working
            // modules.
            if (module.speciality != null && module.speciality.speciality == ModuleSpecialityData.Speciality.Discipline)
                _workerManager.UpdateWorkingModules();

            return gameModule;
        }

        /// <summary>
        /// Creates one floor tile per graphics cell under FloorRoot and registers each tile with
        /// the floor painter. Where the saved floor string has a character for a tile, that
        /// character's texture is loaded. Running it again first destroys the previous tiles.
        /// </summary>
        protected void SpawnFloor()
        {
            if (_floorRoot == null)
            {
                _floorRoot = new GameObject("FloorRoot");
                _floorRoot.transform.SetParent(_ground.transform, false);
            }
            else
            {
                Utils.DestroyChildren(_floorRoot.transform, true);
            }

            // A null or empty customization becomes an empty string, so the length checks below
            // simply skip every texture load.
            string floorLayout = !string.IsNullOrEmpty(Game.instance.currentShopUser.ShopCustomizations.Floor.value) ? Game.instance.currentShopUser.ShopCustomizations.Floor.value : string.Empty;

            using (new SimpleScopeProfiler("ViewShop.SpawnFloor()"))
            {
                for (int i = 0; i < _currentFloor.gfxSizeX; ++i)
                {
                    for (int j = 0; j < _currentFloor.gfxSizeY; ++j)
                    {
                        IsoPlacementGfxTile tile = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("shopFloorTile");
                        tile.isoPos = new Vector2i(i, j) + _currentFloor.origin;
                        tile.gameObject.name = "tile_" + i + "_" + j;
                        tile.transform.SetParent(_floorRoot.transform, false);
                        tile.PlaceFromIsoPos();
                        floorPainter.RegisterTile(tile.isoPos, tile.gameObject);

                        // The string is read row by row with j varying fastest. With gfxSizeY 8,
                        // tile (2,3) uses character 2*8+3 = 19. Tiles past the end of the string
                        // keep the prefab's look.
                        if (i * _currentFloor.gfxSizeY + j < floorLayout.Length)
                        {
                            // Each character is turned into a one-character string key for
                            // ShopCustomizationsFloorIdentifiers.
                            string textureName = Game.instance.data.ShopCustomizationsFloorIdentifiers[Convert.ToString(floorLayout[i * _currentFloor.gfxSizeY + j])].texture;
                            tile.LoadTextureAsync( textureName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one wall segment per cell along two edges of the floor, plus two tips and a
        /// corner, under the Walls root. Each segment registers with the wall painter and takes its
        /// texture from the saved wall string.
        /// </summary>
        protected void SpawnWalls()
        {
            if (_wallsRoot == null)
            {
                _wallsRoot = new GameObject("Walls");
                _wallsRoot.transform.SetParent(_ground.transform, false);
            }
            else
            {
                Utils.DestroyChildren(_wallsRoot.transform, true);
            }

            string wallLayout = !string.IsNullOrEmpty(Game.instance.currentShopUser.ShopCustomizations.Wall.value) ? Game.instance.currentShopUser.ShopCustomizations.Wall.value : string.Empty;

            using (new SimpleScopeProfiler("ViewShop.SpawnWalls()"))
            {
                // The first edge runs along x at y = gfxSizeY, mirrored with an x scale of -1, and
                // uses wall characters 0 to gfxSizeX - 1.
                for (int i = 0; i < _currentFloor.gfxSizeX; ++i)
                {
                    IsoPlacementGfxTile wall = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("rightWall");
                    wall.isoPos = new Vector2i(i, _currentFloor.gfxSizeY) + _currentFloor.origin;
                    wall.gameObject.name = "wall_" + wall.isoPos.x + "_" + wall.isoPos.y;
                    wall.transform.SetParent(_wallsRoot.transform, false);
                    wall.transform.localScale = new Vector3(-1, 1, 1);
                    wall.PlaceFromIsoPos();

                    wallPainter.RegisterWall(wall.isoPos, wall.gameObject);
                    wall.GetComponent<PolygonCollider2D>().enabled = false;
                    if (i < wallLayout.Length)
                    {
                        string textureName = Game.instance.data.ShopCustomizationsWallIdentifiers[Convert.ToString(wallLayout[i])].texture;
                        wall.LoadTextureAsync(textureName);
                    }
                }
                // The second edge sits at x = gfxSizeX, is not mirrored and shows its shadow. Its
                // characters continue after the first edge, so with gfxSizeX 6 and gfxSizeY 8
                // these walls read characters 6 to 13.
                for (int i = 0; i < _currentFloor.gfxSizeY; ++i)
                {
                    IsoPlacementGfxTile wall = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("rightWall");
                    wall.isoPos = new Vector2i(_currentFloor.gfxSizeX, i) + _currentFloor.origin;
                    wall.gameObject.name = "wall_" + wall.isoPos.x + "_" + wall.isoPos.y;
                    wall.transform.SetParent(_wallsRoot.transform, false);
                    wall.transform.localScale = new Vector3(1, 1, 1);
                    wall.PlaceFromIsoPos();

                    wallPainter.RegisterWall(wall.isoPos, wall.gameObject);

                    wall.GetComponent<PolygonCollider2D>().enabled = false;
                    wall.GetComponent<WallShadow>().shadow.gameObject.SetActive(true);
                    if (_currentFloor.gfxSizeX + i < wallLayout.Length)
                    {
                        string textureName = Game.instance.data.ShopCustomizationsWallIdentifiers[Convert.ToString(wallLayout[_currentFloor.gfxSizeX + i])].texture;
                        wall.LoadTextureAsync(textureName);
                    }
                }

                // The tips go at the outer end of each edge and the corner goes where the two
                // edges meet, at (gfxSizeX, gfxSizeY). All three are offset by the floor origin
                // like the segments.
                IsoPlacementGfxTile tile = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("Wall_Tip");
                tile.isoPos = new Vector2i(0, _currentFloor.gfxSizeY)  + _currentFloor.origin;
                tile.transform.SetParent(_wallsRoot.transform, false);
                tile.PlaceFromIsoPos();

                IsoPlacementGfxTile tile2 = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("Wall_Tip");
                tile2.isoPos = new Vector2i(_currentFloor.gfxSizeX, 0) + _currentFloor.origin;
                tile2.transform.SetParent(_wallsRoot.transform, false);
                // The second tip is mirrored and narrowed to 0.9 in x, and it keeps its y and z
                // scale.
                tile2.transform.localScale = new Vector3(-0.9f, tile2.transform.localScale.y, tile2.transform.localScale.z);
                tile2.PlaceFromIsoPos();

                IsoPlacementGfxTile tile3 = Game.instance.assets.CloneGameObject<IsoPlacementGfxTile>("Wall_Corner");
                tile3.isoPos = new Vector2i(_currentFloor.gfxSizeX, _currentFloor.gfxSizeY) + _currentFloor.origin;
                tile3.transform.SetParent(_wallsRoot.transform, false);
                tile3.PlaceFromIsoPos();
            }
        }

        /// <summary>
        /// Shows or hides the bubbles on every visitor in the shop, every worker and the
        /// shopkeeper, and on each module's resource bubble. Pass-by AIs and bulks are not touched.
        /// </summary>
        public void ActivateBubbles(bool activate)
        {
            foreach (VisitorAI visitorAi in _visitorsInShop.Values)
            {
                visitorAi.ActivateBubble(activate);
            }

            foreach (WorkerAI workerAi in _workersInShop.Values)
            {
                workerAi.ActivateBubble(activate);
            }

            if (_shopkeeper != null)
            {
                _shopkeeper.ActivateBubble(activate);
            }

            foreach (GameModule module in _modulesRoot.GetComponentsInChildren<GameModule>())
            {
                if (module.ResourceBubble != null)
                {
                    module.ResourceBubble.gameObject.SetActive(activate);
                }
            }
        }

        /// <summary>
        /// Replaces a module's scene object with a freshly loaded one built from the same Module
        /// data. If any module was selected beforehand, the new object is put back in the Selected
        /// mode.
        /// </summary>
        public void RespawnModule(GameModule gameModule)
        {
            bool reselectCurrent = false;
            if (GameModule.hasCurrentSelected)
            {
                reselectCurrent = true;
            }

            Module module = gameModule.module;
            // The order matters: the move is stopped and the selection cleared before the module
            // leaves the floor, and only then is the whole wrapper root destroyed.
            _currentFloor.StopMoveModule();

            GameModule.UnselectCurrent(true);

            _currentFloor.RemoveModule(gameModule);

            gameModule.gameObject.SetActive(false);
            // DestroyImmediate removes the wrapper made by SpawnModuleInternal at once instead of
            // at the end of the frame.
            UnityEngine.Object.DestroyImmediate(gameModule.gameObject.transform.parent.gameObject);

            LoadingReference loadingref = new LoadingReference();
            // When the load reports back, the new object is spawned with a spawn animation,
            // reloaded from the same Module, put back on the floor, and the worker manager is
            // refreshed.
            loadingref.OnAsyncResult = delegate(LoadResult res)
            {
                GameModule gm2 = SpawnModuleInternal(module, loadingref);
                gm2.animateSpawn = true;

                gm2.UpdatePos();
                gm2.LoadFromModule(module);

                _currentFloor.AddModule(gm2);

                _workerManager.UpdateWorkingModules();

                if (reselectCurrent)
                {
                    gm2.selectionMode = GameModule.SelectionMode.Selected;
                }
            };

            loadingref.LoadAsync(module.GetAssetName(), typeof(GameObject));
        }

        /// <summary>
        /// Takes a module off the floor and clears its selection and move. The object itself is
        /// left alive.
        /// </summary>
        public void AddModuleInLimbo(GameModule gameModule)
        {
            GameModule.UnselectCurrent(true);
            _currentFloor.RemoveModule(gameModule);
            _currentFloor.StopMoveModule();
        }

        /// <summary>
        /// Applies the tutorial's forced position and flip. If that spot is invalid, it scans
        /// downward from the top indices, i outer and j inner, both stopping at 1, and takes the
        /// first valid spot. The assert reports when no spot was found.
        /// </summary>
        private void PlaceModuleForTutorial(GameModule gameModule)
        {
            gameModule.IsoPosition = Game.instance.user.ForcedModulePosition;

            if (Game.instance.user.ForceModuleFlip)
            {
                gameModule.Flip();
            }

            if (_currentFloor.ValidateModulePos(gameModule.IsoPosition, gameModule) != eValidateTileId.eValid)
            {
                bool found = false;
                for (int i = (LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles) - 1; i > 0; --i)
                {
                    if (found == true)
                    {
                        break;
                    }

                    for (int j = (LayoutData.ShopSizeInGraphicsTile * LayoutData.SubTilesInGraphicsTiles) - 1; j > 0; --j)
                    {
                        if (_currentFloor.ValidateModulePos(new Vector2i(i, j), gameModule) == eValidateTileId.eValid)
                        {
                            gameModule.IsoPosition = new Vector2i(i, j);
                            found = true;
                            break;
                        }
                    }
                }

                Debug.Assert(found);
            }        
        }

        /// <summary>
        /// Creates a level-1 module of the given family. Once its asset loads successfully, the
        /// module is spawned in state New at the tutorial position or centred on the mouse's iso
        /// position. A failed load does nothing.
        /// </summary>
        public void PlaceNewModule(ModuleData moduleData, bool useGems)
        {
            Module newModule = new Module();
            newModule.Family.value = moduleData.family;
            newModule.Level.value = 1;

            LoadingReference loadingRef = new LoadingReference();
            loadingRef.OnAsyncResult += delegate(LoadResult res)
            {
                if (res != LoadResult.Success)
                {
                    return;
                }

                GameModule gameModule = SpawnModuleInternal(newModule, loadingRef);

                if (Game.instance.user.ForceModulePosition)
                {
                    PlaceModuleForTutorial(gameModule);
                }
                else
                {
                    Vector2i pos = new Vector2i();
                    _currentFloor.GetIsoPosFromMouse(out pos.x, out pos.y);

                    // The cursor is centred with integer halves: width 3 and height 2 shift the
                    // module by (-1, -1), and width 4 shifts it by -2.
                    gameModule.IsoPosition = pos + new Vector2i(-moduleData.width / 2, -moduleData.height / 2);
                }

                gameModule.UpdatePos();
                gameModule.state = GameModule.State.New;
                gameModule.isNewUsingGems = useGems;

                // In tutorial placement the new module starts unselected. The forced-position flag
                // is then cleared, so only one placement uses it.
                if (Game.instance.user.ForceModulePosition)
                {
                    GameModule.UnselectCurrent(true);
                }

                Game.instance.user.ForceModulePosition = false;
            };

            loadingRef.LoadAsync(newModule.GetAssetName(), typeof(GameObject));
        }

        /// <summary>
        /// Writes the mouse position minus one into the module's X and Y before loading, so the
        /// object spawned in state NewLimbo starts one cell lower on each axis than the cursor. The
        /// module is not added to the floor here.
        /// </summary>
        public void PlaceModuleFromLimbo(Module newModule)
        {
            Vector2i pos = new Vector2i();
            _currentFloor.GetIsoPosFromMouse(out pos.x, out pos.y);

            newModule.X.value = pos.x - 1;
            newModule.Y.value = pos.y - 1;

            LoadingReference loadRef = new LoadingReference();
            loadRef.OnAsyncResult += delegate(LoadResult res)
            {
                if (res != LoadResult.Success)
                {
                    return;
                }

                GameModule gameModule = SpawnModuleInternal(newModule, loadRef);
                gameModule.state = GameModule.State.NewLimbo;
            };

            loadRef.LoadAsync(newModule.GetAssetName(), typeof(GameObject));
        }

        /// <summary>
        /// If a shopkeeper exists and the player is not visiting, it is only bound to the current
        /// floor. Otherwise a new one is created from "baseShopKeeper", using male assets for
        /// gender "m" and female assets for anything else. It is then teleported to lastPos or to a
        /// free shop counter node.
        /// </summary>
        private void SpawnShopKeeper(bool useLastPos = false, Vector2i lastPos = default(Vector2i))
        {
            string shopKeeperName = "baseShopKeeper";

            if (_shopkeeper != null && !Game.instance.visiting)
            {
                _shopkeeper.floor = _currentFloor;
            }
            else
            {
                Transform newShopKeeper = Game.instance.assets.CloneGameObject<Transform>(shopKeeperName);

                newShopKeeper.transform.parent = _npcsRoot.transform;
                newShopKeeper.name = shopKeeperName;
                _shopkeeper = newShopKeeper.gameObject.GetComponent<ShopKeeperAI>();

                string genderPath = Game.instance.currentShopUser.Shopkeeper.gender == "m" ? "male" : "female";

                _shopkeeper.aiName = "shop_keeper_" + genderPath + "_front";
                _shopkeeper.assetName = "shop_keeper_" + genderPath;
                _shopkeeper.floor = _currentFloor;

                if (useLastPos)
                {
                    _shopkeeper.Teleport(_currentFloor.GetNavNode(lastPos.x, lastPos.y));
                }
                else
                {
                    _shopkeeper.Teleport(_currentFloor.GetFreeNavNode(eFloorId.eShopCounter, _shopkeeper));
                }
            }
        }

        /// <summary>
        /// Rebuilds the shopkeeper with the new gender's assets. The child named "baseShopKeeper"
        /// is found, its iso position is remembered and it is destroyed, and then a new one is
        /// spawned at the same node. If no such child exists, a fresh shopkeeper is placed at the
        /// counter.
        /// </summary>
        private void OnShopkeeperGenderChange(object sender, CallbackArg e)
        {
            Transform shopKeeper = _npcsRoot.transform.Find("baseShopKeeper");
            if (shopKeeper)
            {
                // Deactivated before the destroy call, so the old shopkeeper stops showing and
                // updating right away.
                shopKeeper.gameObject.SetActive(false);

                Vector2i pos = new Vector2i(shopKeeper.GetComponent<BaseAI>()._isoX, shopKeeper.GetComponent<BaseAI>()._isoY);
                Game.Destroy(shopKeeper.gameObject);
                // Clearing the field makes SpawnShopKeeper build a new shopkeeper instead of only
                // rebinding the old one.
                _shopkeeper = null;

                SpawnShopKeeper(true, pos);
            }
            else
            {
                SpawnShopKeeper();
            }
        }

        /// <summary>
        /// Only queues the visitor. Nothing appears until SpawnVisitors runs from OnCounterLoaded
        /// or from a visitor change.
        /// </summary>
        public void SpawnVisitor(Visitor visitor)
        {
            _visitorsToSpawn.Add(visitor);
        }

        /// <summary>
        /// Handles three cases. A pass-by AI for the same uid is turned into a visitor. A visitor
        /// already in the shop is sent in again. Any other visitor gets a new AI.
        /// </summary>
        private void SpawnVisitorInternal(Visitor visitor, bool teleport)
        {
            if (_passByAiInShop.ContainsKey(visitor.Uid))
            {
                VisitorAI ai = _passByAiInShop[visitor.Uid];
                // Moving the AI between the tables keeps OnAiGoOut removing it from the right one
                // later.
                _visitorsInShop[visitor.Uid] = _passByAiInShop[visitor.Uid];
                _passByAiInShop.Remove(visitor.Uid);

                ai.passBy = false;
                ai.CreateAiBubble();
                ai.VisitorGoInShop(visitor);
            }
            else if (_visitorsInShop.ContainsKey(visitor.Uid))
            {
                VisitorAI visitorAi = _visitorsInShop[visitor.Uid];
                visitorAi.VisitorGoInShop(visitor);
            }
            else
            {
                // A new visitor either appears on a free shop node when teleport is set, or walks
                // in from the path start that CreateVisitorAI set.
                VisitorAI visitorAi = CreateVisitorAI(visitor.Customer, false);

                visitorAi.teleport = teleport;
                if (teleport)
                {
                    visitorAi.Teleport(_currentFloor.GetFreeNavNode(eFloorId.eShop, visitorAi));
                }
                else
                {
                    visitorAi.SetPathToGoInShop(visitor);
                }

                _visitorsInShop[visitor.Uid] = visitorAi;
            }
        }

        /// <summary>
        /// Creates a pass-by AI with passBy set and sends it straight to the exit, so it walks from
        /// the path start to the end and destroys itself. It is registered so OnAiGoOut and the
        /// spawn checks can find it.
        /// </summary>
        private void SpawnPassByVisitorInternal(Customer customer)
        {
            VisitorAI ai = CreateVisitorAI(customer, true);

            ai.teleport = false;
            ai.passBy = true;

            _passByAiInShop[customer.Uid] = ai;

            ai.GoOutAndDestroy();
        }

        /// <summary>
        /// Shared setup for visitor and pass-by AIs: the clone goes under the NPC root, is bound to
        /// the floor and named by customer uid, and starts at the start of the world path with the
        /// path's end as its exit.
        /// </summary>
        private VisitorAI CreateVisitorAI(Customer customer, bool passBy)
        {
            string visitorName = "baseVisitor";
            Transform instance = Game.instance.assets.CloneGameObject<Transform>(visitorName);

            // put into NPC root
            instance.transform.parent = _npcsRoot.transform;

            IsoWorldPath isoPath = GetIsoWorldPath();

            VisitorAI visitorAi = instance.gameObject.GetComponent<VisitorAI>();
            visitorAi.floor = _currentFloor;
            visitorAi.aiName = (string)customer.Uid;
            visitorAi.assetName = customer.data.miniAsset;
            // This subscription is what removes the AI from the tracking tables when it leaves.
            // OnAiGoOut matches by GameObject name, which is set below to the customer uid.
            visitorAi.onAiGoOut += OnAiGoOut;
            visitorAi.goOutPos = isoPath.endPos;
            instance.gameObject.name = customer.Uid;

            // The AI starts at the path start. Callers may teleport it again afterwards.
            visitorAi.Teleport(isoPath.startPos);

            return visitorAi;
        }

        /// <summary>
        /// Spawns the NPC and starts its behaviour with the AI's own state data. Marking it InScene
        /// stops Update's timer from spawning it again.
        /// </summary>
        private void SpawnInteractiveNPC(InteractiveNPC npc)
        {
            InteractiveNPCAI ai = CreateInteractiveNPCAI(npc);

            npc.DefaultBehaviour.Start(ai.DefaultBehaviourStateData);

            npc.InScene = true;
        }

        private InteractiveNPCAI CreateInteractiveNPCAI(InteractiveNPC npc)
        {
            string visitorName = "baseInteractiveNPC";
            Transform instance = Game.instance.assets.CloneGameObject<Transform>(visitorName);

            //Parent this instance to the NPC root
            instance.transform.parent = _npcsRoot.transform;

            InteractiveNPCAI ai = instance.gameObject.GetComponent<InteractiveNPCAI>();
            ai.DefaultBehaviourStateData = new NPCBehaviour.StateData(ai);
            ai.NPC = npc;
            ai.CreateAiBubble();

            // The wandering waypoint group comes from the current ground's Ground component,
            // picked by the NPC's group index.
            ai.WanderingWaypointGroup = _ground.GetComponent<Ground>().GetWaypointGroupForWanderingNPCs(npc.WanderingWaypointGroupIndex);
            ai.floor = _currentFloor;
            ai.aiName = npc.Uid;
            ai.assetName = npc.MiniAsset;
            ai.onAiGoOut += OnAiGoOut;
            instance.gameObject.name = npc.Uid;

            IsoWorldPath isoPath = GetIsoWorldPath();
            ai.goOutPos = isoPath.endPos;

            // Only NPCs that enter at the start position are teleported here. Other entry types
            // are left to the behaviour.
            if (npc.DefaultBehaviour.EnterSceneInstruction.EntryType == NPCSequenceItem_EnterScene.EEntryType.AtStartPosition)
            {
                ai.Teleport(isoPath.startPos);
            }

            return ai;
        }

        /// <summary>
        /// Skips the city member with the current shop's player name. Anyone else walks past as a
        /// shopkeeper with gender-based assets and is destroyed at the path end.
        /// </summary>
        private void SpawnPassByShopKeeper(CityMember cityMember)
        {
            if (cityMember.playername == (string)Game.instance.currentShopUser.PlayerName)
            {
                return;
            }

            string shopKeeperName = "basePassByShopKeeper";
            Transform newShopKeeper = Game.instance.assets.CloneGameObject<Transform>(shopKeeperName);

            newShopKeeper.transform.parent = _npcsRoot.transform;
            newShopKeeper.name = shopKeeperName;
            PassByShopKeeperAI passByShopKeeperAi = newShopKeeper.gameObject.GetComponent<PassByShopKeeperAI>();

            passByShopKeeperAi.cityMember = cityMember;

            string genderPath = cityMember.shopkeeper.gender == "m" ? "male" : "female";

            passByShopKeeperAi.aiName = "shop_keeper_" + genderPath + "_front";
            passByShopKeeperAi.assetName = "shop_keeper_" + genderPath;
            passByShopKeeperAi.floor = _currentFloor;

            IsoWorldPath isoPath = GetIsoWorldPath();
            passByShopKeeperAi.Teleport(isoPath.startPos);
            passByShopKeeperAi.goOutPos = isoPath.endPos;
            passByShopKeeperAi.GoOutAndDestroy();
        }

        private void SpawnVisitors(bool teleport)
        {
            foreach (Visitor visitor in _visitorsToSpawn)
            {
                SpawnVisitorInternal(visitor, teleport);
            }

            _visitorsToSpawn.Clear();
        }

        private const float SECONDS_SPAWN_SHOPKEEPER_PASSBY = 30f;
        /// <summary>
        /// Picks what walks past next. A city member's shopkeeper is chosen when enough time has
        /// passed since the last one, and otherwise a random eligible customer.
        /// </summary>
        private void SpawnPassByVisitor()
        {
            TimeSpan sinceLastShopkeeper = DateTime.Now - _timeSinceLastShopKeeperPassBy;

            // Update only calls this when the 10 s timer fires, so a shopkeeper appears at the
            // first call after more than 30 s have passed.
            if (_cityMembers.Count > 0 && sinceLastShopkeeper.TotalSeconds > SECONDS_SPAWN_SHOPKEEPER_PASSBY)
            {
                CityMember c = _cityMembers[_currentCityMemberIndex];
                _currentCityMemberIndex = (_currentCityMemberIndex + 1) % _cityMembers.Count;

                // After the last member in the list, the timestamp is pushed 3 minutes ahead. With
                // four members, three gaps are about 30 s, and the wrap back to member 0 takes
                // about 3.5 minutes.
                if (_currentCityMemberIndex == 0)
                {
                    _timeSinceLastShopKeeperPassBy = DateTime.Now + new TimeSpan(0, MINUTES_BETWEEN_PASSBYSHOPKEEPERS_ROTATION, 0);
                }
                else
                {
                    _timeSinceLastShopKeeperPassBy = DateTime.Now;
                }

                SpawnPassByShopKeeper(c);
            }
            else
            {
                // Otherwise, up to 25 random draws are made for an eligible customer. If none
                // qualifies, no one walks past until the timer fires again.
                for (int i = 0; i < 25; i++)
                {
                    int index = UnityEngine.Random.Range(0, Game.instance.user.Customers.Count);
                    Customer customer = Game.instance.user.Customers[index];
                    // A customer qualifies when the player's level has reached its passByLvl or
                    // the customer is not locked.
                    if (Game.instance.user.Level >= customer.data.passByLvl || !customer.isLocked)
                    {
                        // The customer must also be outside a quest and not already in either AI
                        // table.
                        if (!customer.InQuest
                            && !_visitorsInShop.ContainsKey(customer.Uid)
                            && !_passByAiInShop.ContainsKey(customer.Uid))
                        {
                            SpawnPassByVisitorInternal(customer);
                            break;
                        }
                    }
                }
            }
        }

        public VisitorAI GetVisitor(string visitorName)
        {
            if (_visitorsInShop.ContainsKey(visitorName))
            {
                return _visitorsInShop[visitorName];
            }
            return null;
        }

        public GameModule FindGameModule(string id)
        {
            if (_currentFloor == null)
            {
                return null;
            }

            return _currentFloor.FindGameModule(id);
        }

        public WorkerAI FindWorkerAi(string name)
        {
            if (_workersInShop.ContainsKey(name))
            {
                return _workersInShop[name];
            }
            return null;
        }

        public void SpawnWorker(Employee emp)
        {
            _employeesToSpawn.Add(emp);
        }

        /// <summary>
        /// A newly hired worker is spawned at once and moved to the path start. That worker, or an
        /// existing one, is then sent to a free workshop node.
        /// </summary>
        public void HireWorker(Employee employee)
        {
            if (!_workersInShop.ContainsKey(employee.Uid))
            {
                SpawnWorker(employee);
                SpawnWorkers();

                Vector2i startPos = GetIsoWorldPath().startPos;
                Transform trans = _workersInShop[employee.Uid].transform;
                // Converts iso coordinates to a local position, so a start of (3,4) becomes 3 *
                // xUnitVector + 4 * yUnitVector.
                trans.localPosition = startPos.x * Floor.xUnitVector + startPos.y * Floor.yUnitVector;
            }

            WorkerAI ai = _workersInShop[employee.Uid];
            ai.GoTo(_currentFloor.GetFreeNavNode(eFloorId.eWorkshop, ai));
        }

        /// <summary>
        /// A bulk change queues the bulk if it is in the Visit state, then spawns it walking in
        /// rather than teleported.
        /// </summary>
        private void OnBulkChanges(object sender, CallbackArgs args)
        {
            SpawnBulk();
            SpawnBulks(false);
        }

        private void SpawnBulk()
        {
            Bulk bulk = Game.instance.user.Bulk;

            if (bulk.currentState == Bulk.State.Visit)
            {
                _bulksToSpawn.Add(bulk);
            }
        }

        private void SpawnBulks(bool teleport)
        {
            foreach (Bulk visitor in _bulksToSpawn)
            {
                SpawnBulkInternal(visitor, teleport);
            }

            _bulksToSpawn.Clear();
        }


        /// <summary>
        /// A null uid is ignored. A bulk that already has an AI is sent into the shop again instead
        /// of being duplicated.
        /// </summary>
        private void SpawnBulkInternal(Bulk bulk, bool teleport)
        {
            if (bulk.uid == null)
                return;

            if (_bulksInWorld.ContainsKey(bulk.uid))
            {
                BulkAI bulkAi = _bulksInWorld[bulk.uid];

                bulkAi.GoInShop();
            }
            else
            {
                BulkAI bulkAi = CreateBulkAI(bulk, teleport);
                _bulksInWorld[bulk.uid] = bulkAi;
            }
        }

        /// <summary>
        /// Sets up a bulk AI under the NPC root for shop use, named by uid and with its asset taken
        /// from the bulk's family. It teleports either to a free shop node or to the path start.
        /// </summary>
        private BulkAI CreateBulkAI(Bulk bulk, bool teleport)
        {
            string bulkName = "baseBulk";
            Transform instance = Game.instance.assets.CloneGameObject<Transform>(bulkName);

            // put into NPC root
            instance.transform.parent = _npcsRoot.transform;

            IsoWorldPath isoPath = GetIsoWorldPath();

            BulkAI bulkAi = instance.gameObject.GetComponent<BulkAI>();
            bulkAi.isShop = true;
            bulkAi.floor = _currentFloor;
            bulkAi.aiName = bulk.uid;
            bulkAi.assetName = bulk.data.family;
            bulkAi.onAiGoOut += OnAiGoOut;
            bulkAi.goOutPos = isoPath.endPos;

            instance.gameObject.name = bulk.uid;

            bulkAi.teleport = teleport;
            if (teleport)
            {
                bulkAi.Teleport(_currentFloor.GetFreeNavNode(eFloorId.eShop, bulkAi));
            }
            else
            {
                bulkAi.Teleport(isoPath.startPos);
            }

            return bulkAi;
        }

        /// <summary>
        /// Checks the tables in the order workers, pass-by, visitors, bulks, and only the first
        /// table holding the name loses the entry. The handler is unsubscribed whether or not a
        /// match was found.
        /// </summary>
        private void OnAiGoOut(BaseAI ai)
        {
            if (_workersInShop.ContainsKey(ai.name))
            {
                _workersInShop.Remove(ai.name);
            }
            else if (_passByAiInShop.ContainsKey(ai.name))
            {
                _passByAiInShop.Remove(ai.name);
            }
            else if (_visitorsInShop.ContainsKey(ai.name))
            {
                _visitorsInShop.Remove(ai.name);
            }
            else if (_bulksInWorld.ContainsKey(ai.name))
            {
                _bulksInWorld.Remove(ai.name);
            }
            ai.onAiGoOut -= OnAiGoOut;
        }

        /// <summary>
        /// Places each queued worker directly on a free workshop node by setting its iso
        /// coordinates and local position, then clears the queue. The table key is the employee
        /// uid, while the AI's name is the worker's uid.
        /// </summary>
        private void SpawnWorkers()
        {
            foreach (Employee emp in _employeesToSpawn)
            {
                string workerName = "baseWorker";

                Transform instance = Game.instance.assets.CloneGameObject<Transform>(workerName);

                // put into NPC root
                instance.transform.parent = _npcsRoot.transform;

                WorkerAI ai = instance.gameObject.GetComponent<WorkerAI>();
                Vector2i workerPos = _currentFloor.GetFreeNavNode(eFloorId.eWorkshop, ai).isoPosition;
                ai._isoX = workerPos.x;
                ai._isoY = workerPos.y;
                instance.transform.localPosition = workerPos.x * Floor.xUnitVector + workerPos.y * Floor.yUnitVector;
                ai.floor = _currentFloor;
                ai.aiName = (string)emp.Worker.Uid;
                ai.assetName = (string)emp.Worker.Uid;
                ai.goOutPos = GetIsoWorldPath().endPos;
                instance.gameObject.name = ai.aiName;

                _workersInShop[emp.Uid] = ai;
                _workersInShop[emp.Uid].onAiGoOut += OnAiGoOut;
            }
            _employeesToSpawn.Clear();
        }

        /// <summary>
        /// For every module not in limbo, creates a flat proxy the size of its footprint, blocks
        /// its nodes and waits for it to become visible. The counter is the exception and starts a
        /// real asset load instead.
        /// </summary>
        private void SpawnModulesProxy()
        {
            foreach (Module module in Game.instance.currentShopUser.Modules)
            {
                if (module.inLimbo)
                {
                    continue;
                }

                // The counter gets no proxy. OnCounterLoaded spawns it and then the characters.
                if (module.Data.family == "counter")
                {
                    _counterRef.OnAsyncResult += OnCounterLoaded;
                    _waitForCounter = DateTime.Now.Ticks;
                    _counterRef.LoadAsync(module.GetAssetName(), typeof(GameObject));
                    continue;
                }

                GameModuleProxy gmp = Game.instance.assets.CloneGameObject<GameModuleProxy>("GameModuleProxy");
                Mesh mesh = gmp.GetComponent<MeshFilter>().mesh;

                Vector3[] vertices = new Vector3[4];
                // An orientation of 1 swaps the footprint, so width 3 and height 2 give x = 2 and
                // y = 3.
                int x = (int)module.O == 1 ? module.Data.height : module.Data.width;
                int y = (int)module.O == 1 ? module.Data.width : module.Data.height;

                // Quad corners: index 0 is the origin, 1 the far corner, 2 the end of the x edge
                // and 3 the end of the y edge. With x = 2 and y = 3, these are 0, 2x+3y, 2x and 3y
                // in unit vectors.
                vertices[0] = Vector3.zero;
                vertices[3] = y * Floor.yUnitVector;
                vertices[1] = x * Floor.xUnitVector + y * Floor.yUnitVector;
                vertices[2] = x * Floor.xUnitVector;

                mesh.vertices = vertices;
                mesh.RecalculateBounds();

                this._moduleProxies[module.Id] = gmp;
                gmp.gameObject.SetActive(true);
                gmp.gameObject.name = module.Family + "Proxy";
                gmp.transform.SetParent(_modulesRoot.transform, false);
                gmp.moduleToLoad = module;

                // A visible proxy queues its module for Update to load.
                gmp.onVisible += AddModuleToLoad;

                gmp.transform.localPosition = module.X * Floor.xUnitVector + module.Y * Floor.yUnitVector;

                // Nodes are blocked at proxy time, so placement checks treat the space as taken
                // before the real module exists.
                _currentFloor.BlockNodesForModule(module);

                // The module being upgraded and Fusion or Discipline modules are set to load
                // automatically instead of waiting to be seen.
                if (Game.instance.currentShopUser.ModuleUpgrade.Uid == module.Id)
                {
                    gmp.autoLoad = true;
                }

                if (module.speciality.speciality == ModuleSpecialityData.Speciality.Fusion)
                {
                    gmp.autoLoad = true;
                }
                if (module.speciality.speciality == ModuleSpecialityData.Speciality.Discipline)
                {
                    gmp.autoLoad = true;
                }
            }
        }

        /// <summary>
        /// Spawns the counter and then every queued character. This is the step that fills the shop
        /// with NPCs after UpdateWorld.
        /// </summary>
        private void OnCounterLoaded(LoadResult res)
        {
            long counterLoadTime = DateTime.Now.Ticks - _waitForCounter;
            // Logs the Milliseconds component of the elapsed span.
            Logger.Log(LogCategory.Profiler, "Loading counter : {0} ms", TimeSpan.FromTicks(counterLoadTime).Milliseconds);

            // Unsubscribing here means this handler runs once per subscription.
            _counterRef.OnAsyncResult -= OnCounterLoaded;

            if (res == LoadResult.Success)
            {
                Module counterModule = null;
                // Uses the first module of the "counter" family found in the list.
                foreach (Module module in Game.instance.currentShopUser.Modules)
                {
                    if (module.Data.family == "counter")
                    {
                        counterModule = module;
                        break;
                    }
                }

                // SpawnModule does not move the camera itself, so the camera is centred on the
                // counter here.
                GameModule counterGm = SpawnModule(counterModule, true, _counterRef);
                if (counterGm != null)
                {
                    _isoCamera.SetPosition(counterGm.transform.position.x, counterGm.transform.position.y);
                }
            }

            // These run whether or not the counter loaded. Visitors and bulks are teleported into
            // place rather than walking in.
            UpdateAIs();

            SpawnVisitors(true);
            SpawnWorkers();
            SpawnBulks(true);

            SpawnShopKeeper();
        }

        private void AddModuleToLoad(Module module)
        {
            _modulesToLoad.Add(module);
        }

        /// <summary>
        /// Rebuilds the world from scratch: it clears the floor, environment and modules, builds a
        /// new floor from the level's layout, ground and nav mesh, and creates module proxies,
        /// which also starts the counter load.
        /// </summary>
        private void UpdateWorld()
        {
            using (new SimpleScopeProfiler("ViewShop.UpdateWorld()"))
            {
                GameModule.UnselectCurrent(true);

                // An existing floor is cleaned. On the first call, the visitor handler and, unless
                // visiting, the bulk handler are subscribed instead, matching the unsubscribes in
                // OnViewShutdown.
                if (_currentFloor != null)
                {
                    _currentFloor.Clean();
                }
                else
                {
                    Game.instance.currentShopUser.Visitors.onChildChange += onVisitorChildChange;

                    if (!Game.instance.visiting)
                    {
                        Game.instance.currentShopUser.Bulk.callbackContext.onChanges += OnBulkChanges;
                    }
                }

                List<GameObject> childs = new List<GameObject>();
                foreach (Transform child in _envRoot.transform)
                {
                    childs.Add(child.gameObject);
                }
                childs.ForEach(delegate(GameObject child)
                {
                    Game.instance.DestroyObject(child);
                });

                childs = new List<GameObject>();
                foreach (Transform child in _modulesRoot.transform)
                {
                    childs.Add(child.gameObject);
                }
                childs.ForEach(delegate(GameObject child)
                {
                    Game.instance.DestroyObject(child);
                });

                // Uses the same next-level key rule as OnLevelChange.
                string layoutKey = String.Format("{0}{1:D2}", "layout",  Game.instance.currentShopUser.ShopLevel + 1);
                
                _currentFloor = new Floor(_storeFrontLayouts.GetLayout(layoutKey));
                _currentFloor.Setup(_camera, _worldRoot.transform);

                CreateGround();

                UpdateNavMesh();

                SpawnModulesProxy();

                _asynNodes = base.transform.GetComponentsInChildren<AsyncGameobjectLoader>();
                if(_asynNodes != null && _asynNodes.Length > 0)
                {
                    for(int i = 0; i < _asynNodes.Length; ++i)
                    {
                        _asynNodes[i].Load();
                    }
                }

                SortingManager sortingManager = Bootstrap.instance.GetSingleObject(Bootstrap.ObjectCacheType.SortingManager) as SortingManager;
                sortingManager.UpdateStaticSorting();
            }
        }

        /// <summary>
        /// Destroys every direct child of this view, cleans and drops the floor, and shuts down the
        /// pending module loaders.
        /// </summary>
        public void Clean()
        {
            List<GameObject> childs = new List<GameObject>();
            foreach (Transform child in transform)
            {
                childs.Add(child.gameObject);
            }
            childs.ForEach(delegate(GameObject child)
            {
                Game.instance.DestroyObject(child);
            });

            if (_currentFloor != null)
            {
                _currentFloor.Clean();
            }
            _currentFloor = null;

            // Shutdown detaches each loader's callback, so pending loads no longer spawn into the
            // cleared view.
            foreach (AsyncModuleLoader loading in this._loadingModules.Values)
            {
                loading.Shutdown();
            }
        }

        /// <summary>
        /// Rebinds every tracked AI to the current floor, lets each one decide between being
        /// destroyed or teleported, and resets its exit to the current path end.
        /// </summary>
        private void UpdateAIs()
        {
            IsoWorldPath isoPath = GetIsoWorldPath();

            foreach (VisitorAI visitorAi in _visitorsInShop.Values)
            {
                visitorAi.floor = _currentFloor;
                visitorAi.DestroyOrTeleport();
                visitorAi.goOutPos = isoPath.endPos;
            }
            foreach (VisitorAI visitorAi in _passByAiInShop.Values)
            {
                visitorAi.DestroyOrTeleport();
                visitorAi.goOutPos = isoPath.endPos;
            }
            foreach (WorkerAI workerAi in _workersInShop.Values)
            {
                workerAi.floor = _currentFloor;
                workerAi.DestroyOrTeleport();
                workerAi.goOutPos = isoPath.endPos;
            }
            foreach (BulkAI bulkAi in _bulksInWorld.Values)
            {
                bulkAi.floor = _currentFloor;
                bulkAi.DestroyOrTeleport();
                bulkAi.goOutPos = isoPath.endPos;
            }
            if (_shopkeeper)
            {
                _shopkeeper.floor = _currentFloor;
            }
        }

        /// <summary>
        /// Queues every unlocked employee and every visitor that has a uid, queues the bulk if it
        /// is visiting, and collects the move arrows. Nothing spawns here; the counter load spawns
        /// them later.
        /// </summary>
        protected override void OnViewInit()
        {
            base.transform.parent = base.transform;
            base.transform.localPosition = Vector3.zero;

            foreach (Employee emp in Game.instance.currentShopUser.Employees)
            {
                if (!emp.Locked && !string.IsNullOrEmpty(emp.Uid))
                {
                    SpawnWorker(emp);
                }
            }

            foreach (Visitor visitor in Game.instance.currentShopUser.Visitors)
            {
                if (!string.IsNullOrEmpty(visitor.Uid.value))
                {
                    SpawnVisitor(visitor);
                }
            }

            SpawnBulk();

            // store the moveArrow
            _moveArrows = new List<SortingOrderHelper>();

            foreach (Transform child in moveArrowsRoot.transform)
            {
                // A child without a SortingOrderHelper adds a null entry.
                _moveArrows.Add(child.gameObject.GetComponent<SortingOrderHelper>());
            }
        }

        /// <summary>
        /// Removes the visitor and bulk handlers under the same visiting condition used when they
        /// were added, then cleans the view.
        /// </summary>
        protected override void OnViewShutdown()
        {
            Game.instance.currentShopUser.Visitors.onChildChange -= onVisitorChildChange;
            if (!Game.instance.visiting)
            {
                Game.instance.currentShopUser.Bulk.callbackContext.onChanges -= OnBulkChanges;
            }

            Clean();
        }

        protected override void OnViewShow()
        {
        }

        /// <summary>
        /// Queues a visitor whenever its Uid field changes to a non-null value, then spawns
        /// everything queued.
        /// </summary>
        private void onVisitorChildChange(object sender, CallbackArg e)
        {
            ChildCallbackArg childCallbackArg = e as ChildCallbackArg;

            foreach (CallbackArg arg in childCallbackArg.callbackArgs)
            {
                NetworkObject networkObject = arg.obj as NetworkObject;
                Visitor visitor = networkObject as Visitor;

                if (arg is FieldArg)
                {
                    FieldArg fieldArg = arg as FieldArg;

                    // Only changes to the Uid field queue a visitor. Changes to other fields are
                    // ignored.
                    if ((fieldArg.id == visitor.Uid.id) && (visitor.Uid.value != null))
                    {
                        SpawnVisitor(visitor);
                    }
                }
            }

            // When the view is inactive, visitors are teleported straight onto free nodes instead
            // of walking in.
            bool willBeSpawnInstantAtPosition = base.gameObject == null || !base.gameObject.activeInHierarchy;
            SpawnVisitors(willBeSpawnInstantAtPosition);
        }

        protected override void OnViewHide()
        {

        }

        /// <summary>
        /// Makes sure the ground prefab matches the shop level, then always respawns the floor
        /// tiles and walls on it.
        /// </summary>
        protected void CreateGround()
        {
            // The name uses the level itself without padding or +1, so level 2 gives
            // "ShopGround2", while the layout key for the same level is "layout03".
            string name = string.Format("ShopGround{0}", Game.instance.currentShopUser.ShopLevel);

            // On a level change, the old ground and the roots nested under it are destroyed.
            // Nulling the roots makes SpawnFloor and SpawnWalls create them again under the new
            // ground.
            if (_ground != null && _ground.name != name)
            {
                Game.instance.DestroyObject(_ground);

                Game.instance.DestroyObject(_floorRoot);
                Game.instance.DestroyObject(_wallsRoot);
                _ground = null;
                _floorRoot = null;
                _wallsRoot = null;
            }

            if (_ground == null)
            {
                _ground = Game.instance.assets.CloneGameObject(name);
                if (_ground != null)
                {
                    _ground.transform.SetParent(_envRoot.transform, false);
                }
            }
            // The wall painter is marked dirty before its walls are registered again.
            wallPainter.SetDirty();

            SpawnFloor();
            SpawnWalls();
        }

        /// <summary>
        /// Passes the ground's NavMeshRoot to the base overload. A ground without a Ground
        /// component leaves the nav mesh unchanged.
        /// </summary>
        private void UpdateNavMesh()
        {
            Ground groundScript = _ground.GetComponent<Ground>();
            if (groundScript == null)
            {
                return;
            }

            UpdateNavMesh(groundScript.NavMeshRoot);
        }
        /// <summary>
        /// Loads one module's asset asynchronously and passes the module, the camera flag and the
        /// loaded reference to a callback. The callback instantiates from that same reference.
        /// </summary>
        class AsyncModuleLoader
        {
            private Module _moduleToLoad;
            private LoadModuleCallback _callBack;
            private bool _moveCamera;
            LoadingReference _loadingRef = new LoadingReference();

            /// <summary>
            /// Subscribes before starting the load, so the result handler is in place when the load
            /// reports.
            /// </summary>
            public AsyncModuleLoader(Module module, bool moveCamera, LoadModuleCallback callback)
            {
                _callBack = callback;
                _moduleToLoad = module;
                _loadingRef.OnAsyncResult += OnModuleLoaded;
                _loadingRef.LoadAsync(_moduleToLoad.GetAssetName(), typeof(GameObject));
                _moveCamera = moveCamera;
            }

            /// <summary>
            /// Detaching the handler means a load finishing later no longer reaches the callback.
            /// </summary>
            public void Shutdown()
            {
                if (_loadingRef != null)
                {
                    this._loadingRef.OnAsyncResult -= OnModuleLoaded;
                }
            }

            /// <summary>
            /// Unsubscribes first, so the callback runs at most once. On failure it returns without
            /// calling back.
            /// </summary>
            void OnModuleLoaded(LoadResult res)
            {
                _loadingRef.OnAsyncResult -= OnModuleLoaded;
                if (res != LoadResult.Success)
                {
                    return;
                }

                _callBack.Invoke(_moduleToLoad, _moveCamera, _loadingRef);
            }
        }
    }
}
