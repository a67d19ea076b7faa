/*
 * Builds and runs the tavern scene. It picks one of three layout prefabs from the tavern
 * improvement's level, loads it asynchronously, and builds a navigation floor from the layout's
 * NavMesh child. It then spawns the barman, recruits, heroes, customers and a bulk character onto
 * that floor. Three dictionaries track the spawned heroes, recruits and customers, and OnAiGoOut
 * drops them when they leave. Once loading has finished, Update adds random walk-in customers; a
 * modifier change rebuilds the layout only when the level tier changes, and shutdown saves the
 * tracked characters and the camera to persistent data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class ViewTavern : ViewIsoWorldBase
	{
		protected override string WorldName { get { return "Tavern"; } }

		public Transform pathsRoot;
		public Transform tavernLayoutRoot;

		Dictionary<string, BaseAI> _heroesInTavern = new Dictionary<string, BaseAI>();
		/// <summary>
		/// Heroes and recruits are keyed by hero.data.uid, while customers are keyed by the name
		/// given to SpawnCustomer, which is also their GameObject name; OnAiGoOut removes entries
		/// using these same keys.
		/// </summary>
		Dictionary<string, TavernCustomerAI> _customerInTavern = new Dictionary<string, TavernCustomerAI>();
		Dictionary<string, BaseAI> _recruitsInTavern = new Dictionary<string, BaseAI>();

		/// <summary>
		/// Does a linear scan of the spawned heroes and returns true only when one with this uid
		/// also reports CanClick. The cast to HeroQuestAI holds because SpawnHero is the only code
		/// that adds to _heroesInTavern.
		/// </summary>
		public bool IsHeroInTavernAndIdle(string heroUid)
		{
			foreach( HeroQuestAI hero in _heroesInTavern.Values )
			{
				if ( hero.hero.Uid == heroUid && hero.CanClick() )
				{
					return true;
				}
			}
			
			return false;
		}

		public override bool poolView { get { return true; } }

		BartenderAI _barman;
		BulkAI _bulk;
		
		const string _innLadyName = "inn_lady";
		Transform _innLadyParent;
		Transform _navMeshRoot;
		InnLady _innLady;
		ImprovementData _tavernData;
		LoadingReference _tavernReference = new LoadingReference();
		LoadingReference _ladyRef = new LoadingReference();
		/// <summary>
		/// Stays -1 until UpdateWorld first runs, while real tiers are 1 to 3.
		/// </summary>
		int _prefabLevel = -1;

		/// <summary>
		/// Set only by OnTavernLoaded, so Update does not spawn customers before _currentFloor
		/// exists.
		/// </summary>
		bool _started = false;

		/// <summary>
		/// Toggles the speech bubbles of every tracked character plus the bulk and the barman; for
		/// the inn lady it toggles her gem bubble object instead.
		/// </summary>
		public void ActivateBubbles(bool activate)
		{
			foreach( var ai in _heroesInTavern.Values )
			{
				ai.ActivateBubble(activate);
			}
			foreach( var ai in _customerInTavern.Values )
			{
				ai.ActivateBubble(activate);
			}
			foreach( var ai in _recruitsInTavern.Values )
			{
				ai.ActivateBubble(activate);
			}

			if( _bulk != null)
			{
				_bulk.ActivateBubble(activate);
			}
			
			if( _barman != null)
			{
				_barman.ActivateBubble(activate);
			}

			if ( _innLady != null )
			{
				_innLady.gemBubble.gameObject.SetActive(activate);
			}

		}

		protected override void Start()
		{
			base.Start();

			UpdateWorld();

			// OnDestroy removes this subscription, so the user's Modifier does not keep calling a
			// destroyed view.
			Game.instance.user.Modifier.onChange += OnModifierChange;
		}

		/// <summary>
		/// Rebuilds only on a tier change. For example, a level going from 10 to 13 stays tier 1
		/// and nothing is reloaded, while going from 13 to 14 moves to tier 2 and runs UpdateWorld.
		/// </summary>
		void OnModifierChange(object sender, CallbackArg e)
		{
			var tavernData = Game.instance.user.City.GetImprovementData( "tavern" );
			if( _prefabLevel != GetPrefabLevel( tavernData ) )
			{
				UpdateWorld();
			}
		}

		protected override void Update()
		{
			// Until the layout finishes loading, this early return also skips base.Update.
			if ( !_started  )
			{
				return;
			}

			// Time is truncated to whole seconds, so the 20% roll happens on every frame during
			// each second divisible by five, not once per such second.
			int time = (int)Time.time;
			if( time % 5 == 0 )
			{
				long maxCharacters = 7;

				// Here the free room counts heroes and customers only; recruits are not
				// subtracted, unlike in SpawnTavernCustomers.
				var actualCharacterAmount = maxCharacters - ( _heroesInTavern.Count + _customerInTavern.Count );

				if( actualCharacterAmount > 0 )
				{
					bool spawnCustomer = UnityEngine.Random.value > 0.8f ;

					if( spawnCustomer )
					{
						SpawnRandomTavernCustomers(false);
					}
				}			
			}

			base.Update();
		}
		
		void OnDestroy()
		{
			Game.instance.user.Modifier.onChange -= OnModifierChange;
			_camera = null;
		}

		int GetPrefabLevel( ImprovementData tavern )
		{
			// Integer division gives tier 1 for levels 0 to 13, tier 2 for 14 to 27, and tier 3
			// for 28 and above; the clamp keeps the result within the Tavern1 to Tavern3 prefab
			// names.
			var prefabLevel = tavern.level / 14 + 1;
			return prefabLevel > 3 ? 3 : prefabLevel;
		}
		
		/// <summary>
		/// Tears down the current floor, layout and NPCs, then starts the async load of "TavernN".
		/// The handler is added before LoadAsync so the result is not missed, and OnTavernLoaded
		/// removes it so repeated rebuilds do not stack handlers.
		/// </summary>
		void UpdateWorld()
		{
			if (_currentFloor != null)
			{
				_currentFloor.Clean();
			}

			Utils.DestroyChildren(tavernLayoutRoot, true);

			Utils.DestroyChildren(_npcsRoot.transform, true);

			_tavernData = Game.instance.user.City.GetImprovementData( "tavern" );
			Debug.Assert( _tavernData != null );
			_prefabLevel = GetPrefabLevel(_tavernData);
			string prefabName = string.Format( "Tavern{0}", _prefabLevel );
			
			_tavernReference.OnAsyncResult += OnTavernLoaded;
			_tavernReference.LoadAsync(prefabName, typeof(GameObject));
		}
		
		/// <summary>
		/// The floor has to be built before SpawnAIs, because every spawn asks _currentFloor for a
		/// free node. On a failed load the method returns with _started unchanged.
		/// </summary>
		void OnTavernLoaded(LoadResult result)
		{
			_tavernReference.OnAsyncResult -= OnTavernLoaded;
			
			if (result != LoadResult.Success) return;
			
			GameObject go = Instantiate(_tavernReference.GetAsset<GameObject>()) as GameObject;
			Debug.Assert(go != null);
			
			go.transform.SetParent(tavernLayoutRoot, false);
			
			// The layout prefab is expected to contain a child named NavMesh, which becomes the
			// floor's only mesh root.
			_navMeshRoot = go.transform.Find("NavMesh");
			
			var meshRootList = new List<Transform>();
			meshRootList.Add(_navMeshRoot);
			
			_currentFloor = new Floor(meshRootList);
			_currentFloor.Setup(_camera, _worldRoot.transform);
			
			UpdateNavMesh(pathsRoot);
			
			SpawnAIs();
			SpawnInnLady(go);
			
			// Collects the async loaders under the whole view, including the new layout, and
			// starts them; OnViewShow and OnViewHide reuse this array.
			_asynNodes = GetComponentsInChildren<AsyncGameobjectLoader>();
			if ( _asynNodes != null && _asynNodes.Length > 0 )
			{
				foreach( AsyncGameobjectLoader asynNode in _asynNodes )
				{
					asynNode.Load();
				}
			}
			
			_started = true;
		}

		/// <summary>
		/// Heroes and recruits must spawn before customers, because the customer budget subtracts
		/// their counts and saved customers whose ids they already use are skipped.
		/// </summary>
		void SpawnAIs()
		{
			SpawnBarman();
			SpawnRecruits();
			SpawnHeroes();
			SpawnTavernCustomers(_tavernData);
			SpawnBulk();
		}

		/// <summary>
		/// Gathers the party member ids of every quest, then spawns player heroes that have quest
		/// data available, are not already present, are not recruitable, are ready, are in no party
		/// and are not the current bulk. The cap of four includes heroes already tracked: with
		/// three present, the first eligible spawn makes four and the loop stops.
		/// </summary>
		void SpawnHeroes()
		{
			int maxNumHeroes = 4;
			
			long heroCount = _heroesInTavern.Count;

			List<string> users = new List<string>();
			foreach( Quest quest in Game.instance.user.Quests )
			{
				foreach( string userId in quest.Party )
				{
					if ( ! users.Contains(userId) )
					{
						users.Add(userId);
					}
				}
			}

			// The modifier holds the player's hero uids as a list of objects, and each one is cast
			// to string by the foreach.
			var playerHeroes = Game.instance.user.Modifier.value[ "heroes" ] as List<object>; 
			foreach( string playerHero in playerHeroes )
			{
				var hero = Game.instance.user.FindCustomerByUid(playerHero);
				
				var heroQuestData = hero.availableQuestData;

				if ( heroQuestData != null && ! _heroesInTavern.ContainsKey(hero.data.uid) && ! hero.isRecruitable && hero.IsReady && ! users.Contains(hero.Uid) && ! hero.isCurrentBulk )
				{
					heroCount++;
					
					SpawnHero(hero.data.miniAsset, hero);

					if ( heroCount >= maxNumHeroes )
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Spawns recruitable customers in list order, stopping once the tracked plus new recruits
		/// reach three.
		/// </summary>
		void SpawnRecruits()
		{
			int maxNumRecruits = 3;
			
			long heroCount = _recruitsInTavern.Count;

			foreach( var hero in Game.instance.user.Customers )
			{
				if ( hero.isRecruitable )
				{
					heroCount++;
					
					SpawnRecruit(hero.data.miniAsset, hero);

					if ( heroCount >= maxNumRecruits )
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The budget is seven minus every tracked character. Saved customers are restored first
		/// with teleport and tryLoad set, so their saved state can apply; random ones fill what is
		/// left. For example, with 2 heroes, 3 recruits and 5 saved customers, the first 2 saved
		/// ids not used by a hero or recruit are restored, and no random customers follow.
		/// </summary>
		void SpawnTavernCustomers(ImprovementData tavern)
		{
			long maxCharacters = 7;

			var actualCharacterAmount = maxCharacters - ( _heroesInTavern.Count + _recruitsInTavern.Count + _customerInTavern.Count );

			if( Game.instance.persistentData.SavedTavernCustomers != null )
			{
				var savedKeys = new List<string>( Game.instance.persistentData.SavedTavernCustomers.Keys );
				foreach( var key in savedKeys)
				{
					if ( _heroesInTavern.ContainsKey(key) || _recruitsInTavern.ContainsKey(key) )
					{
						continue;
					}
					
					SpawnCustomer(
						key,
						Game.instance.persistentData.SavedTavernCustomers[key].assetName, true, true );
					
					actualCharacterAmount--;

					if ( actualCharacterAmount == 0 )
					{
						break;
					}
				}
			}
			
			for( long i = 0; i < actualCharacterAmount; i++ )
			{
				SpawnRandomTavernCustomers(true);
			}
		}

		/// <summary>
		/// Makes up to 25 random picks, each a coin flip between a worker and a customer, and
		/// returns after the first spawn. If every pick fails, nothing is spawned.
		/// </summary>
		void SpawnRandomTavernCustomers(bool teleport)
		{
			var maxTries = 25;
			var currentTry = 0;

			while( currentTry < maxTries )
			{
				bool spawnBulkCustomer = UnityEngine.Random.value > 0.5;

				if( spawnBulkCustomer )
				{
					var random = UnityEngine.Random.Range(0, Game.instance.user.Workers.Count );
					Worker bulkCustomer = Game.instance.user.Workers[ random ];
					
					if ( bulkCustomer.isUnlocked )
					{
						// FirstOrDefault yields null when no employee has this worker's uid,
						// meaning the worker is not employed.
						var employee = System.Linq.Enumerable.FirstOrDefault( Game.instance.user.Employees, x => x.Uid.value == bulkCustomer.Uid );
						if( employee == null && 
							! _customerInTavern.ContainsKey(bulkCustomer.Uid) )
						{
							// A worker spawns with its uid as both name and asset name, and no
							// Customer is attached.
							SpawnCustomer(bulkCustomer.Uid, 
									  bulkCustomer.Uid, teleport, false );
							return;
						}
					}
				}
				else
				{
					var random = UnityEngine.Random.Range(0, Game.instance.user.Customers.Count );
					Customer preppieCustomer = Game.instance.user.Customers[ random ];

					if ( !preppieCustomer.isLocked &&
						 !preppieCustomer.InQuest && 
						 ! _customerInTavern.ContainsKey(preppieCustomer.Uid) && 
						 ! _heroesInTavern.ContainsKey( preppieCustomer.data.uid ) &&
						 ! preppieCustomer.isCurrentBulk )
					{
						SpawnCustomer( preppieCustomer, teleport, false );
						return;
					}
				}

				currentTry++;
			}
		}

		/// <summary>
		/// A true result from LoadHero returns early, skipping the random placement and goOutPos.
		/// Otherwise the hero is teleported to a free tavern node, and goOutPos is set to the path
		/// start, the same point where walk-in customers appear.
		/// </summary>
		void SpawnHero( string name, Customer hero )
		{
			Transform heroT = Game.instance.assets.CloneGameObject<Transform>("baseHero");
			HeroQuestAI heroAI = heroT.gameObject.GetComponent<HeroQuestAI>();
			heroAI.manualXpControlUpdate = true;
			heroT.transform.parent = _npcsRoot.transform;

			heroAI.hero = hero;
			heroAI.floor = _currentFloor;
			heroAI.aiName = hero.data.uid;
			heroAI.assetName = hero.data.miniAsset;
			heroAI.onAiGoOut += OnAiGoOut;
			heroT.gameObject.name = name;
			
			_heroesInTavern[ hero.data.uid ] = heroAI;
			bool modifiedPosition = Game.instance.persistentData.LoadHero( hero.data.uid, heroAI ); 
			if( modifiedPosition )
			{
				return;
			}
			
			var randomNodePosition = _currentFloor.GetFreeNavNode(eFloorId.eTavern, heroAI).isoPosition;
			heroAI.Teleport(randomNodePosition);
			
			var path = GetIsoWorldPath();
			heroAI.goOutPos = path.startPos;
		}

		/// <summary>
		/// Mirrors SpawnHero, but uses the recruit prefab and component and registers in
		/// _recruitsInTavern.
		/// </summary>
		void SpawnRecruit( string name, Customer hero )
		{
			Transform heroT = Game.instance.assets.CloneGameObject<Transform>("baseRecruit");
			HeroRecruitAI heroAI = heroT.gameObject.GetComponent<HeroRecruitAI>();
			heroAI.manualXpControlUpdate = true;
			heroT.transform.parent = _npcsRoot.transform;

			heroAI.hero = hero;
			heroAI.floor = _currentFloor;
			heroAI.aiName = hero.data.uid;
			heroAI.assetName = hero.data.miniAsset;
			heroAI.onAiGoOut += OnAiGoOut;
			heroT.gameObject.name = name;
			
			_recruitsInTavern[ hero.data.uid ] = heroAI;
			bool modifiedPosition = Game.instance.persistentData.LoadHero( hero.data.uid, heroAI ); 
			if( modifiedPosition )
			{
				return;
			}
			
			var randomNodePosition = _currentFloor.GetFreeNavNode(eFloorId.eTavern, heroAI).isoPosition;
			heroAI.Teleport(randomNodePosition);
			
			var path = GetIsoWorldPath();
			heroAI.goOutPos = path.startPos;
		}
		
		/// <summary>
		/// Attaches the Customer after the shared spawn; walk-in workers take the string overload
		/// and have no customer set.
		/// </summary>
		void SpawnCustomer( Customer customer, bool teleport, bool tryLoad )
		{
			var customerAI = SpawnCustomer(customer.Uid, 
									   customer.data.miniAsset, teleport, tryLoad );

			customerAI.customer = customer;
		}

		/// <summary>
		/// When tryLoad succeeds, the persistent state applies and goOutPos is left unset.
		/// Otherwise the character is either teleported to a free node or placed at the path start
		/// and sent walking to a free node.
		/// </summary>
		TavernCustomerAI SpawnCustomer( string name, string assetName, bool teleport, bool tryLoad )
		{
			Transform heroT = Game.instance.assets.CloneGameObject<Transform>("baseTavernCustomer");
			TavernCustomerAI heroAI = heroT.gameObject.GetComponent<TavernCustomerAI>();

			heroAI.floor = _currentFloor;
			heroAI.aiName = name;
			heroAI.assetName = assetName;
			heroAI.onAiGoOut += OnAiGoOut;
			heroT.gameObject.name = name;
			
			_customerInTavern[name] = heroAI;
			heroT.transform.parent = _npcsRoot.transform;
			
			bool modifiedPosition = false;
			if( tryLoad )
			{
				modifiedPosition = Game.instance.persistentData.LoadTavernCustomer( name, heroAI ); 
			}
			if( modifiedPosition )
			{
				return heroAI;
			}
			
			var path = GetIsoWorldPath();
			heroAI.goOutPos = path.startPos;

			if( teleport )
			{
				var randomNodePosition = _currentFloor.GetFreeNavNode(eFloorId.eTavern, heroAI).isoPosition;
				heroAI.Teleport(randomNodePosition);
			}
			else
			{
				var customerPosition = path.startPos;
				// Converts iso coordinates to a local position; for example, iso (2,3) becomes 2 *
				// xUnitVector + 3 * yUnitVector.
				heroT.transform.localPosition = customerPosition.x * Floor.xUnitVector + customerPosition.y * Floor.yUnitVector;
				var node = _currentFloor.GetFreeNavNode(eFloorId.eTavern, heroAI);
				heroAI.GoTo( node );
			}

			return heroAI;
		}

		/// <summary>
		/// When the pooled view is shown again, it restarts the async loaders and respawns AIs.
		/// That happens only once a floor exists; before the first load finishes, OnTavernLoaded
		/// does the spawning.
		/// </summary>
		override protected void OnViewShow()
		{
			transform.parent = transform;
			transform.localPosition = Vector3.zero;
			
			if( _asynNodes != null && _asynNodes.Length > 0 )
			{
				foreach( AsyncGameobjectLoader asynNode in _asynNodes )
				{
					asynNode.Load();
				}
			}
			
			if ( _currentFloor != null )
			{
				SpawnAIs();
			}

		}

		/// <summary>
		/// Calls Shutdown on every BaseAI under the NPC root, including the barman and the bulk,
		/// which are not in the dictionaries.
		/// </summary>
		override protected void OnViewHide()
		{
			if( _asynNodes != null && _asynNodes.Length > 0 )
			{
				foreach( AsyncGameobjectLoader asynNode in _asynNodes )
				{
					asynNode.Unload();
				}
			}

			var baseAIs = _npcsRoot.GetComponentsInChildren<BaseAI>();
			for( int i = 0; i < baseAIs.Length; i++ )
			{
				baseAIs[i].Shutdown();
			}
		}

		/// <summary>
		/// Saves the three dictionaries and the camera under WorldName, and returns the inn lady to
		/// the pool under the same key SpawnInnLady acquires with, so she can be reused.
		/// </summary>
		protected override void OnViewShutdown()
		{
			Game.instance.persistentData.SaveHeroes( _heroesInTavern );
			Game.instance.persistentData.SaveTavernCustomers( _customerInTavern );
			Game.instance.persistentData.SaveRecruits( _recruitsInTavern );
			Game.instance.persistentData.SaveCamera(WorldName, _isoCamera); 
			
			if(_innLady != null)
			{
				Pool.instance.Release(_innLadyName, _innLady.gameObject);
			}
			
			if ( _currentFloor != null )
			{
				_currentFloor.Clean();
			}
		}

		/// <summary>
		/// Removes the handler so the departing AI no longer refers to this view.
		/// </summary>
		void OnAiGoOut(BaseAI ai)
		{
			if ( _heroesInTavern.ContainsKey( ai.aiName ) )
			{
				_heroesInTavern.Remove(ai.aiName);
			}
			
			if ( _customerInTavern.ContainsKey( ai.gameObject.name ) )
			{
				_customerInTavern.Remove(ai.gameObject.name);
			}

			if ( _recruitsInTavern.ContainsKey( ai.aiName ) )
			{
				_recruitsInTavern.Remove(ai.aiName);
			}
			
			ai.onAiGoOut -= OnAiGoOut;
		}

		/// <summary>
		/// The barman takes a free node on the barman floor and is placed by setting its local
		/// position directly. It gets no go-out handler and is not tracked in a dictionary.
		/// </summary>
		void SpawnBarman()
		{
			Transform barmanT = Game.instance.assets.CloneGameObject<Transform>("baseBarman");
			
			barmanT.transform.parent = _npcsRoot.transform;
			_barman = barmanT.gameObject.GetComponent<BartenderAI>();

			var randomNodePosition = _currentFloor.GetFreeNavNode(eFloorId.eBarMan, _barman).isoPosition;
			barmanT.transform.localPosition = randomNodePosition.x * Floor.xUnitVector + randomNodePosition.y * Floor.yUnitVector;
			
			_barman.floor = _currentFloor;
			_barman.aiName = "barman";
			_barman.assetName = _barman.aiName;
			barmanT.gameObject.name = _barman.aiName;
		}

		/// <summary>
		/// The parameter is the loaded layout instance. Without an InnLadyRoot child no lady
		/// appears; otherwise the pool is tried first and an async load is used only when it
		/// returns nothing.
		/// </summary>
		void SpawnInnLady(GameObject tavernLayoutRoot)
		{
			_innLadyParent = tavernLayoutRoot.transform.Find("InnLadyRoot");
			if (!_innLadyParent) return;
			
			var innLadyGO = Pool.instance.Acquire(_innLadyName);
			if (innLadyGO == null)
			{
				_ladyRef.OnAsyncResult += OnLadyLoaded;
				_ladyRef.LoadAsync(_innLadyName, typeof(GameObject));
			}
			else
			{
				_innLady = innLadyGO.GetComponent<InnLady>();
				_innLady.transform.SetParent(_innLadyParent, false);
			}
		}
		
		void OnLadyLoaded(LoadResult result)
		{
			_ladyRef.OnAsyncResult -= OnLadyLoaded;
			
			if (result != LoadResult.Success) return;
			
			// Rechecks the parent because the layout may have been destroyed during the load, and
			// Unity's bool conversion is false for destroyed objects.
			if (!_innLadyParent) return;
			
			_innLady = _ladyRef.Instanciate<GameObject>().GetComponent<InnLady>();
			_innLady.transform.SetParent(_innLadyParent, false);
		}

		void SpawnBulk()
		{
			// The bulk appears in the tavern only in the Wait or Ack state, and its asset comes
			// from the bulk data's family.
			if ( Game.instance.user.Bulk.currentState == Bulk.State.Wait || 
				Game.instance.user.Bulk.currentState == Bulk.State.Ack)
			{
				Transform bulkT = Game.instance.assets.CloneGameObject<Transform>("baseBulk");
				
				bulkT.transform.parent = _npcsRoot.transform;
				_bulk = bulkT.gameObject.GetComponent<BulkAI>();
				_bulk.isShop = false;
				_bulk.floor = _currentFloor;
				_bulk.aiName = "bulk";
				_bulk.assetName = Game.instance.user.Bulk.data.family;
				bulkT.gameObject.name = _bulk.aiName;

				var randomNodePosition = _currentFloor.GetFreeNavNode(eFloorId.eTavern, _bulk).isoPosition;
				_bulk.Teleport(randomNodePosition);
			
				var path = GetIsoWorldPath();
				_bulk.goOutPos = path.startPos;
			}
		}
	}
}
