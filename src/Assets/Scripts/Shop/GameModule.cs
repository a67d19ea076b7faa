/*
 * Keeps one shop module's scene object in step with its Module data and turns player input into
 * selection, dragging, flipping, limbo and upgrade actions that are sent to the server. The module
 * property subscribes to the data's level, position and limbo changes, and those handlers reload,
 * respawn or animate the object. Only one instance is selected at a time, held in a static field.
 * While the module is in Move mode, Update follows the mouse, checks the position against the
 * current floor and tints the sprites. Releasing the drag calls StopMove, which installs a new
 * module, moves an existing one, or reverts or destroys it. isoWorld and module must be assigned
 * before Start runs.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Bellanor
{
    public class GameModule : InputBehaviour
    {
        public const string CounterName = "counter";

        public delegate void ModuleMoveEvent(GameModule module);

        /// <summary>
        /// Setting New or NewLimbo through the state property selects the module and starts moving
        /// it at once; the other values are only stored.
        /// </summary>
        public enum State
        {
            New,
            NewLimbo,
            Normal,
            PurchasePreview,
        }
        public enum SelectionMode
        {
            Unselected,
            Selected,
        }
        public enum MoveMode
        {
            Still,
            Move
        }

        /// <summary>
        /// Static hooks fired through Utils.Fire when any instance becomes selected (selectionMode
        /// setter) or is deselected (Deselect and the purchase popup's exit paths).
        /// </summary>
        public static System.Action<GameModule> OnModuleSelected = null;
        public static System.Action<GameModule> OnModuleDeselected;

        private Module _module;
        /// <summary>
        /// Removes the handlers from the previous Module before binding the new one, so the object
        /// reacts to one Module at a time. Assigning the same Module again removes and re-adds the
        /// handlers, so they are not doubled.
        /// </summary>
        public Module module { 
            get { return _module; }
            set
            {
                if (_module != null)
                {
                    module.Level.onChange -= OnLevelChange;
                    module.X.onChange -= OnPositionChange;
                    module.Y.onChange -= OnPositionChange;
                    module.inLimbo.onChange -= OnLimboChange;
                }
                _module = value;
                if (_module != null)
                {
                    module.Level.onChange += OnLevelChange;
                    module.X.onChange += OnPositionChange;
                    module.Y.onChange += OnPositionChange;
                    module.inLimbo.onChange += OnLimboChange;
                }
            }
        }

        /// <summary>
        /// Set by LoadFromModule for wall-type modules; while the position is invalid, Update uses
        /// it to turn the module to match the wall it touches.
        /// </summary>
        public bool wallOnly;        
        public bool flipped { get; set;}
        
        /// <summary>
        /// Footprint in tiles along the floor's x and y axes, already swapped for orientation:
        /// LoadFromModule fills them from Data width/height, and Flip exchanges them.
        /// </summary>
        [Range(1, 9)]
        public int sizeX = 1;
        [Range(1, 9)]
        public int sizeY = 1;
        /// <summary>
        /// Anchor tile offset, swapped together with sizeX/sizeY whenever the module is flipped.
        /// </summary>
        public Vector2i anchor;
        /// <summary>
        /// Live tile position while dragging. It can differ from modulePosition (last committed
        /// drop) and from module.X/Y (server state) until a move is committed or reverted.
        /// </summary>
        public Bellanor.Vector2i IsoPosition { get; set; }
        public ViewShop isoWorld { get; set; }
        public Camera isoCamera;

        public bool currentlyUsed;
        /// <summary>
        /// When true, Update does not follow the mouse and a left-button release does not end the
        /// move.
        /// </summary>
        public bool isClickMove;
        /// <summary>
        /// Consumed once in LateUpdate: the spawn animation plays and the flag is cleared.
        /// </summary>
        public bool animateSpawn;

        /// <summary>
        /// Invoked by StartMove, and by the moveMode setter only when a valid drop changes the
        /// committed position.
        /// </summary>
        public ModuleMoveEvent OnStartMoveModule;
        public ModuleMoveEvent OnStopMoveModule;

        private List<FloorTile> _tiles = new List<FloorTile>();
        public List<FloorTile> tiles { get { return _tiles; } }

        private Vector3 _localPos;
        private IsoSorting _isoSorting;
        /// <summary>
        /// Resting sorting order restored after a drag. Start sets it from the module type, and
        /// selecting snapshots the IsoSorting order again.
        /// </summary>
        private int _isoSortingForceOrder;
        /// <summary>
        /// Set when a level change arrives while the object is inactive; OnEnable replays the
        /// change.
        /// </summary>
        private bool _moduleLevelUp;
        /// <summary>
        /// The single selected module shared by all instances; UnselectCurrent clears it before
        /// deselecting, so nested setters see no current module.
        /// </summary>
        private static GameModule _currentActivatModule;
        ModuleResourceBubble _resourceBubble;

        public Transform upgradeFxRoot;
        public Transform upgradePanelRoot;

        const int WALL_SORTING_OFFSET = -10;
        
        /// <summary>
        /// Floor modules sort far below everything else; walls sit just below ordinary modules,
        /// which rest at 0.
        /// </summary>
        const int FLOOR_MODULE_SORTING = -10000;
        public static GameModule currentModule
        {
            get { return _currentActivatModule; }
        }
        public static bool hasCurrentSelected
        {
            get { return _currentActivatModule != null; }
        }

        public ModuleResourceBubble ResourceBubble
        {
            get { return _resourceBubble; }
        }

        public ModuleUpgradeControl upgradeControl { get; set; }
        public ModuleUpgradeControl fusionControl { get; set; }

        public bool isNewUsingGems { get; set; }

        private List<NavMeshNode> _navNodes = new List<NavMeshNode>();
        public List<NavMeshNode> navNodes
        {
            get { return _navNodes; }
        }
        
        State _state = State.Normal;
        public State state
        {
            get { return _state; }
            set
            {
                _state = value;
                // Selection must come before Move: the selection setter registers this as the
                // current module and shows the arrows, and the Move branch then raises the sorting
                // order.
                if (_state == State.New || state == State.NewLimbo)
                {
                    selectionMode = SelectionMode.Selected;
                    moveMode = MoveMode.Move;
                    isoWorld.currentFloor.StartMoveModule(this);
                }
            }
        }

        SelectionMode _selectionMode;
        public SelectionMode selectionMode
        {
            get { return _selectionMode; }
            set
            {
                _selectionMode = value;
                // When selecting, a different previously selected module is unselected first,
                // which may commit or revert its own pending move through its StopMove.
                if (_selectionMode == SelectionMode.Selected)
                {
                    // Skipped when this instance is already current, so reselecting does not
                    // deselect it.
                    if (_currentActivatModule != this)
                        UnselectCurrent();

                    _currentActivatModule = this;

                    Utils.Fire(OnModuleSelected, this);
                    
                    UpdateMoveArrows();

                    GetComponentInParent<Animation>().Play("ModuleSelected");
                    
                    // Glows and animators are created lazily on first selection and then only
                    // enabled or disabled.
                    InitAnims();
                    foreach (var uiGlow in _uiGlows)
                    {
                        uiGlow.enabled = true;
                    }
                    foreach (var anim in _animators)
                    {
                        anim.enabled = true;
                        anim.SetTrigger(SELECT_MODULE_TRIGGER_NAME);
                    }
                    
                    // New modules are selected automatically through the state setter, so the
                    // selection sound plays only for modules the player picks.
                    if (state != State.New)
                    {
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_ShopSelections, (string)module.Family, eSoundId.eSFX_GenericItemSelect);
                    }

                    // Snapshot taken while the module is still at rest; OnInputLongPress and
                    // OnInputMouseDown set selection before Move, so the 9001 moving order is not
                    // captured here.
                    _isoSortingForceOrder = _isoSorting.ForceSortingOrder;
                }
                else
                {
                    // By this point _selectionMode is already Unselected, so Deselect's moveMode
                    // assignment takes the Unselected branch and StopMove installs, moves or
                    // reverts the module.
                    Deselect();
                }
            }
        }

        /// <summary>
        /// Does not clear _selectionMode itself; HideMoveArrows does. When called directly on a
        /// module that is still selected, the moveMode assignment takes the selected branch and
        /// commits a valid position instead of calling StopMove.
        /// </summary>
        public void Deselect()
        {
            moveMode = MoveMode.Still;
            Utils.Fire(OnModuleDeselected, this);
            HideMoveArrows();

            foreach (var uiGlow in _uiGlows)
            {
                uiGlow.enabled = false;
            }
            foreach (var anim in _animators)
            {
                anim.enabled = false;
            }

            // The loops above have just switched off every glow and animator, so an upgrading
            // module restarts its upgrade animation and effect.
            if (_isUpgrading)
            {
                StartUpgradeAnim();

                Game.instance.fxManager.ModuleStartUpgrade(this);
            }

        }
        
        bool _isUpgrading;
        /// <summary>
        /// Switches every animator from the select trigger to the upgrade trigger. _isUpgrading is
        /// also read by the moveMode setter, Flip and OnOtherModuleStopMove to restart or hide
        /// upgrade effects.
        /// </summary>
        public void StartUpgradeAnim()
        {
            InitAnims();
            _isUpgrading = true;
            foreach (var uiGlow in _uiGlows)
            {
                uiGlow.enabled = true;
            }
            foreach (var anim in _animators)
            {
                anim.enabled = true;
                anim.ResetTrigger(SELECT_MODULE_TRIGGER_NAME);
                anim.SetTrigger(UPGRADE_MODULE_TRIGGER_NAME);
            }
            UpdateUpgradeControl();
        }
        public void StopUpgradeAnim()
        {
            _isUpgrading = false;
            foreach (var uiGlow in _uiGlows)
            {
                uiGlow.enabled = false;
            }
            foreach (var anim in _animators)
            {
                anim.enabled = false;
            }
        }

        MoveMode _moveMode;
        public MoveMode moveMode
        {
            get { return _moveMode; }
            set
            {
                _moveMode = value;
                // Entering Move raises the module to 9001, one above the arrows' 9000, hides any
                // upgrade effect during the drag, and sets a picking offset of 1 on IsoSorting.
                if (_moveMode == MoveMode.Move)
                {
                    StartMove();

                    _isoSorting.ForceSortingOrder = MODULE_MOVING;
                    foreach (var spriteRenderer in _spriteRenderers)
                    {
                        spriteRenderer.sortingOrder = MODULE_MOVING;
                    }

                    if (_isUpgrading)
                        Game.instance.fxManager.ModuleStopUpgrade(this, false);
                    
                    _isoSorting.pickingOffset = 1;
                }
                else
                {
                    // A drop is committed only while selected and on a valid position. When
                    // selected but invalid, neither branch runs: _moveMode becomes Still, but
                    // sorting, picking offset and the floor's move state stay as they were set for
                    // moving.
                    if ( selectionMode == SelectionMode.Selected && isoWorld.currentFloor.ValidateModulePos(IsoPosition, this) == eValidateTileId.eValid)
                    {
                        isoWorld.currentFloor.StopMoveModule();

                        if (IsoPosition.x != modulePosition.x || IsoPosition.y != modulePosition.y)
                        {
                            // A zero modulePosition means this instance has never committed a
                            // drop. In that case the release sound plays only for new purchases.
                            // Example: an existing module first dropped at (3,5) plays no sound,
                            // but modulePosition becomes (3,5) and OnStopMoveModule fires.
                            if (modulePosition.x != 0 || modulePosition.y != 0 || state == State.NewLimbo || state == State.New)
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease);

                            modulePosition.x = IsoPosition.x;
                            modulePosition.y = IsoPosition.y;
                            if (OnStopMoveModule != null)
                            {
                                OnStopMoveModule(this);
                            }
                        }

                        // Sends the arrows back to -9000 so they draw under modules again.
                        UpdateArrowsSorting(-ARROW_SORTING_MOVING);
                        _isoSorting.ForceSortingOrder = _isoSortingForceOrder;
                        foreach (var spriteRenderer in _spriteRenderers)
                        {
                            spriteRenderer.sortingOrder = _isoSortingForceOrder;
                        }
                        _isoSorting.UpdateBounds();
                        
                        if (_isUpgrading)
                            Game.instance.fxManager.ModuleStartUpgrade(this);
                        
                        _isoSorting.pickingOffset = 0;
                    }
                    else if (selectionMode == SelectionMode.Unselected)
                    {
                        StopMove();
                        _isoSorting.pickingOffset = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The moving module at 9001 draws one step above the move arrows at 9000.
        /// </summary>
        const int ARROW_SORTING_MOVING = 9000;
        const int MODULE_MOVING = 9001;
        /// <summary>
        /// _fadingOut drops alpha toward 0.33 while another module is dragged; _fadingIn raises it
        /// from 0 after Start until it passes 0.95.
        /// </summary>
        bool _fadingOut, _fadingIn;
        float _alpha = 1f;
        List<SpriteRenderer> _spriteRenderers = new List<SpriteRenderer>();
        List<MeshRenderer> _meshRenderers = new List<MeshRenderer>();
        Color _lastSpriteColor;
        List<UIGlow> _uiGlows = new List<UIGlow>();
        List<Animator> _animators = new List<Animator>();
        /// <summary>
        /// Shared arrow set taken from isoWorld in Start; the arrow code indexes entries 0 to 3, so
        /// it needs at least four.
        /// </summary>
        List<SortingOrderHelper> _moveArrows;
        string SELECT_MODULE_TRIGGER_NAME = "SelectModule";
        string UPGRADE_MODULE_TRIGGER_NAME = "UpgradeModule";
        string SELECT_MODULE_INVALID_POS = "InvalidPos";
        /// <summary>
        /// Last committed drop position, compared with IsoPosition to decide whether a move
        /// happened.
        /// </summary>
        Vector2i modulePosition = new Vector2i();

        /// <summary>
        /// Caches IsoSorting before Start. If no upgrade effect root was assigned, an empty child
        /// named UpgradeFxRoot is created instead.
        /// </summary>
        void Awake()
        {
            _isoSorting = GetComponent<IsoSorting>();

            if(upgradeFxRoot == null)
            {
                upgradeFxRoot = new GameObject().transform;
                upgradeFxRoot.SetParent(transform, false);
                upgradeFxRoot.gameObject.name = "UpgradeFxRoot";
            }
        }

        /// <summary>
        /// Removes the floor move handlers added by Init; called from OnDestroy.
        /// </summary>
        public void ShutDown()
        {
            if (isoWorld.currentFloor != null)
            {
                isoWorld.currentFloor.onMoveModuleStart -= OnOtherModuleStartMove;
                isoWorld.currentFloor.onMoveModuleEnd -= OnOtherModuleStopMove;
            }
        }
        /// <summary>
        /// Adds handlers without removing any, so a second Init without ShutDown between them
        /// subscribes twice.
        /// </summary>
        public void Init()
        {
            if (isoWorld.currentFloor != null) {
                isoWorld.currentFloor.onMoveModuleStart += OnOtherModuleStartMove;
                isoWorld.currentFloor.onMoveModuleEnd += OnOtherModuleStopMove;
            }
        }

        /// <summary>
        /// Requires module to be set: CheckSpawnResourceBubble reads module.speciality without a
        /// null check.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            Init ();

            CheckSpawnResourceBubble();

            // Collects the body renderer and every SubModulePart renderer so that colour, fade and
            // sorting changes reach all sprite parts.
            SpriteRenderer bodySpriteRenderer = GetComponent<SpriteRenderer>();
            if (bodySpriteRenderer != null)
            {
                _spriteRenderers.Add(bodySpriteRenderer);
            }
            SubModulePart[] subModuleParts = GetComponentsInChildren<SubModulePart>();
            foreach (var subModulePart in subModuleParts)
            {
                bodySpriteRenderer = subModulePart.GetComponent<SpriteRenderer>();

                _spriteRenderers.Add(bodySpriteRenderer);
            }

            MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>();
            foreach (var meshRenderer in meshRenderers)
            {
                _meshRenderers.Add(meshRenderer);
            }

            _isoSorting.UpdateBounds();

            // Resting order by type: 0 for ordinary modules, -10 for walls, -10000 for floor
            // modules.
            if (module != null)
            {
                _isoSortingForceOrder = 0;
                if (module.type == eModuleType.eWall)
                {
                    _isoSortingForceOrder = WALL_SORTING_OFFSET;
                }
                else if (module.type == eModuleType.eFloor)
                {
                    _isoSortingForceOrder = FLOOR_MODULE_SORTING;
                }
                _isoSorting.ForceSortingOrder = _isoSortingForceOrder;
                foreach (var spriteRenderer in _spriteRenderers)
                {
                    spriteRenderer.sortingOrder = _isoSortingForceOrder;
                }

                // If the shop user's upgrade slot already targets this module, its upgrade effect
                // starts as soon as it appears.
                Slot upgradeSlot = Game.instance.currentShopUser.ModuleUpgrade;
                if (!string.IsNullOrEmpty(module.Id)
                    && (string)upgradeSlot.Uid == module.Id)
                {
                    Game.instance.fxManager.ModuleStartUpgrade(this);
                }
            }
            
            // Watches the user's upgrade slot so the upgrade effect follows slot changes;
            // OnDestroy removes this handler.
            Game.instance.user.ModuleUpgrade.callbackContext.onChanges += OnModuleUpgradeChange;

            _moveArrows = isoWorld.MoveArrows;

            // Optional high- and low-detail effect children swap on camera zoom; both must exist
            // and a camera must be present.
            _hiRes = transform.Find("hiFx");
            _lowRes = transform.Find("lowFx");
            if(_hiRes != null && _lowRes != null && IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.onWantedZoomChange += OnZoomChange;
                OnZoomChange(IsoCamera.currentIsoCam.GetComponent<Camera>().orthographicSize);
            }

            // Every module fades in from fully transparent. Alpha 0 also hides the upgrade and
            // fusion controls until alpha passes 0.95.
            _fadingIn = true;
            _alpha = 0f;
            SetSpriteColor(new Color(1f, 1f, 1f, 0f));

            if(selectionMode == SelectionMode.Selected)
            {
                InitAnims();
            }
        }

        Transform _hiRes, _lowRes;
        /// <summary>
        /// Orthographic size 16 or more shows the low-detail children. A swap happens only when the
        /// wrong set is active: at size 20 with hiFx active it switches; with lowFx already active
        /// it does nothing.
        /// </summary>
        void OnZoomChange(float zoom)
        {
            if(zoom >= 16f && _hiRes.gameObject.activeInHierarchy)
            {
                _hiRes.gameObject.SetActive(false);
                _lowRes.gameObject.SetActive(true);
            }
            else if(zoom < 16f && _lowRes.gameObject.activeInHierarchy)
            {
                _hiRes.gameObject.SetActive(true);
                _lowRes.gameObject.SetActive(false);
            }
        }
        
        void LateUpdate()
        {
            // Playing from LateUpdate lets spawners set the flag after creating the object, and
            // the spawn plays once.
            if (animateSpawn)
            {
                GetComponentInParent<Animation>().Play("module_spawn");
                
                animateSpawn = false;
            }
        }
        
        /// <summary>
        /// Unsubscribes everything that Start and the module setter registered; module must still
        /// be non-null here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _uiGlows.Clear();
            _spriteRenderers.Clear();                
            _meshRenderers.Clear();
            ShutDown();
            module.Level.onChange -= OnLevelChange;
            module.X.onChange -= OnPositionChange;
            module.Y.onChange -= OnPositionChange;
            module.inLimbo.onChange -= OnLimboChange;
            Game.instance.user.ModuleUpgrade.callbackContext.onChanges -= OnModuleUpgradeChange;

            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.onWantedZoomChange -= OnZoomChange;
            }
        }

        /// <summary>
        /// Starts or stops the upgrade effect only on a change: a match while not upgrading starts
        /// it, and a mismatch while upgrading stops it.
        /// </summary>
        void OnModuleUpgradeChange(System.Object sender, CallbackArgs e)
        {
            if (module != null)
            {
                Slot curUpgrade = Game.instance.user.ModuleUpgrade;

                if ((string)curUpgrade.Uid == module.Id && !_isUpgrading)
                {
                    Game.instance.fxManager.ModuleStartUpgrade(this);
                }
                else if ((string)curUpgrade.Uid != module.Id && _isUpgrading)
                {
                    Game.instance.fxManager.ModuleStopUpgrade(this, true);
                }
            }
        }

        /// <summary>
        /// Renderers are rewritten only when the colour changes. Mesh colours go through
        /// sharedMaterial, so other renderers using the same material change too. Control
        /// visibility is updated on every call.
        /// </summary>
        void SetSpriteColor(Color c)
        {
            if (_lastSpriteColor != c)
            {
                foreach (var spriteRenderer in _spriteRenderers)
                {
                    spriteRenderer.color = c;
                }
                foreach (var meshRenderer in _meshRenderers)
                {
                    if (meshRenderer.sharedMaterial != null)
                    {
                        meshRenderer.sharedMaterial.color = c;
                    }
                }
                _lastSpriteColor = c;
            }

            if (upgradeControl != null)
            {
                // The upgrade and fusion controls show only at nearly full opacity and never in
                // screenshot mode.
                upgradeControl.gameObject.SetActive(c.a > 0.95f && !Game.instance.inputManager.screenshotMode);
            }

            if (fusionControl != null)
            {
                fusionControl.gameObject.SetActive(c.a > 0.95f && !Game.instance.inputManager.screenshotMode);
            }
        }

        /// <summary>
        /// Each glowing object gets its own UIGlow and an Animator that shares the given
        /// controller; both lists grow together, so selection code can enable them as pairs.
        /// </summary>
        void AddUiglow(GameObject objectToGlow, RuntimeAnimatorController animController)
        {
            UIGlow uiGlow = objectToGlow.gameObject.AddComponent<UIGlow>();
            _uiGlows.Add(uiGlow);

            var uiGlowAnimator = objectToGlow.gameObject.AddComponent<Animator>();
            uiGlowAnimator.runtimeAnimatorController = animController;
            _animators.Add(uiGlowAnimator);
        }

        /// <summary>
        /// Runs its setup only while no glows exist. The controller comes from a cloned
        /// BaseModuleAnimator prefab parented to this object.
        /// </summary>
        void InitAnims()
        {
            if(_uiGlows.Count == 0)
            {
                var animatorPrefab = Game.instance.assets.CloneGameObject("BaseModuleAnimator");
                animatorPrefab.transform.SetParent(transform, false);
                RuntimeAnimatorController animController = animatorPrefab.GetComponent<Animator>().runtimeAnimatorController;

                foreach (var spriteRenderer in _spriteRenderers)
                {
                    // Sprite renderers whose material shader name lacks "Sprite" get no glow;
                    // every mesh renderer does.
                    if (!spriteRenderer.GetComponent<Renderer>().material.shader.name.Contains("Sprite"))
                        continue;
                    AddUiglow(spriteRenderer.gameObject, animController);
                }
                foreach (var meshRenderer in _meshRenderers)
                {
                    AddUiglow(meshRenderer.gameObject, animController);
                }
            }
        }

        void OnEnable()
        {
            // Replays a level change that arrived while the object was inactive, so respawn or
            // level-up effects are not lost.
            if (_moduleLevelUp)
            {
                OnLevelChange(null, null);
                _moduleLevelUp = false;
            }
        }

        void Update()
        {
            // Moves by the change in the mouse's tile position, not to the cursor tile, so the
            // grab offset is kept. Example: mouse (4,4) to (5,3) gives offset (1,-1), and
            // IsoPosition (10,10) becomes (11,9).
            if (moveMode == MoveMode.Move && !isClickMove)
            {
                var mousePos = new Bellanor.Vector2i();
                isoWorld.currentFloor.GetIsoPosFromMouse(out mousePos.x, out mousePos.y);
                var offset = mousePos - _mouseLastFramePos;

                IsoPosition += offset;
                UpdatePos();

                _mouseLastFramePos = mousePos;
            }


            if (selectionMode == SelectionMode.Selected)
            {
                var baseColor = Color.white;
                // An invalid spot tints the module red, turns the footprint base dark green and
                // switches the animators to the invalid-position trigger.
                if (isoWorld.currentFloor.ValidateModulePos(IsoPosition, this) != eValidateTileId.eValid)
                {
                    baseColor = Color.red;
                    isoWorld.moduleMoveBase.GetComponent<Renderer>().material.color = new Color(0f, 0.23f, 0f, 1f);
                    foreach (var anim in _animators)
                    {
                        anim.ResetTrigger(SELECT_MODULE_TRIGGER_NAME);
                        anim.SetTrigger(SELECT_MODULE_INVALID_POS);
                    }

                    if (wallOnly)
                    {
                        CheckWallModuleOrientation();
                    }
                }
                else
                {
                    isoWorld.moduleMoveBase.GetComponent<Renderer>().material.color = Color.white;
                    foreach (var anim in _animators)
                    {
                        anim.ResetTrigger(SELECT_MODULE_INVALID_POS);
                        anim.SetTrigger(SELECT_MODULE_TRIGGER_NAME);
                    }
                }

                if (_moveMode != MoveMode.Move)
                {
                    // Selection pulse between 0.5 and 1.0 brightness, multiplied with red when
                    // invalid. It is skipped while dragging, which keeps the 0.5 alpha set by
                    // StartMove.
                    float intensity = Mathf.Sin(Time.fixedTime * 3f) * 0.25f + 0.75f;
                    var selectionColor = new Color(intensity, intensity, intensity);
                    SetSpriteColor(selectionColor * baseColor);
                }
                
                isoWorld.currentFloor.UpdatePlacementHelper(this);
                
                UpdateMoveArrows();
            }
            else
                SetSpriteColor(Color.white);

            if (_fadingOut)
            {
                // Fades from the colour set earlier this frame, with alpha clamped to the range
                // 0.33 to 1, so faded modules stay partly visible.
                _alpha -= Floor.FADE_SPEED * Time.deltaTime;
                CMath.LimitRange(.33f, ref _alpha, 1f);
                var c = _lastSpriteColor;
                c.a = _alpha;
                SetSpriteColor(c);
            }
            else if (_fadingIn)
            {
                _alpha += Floor.FADE_SPEED * Time.deltaTime;
                // Snaps to full opacity once alpha passes 0.95 and ends the fade-in.
                if (_alpha > .95f)
                {
                    _alpha = 1f;
                    _fadingIn = false;
                }
                var c = _lastSpriteColor;
                c.a = _alpha;
                SetSpriteColor(c);
            }

			// Any left-button release while selected runs the Still branch of the moveMode setter,
			// even without a drag, and unlocks the camera.
			if (selectionMode == SelectionMode.Selected && !isClickMove && Input.GetMouseButtonUp(0))
            {
                moveMode = MoveMode.Still;
				IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Free;
            }
        }
        
        /// <summary>
        /// The floor reports which wall axis the module touches. Flipped means the x orientation,
        /// so the module flips only when the two disagree; an invalid orientation leaves it
        /// unchanged.
        /// </summary>
        private void CheckWallModuleOrientation()
        {
            eWallOrientation wallOrientation = isoWorld.currentFloor.GetWallOrientation(this);
            if(wallOrientation == eWallOrientation.eInvalid)
                return;

            bool turn = wallOrientation == eWallOrientation.eX;
            if(turn != flipped)
            {
                Flip();
            }
        }

	    public void PlayUpgradeFx()
	    {
		    Game.instance.fxManager.ModuleLevelUp(this, GetFxSize());
	    }

        /// <summary>
        /// Only resource-type modules outside visiting mode get a bubble. Its root is a child
        /// placed 4.4 units below the top of the PolygonCollider2D, sorted one step behind this
        /// object.
        /// </summary>
        void CheckSpawnResourceBubble()
        {
            var speciality = module.speciality;
            if (_resourceBubble == null && speciality.speciality == ModuleSpecialityData.Speciality.Resource
                && !Game.instance.visiting)
            {
                GameObject bubbleRoot = new GameObject();
                ParentSorting bubbleParentSorting = bubbleRoot.AddComponent<ParentSorting>();
                bubbleParentSorting.SortingOffset = -1;
                bubbleRoot.name = "BubbleRoot";
                bubbleRoot.transform.SetParent(transform, false);
                float height = GetComponent<PolygonCollider2D>().bounds.max.y - 4.4f;
                bubbleRoot.transform.position = new Vector3(bubbleRoot.transform.position.x, height, bubbleRoot.transform.position.z);

                _resourceBubble = Game.instance.assets.CloneGameObject<ModuleResourceBubble>("ResourceBubble");
                _resourceBubble.module = module;
                _resourceBubble.transform.SetParent(bubbleRoot.transform, false);
                _resourceBubble.GetComponent<ParentSorting>().sortingParent = gameObject;
            }
        }

        /// <summary>
        /// A visible resource bubble takes the click to store its resource, so the module is not
        /// selected at the same time.
        /// </summary>
        protected override void OnInputMouseUpAsButton()
        {
            if (_resourceBubble != null && _resourceBubble.isVisible)
            {
                _resourceBubble.StoreResource();
                return;
            }

            if (!Game.instance.user.CanClickModule(this))
                return;

            if (selectionMode == SelectionMode.Unselected)
            {
                selectionMode = SelectionMode.Selected;
            }

            OnInputMouseUpAfterDrag();
        }
        /// <summary>
        /// Pressing an already selected module starts a mouse drag and locks the camera; unselected
        /// modules need a click or long press first.
        /// </summary>
        protected override void OnInputMouseDown()
        {
            if (selectionMode == SelectionMode.Selected)
            {
			    isClickMove = false;
			    moveMode = MoveMode.Move;
				isoCamera.GetComponent<IsoCamera>().cameraMode = IsoCamera.CameraMode.Locked;
            }
        }

        /// <summary>
        /// Does nothing if the object has no SpriteRendererLoader.
        /// </summary>
        public void LoadSprite()
        {
            SpriteRendererLoader loader = this.gameObject.GetComponent<SpriteRendererLoader>();
            if (loader != null)
            {
                loader.LoadAsync();
            }
        }

        public void LoadSprite(string assetName)
        {
            SpriteRendererLoader loader = this.gameObject.GetComponent<SpriteRendererLoader>();
            if (loader != null)
            {
                loader.LoadAsync(assetName);
            }
        }
        
        /// <summary>
        /// Applies the same order to all four shared arrows.
        /// </summary>
        void UpdateArrowsSorting(int sortValue)
        {
            if (_moveArrows == null)
                return;

            for (int i = 0; i < 4; ++i)
            {
                _moveArrows[i].sortingOrder = sortValue;
            }
        }
        
        /// <summary>
        /// Arrows sit at the midpoints of the footprint edges. Example: sizeX 2, sizeY 3 at (10,4)
        /// puts them at (11,4), (12,5.5), (11,7) and (10,5.5) in tiles, then converts them through
        /// the floor unit vectors.
        /// </summary>
        void UpdateMoveArrows()
        {
            int width;
            int height;
            if (_moveArrows == null || module == null || isoWorld == null || isoWorld.moduleMoveBase == null)
            {
                return;
            }

            width = module.Data.width;
            height = module.Data.height;
            Vector3[] arrowPositions = new Vector3[4];

            arrowPositions[0] = new Vector3(sizeX * 0.5f, 0);
            arrowPositions[1] = new Vector3(sizeX, sizeY * 0.5f);
            arrowPositions[2] = new Vector3(sizeX * 0.5f, sizeY);
            arrowPositions[3] = new Vector3(0, sizeY * 0.5f);

            for (int i = 0; i < 4; ++i)
            {
                Vector3 pos = arrowPositions[i]
                    + new Vector3(IsoPosition.x, IsoPosition.y);
                _moveArrows[i].transform.localPosition = pos.x * Floor.xUnitVector + pos.y * Floor.yUnitVector;
                _moveArrows[i].gameObject.SetActive(true);
            }

            // The shared base quad is rebuilt from Data width/height and parented here, so it
            // inherits this transform's mirrored scale. With offset 0 the padding terms vanish.
            var mesh = isoWorld.moduleMoveBase.GetComponent<MeshFilter>().mesh;
            isoWorld.moduleMoveBase.transform.parent = transform;
            isoWorld.moduleMoveBase.transform.localPosition = Vector3.zero;
            isoWorld.moduleMoveBase.transform.localScale = Vector3.one;
            Vector3[] verts = new Vector3[4];

            var offset = 0f;
            verts[0] = Vector3.zero - Floor.yUnitVector * offset - Floor.xUnitVector * offset;
            verts[3] = (float)height * Floor.yUnitVector + Floor.yUnitVector * offset - Floor.xUnitVector * offset;
            verts[1] = (float)width * Floor.xUnitVector + (float)height * Floor.yUnitVector + Floor.yUnitVector * offset + Floor.xUnitVector * offset;
            verts[2] = (float)width * Floor.xUnitVector - Floor.yUnitVector * offset + Floor.xUnitVector * offset;
            mesh.vertices = verts;
            
            isoWorld.moduleMoveBase.SetActive(true);
            // The base draws one order below the module's resting order, or at -9000 for order 0.
            // Example: wall -10 gives -11; floor -10000 gives -10001.
            isoWorld.moduleMoveBase.GetComponent<SortingOrderHelper>().sortingOrder = _isoSortingForceOrder != 0 ? _isoSortingForceOrder - 1 : -ARROW_SORTING_MOVING;
        }

        /// <summary>
        /// Writes _selectionMode directly, bypassing the setter, so Deselect is not called again.
        /// The shared base is detached before hiding so it does not follow this object.
        /// </summary>
        void HideMoveArrows()
        {
            _selectionMode = SelectionMode.Unselected;
            isoWorld.moduleMoveBase.transform.SetParent(null);
            isoWorld.moduleMoveBase.SetActive(false);
            if (_moveArrows != null)
            {
                for (int i = 0; i < 4; ++i)
                {
                    _moveArrows[i].gameObject.SetActive(false);
                }
            }
        }

        void UnselectModule()
        {
            selectionMode = SelectionMode.Unselected;
        }

        /// <summary>
        /// A long press selects the module and starts dragging in one step, unless it is already
        /// moving.
        /// </summary>
        protected override void OnInputLongPress()
        {
            if (!Game.instance.user.CanClickModule(this))
                return;

            if (moveMode != MoveMode.Move)
            {
                selectionMode = SelectionMode.Selected;
                moveMode = MoveMode.Move;
				isoCamera.GetComponent<IsoCamera>().cameraMode = IsoCamera.CameraMode.Locked;
            }
        }

        /// <summary>
        /// Also reached from OnLimboChange when the data's inLimbo becomes true. ExecutePutInLimbo
        /// then sends nothing, because the flag is already set.
        /// </summary>
        public void OnLimboClick()
        {
            isoWorld.AddModuleInLimbo(this);
            ExecutePutInLimbo();
            HideMoveArrows();
            GetComponentInParent<Animation>().Play("module_toLimbo");
            if(_resourceBubble != null)
                _resourceBubble.gameObject.SetActive(false);
        }

        /// <summary>
        /// Flipping an existing module on a valid spot commits at once through StopMove, which
        /// sends the new orientation. New modules still wait for a drop.
        /// </summary>
        public void OnFlipClick()
        {
            Flip();

            if (isoWorld.currentFloor.ValidateModulePos(IsoPosition, this) == eValidateTileId.eValid && !IsNewModule())
            {
                StopMove();
            }
        }
        
        /// <summary>
        /// flipped is read from the scale, which relies on LoadFromModule having set its magnitude
        /// to 1. Example: sizeX 2, sizeY 3, anchor (1,0) become 3, 2 and anchor (0,1).
        /// </summary>
        public void Flip()
        {
            transform.localScale = new Vector3(transform.localScale.x * -1f, transform.localScale.y, transform.localScale.z);
            var temp = sizeX;
            sizeX = sizeY;
            sizeY = temp;
            flipped = transform.localScale.x == -1f;

            var temp2 = anchor.x;
            anchor.x = anchor.y;
            anchor.y = temp2;

            UpdateMoveArrows();

            if (_isoSorting != null)
            {
                _isoSorting.UpdateBounds();
            }

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease);
            UpdateUpgradeControl();

            if (_isUpgrading)
                Game.instance.fxManager.ModuleStartUpgrade(this);
        }

        /// <summary>
        /// Reads the next level's data at index module.Level in the family list. Its size is
        /// swapped when flipped, then checked at the current position. Example: next data 3x2 while
        /// flipped is checked as 2x3.
        /// </summary>
        public bool CanUpgrade()
        {
            var upgradeData = Game.instance.data.Modules[module.Family];
            bool canUpgrade = module.Level < upgradeData.Count;
            if (!canUpgrade)
                return false;
            ModuleData nextModuleData = upgradeData[(int)module.Level];
            Vector2i upgradeSizes = flipped ? new Vector2i(nextModuleData.height, nextModuleData.width) : new Vector2i(nextModuleData.width, nextModuleData.height);
            return isoWorld.currentFloor.ValidateModulePos(this, IsoPosition, upgradeSizes) == eValidateTileId.eValid;
        }

        /// <summary>
        /// Same lookup as CanUpgrade; it shows the larger footprint and centres the camera on the
        /// module at the current zoom.
        /// </summary>
        public void ShowUpgradeFootPrint()
        {
            var upgradeData = Game.instance.data.Modules[module.Family];
            bool canUpgrade = module.Level < upgradeData.Count;
            if (!canUpgrade)
                return;
            ModuleData nextModuleData = upgradeData[(int)module.Level];
            Vector2i upgradeSizes = flipped ? new Vector2i(nextModuleData.height, nextModuleData.width) : new Vector2i(nextModuleData.width, nextModuleData.height);
            isoWorld.currentFloor.ShowModuleFootPrint(this, IsoPosition, upgradeSizes);
            IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, transform.position.x, transform.position.y, -1f);
        }

        /// <summary>
        /// Resyncs from the data and registers again with the floor after an upgrade changes the
        /// footprint.
        /// </summary>
        public void OnUpgradeDone()
        {
            LoadFromModule(module);
            isoWorld.currentFloor.AddModule(this);
        }

        /// <summary>
        /// Resets position, orientation, size and anchor to the Module's stored values, so
        /// uncommitted drags are discarded. The scale is set absolutely to ±1.
        /// </summary>
        public void LoadFromModule(Module netModule)
        {
            module = netModule;
            IsoPosition = new Vector2i((int)(long)module.X, (int)(long)module.Y);
            anchor = new Vector2i(netModule.Data.anchor);
            flipped = module.O != 0;
            if (!flipped)
            {
                transform.localScale = new Vector3(1f, 1f, 1f);
                sizeX = module.Data.width;
                sizeY = module.Data.height;
            }
            else
            {
                transform.localScale = new Vector3(-1f, 1f, 1f);
                sizeX = module.Data.height;
                sizeY = module.Data.width;

                var temp = anchor.x;
                anchor.x = anchor.y;
                anchor.y = temp;
            }

            wallOnly = module.type == eModuleType.eWall;
            UpdatePos();
        }

        /// <summary>
        /// Recording the mouse tile here makes the first Update offset start from the grab point
        /// instead of a stale position.
        /// </summary>
        void StartMove()
        {		
            if (OnStartMoveModule != null)
            {
                OnStartMoveModule(this);
            }

            isoWorld.currentFloor.GetIsoPosFromMouse(out _mouseLastFramePos.x, out _mouseLastFramePos.y);
            isoWorld.currentFloor.StartMoveModule(this);

            _fadingOut = false;
            SetSpriteColor(new Color(1f, 1f, 1f, 0.5f));

            UpdateArrowsSorting(ARROW_SORTING_MOVING);
        }

        Vector2i _mouseLastFramePos = new Vector2i();

        /// <summary>
        /// forceDestroy skips validation: new or limbo modules are destroyed, and existing ones
        /// revert to their stored position.
        /// </summary>
        public void StopMove(bool forceDestroy=false)
        {
            if (!forceDestroy && isoWorld.currentFloor.ValidateModulePos(IsoPosition, this) == eValidateTileId.eValid)
            {
                if (IsNewModule())
                {
                    // Gold-priced modules install at once and gem-priced ones ask for confirmation
                    // first. When both costs are zero or less, neither branch runs.
                    if (module.Data.costGold > 0)
                    {
                        ExecuteInstall();
                    }
                    else if (module.Data.cost > 0)
                    {
                        var config = new AlertPopupControl.Config();

                        config.isFullscreen = true;
                        config.ignoreUnselect = true;
                        config.topImage = module.GetAssetName();
                        config.title = Game.instance.text.GetText("gems_purchase_confirm_title");
                        config.body = Game.instance.text.GetText("gems_purchase_confirm_message");
                        // Closing or cancelling the popup forces StopMove(true). Because the
                        // module has no id and is not installing, that destroys it.
                        config.onExit = () =>
                        {
                            Utils.Fire(OnModuleDeselected, this);
                            HideMoveArrows();
                            StopMove(true);
                        };
                        config.button1 = new AlertPopupControl.Button();
                        config.button1.mode = AlertPopupControl.Button.Mode.Negative;
                        config.button1.text = Game.instance.text.GetText("cancel");
                        config.button1.action = () =>
                        {
                            config.closeOnAction = false;
                            WindowManager.instance.RemoveCurrentFullScreenWindow();
                            Utils.Fire(OnModuleDeselected, this);
                            HideMoveArrows();
                            StopMove(true);
                            Game.instance.views.ViewCreate<ViewModules>().ViewShow();
                        };
                        config.button2 = new AlertPopupControl.Button();
                        config.button2.mode = AlertPopupControl.Button.Mode.Gems;
                        config.button2.gemsCost = module.Data.cost;
                        config.button2.text = Utils.FormatNumber(module.Data.cost);
                        // Confirming installs without validating again; the position was already
                        // valid when the popup opened.
                        config.button2.action = () =>
                        {
                            ExecuteInstall();
                        };
                        AlertPopupControl.Show(config);
                    }
                }
                else
                {
                    ExecuteMove();
                    isoWorld.currentFloor.AddModule(this);
                }
            }
            else
            {
                if (IsNewModule() || (bool)module.inLimbo)
                {
                    Game.instance.DestroyObject (transform.parent.gameObject);
                }
                else
                {
                    LoadFromModule(module);
                }
            }
            // Runs after every outcome, including the destroy paths, to end the floor's move state
            // and restore resting sorting.
            isoWorld.currentFloor.StopMoveModule();

            UpdateArrowsSorting(-ARROW_SORTING_MOVING);
            _isoSorting.ForceSortingOrder = _isoSortingForceOrder;
            foreach (var spriteRenderer in _spriteRenderers)
            {
                spriteRenderer.sortingOrder = _isoSortingForceOrder;
            }

            UpdateUpgradeControl();

            if (_isoSorting != null)
            {
                _isoSorting.UpdateBounds();
            }
        }

        /// <summary>
        /// New means no server id and no install request pending; _installing covers the time
        /// between ExecuteInstall and OnModuleInstalled.
        /// </summary>
        bool IsNewModule()
        {
            return string.IsNullOrEmpty(module.Id) && !_installing;
        }
        
        /// <summary>
        /// Called for every subscribed module. The one being dragged is in Move and keeps its look;
        /// the others fade and hide child sprites and particles. Alpha resets to 1 for all.
        /// </summary>
        void OnOtherModuleStartMove()
        {
            if (_moveMode != MoveMode.Move)
            {
                _fadingOut = true;
                foreach (var uiGlow in _uiGlows)
                {
                    uiGlow.enabled = false;
                }
                SetChildrenVisibility(false);
            }
            _alpha = 1f;
        }

        void OnOtherModuleStopMove()
        {
            _fadingOut = false;
            SetSpriteColor(Color.white);
            _alpha = 1f;
            SetChildrenVisibility(true);

            if (_isUpgrading)
            {
                foreach (var uiGlow in _uiGlows)
                {
                    uiGlow.enabled = true;
                }
            }
        }

        /// <summary>
        /// Sets the sign of each control's x scale from flipped and keeps its magnitude. Example:
        /// 0.8 becomes -0.8 when flipped.
        /// </summary>
        void UpdateUpgradeControl()
        {
            if (upgradeControl != null)
            {
                var w = upgradeControl.GetComponent<RectTransform>();
                var scale = Mathf.Abs(w.localScale.x);
                w.localScale = new Vector3(flipped ? -scale : scale,
                                            w.localScale.y,
                                            w.localScale.z);
            }

            if (fusionControl != null)
            {
                var w = fusionControl.GetComponent<RectTransform>();
                var scale = Mathf.Abs(w.localScale.x);
                w.localScale = new Vector3(flipped ? -scale : scale,
                                            w.localScale.y,
                                            w.localScale.z);
            }
        }

        /// <summary>
        /// Skips this object's own renderer and SubModulePart renderers; particle renderers on
        /// child objects are switched too.
        /// </summary>
        void SetChildrenVisibility(bool visible)
        {
            // NOTE: remove hiding for subparts since SpriteRendererLoader takes care of this
            var renderers = transform.GetComponentsInChildren<SpriteRenderer>();
            for (int i = 0; i < renderers.Length; ++i)
            {
                var spriteRenderer = renderers[i];
                if(spriteRenderer.gameObject != gameObject
                    && spriteRenderer.GetComponent<SubModulePart>() == null)
                    spriteRenderer.enabled = visible;
            }

            var particleSystems = transform.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < particleSystems.Length; ++i)
            {
                var particleSystem = particleSystems[i];
                if (particleSystem.gameObject != gameObject)
                    particleSystem.GetComponent<Renderer>().enabled = visible;
            }
        }

        /// <summary>
        /// Only a change to true acts; leaving limbo is handled by ExecuteMove.
        /// </summary>
        void OnLimboChange(System.Object sender, CallbackArg e)
        {
            if ((bool)module.inLimbo)
            {
                OnLimboClick();
            }
        }

        /// <summary>
        /// Any X or Y change snaps the object back to the data's position, which discards an
        /// uncommitted drag.
        /// </summary>
        void OnPositionChange(System.Object sender, CallbackArg e)
        {
            LoadFromModule(module);
        }

        void OnLevelChange(System.Object sender, CallbackArg e)
        {
            if (!gameObject.activeInHierarchy)
            {
                _moduleLevelUp = true;
                return;
            }

            // A new level with a different asset name needs another prefab, so the world respawns
            // the module. Otherwise the level-up effect and scale animation play in place.
            if (module.GetAssetName() != gameObject.name)
            {
                if (isoWorld != null)
                {
					isoWorld.RespawnModule(this);
                }
            }
            else
            {
                Game.instance.fxManager.ModuleLevelUp(this, GetFxSize());

                GetComponentInParent<Animation>().Play("module_upgradeScale");
            }
        }

        /// <summary>
        /// Effect size from the larger side. Storage modules: under 3 gives 1, 3 gives 2, 4 or more
        /// gives 3. Others: 1-3 gives 1, 4-6 gives 2, 7 or more gives 3. Example: a 5x2 non-storage
        /// module gives (5-1)/3+1 = 2.
        /// </summary>
        public int GetFxSize()
        {
            int tmp = Mathf.Max(module.Data.width, module.Data.height);
            if(module.Data.resStorage > 0)
            {
                if (tmp < 3)
                    return 1;
                else if (tmp < 4)
                    return 2;
                else
                    return 3;
            }
            else
            {
                return Mathf.Min((tmp - 1) / 3 + 1, 3);
            }
        }

        /// <summary>
        /// Moves the parent transform, not this one; without a parent only the sorting bounds
        /// refresh.
        /// </summary>
        public void UpdatePos()
        {
            _localPos = (float)IsoPosition.x * Floor.xUnitVector
                + (float)IsoPosition.y * Floor.yUnitVector;
            
            if (transform.parent != null)
            {
                transform.parent.localPosition = _localPos;
            }

            if (_isoSorting != null)
            {
                _isoSorting.UpdateBounds();
            }
        }
        
        /// <summary>
        /// The static field is cleared before deselecting so nested setters see no current module.
        /// With canInstallModule true, the normal unselect may install or move; with false, the
        /// pending placement is discarded or reverted.
        /// </summary>
        public static void UnselectCurrent(bool canInstallModule = true)
        {
            if (_currentActivatModule != null)
            {
                var module = _currentActivatModule;
                _currentActivatModule = null;

                if (canInstallModule)
                    module.UnselectModule();
                else
                {
                    module.Deselect();
                    module.StopMove(true);
                }
            }
        }
        /// <summary>
        /// Clears only the static reference; the previously selected module gets no Deselect or
        /// StopMove.
        /// </summary>
        public static void ShutDownModules(bool canInstallModule = true)
        {
            _currentActivatModule = null;
        }

        /// <summary>
        /// A one-shot listener removed on first delivery. It takes the user's Module found by the
        /// server id and rebinds the bubble. It sets _state directly, so the state setter's move
        /// logic does not run.
        /// </summary>
        void OnModuleInstalled(System.Object sender, NetworkEventDispatcher.EventArgs e)
        {
            Game.instance.serverEventDispatcher.RemoveListener<InstallModuleEvent>(OnModuleInstalled);
            var evt = e.evt as InstallModuleEvent;
            if (evt.module != null)
            {
                module = Game.instance.user.FindModuleById(evt.module["id"] as string);
            }
            if (_resourceBubble != null)
            {
                _resourceBubble.module = module;
                _resourceBubble.InitBin();
            }
            _installing = false;
            _state = State.Normal;
            isoWorld.currentFloor.AddModule(this);
        }

        bool _installing;
        
        /// <summary>
        /// Optimistic install: the module joins the user's list with a client install id before the
        /// server replies. The gem cost doubles below the level requirement (example: 40 becomes
        /// 80) and is sent only when paying with gems.
        /// </summary>
        void ExecuteInstall()
        {
            Bellanor.Vector2i pos = IsoPosition;

            Game.instance.serverEventDispatcher.AddListener<InstallModuleEvent>(OnModuleInstalled, NetworkEventDispatcher.Priority.Normal);
            long gemCost = Module.GetPurchaseGemCost(module.Data); 
            if(Game.instance.user.Level < module.Data.levelRequirement)
                gemCost *= 2;
            InstallModuleEvent.clientPredictions++;
            module.InstallId = InstallModuleEvent.nameClient;
            module.isWaitingForServerInstall = true;
            Game.instance.user.Modules.Add(module);
            Game.instance.ServerSend(
                "command", "InstallModule",
                "module", module.Family,
                "x", pos.x,
                "y", pos.y,
                "o", flipped ? 1 : 0,
                "useGems", isNewUsingGems,
                "gemsPrediction", isNewUsingGems ? gemCost : 0L
                );
            isoWorld.currentFloor.AddModule(this);
            _installing = true;
            GetComponentInParent<Animation>().Play("module_upgradeScale");
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease);
        }

        /// <summary>
        /// The server is contacted only when the position or orientation differs from the Module's
        /// stored values.
        /// </summary>
        public void ExecuteMove()
        {
            if (IsoPosition.x != (long)module.X.value
                || IsoPosition.y != (long)module.Y.value
                || flipped != (module.O.value == 1))
            {
                Bellanor.Vector2i pos = IsoPosition;
                Game.instance.ServerSend(
                    "command", "MoveModule",
                    "module", module.Id,
                    "x", pos.x,
                    "y", pos.y,
                    "o", flipped ? 1 : 0
                    );
            }
            if (!_installing)
                state = State.Normal;
            // A module leaving limbo clears the flag locally and plays the scale animation, only
            // while it is active in the scene.
            if ((bool)module.inLimbo && this.gameObject.activeInHierarchy)
            {
                GetComponentInParent<Animation>().Play("module_upgradeScale");
                module.inLimbo.Set(false);
            }
        }

        /// <summary>
        /// Sends the limbo command only for normal, placed modules not already in limbo.
        /// </summary>
        void ExecutePutInLimbo()
        {
            if (state == State.Normal && !((bool)module.inLimbo))
            {
                Game.instance.ServerSend(
                    "command", "MoveModuleInLimbo",
                    "module", module.Id
                    );
            }
        }

        /// <summary>
        /// One ServerCommand instance serves both upgrade paths.
        /// </summary>
        ServerCommand _upgradeCommand = new ServerCommand();
        /// <summary>
        /// A negative slotIndex leaves out the slot field. The position is written before the level
        /// rises, so the level handler's respawn or effects start from the current placement.
        /// </summary>
        public void ExecuteUpgrade(long slotIndex)
        {
            List<object> buffer = new List<object>();
            buffer.Add("command");
            buffer.Add("UpgradeModule");
            buffer.Add("x");
            buffer.Add(IsoPosition.x);
            buffer.Add("y");
            buffer.Add(IsoPosition.y);
            buffer.Add("o");
            buffer.Add(flipped ? 1 : 0);
            if(slotIndex >= 0)
            {
                buffer.Add("slot");
                buffer.Add(slotIndex);
            }

            _upgradeCommand.Send(buffer.ToArray());

            module.callbackContext.BeginUpdate();
            module.X.Set(IsoPosition.x);
            module.Y.Set(IsoPosition.y);
            module.O.Set(flipped? 1: 0);
            module.callbackContext.EndUpdate();
            OnUpgradeDone();
            module.Level.Set(module.Level + 1);
        }

        /// <summary>
        /// The level check uses the family's data count. The gem cost is zero when this data uid is
        /// the forced upgrade; otherwise it is deducted from the user's gems before any server
        /// reply.
        /// </summary>
        public void ExecuteInstantUpgrade()
        {
		    if(module.Data.level < Game.instance.data.Modules[module.Data.family].Count)
		    {
			    var newModuleData = Game.instance.data.FindModule(module.Data.family, module.Data.level + 1);
			    long gemCost = Game.instance.user.ForceCanUpgradeModule == module.Data.uid ? 0L : Module.GetUpgradeGemCost(newModuleData);

                _upgradeCommand.Send(
                    "command", "InstantUpgradeModule",
                    "moduleId", module.Id,
                    "x", IsoPosition.x,
                    "y", IsoPosition.y,
                    "o", flipped ? 1 : 0,
                    "gemsPrediction", gemCost
                );

                module.X.Set(IsoPosition.x);
                module.Y.Set(IsoPosition.y);
                module.O.Set(flipped ? 1 : 0);

                
                Game.instance.user.Gems.Set((long)Game.instance.user.Gems - gemCost);

                OnUpgradeDone();
                
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);

                module.Level.Set(module.Level + 1); 
            }
        }
    }
}
