/*
 * Drives an isometric character made of two Spine skeletons, one facing front and one facing back,
 * that walks along a nav-mesh path on a Floor. In Start the skeletons come from the pool when
 * _pooled is set. Otherwise they are loaded asynchronously the first time the object is about to
 * render, and Update polls until both are ready, after which OnAssetsLoaded attaches them and
 * calls the subclass hook OnStart. Each frame OnUpdate steps along currentPath, picks the skeleton
 * and mirroring from the step direction, and plays the walking or idle animation. The currentPath
 * setter, Teleport and Load keep the NavMeshNode.baseAI reservations in step with where the
 * character is headed or standing. PlayAnimationOnce and AnimComplete play a one-shot animation
 * and then restore the previous skeleton and animation.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Bellanor{
	public abstract class BaseAI : InputBehaviour {
		
		/// <summary>
		/// Animation names looked up in the Spine skeleton data. Start maps only IDLE_ANIM and
		/// WALKING_ANIM to an eAnimState, so any other name leaves the state at eOther.
		/// </summary>
		public const string IDLE_ANIM = "idle";
		public const string IDLE_ANIM2 = "idle2";
		public const string IDLE_ANIM3 = "idle3";
		public const string LEVEL_UP_ANIM = "levelup";
		public const string WALKING_ANIM = "walking";
		public const string INJURED_ANIM = "injured";
		public const string FISTPUMP_ANIM = "fistpump";
		public const string IDLE_IMAGE = "idleimage";
		public const string INJURED_IMAGE = "injuredimage";
		public const string ATTACK_ANIM = "attack";
		public const string DEFEND_ANIM = "defend";
		
		/// <summary>
		/// Maximum shadow opacity. SetAlpha lerps from 0 to this value by the character alpha, so a
		/// fully opaque character gets a shadow alpha of 0.5.
		/// </summary>
		private const float AI_SHADOW_ALPHA = 0.5f;
		/// <summary>
		/// Time scale set on both skeletons when they load, and restored after every one-shot
		/// animation.
		/// </summary>
		private const float DEFAULT_ANIM_SPEED = 1.25f;
		
		public WorkerXpControl _workerXpControlPrefabs = null;
		protected WorkerXpControl _workerXpControl = null;
		
		/// <summary>
		/// Shared by all instances. It goes up when an async skeleton load starts and down when
		/// OnAssetsLoaded finishes an async load, so AllAIsLoaded is true only when no load is
		/// pending. Pooled starts never change it.
		/// </summary>
		private static int _loadingAIs = 0;
		/// <summary>
		/// Last character clicked. Clicking another one clears the previous one's _isMouseActive,
		/// so at most one is flagged at a time.
		/// </summary>
		private static BaseAI _selectedAi = null;
		
		/// <summary>
		/// Remaining path nodes. The first node is the one just left and the second is the next
		/// target, so walking continues only while Count &gt; 1.
		/// </summary>
		private LinkedList<NavMeshNode> _currentPath = null;
		protected NavMeshNode _currentTarget = null;
		
		/// <summary>
		/// Integer grid cell. It changes only when a node is reached, not while moving between
		/// nodes.
		/// </summary>
		public int _isoX;
		public int _isoY;
		
		protected IsoSorting _isoSorting;
		public Vector2i goOutPos;
		
		private Vector3 _direction;
		protected bool _createAiBubble = true;
		protected bool _resetAnim = true;
		protected bool _hasXpControl = true;

		protected Spine.Unity.SkeletonAnimation _frontAnimation = null;
		protected Spine.Unity.SkeletonAnimation _backAnimation = null;
		
		/// <summary>
		/// What to return to after a one-shot animation. _restoreSkeleton equal to eInvalid means
		/// no one-shot is pending; while it is set, OnUpdate skips path walking.
		/// </summary>
		private string _restoreAnimName = null;
		protected eSkeletonType _currentSkeleton;
		/// <summary>
		/// Skeleton and animation that OnUpdate last played. They are compared each frame so that
		/// PlayAnimation runs only when either one changes.
		/// </summary>
		private Spine.Unity.SkeletonAnimation _lastFrameActiveWorker = null;
		private string _lastFrameAnimation = null;
		
		/// <summary>
		/// Async loaders for the front and back prefabs, used only when the pool did not supply
		/// both skeletons.
		/// </summary>
		private LoadingReference _splineBackReference = new LoadingReference();
		private LoadingReference _splineFrontReference = new LoadingReference();
		
		private eSkeletonType _restoreSkeleton = eSkeletonType.eInvalid;
		/// <summary>
		/// When true, reaching the end of the path destroys the object instead of leaving it idle.
		/// </summary>
		protected bool _destroyWhenOnTarget = false;
		
		protected GameObject _frontSkeleton = null;
		protected GameObject _backSkeleton = null;
			
		protected AiFx _backFx = null;
		protected AiFx _frontFx = null;
		protected AiFx _currentFx = null;
		
		protected AiBubble _bubble = null;
		
		public delegate void AnimCompleteAction();
		/// <summary>
		/// Callback for the current non-looping animation. AnimComplete invokes it once and then
		/// clears it.
		/// </summary>
		protected AnimCompleteAction _actionOnComplete = null;

		public delegate void OnAiGoOut(BaseAI ai);
		
		protected ParticleSystem _particles;
		protected Color _currentColor = Color.white;
		
		protected bool _isMouseActive = false;
		
		public float speed = 2.5f;
		
		protected bool _loaded = false;
		/// <summary>
		/// When set, skeletons are acquired from and released to Pool under _frontName and
		/// _backName instead of being loaded and unloaded.
		/// </summary>
		protected bool _pooled = false;
		
		protected float _scaleFactor = 0.7f;
		
		public string aiName {get; set;}
		public string assetName {get; set;}
		
		private eAnimState _currentState = eAnimState.eOther;
		private Dictionary<string, eAnimState>  _statesByName = new Dictionary<string, eAnimState>();
		private Floor _floor = null;
		
		[NonSerialized] public GameObject xpTarget;
		
		/// <summary>
		/// Time of the last PlayAnimation and a random delay of 5 to 30 seconds. Once the character
		/// has been idle longer than the delay, OnUpdate plays IDLE_ANIM2 once, provided the
		/// skeleton has that animation.
		/// </summary>
		private float _animChangeTime = 0f;
		private float _animRandomTime = 0f;
		
		public OnAiGoOut onAiGoOut = null;
		
		public bool manualXpControlUpdate = false;
		
		public SpriteRenderer shadow = null;

		public delegate void OnPlayAnim(string animName);
		public OnPlayAnim onPlayAnim = null;
		
		/// <summary>
		/// Scale that mirrors a skeleton horizontally; OnUpdate uses it for the flipped walking
		/// directions.
		/// </summary>
		private static Vector3 _flipX = new Vector3(-1f, 1f, 1f);

		protected sealed override void Start () {
			// Builds a shared table of white colors whose alpha runs from 0 to 1. Entry i has
			// alpha i/31, so entry 15 is about 0.48. The table is filled once for all instances.
			if (_colorCache == null) {
				_colorCache = new Color[NUM_ALPHA_STEPS];
				for (int i = 0; i < NUM_ALPHA_STEPS; ++i) {
					_colorCache[i] = new Color (1f, 1f, 1f, (float)i / (float)(NUM_ALPHA_STEPS - 1));
				}
			}
			_colorCache[NUM_ALPHA_STEPS-1] = new Color (1f, 1f, 1f, 1f);

			base.Start();
			// Both names are used as pool keys and as load keys, for example assetName "a" gives
			// "a_front" and "a_back".
			string frontName = assetName + "_front";
			string backName = assetName + "_back";

			_frontName = frontName;
			_backName = backName;
			
			// Initial grid cell, taken from the placed position rounded to the nearest iso cell.
			Floor.GetRoundIsoPosFromLocalPos(this.transform.localPosition, out _isoX, out _isoY);
			
			_statesByName[IDLE_ANIM] = eAnimState.eIdle;
			_statesByName[WALKING_ANIM] = eAnimState.eWalking;
			
			if (_hasXpControl) {
				SpawnXpControl();
			}
			if (_createAiBubble){
				CreateAiBubble();
			}

			GameObject frontSkel = null;
			GameObject backSkel = null;

			_isoSorting = GetComponent<IsoSorting>();
			// We don't know the bounds of the skeleton animations, so
			// we will reenable this later when we load the animations.
			_isoSorting.enabled = false;

			// Both skeletons must come from the pool. If only one is returned, it is released
			// again and loading falls back to the async path on first render.
			if (_pooled) {
				frontSkel = Pool.instance.Acquire(_frontName);
				backSkel = Pool.instance.Acquire(_backName);
			}

			if (frontSkel != null && backSkel != null) {
				_frontAnimation = frontSkel.GetComponent<Spine.Unity.SkeletonAnimation>();
				_backAnimation = backSkel.GetComponent<Spine.Unity.SkeletonAnimation>();

				// Passing false leaves _loadingAIs alone, because this start never incremented it.
				OnAssetsLoaded(false);
			} else {
				if (frontSkel != null) {
					Pool.instance.Release(_frontName, frontSkel);
				}
				if (backSkel != null) {
					Pool.instance.Release(_backName, backSkel);
				}
			}
		}
		
		string _frontName;
		string _backName;

		// This is nice in that we will not trigger AI loading when the
		// AI are all not visible.  This can reduce jerking.  But at the
		// same time is there a load time downside to this?
		private bool _loadStarted = false;
		
		// OnWillRenderObject is called on any renderer, so this can be called
		// multiple times (like if this also has a ParticleSystem), but
		// we are protected below.
		private void OnWillRenderObject() {
			// Starts both loads only once, and only after nothing has been obtained from the pool.
			// OnUpdate also calls this method directly when the character arrives before its
			// assets are ready.
			if (_frontAnimation == null && _backAnimation == null && !_loadStarted) {
				_splineFrontReference.LoadAsync (_frontName, typeof(GameObject));
				_splineBackReference.LoadAsync (_backName, typeof(GameObject));
				_loadStarted = true;
				_loadingAIs++;
			}
		}
		
		protected abstract void OnStart();
		protected abstract eFloorId GetDefaultFloor();
		
		/// <summary>
		/// Before the path is replaced, the setter releases this character's reservation. With a
		/// non-empty old path, it clears the last node's baseAI if that node points here and a new
		/// path is given. With no old path, it clears the node at the current cell unless both the
		/// old and new values are null. It also scales out the bubble.
		/// </summary>
		public LinkedList<NavMeshNode> currentPath {
			get{
				return _currentPath;
			}
			set{
				if (_currentPath != null && _currentPath.Count > 0) {
					if (_currentPath.Last.Value.baseAI == this && value != null) {
						_currentPath.Last.Value.baseAI = null;
					}
				} else if (_floor != null) {
					if (_currentPath != null || value != null)	// if its the same don't do anything
					{
						NavMeshNode node = floor.GetNavNode(_isoX, _isoY);
						node.baseAI = null;
					}
				}
				
				// reset bubble
				if (_bubble != null){
					_bubble.ScaleOut();
				}
				
				_currentPath = value;
			}
		}
		
		public virtual void ActivateBubble(bool activate)
		{
			if (_bubble != null)
			{
				_bubble.gameObject.SetActive(activate);
			}
			
		}
		
		/// <summary>
		/// Asserts non-null in both directions. OnUpdate, GoTo, Load and the other path methods
		/// read it, so it must be assigned before they run.
		/// </summary>
		public Floor floor {
			get {
				Debug.Assert(_floor != null);
				
				return _floor;
			}
			
			set {
				Debug.Assert(value != null);
				
				_floor = value;
			}
		}
		
		public static bool AllAIsLoaded() {
			return _loadingAIs == 0;
		}
		
		/// <summary>
		/// Picks a free node on the subclass's default floor and walks there through GoTo.
		/// </summary>
		public virtual void MoveElsewhere() {
			NavMeshNode node = _floor.GetFreeNavNode(GetDefaultFloor(), this);
			GoTo (node);
		}
		
		/// <summary>
		/// Number of alpha levels in _colorCache. SetAlpha maps an alpha from 0 to 1 to index
		/// alpha*31, so 0.5 gives 15.
		/// </summary>
		private const int NUM_ALPHA_STEPS = 32;

		private static Color[] _colorCache = null;

		/// <summary>
		/// Shared setup once both SkeletonAnimations exist. It parents them at this object's
		/// origin, shows front and hides back, applies _scaleFactor, turns sorting back on now that
		/// bounds exist, calls OnStart and picks a random facing. asyncLoaded balances the
		/// _loadingAIs increment made when the load started.
		/// </summary>
		private void OnAssetsLoaded(bool asyncLoaded) {
			_lastFrameActiveWorker = _frontAnimation;
			
			_frontAnimation.timeScale = DEFAULT_ANIM_SPEED;
			_backAnimation.timeScale = DEFAULT_ANIM_SPEED;
			_frontAnimation.loop = true;

			_frontSkeleton = _frontAnimation.gameObject;
			_frontSkeleton.transform.SetParent(transform);
			_frontSkeleton.transform.localPosition = Vector3.zero;
			_frontSkeleton.transform.localScale = Vector3.one;
			_frontSkeleton.SetActive(true);

			_backAnimation.loop = true;

			_backSkeleton = _backAnimation.gameObject;
			_backSkeleton.transform.parent = transform;
			_backSkeleton.transform.localPosition = Vector3.zero;
			_backSkeleton.transform.localScale = Vector3.one;
			_backSkeleton.SetActive(false);

			transform.localScale = new Vector3(_scaleFactor, _scaleFactor, 1f);

			_isoSorting.enabled = true;
			
			// Keeps the first particle system among the children, including inactive ones; the
			// level-up animation toggles it.
			Component[] particles = GetComponentsInChildren(typeof(ParticleSystem), true);
			if (particles.Length > 0) {
				_particles = particles[0] as ParticleSystem;
			}
			OnStart ();
			
			_frontFx = _frontSkeleton.GetComponent<AiFx> ();
			_backFx = _backSkeleton.GetComponent<AiFx> ();
			
			UpdateFlip(UnityEngine.Random.value > 0.5);

			_frontAnimation.GetComponent<Renderer>().sortingOrder = 0;
			_backAnimation.GetComponent<Renderer>().sortingOrder = 0;

			PostAiAssetsLoaded ();
			
			// Hides the SpriteRenderer on this object itself once the skeletons are in place.
			GetComponent<SpriteRenderer>().enabled = false;
			if (asyncLoaded) {
				_loadingAIs--;
			}
		}
		
		protected virtual void PostAiAssetsLoaded () {
		}
		
		/// <summary>
		/// Spine event handler. It shows the current fx particles only when the character is fully
		/// opaque (alpha above 0.99), so a faded character shows no effects.
		/// </summary>
		private void OnFxEvent(Spine.AnimationState state, int trackIndex, Spine.Event e) {
			if (_currentFx != null && _currentColor.a > 0.99f) {
				_currentFx.particlesFx.SetActive(true);
			}
		}

		protected bool IsStarted() {
			return _frontAnimation != null;
		}

		/// <summary>
		/// Returns true once the skeletons exist. Otherwise, when both async references have
		/// finished and the object is active, it instantiates the two prefabs and completes setup.
		/// Update calls it every frame, so this doubles as the polling loop.
		/// </summary>
		private bool CheckAssetLoaded() {
			if (_frontAnimation != null && _backAnimation != null) {
				return true;
			}
			if (_splineFrontReference.isLoaded && _splineBackReference.isLoaded && isActiveAndEnabled) {
				GameObject goFront = (GameObject)Instantiate (_splineFrontReference.GetAsset<GameObject>());
				GameObject goBack = (GameObject)Instantiate (_splineBackReference.GetAsset<GameObject>());

				_frontAnimation = goFront.GetComponent<Spine.Unity.SkeletonAnimation>();
				_backAnimation = goBack.GetComponent<Spine.Unity.SkeletonAnimation>();
				
				OnAssetsLoaded(true);
				return true;
			}
			return false;
		}
		
		void Update() {
			// Runs before OnUpdate so that skeletons finishing this frame are used at once.
			CheckAssetLoaded();
			OnUpdate();
		}

		protected virtual void OnUpdate() {
			Spine.Unity.SkeletonAnimation activeWorker = null;
			string animation = string.Empty;
			
			bool onTarget = false;
			// While a one-shot animation is playing, the path is not advanced.
			bool forceSkeleton = _restoreSkeleton != eSkeletonType.eInvalid;
			
			//Update path animation
			if(_currentPath != null && _currentPath.Count > 1 && !forceSkeleton)
			{
				NavMeshNode start = _currentPath.First.Value;
				NavMeshNode next = _currentPath.First.Next.Value;

				int nextX = 	next.isoPosition.x - start.isoPosition.x;
				int nextY =     next.isoPosition.y - start.isoPosition.y;
				
				bool isFlipped = false;
				
				animation = WALKING_ANIM;
				
				// Maps the grid step to a skeleton. A step of (-1,0) gives the front skeleton
				// mirrored and (0,-1) the front one unmirrored. A step of (1,0) gives the back
				// skeleton mirrored and (0,1) the back one unmirrored.
				if(nextY == -1 || nextX == -1)
				{
					_currentSkeleton = eSkeletonType.eFront;
					isFlipped = nextX == -1;
					activeWorker = _frontAnimation;
				}
				else
				{
					_currentSkeleton = eSkeletonType.eBack;
					isFlipped = nextX == 1;
					activeWorker = _backAnimation;
				}

				UpdateVisibleSkeleton();

				Vector3 flip = isFlipped ? _flipX : Vector3.one;
				if (_frontSkeleton != null) {
					_frontSkeleton.transform.localScale = flip;
					_backSkeleton.transform.localScale = flip;
				}
				
				_currentTarget = next;
				
				_direction = _currentTarget.position - this.transform.localPosition;
				_direction.z = 0; //ensure we aren't causing rotation of any sort

				
				// The frame time is capped at 0.2 s, so with the default speed of 2.5 a long frame
				// moves the character at most 0.5 units.
				var vMove = _direction.normalized * speed * Mathf.Min(Time.deltaTime, 0.2f);
				var mag = vMove.magnitude;
				
				// If this step would overshoot the target, or there is no movement, the node
				// counts as reached: the grid cell updates and the node is removed from the front
				// of the path.
				if(mag == 0 || mag > _direction.magnitude)
				{
					_isoX = _currentTarget.isoPosition.x;
					_isoY = _currentTarget.isoPosition.y;
					
					//remove current target from the path
					_currentPath.RemoveFirst();
					
					// Only the end node is left, so the path is finished. Assigning null through
					// the setter releases the reservation.
					if(_currentPath.Count == 1)
					{
						//arrived at the target
						onTarget = true;

						currentPath = null;
						
						if(_destroyWhenOnTarget)
						{
							Destroying();
							InternalDestroy(true);
						}
						
						if(_currentPath == null)
						{
							activeWorker = _frontAnimation;
							SetFrontVisible();
							animation = IDLE_ANIM;
						}
						
						Vector3 newpos = this.transform.localPosition;
						newpos.Set(_currentTarget.position.x,_currentTarget.position.y,this.transform.localPosition.z);
					}
					else 
					{
						//Get the current and next paths
						start = _currentPath.First.Value;
						next = _currentPath.First.Next.Value;
						var nextDir = (next.position - start.position).normalized;
						nextDir.z = 0;
						
						var dot = Vector3.Dot(_direction.normalized, nextDir);
                    
						if(dot < 0.9f)
						{
							Vector3 newpos = this.transform.localPosition;
							newpos.Set(_currentTarget.position.x,_currentTarget.position.y,this.transform.localPosition.z);
						}
						else
						{
							// When the next leg continues roughly straight (dot product of at
							// least 0.9), the character keeps moving this frame instead of pausing
							// at the node.
							this.transform.localPosition += vMove;
						}
					}
				}
				else
				{
					this.transform.localPosition += vMove;
				}

				// Debug aid that draws the remaining path segments in red, offset from the floor
				// root, when the nav-mesh debug flag is on.
				if (Floor.showDebugNavMesh && _currentPath != null && _currentPath.Count > 1) {
					Vector3 floorOffset = floor.WorldRootPos + new Vector3(0, -0.76666665f, -10);
					for (var node = _currentPath.First; node != _currentPath.Last; node = node.Next) {
						if (node.Next == null) {
							break;
						}

						Debug.DrawLine(floorOffset + node.Value.position, floorOffset + node.Next.Value.position, Color.red, 0, false);
					}
				}
			}

			// Animation starts only when the skeleton or name changes, so a looping walk is not
			// restarted every frame.
			if (activeWorker != null) {
				if (activeWorker != _lastFrameActiveWorker ||  animation != _lastFrameAnimation) {
					PlayAnimation(animation, true);
					_lastFrameActiveWorker = activeWorker;
					_lastFrameAnimation = animation;
				}
			}
			
			// On a normal arrival the character faces front and idles. It then runs
			// OnArrivedAtTarget if the assets are ready, and otherwise starts the load.
			if(!_destroyWhenOnTarget && onTarget)
			{
				SetFrontVisible();
				PlayAnimation(IDLE_ANIM, true);
				if (CheckAssetLoaded()) {
					OnArrivedAtTarget();
				} else {
					OnWillRenderObject();
				}
			}

			if(_currentState == eAnimState.eIdle && Time.time - _animChangeTime > _animRandomTime &&
				_frontAnimation.state.Data.SkeletonData.FindAnimation(IDLE_ANIM2) != null) {
					PlayAnimationOnce (IDLE_ANIM2, eSkeletonType.eFront, null);
			}
			
			// Character alpha is the inverse of the floor fade: a fadeAlpha of 0.25 gives 0.75. It
			// is applied only when it differs from the skeleton's current alpha.
			float alpha = 1f - floor.fadeAlpha;
			if (_lastFrameActiveWorker != null && _lastFrameActiveWorker.skeleton != null && _lastFrameActiveWorker.skeleton.A != alpha) {
				SetAlpha( alpha );
			}
			
			if (_isoSorting != null && _isoSorting.enabled) {
				_isoSorting.UpdateBounds();
			}
		}

		/// <summary>
		/// Skeletons get the exact alpha, while the bubble and OnColorChange get the quantised
		/// cache color. For alpha 0.75 the index is (int)23.25 = 23, giving about 0.742, and the
		/// shadow gets 0.375. Alpha must stay within 0 to 1 to index the cache.
		/// </summary>
		private void SetAlpha(float alpha) {
			if (_backSkeleton == null || _frontSkeleton == null) {
				return;
			}
			int index = (int)(alpha * (NUM_ALPHA_STEPS-1));

			var color = _colorCache[index];
			_frontAnimation.Skeleton.A = alpha;
			_backAnimation.Skeleton.A = alpha;

			if(_bubble)
			{
				_bubble.SetColor(color);	
			} 

			OnColorChange(color);
			
			float shadowAlpha = Mathf.Lerp(0, AI_SHADOW_ALPHA, alpha);
			color = new Color(1, 1, 1, shadowAlpha);
			shadow.color = color;
		}
		
		
		
		protected virtual void OnArrivedAtTarget()
		{
		}
		
		/// <summary>
		/// Keeps the color for OnFxEvent and shows the fx object only at near-full opacity.
		/// </summary>
		protected virtual void OnColorChange(Color c)
		{
			_currentColor = c;
			if (_currentFx != null) {
				_currentFx.gameObject.SetActive(c.a > 0.99f);	
			}
		}
		
		/// <summary>
		/// Pooled characters return their skeletons to the pool without destroying this object
		/// again, while others unload their async references. Afterwards listeners are told the
		/// character left, and the xp handler and bubble are cleaned up.
		/// </summary>
		protected virtual void OnDestroy()
		{
			// Note - OnDestroy works differently for PooledObjects since
			// they are actually destroyed in the editor sometimes.
			// See other InternalDestroy() for pooled case which calls
			// OnDestroy manually when needed.
			if (_pooled) {
				InternalDestroy (false);
			} else {
				_splineFrontReference.Unload();
				_splineBackReference.Unload();
			}
			
			if (onAiGoOut != null) {
				onAiGoOut (this);
			}
	
			if(_workerXpControl != null)
			{
				_workerXpControl.OnStateChange -= OnXpControlStateChange;
			}
			
			if (_bubble != null) 
			{
				Game.instance.DestroyObject(_bubble.gameObject);
			}
		}

		public void Shutdown() {
			InternalDestroy(true);
		}

		/// <summary>
		/// After release the skeleton references are set to null, so they are not released twice
		/// and IsStarted reports false. Only pooled skeletons are released; destroyObject
		/// additionally destroys this GameObject through Game.
		/// </summary>
		protected void InternalDestroy(bool destroyObject) {
			if (_pooled) {
				if (_frontSkeleton != null) {
					Pool.instance.Release(_frontName, _frontSkeleton);
					_frontSkeleton = null;
					_frontAnimation = null;
				}
				if (_backSkeleton != null) {
					Pool.instance.Release(_backName, _backSkeleton);
					_backSkeleton = null;
					_backAnimation = null;
				}
			}
			if (destroyObject) {
				Game.instance.DestroyObject(gameObject);
			}
		}

		/// <summary>
		/// Exactly one skeleton is active after this. It does nothing until both skeletons are
		/// loaded.
		/// </summary>
		protected void UpdateVisibleSkeleton () {
			if (_backSkeleton == null || _frontSkeleton == null) {
				return;
			}
			if (_currentSkeleton == eSkeletonType.eBack) {
				_backSkeleton.SetActive(true);
				_frontSkeleton.SetActive(false);
			} else {
				_backSkeleton.SetActive(false);
				_frontSkeleton.SetActive(true);
			}
		}
		
		protected void SetBackVisible() {
			_currentSkeleton = eSkeletonType.eBack;
			UpdateVisibleSkeleton();
		}

		protected void SetFrontVisible()
		{
			_currentSkeleton = eSkeletonType.eFront;
			UpdateVisibleSkeleton();
		}
		
		/// <summary>
		/// Plays on whichever skeleton is active, on track 0 from time 0, and always looping on the
		/// Spine track. The loop argument only decides whether AnimComplete is subscribed and the
		/// action stored. The method also records the state, restarts the random-idle timer and
		/// notifies onPlayAnim.
		/// </summary>
		public void PlayAnimation(string animName, bool loop = true, AnimCompleteAction action = null) {
			if (_backSkeleton == null || _frontSkeleton == null) {
				return;
			}

			Spine.Unity.SkeletonAnimation sa = _backSkeleton.activeSelf ? _backAnimation : _frontAnimation;
			_currentFx = _backSkeleton.activeSelf ? _backFx : _frontFx;

			if (sa.state == null) {
				return;
			}

			sa.AnimationName = animName;
			var track = sa.state.SetAnimation(0, animName, true);
			track.time = 0;
			// Reinitialises the skeleton so the new animation starts from its setup pose.
			if (_resetAnim) {
				sa.Initialize(true);
			}
			if (_currentFx != null) {
				sa.state.Event += OnFxEvent;
			}

			if(_statesByName.ContainsKey(animName))
			{
				_currentState = _statesByName[animName];
			} else {
				_currentState = eAnimState.eOther;
			}
			_animChangeTime = Time.time;
			_animRandomTime = UnityEngine.Random.Range(5f, 30f);
			
			if (!loop) {
				sa.state.Complete += AnimComplete;
				if (_actionOnComplete != null) {
					_actionOnComplete = null;
				}
				
				_actionOnComplete = action;
			}
			
			if (onPlayAnim != null) {
				onPlayAnim(animName);
			}
			_lastFrameAnimation = animName;
		}

		/// <summary>
		/// Runs when a non-looping animation completes. It restores the skeleton and animation
		/// saved by PlayAnimationOnce and clears the restore state, which lets OnUpdate walk again.
		/// It then runs the action once, unsubscribes itself and resets the time scale.
		/// </summary>
		void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount) {
			_currentSkeleton = _restoreSkeleton;
			UpdateVisibleSkeleton();
			if (!string.IsNullOrEmpty(_restoreAnimName)) {
				PlayAnimation(_restoreAnimName);
			}
			_restoreAnimName = string.Empty;
			_restoreSkeleton = eSkeletonType.eInvalid;

			if (_actionOnComplete != null) {
				_actionOnComplete();
				_actionOnComplete = null;
			}
			state.Complete -= AnimComplete;
			
			if (_frontAnimation != null) {
				_frontAnimation.timeScale = BaseAI.DEFAULT_ANIM_SPEED;
			}
			if (_backAnimation != null) {
				_backAnimation.timeScale = BaseAI.DEFAULT_ANIM_SPEED;
			}
		}

		/// <summary>
		/// The restore animation is captured only if none is already pending. With nested
		/// one-shots, the animation playing before the first one is the one restored. The time
		/// scale applies to both skeletons until AnimComplete resets it.
		/// </summary>
		protected void PlayAnimationOnce(string animName, eSkeletonType skeleton, AnimCompleteAction action, float animSpeed = BaseAI.DEFAULT_ANIM_SPEED) {
			if (_backSkeleton == null || _frontSkeleton == null) {
				return;
			}
			
			if (string.IsNullOrEmpty(_restoreAnimName)) {
				_restoreAnimName = _currentSkeleton == eSkeletonType.eBack ? _backAnimation.AnimationName : _frontAnimation.AnimationName;
			}
			_restoreSkeleton = _currentSkeleton;
			_currentSkeleton = skeleton;
			UpdateVisibleSkeleton();
			
			_frontAnimation.timeScale = animSpeed;
			_backAnimation.timeScale = animSpeed;
			
			PlayAnimation(animName, false, action);
		}

		/// <summary>
		/// A negative x scale mirrors both skeletons.
		/// </summary>
		protected void UpdateFlip(bool flipped) {
			if (_frontSkeleton == null || _backAnimation == null) {
				return;
			}
			_frontSkeleton.transform.localScale = new Vector3((flipped ? -1 : 1), 1f, 1f);
			_backSkeleton.transform.localScale = new Vector3((flipped ? -1 : 1), 1f, 1f);
		}

		public void GoOutAndDestroy(){
			GoOutAndDestroy( goOutPos);
		}
			
		/// <summary>
		/// Does nothing if the character is already leaving along a path. Otherwise it paths to
		/// outPos and marks the character for destruction on arrival; a null path from FindPath
		/// destroys it at once.
		/// </summary>
		protected void GoOutAndDestroy(Vector2i outPos)
		{
			if(_currentPath != null && _destroyWhenOnTarget)
				return;
			
			if(_bubble != null)
			{
				_bubble.ScaleOut();	
			}

			currentPath = floor.FindPath(new Vector2i(_isoX,_isoY),
				                             outPos,this);
				_destroyWhenOnTarget = true;
			
			// At goOutPos?
			if(currentPath == null) {
				InternalDestroy(true);
			}
		}
		
		
		/// <summary>
		/// Recomputes the grid cell from the transform before pathing, because the cell changes
		/// only on node arrival. It also cancels any pending destroy-on-arrival.
		/// </summary>
		public void GoTo(NavMeshNode target)
		{
			Floor.GetRoundIsoPosFromLocalPos(this.transform.localPosition, out _isoX, out _isoY);
			currentPath = floor.FindPath(new Vector2i(_isoX,_isoY),target.isoPosition,this);
			_destroyWhenOnTarget = false;
		}
		
		/// <summary>
		/// Restores saved state. It returns false with nothing changed if the saved path's end node
		/// is missing or reserved by someone else; otherwise it reserves that node. The cell then
		/// resolves as follows: if no node exists there, a free node on the default floor is used.
		/// If the node is occupied and there is no path, a free node on the same floor is used. If
		/// the node is free and there is no path, it is reserved.
		/// </summary>
		public bool Load(PersistentDataManager.AiLoadInfo aiInfo) 
		{
			if(aiInfo.currentPath != null)
			{
				NavMeshNode debugNode = floor.GetNavNode(aiInfo.currentPath.Last.Value.isoPosition.x, aiInfo.currentPath.Last.Value.isoPosition.y);
				if (debugNode == null || debugNode.baseAI != null) {
					return false;
				}
				debugNode.baseAI = this;
			}

			_loaded = true;
			
			_isoX = aiInfo.isoX;
			_isoY = aiInfo.isoY;
			currentPath = aiInfo.currentPath;

			goOutPos = aiInfo.goOutPos;
			_currentTarget = aiInfo.currentTarget;
			if (_currentTarget != null) {
				_currentTarget.baseAI = this;
			}
			_destroyWhenOnTarget = aiInfo.destroyWhenOnTarget;
			
			NavMeshNode node = floor.GetNavNode(_isoX, _isoY);
			
			// if Npc wasn't there then we need to find a new position
			if(node == null)
			{
				node = floor.GetFreeNavNode(GetDefaultFloor(), this);
				_isoX = node.isoPosition.x;
				_isoY = node.isoPosition.y;
			}
			else if (node.baseAI != null && currentPath == null)
			{
				NavMeshNode replacement = floor.GetFreeNavNode (node.floorId, this);
				_isoX = replacement.isoPosition.x;
				_isoY = replacement.isoPosition.y;
			}
			else if(currentPath == null)
			{
				node.baseAI = this;
			}
			
			// Converts the grid cell to a local position as x*xUnitVector + y*yUnitVector.
			this.transform.localPosition = ((float)_isoX * Floor.xUnitVector) + ((float)_isoY * Floor.yUnitVector);
			
			return true;
		}

		protected virtual float GetZDepth() {
			// Coincides with the zDepth on the prefab.  Will change updating the
			// prefab.  Here I'm trying to preserve the position of the bubble
			return -0.049999997f;
		}
		
		/// <summary>
		/// Creates the bubble only once. It keeps the first AiBubble found, including inactive
		/// ones, and starts it hidden until ActivateBubble is called.
		/// </summary>
		public void CreateAiBubble() {
			if (_bubble == null) {
				GameObject aiBubble = Game.instance.assets.CloneGameObject("ai_bubble");
				aiBubble.name = "BubbleRoot";
				aiBubble.transform.SetParent(transform,false);
				
				// I've changed the z scale in this prefab so we need to honor the
				// scale of our parent
				aiBubble.transform.localPosition = new Vector3(0, 0, GetZDepth());
				
				var bubbles = aiBubble.GetComponentsInChildren<AiBubble>(true);
				
				if(bubbles.Length > 0)
				{
					_bubble = bubbles[0];
					if(_bubble != null)
					{
						_bubble.gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Used when we the AI has reached the end of a path.
		/// </summary>
		/// <param name="targetNode">Target node.</param>
		public void Teleport(NavMeshNode targetNode) {
			// Also reserves the node, unlike the Vector2i overload.
			Teleport (targetNode.isoPosition);
			targetNode.baseAI = this;
		}

		/// <summary>
		/// Assigning null to currentPath goes through the setter, which releases the previous
		/// reservation.
		/// </summary>
		public void Teleport(Vector2i target) {
			transform.localPosition = ((float)target.x * Floor.xUnitVector) + ((float)target.y * Floor.yUnitVector);
			_isoX = target.x;
			_isoY = target.y;
			currentPath = null;
			_currentTarget = null;
		}

		/// <summary>
		/// Finishes movement instantly. A leaving character is destroyed; a walking one jumps to
		/// its path end and gets the arrival hook. An idle one re-reserves its cell, or moves to a
		/// free node on the default floor if the cell has no node.
		/// </summary>
		public void DestroyOrTeleport() {
			if (_destroyWhenOnTarget) {
				currentPath = null;
				InternalDestroy(true);
			} else if(_currentPath != null)
			{
				Teleport (floor.GetNavNode(_currentPath.Last.Value.isoPosition.x, _currentPath.Last.Value.isoPosition.y));
				SetFrontVisible();
				PlayAnimation(IDLE_ANIM);
				OnArrivedAtTarget();
			} else
			{
				NavMeshNode node = floor.GetNavNode(_isoX, _isoY);
				if (node == null) {
					Debug.Log(string.Format("BadNode in DestroyOrTeleport at: ({0}x,{1}y) with {2}", _isoX, _isoY, aiName));
					node = floor.GetFreeNavNode(GetDefaultFloor(), this);
					_isoX = node.isoPosition.x;
					_isoY = node.isoPosition.y;
					Teleport (node);
				} else {
					node.baseAI = this;
				}
			}
		}

		/// <summary>
		/// Particles are hidden for the level-up one-shot, and OnLevelupFinished, passed as its
		/// completion action, shows them again.
		/// </summary>
		public void PlayLevelupAnim() {
			if (_particles != null) {
				_particles.gameObject.SetActive (false);
			}
			PlayAnimationOnce(LEVEL_UP_ANIM, eSkeletonType.eFront, OnLevelupFinished);
		
			Game.instance.fxManager.LevelUpAi(this);
		}
		
		protected void OnLevelupFinished() {
			if (_particles != null) {
				_particles.gameObject.SetActive(true);
			}
		}

		protected override void OnInputMouseUpAsButton() {
			if (_selectedAi != null) {
				_selectedAi._isMouseActive = false;
			}
			_isMouseActive = true;
			_selectedAi = this;
		}
		
		/// <summary>
		/// Creates the xp control once, and only when a prefab is assigned. OnDestroy removes the
		/// handler added here.
		/// </summary>
		void SpawnXpControl() {
			if (_workerXpControl != null || _workerXpControlPrefabs == null) {
				return;
			}
			
			_workerXpControl = Control.Clone<WorkerXpControl>(_workerXpControlPrefabs, false);
			_workerXpControl.InitWorkerAi(this);
			_workerXpControl.OnStateChange += OnXpControlStateChange;

			_workerXpControl.autoUpdate = !manualXpControlUpdate;
		}
		
		protected virtual void OnXpControlStateChange(){}
		
		protected virtual void Destroying(){}
		
		/// <summary>
		/// True when clicking is forced, when the user has the flag of the "sell_item" tutorial, or
		/// when the user's level is above that tutorial's level.
		/// </summary>
		public virtual bool CanClick()
		{
			TutorialData tutorial = Game.instance.data.tutorials["sell_item"];
			return Game.instance.user.ForceCanClickOnVisitor || 
				Game.instance.user.Tutorials.HasFlag(tutorial.index) || 
					Game.instance.user.Level > tutorial.level;
		}

		/// <summary>
		/// Snapshot that Load consumes. It holds this character's path list itself, not a copy.
		/// </summary>
		public PersistentDataManager.AiLoadInfo GetLoadInfo() {
			PersistentDataManager.AiLoadInfo loadInfo;
			loadInfo.assetName = this.assetName;
			loadInfo.currentPath = _currentPath;
			loadInfo.currentTarget = _currentTarget;
			loadInfo.destroyWhenOnTarget = _destroyWhenOnTarget;
			loadInfo.goOutPos = goOutPos;
			loadInfo.isoX = _isoX;
			loadInfo.isoY = _isoY;
			return loadInfo;
		}
	}
}
