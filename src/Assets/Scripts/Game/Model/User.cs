/*
 * Holds the signed-in player's game state as one networked object and adds derived caches, lookups
 * and feature gates on top of it. Init must run once, after the fields are filled and before
 * gameplay code uses the caches. It attaches change handlers to the inventory, predicted count,
 * module list and first-gems flag, then builds the proxy index, the item and recipe counts and the
 * module counts. From then on each inventory or module change rebuilds those caches, so readers
 * such as FindInventoryItemProxy, FindRecipeCountByType and ModulesCount stay current. Shutdown
 * detaches the same handlers and is skipped when Init never ran; the many Can* methods read Level,
 * tutorial flags and debug overrides to decide which features are open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Player model whose aliased fields each carry the key given in their alias attribute;
    /// unaliased fields such as City, SecretKey, the caches and the Force* switches are local only
    /// and set by client code.
    /// </summary>
    [NetworkObjectMetaData]
    public class User : NetworkObject
    {
        public const int OFFENSE_CHAT = 0;
        public const int CAN_FUSION_LEVEL = 6;

		/// <summary>
		/// Slot category keys accepted by GetNextAutoSlotIndex and GetNextAutoSlotPrice; they match
		/// the aliases of the Slots, Fusions, Employees, Quests and Trades lists, but
		/// UNLOCK_SLOT_EMPLOYEE has no case in either method, so both return -1 for it.
		/// </summary>
		public const string UNLOCK_SLOT_CRAFT = "slots";
		public const string UNLOCK_SLOT_FUSION = "fusions";
		public const string UNLOCK_SLOT_EMPLOYEE = "employees";
		public const string UNLOCK_SLOT_QUEST = "quests";
		public const string UNLOCK_SLOT_TRADE = "trades";

        private const string ANDROID_APP_ID = "YOUR_ANDROID_APP_ID";

        [NetworkObjectAttributeAlias("id")]         public string Id;
        [NetworkObjectAttributeAlias("xiguaId")]     public string XiguaId;
        [NetworkObjectAttributeAlias("name")]       public string Name;
        [NetworkObjectAttributeAlias("playername")] public Field<string> PlayerName;

        [NetworkObjectAttributeAlias("facebookId")]  public string FacebookId;
        [NetworkObjectAttributeAlias("deviceId")]    public string DeviceId;
        [NetworkObjectAttributeAlias("watchId")]     public string WatchId;
        [NetworkObjectAttributeAlias("advId")]       public string AdvId;
        [NetworkObjectAttributeAlias("gamecenterId")]public string GameCenterId;
        [NetworkObjectAttributeAlias("steamId")]     public string SteamId;
        [NetworkObjectAttributeAlias("googleplayId")]public string GooglePlayId;
        [NetworkObjectAttributeAlias("kongregateId")]public string KongregateId;
        [NetworkObjectAttributeAlias("miniclipId")]  public string MiniclipId;
        [NetworkObjectAttributeAlias("u77Id")]       public string U77Id;
        [NetworkObjectAttributeAlias("armorgamesId")]public string ArmorGamesId;

        [NetworkObjectAttributeAlias("secondsSinceCreation")] public FieldTime Created;
        [NetworkObjectAttributeAlias("serverEpoch")]          public FieldTimeSince ServerEpoch;

        public City City;

        public string SecretKey;

        [NetworkObjectAttributeAlias("gold")]   public Field<long> Gold;
        [NetworkObjectAttributeAlias("gems")]   public Field<long> Gems;
        [NetworkObjectAttributeAlias("level")]  public Field<long> Level;
        [NetworkObjectAttributeAlias("xp")]     public Field<long> Xp;
        [NetworkObjectAttributeAlias("tutInv")] public Field<long> TutorialInvest;
        [NetworkObjectAttributeAlias("sLevel")] public Field<long> ShopLevel;
        [NetworkObjectAttributeAlias("bGems")]  public Field<bool> HasBoughtGems;

        /// <summary>
        /// Keyed bag of raw values: StorageCapacity, CurrentDisciplines and availableAdventures
        /// read it by string key and cast the result, so each read key must exist and hold the
        /// boxed type the cast expects, or the access throws.
        /// </summary>
        [NetworkObjectAttributeAlias("modifier")]   public Field<Dictionary<string, object>> Modifier;

        [NetworkObjectAttributeAlias("inventory")]  public FieldList<InventoryItem> Inventory;
        [NetworkObjectAttributeAlias("mUpgrade")]   public Slot ModuleUpgrade;
        [NetworkObjectAttributeAlias("slots")]      public FieldList<Slot> Slots;
        [NetworkObjectAttributeAlias("fusions")]    public FieldList<Slot> Fusions;
        [NetworkObjectAttributeAlias("customers")]  public FieldList<Customer> Customers;
        [NetworkObjectAttributeAlias("visitors")]   public FieldList<Visitor> Visitors;
        [NetworkObjectAttributeAlias("bulk")]       public Bulk Bulk;
        [NetworkObjectAttributeAlias("resources")]  public FieldList<Resource> Resources;
        [NetworkObjectAttributeAlias("modules")]    public FieldList<Module> Modules;
        [NetworkObjectAttributeAlias("workers")]    public FieldList<Worker> Workers;
        [NetworkObjectAttributeAlias("employees")]  public FieldList<Employee> Employees;
        [NetworkObjectAttributeAlias("quests")]     public FieldList<Quest> Quests;
        [NetworkObjectAttributeAlias("trades")]     public FieldList<Trade> Trades;
        [NetworkObjectAttributeAlias("cityTrades")] public FieldList<Trade> CityTrades;
        [NetworkObjectAttributeAlias("advStatuses")]public FieldList<AdventureStatus> AdventureStatuses;
        [NetworkObjectAttributeAlias("achievements")]public FieldList<Achievement> Achievements;
        [NetworkObjectAttributeAlias("whatsNew")]   public FieldList<Promotion> WhatsNew;
        [NetworkObjectAttributeAlias("tavernPatrons")]   public FieldList<TavernPatron> tavernPatrons;
        [NetworkObjectAttributeAlias("roulette")]   public Roulette Roulette;
        [NetworkObjectAttributeAlias("flags")]      public Flags Flags;
        [NetworkObjectAttributeAlias("tutorials")]  public Tutorials Tutorials;
        [NetworkObjectAttributeAlias("settings")]   public Settings Settings;
        [NetworkObjectAttributeAlias("shopkeeper")] public Shopkeeper Shopkeeper;
        [NetworkObjectAttributeAlias("shopCtmz")]   public ShopCustomizations ShopCustomizations;
        [NetworkObjectAttributeAlias("achStats")]   public AchievementStats AchievementStats;
        [NetworkObjectAttributeAlias("tempPwrs")]   public TemporaryPowers TemporaryPowers;
        [NetworkObjectAttributeAlias("daily")]      public DailyGoal dailyGoal;
        [NetworkObjectAttributeAlias("bpf")]        public Field<long> bluePrintFragments;
        [NetworkObjectAttributeAlias("energy")]        public Field<long> Energy;
        [NetworkObjectAttributeAlias("vote")]        public Field<string> vote;
        [NetworkObjectAttributeAlias("city")]        public Field<string> cityId;
        [NetworkObjectAttributeAlias("invitations")]  public FieldList<string> invitations;

        // Gems bought through daily bonus
        [NetworkObjectAttributeAlias("dGems")]  public Field<long> dailyGems;
        /// <summary>
        /// Time at which the daily-gem offer runs out; OnConsumePackage extends it when the
        /// "offer0" package is consumed.
        /// </summary>
        [NetworkObjectAttributeAlias("dGemsCompletedIn")]  public FieldTime dailyGemsLocalCompletedAt;
        [NetworkObjectAttributeAlias("fGems")]  public Field<bool> firstGems;
        /// <summary>
        /// Latches to true when firstGems goes from false to true during this session (see
        /// OnFirstGemsChange); nothing in this class resets it.
        /// </summary>
        public bool wasFirstGems = false;

        [NetworkObjectAttributeAlias("lastJoin")]          public Field<long> lastJoin;
        [NetworkObjectAttributeAlias("canJoinCityIn")]      public FieldTime canJoinCityLocalAt;
        [NetworkObjectAttributeAlias("banned")]         public FieldTime bannedLocalAt;
        [NetworkObjectAttributeAlias("cBanned")]        public FieldTime chatBannedLocalAt;
        [NetworkObjectAttributeAlias("promotions")]     public Promotions Promotions;
        [NetworkObjectAttributeAlias("liveOps")]        public LiveOps LiveOps;

        [NetworkObjectAttributeAlias("pvpStars")]       public Field<long> PvPStars;
        [NetworkObjectAttributeAlias("pvpTeam")]        public FieldList<PvPTeamMember> PvPTeam;
        [NetworkObjectAttributeAlias("pvpElo")]         public Field<long> PvPElo;
        [NetworkObjectAttributeAlias("pvpSeason")]      public Field<long> PvPSeason;
        [NetworkObjectAttributeAlias("pvpTrgt")]        public PvPTarget PvPTarget;
        [NetworkObjectAttributeAlias("pvpTrgtC")]       public PvPTarget PvPTargetCasual;
        [NetworkObjectAttributeAlias("pvpLast")]        public Field<string> PvPLast;
        [NetworkObjectAttributeAlias("pvpSrch")]        public Field<long> PvPSearch;
        [NetworkObjectAttributeAlias("pvpStrk")]        public Field<long> PvPStreak;

        [NetworkObjectAttributeAlias("pvpBag")]         public Field<long> PvPBag;
        [NetworkObjectAttributeAlias("pvpBagsWon")]     public Field<long> PvPBagsWon;

		public PvpEloChangeEvent PvPUnseenChanges = null;
        [NetworkObjectAttributeAlias("pvpStartAt")]     public FieldTime PvPStartAt;
        [NetworkObjectAttributeAlias("pvpLives")]       public Field<long> PvPLives;
        [NetworkObjectAttributeAlias("pvpRuns")]        public Field<long> PvPRuns;
        [NetworkObjectAttributeAlias("beta")]           public Field<bool> IsBetaUser;
        [NetworkObjectAttributeAlias("uaAssigned")]     public Field<bool> IsUAAssigned;

        /// <summary>
        /// Bags needed for the next reward grow linearly with bags already won: with
        /// pvpArenaBagWins = 5 and PvPBagsWon = 2 the target is 5 * 3 = 15.
        /// </summary>
        public long PvPBagsToWin { get { return Game.instance.data.constants.pvpArenaBagWins * (Game.instance.user.PvPBagsWon+1); } }

        /// <summary>
        /// PredictedCount is added to the counted inventory total, and a change to it triggers a
        /// recount; InventoryCount is the published result written by UpdateInventoryCount.
        /// </summary>
        public Field<long> PredictedCount;
        public Field<long> InventoryCount;

        /// <summary>
        /// One proxy per (item uid, quality) pair, created for every quality in
        /// InventoryItem.QUALITIES as soon as the item is in Inventory, whether or not the player
        /// holds that quality.
        /// </summary>
        public List< InventoryItemProxy > InventoryProxy = new List< InventoryItemProxy >();
        /// <summary>
        /// Lookup for the proxy list keyed by (uid, quality); SynchronizeInventoryProxy adds to it
        /// only when a key is missing, so entries are never replaced or removed here.
        /// </summary>
        public Dictionary< System.Collections.Generic.KeyValuePair< string, long >, InventoryItemProxy > InventoryProxyIndex = new Dictionary< KeyValuePair< string, long > , InventoryItemProxy >();

        /// <summary>
        /// Single command object shared by the watch-id request and the advertiser-id update, so a
        /// response handler attached to it hears whichever command answers.
        /// </summary>
        ServerCommand _command = new ServerCommand();

        /// <summary>
        /// Number of craftable inventory items per item type, rebuilt from scratch on every
        /// inventory recount.
        /// </summary>
        public Dictionary< string, int > _recipeCountByTypes = new Dictionary< string, int >();
        /// <summary>
        /// Count of owned modules per family, including modules in limbo; rebuilt by
        /// OnModulesChange.
        /// </summary>
        Dictionary< string, int > _moduleFamiliesCount = new Dictionary<string, int>();

        /// <summary>
        /// Modules outside limbo whose data has an appealScore of zero; kept separately from the
        /// family counts.
        /// </summary>
        private int _modulesCount;
        public int ModulesCount { get { return _modulesCount; } }

        /// <summary>
        /// Guards Init against a second run and lets Shutdown return early when Init never
        /// completed.
        /// </summary>
        bool _initialized;

        #region FORCE_DEBUG

        /// <summary>
        /// Debug and guided-step switches; several are ORed into the gate methods below so a step
        /// can open a feature before its level or tutorial flag would, and ForceCanotGoInTavern
        /// closes the tavern regardless of every other condition.
        /// </summary>
        public bool triggerRefuseTutorial = false;
        public bool ForceCanCollectResource = false;
        public bool ForceCanHireWorker = false;
        public bool ForceCanUpgradeShop = false;
        public bool ForceCanBuyModules = false;
        public bool ForceCanClickOnVisitor = false;
        public bool ForceCanCraft = false;
        public bool ForceCanUnlockCraftingSlot = false;
        public bool ForceCanViewHeroes = false;
        public string ForcedModuleToBuy = null;
        public bool IsTransitionningToCity = false;
        public bool ForceCanGoInTavern = false;
        public bool ForceCanotGoInTavern = false;
        public bool ForceCanotGoInCity = false;
        public bool ForceCanGoInPvP = false;
        public bool ForceCanStartPvPBattle = false;
        public bool ShowTutorialGemPackage = false;
        public bool ForceCanGoInTrade = false;
        public string ForceCanUpgradeModule = null;
        public bool ForceCanJoinCity = false;
        public bool FreeChest = false;
        public bool canPopShopFullTuto = false;
        public bool startShopFullTuto = false;
        public bool startExplainFusionTuto = false;

        public bool ForceModulePosition = false;
        public bool ForceModuleFreeGems = false;
        public Vector2i ForcedModulePosition = new Vector2i(33, 17);
        public bool ForceModuleFlip = true;
        public string ForceBuildingClick = null;
        public string ForceSelectQuestReward = null;
        public string ForceSelectHero = null;
        public string ForceSelectItem = null;
        public bool FreeSpeedUp = false;
        public bool ForceCanotCraft = false;
        public string ForceFocusHero = null;
        public bool ForceShowFacebookInvitationRewards = false;

        #endregion

        public bool CanCompleteQuest = true;
        public bool ForceCanFireWorker = true;


        //LOGIN TIME
        DateTime _loginLocalTime;

        /// <summary>
        /// Per customer uid, whether its description has already been triggered; seeded in Init
        /// from the customer's data flag and consumed one time by CanOpenCustomerDescription.
        /// </summary>
        Dictionary<string, bool> customersTriggerDescription = new Dictionary<string, bool>();

        //----------------------------------------
        public User()
        {}

        //----------------------------------------
        public void Init()
        {
           // Order matters here: handlers are attached before the first sync so later changes keep
           // the caches current, and the caches are built before City and the child objects are
           // initialised.
           using (new SimpleScopeProfiler("User.Init()"))
                {

                    // Init is not re-entrant; the customer loop uses Dictionary.Add, which throws
                    // on a key already present, so a second Init without a fresh object would
                    // fail.
                    Debug.Assert(!_initialized);

                    Utils.Init();

                    //---- Updates utils
                    PredictedCount.onChange += OnPredictedCountChange;
                    // Both whole-list and per-child change events trigger the same rebuild, so an
                    // edited item quantity is recounted as well as an added or removed item.
                    Inventory.onChange += OnInventoryChange;
                    Inventory.onChildChange += OnInventoryChange;
                    Modules.onChange += OnModulesChange;
                    Modules.onChildChange += OnModulesChange;
                    firstGems.onChange += OnFirstGemsChange;

                    // Passing true empties the proxy list before rebuilding it from the current
                    // Inventory.
                    SynchronizeInventoryProxy(true);
                    UpdateInventoryCount();

                    this.Roulette.Init();

                    City.Init(this);

                    // Called directly with null arguments to build the module counts once, because
                    // no change event fires for the initial list.
                    OnModulesChange(null, null);

                    // Session start time; TimePlayed measures from here, so play time counts from
                    // Init rather than from process start.
                    _loginLocalTime = DateTime.Now;

                    ModuleUpgrade.Init();

                    foreach (Slot x in Slots) { x.Init(); }
                    foreach (Slot x in Fusions) { x.Init(); }
                    foreach (Customer x in Customers) {
                        x.Init();
                        // Records whether the customer's flag is already set, so
                        // CanOpenCustomerDescription offers the description only to customers that
                        // did not have it at login.
                        customersTriggerDescription.Add((string)x.Uid, Game.instance.user.Flags.HasFlag(x.data.flag));
                    }
                    foreach (Visitor x in Visitors) { x.Init(); }

					foreach (PvPTeamMember x in PvPTeam) { x.Init(); }

                    Game.instance.settingsManager.UpdateSettings();

                    Game.instance.persistentData.Init();

                    Game.instance.paymentsManager.Initialize();
                    // Paired with the removal in Shutdown; OnConsumePackage then runs for each
                    // consumed purchase.
                    Game.instance.paymentsManager.onConsume += OnConsumePackage;

                    Game.instance.recentUnlockManager.Init();

                    // Sends the client's current language to the server as the "lang" setting at
                    // each login.
                    Game.instance.ServerSend("command", "SaveSetting", "name", "lang", "value", Game.instance.currentLanguage);

                    CheckWatchId();
                    // The advertising identifier arrives asynchronously through CheckIDFA,
                    // possibly after Init has returned.
                    Application.RequestAdvertisingIdentifierAsync(CheckIDFA);

                    Game.instance.startUpManager.Init();

                    _initialized = true;
                }
        }

        void RegisterSucceed(string id)
        {
            this.Settings.AddToken("android", id);
        }

        void ReceivePush(Dictionary<string, object> message) {

        }

        void RegisterFail(string message)
        {
            Debug.Log(message);
        }

        /// <summary>
        /// Only acts when a watch is connected: with no stored watch id it asks the server to
        /// create one and links on the reply, otherwise it links the stored id straight away.
        /// </summary>
        void CheckWatchId()
        {
            if(BellanorNative.WatchConnected())
            {
                if(string.IsNullOrEmpty(Game.instance.user.WatchId))
                {
                	// The handler must be attached before Send so the reply cannot be missed.
                	_command.onServerResponseEvent += OnLinkWatchResult;
                    _command.Send("command", "CreateWatchId");
                }
                else
                    BellanorNative.LinkWatchId(Game.instance.user.WatchId, Game.instance.serverAddress);
            }
        }

		void OnLinkWatchResult()
		{
            // Detaches itself first so later replies on the shared _command do not re-run the
            // link.
            _command.onServerResponseEvent -= OnLinkWatchResult;
            UpdateUserEvent ev = _command.GetResponseEvent<UpdateUserEvent>();
            // Reads the new id from the response payload's "watchId" entry; the cast yields null
            // if that entry is not a string.
            BellanorNative.LinkWatchId(ev.data["watchId"] as string, Game.instance.serverAddress);
		}

		void CheckIDFA(string advertisingId, bool trackingEnabled, string errorMsg)
		{
			// Reports the advertising id only when the lookup succeeded and the server has none
			// stored yet, so it is sent at most once per account unless AdvId is cleared.
			if(string.IsNullOrEmpty(errorMsg) && string.IsNullOrEmpty(Game.instance.user.AdvId))
				_command.Send("command", "UpdateAdvertiserId", "advId", advertisingId);
		}

        //----------------------------------------
        public void Shutdown()
        {
            // Safe to call before or without Init; it then does nothing.
            if (!_initialized)
                return;

            // Mirrors the subscriptions made in Init so this object stops reacting to its lists
            // after logout.
            PredictedCount.onChange -= OnPredictedCountChange;
            Inventory.onChange -= OnInventoryChange;
            Inventory.onChildChange -= OnInventoryChange;
            Modules.onChange -= OnModulesChange;
            Modules.onChildChange -= OnModulesChange;
            firstGems.onChange -= OnFirstGemsChange;

            ModuleUpgrade.Shutdown();

            foreach (Slot x in Slots) { x.Shutdown(); }
            foreach (Customer x in Customers) { x.Shutdown(); }
            foreach (Visitor x in Visitors) { x.Shutdown(); }
			foreach (PvPTeamMember x in PvPTeam) { x.Shutdown(); }

            Roulette.Shutdown();

            Game.instance.paymentsManager.onConsume -= OnConsumePackage;

            Game.instance.recentUnlockManager.Shutdown();

            Game.instance.startUpManager.Shutdown();

            _initialized = false;
        }


        /// <summary>
        /// Scans the level table from the highest entry down and returns the first index whose
        /// threshold the elo reaches; with thresholds [0, 1000, 1500] an elo of 1200 gives 1, and
        /// an elo below every threshold gives 0.
        /// </summary>
        public int GetPvpRankByElo(long elo)
        {
            for (int i = Game.instance.data.pvpEloLevels.Count - 1; i >= 0; i--)
            {
                if (Game.instance.data.pvpEloLevels[i].elo <= elo)
                    return i;
            }

            return 0;
        }

        //----------------------------------------
        public Achievement FindAchievementByUid(string uid)
        {
            // SingleOrDefault returns null when nothing matches and throws
            // InvalidOperationException when more than one element matches, so these lookups rely
            // on unique keys.
            return Achievements.SingleOrDefault(x => x.uid == uid);
        }


        //----------------------------------------
        public Slot FindSlotByIndex(long index)
        {
            // Slots are matched by their Index value, not by list position.
            return Slots.SingleOrDefault(x => x.Index == index);
        }
        public Slot FindFusionByIndex(long index)
        {
            return Fusions.SingleOrDefault(x => x.Index == index);
        }


        //-----------------------------------
        public Module FindModuleById(string id)
        {
            return Modules.SingleOrDefault(x => x.Id == id);
        }

        //-----------------------------------
        public Module FindBestModuleByFamilyInLimbo(string family)
        {
            Module result = null;

            foreach (Module m in Modules)
            {
                // Only modules of the requested family that are currently in limbo are considered.
                if (m.Data.family != family || !(bool)m.inLimbo)
                    continue;

                // Strict less-than keeps the first module found when two share the highest level;
                // null is returned when the family has nothing in limbo.
                if (result == null || (long)result.Level < (long)m.Level)
                    result = m;
            }

            return result;
        }

        public int FindModuleFamilyCount(string family)
        {
            // Reads the cache filled by OnModulesChange; an unknown family returns 0 rather than
            // throwing.
            if (_moduleFamiliesCount.ContainsKey(family))
            {
                return _moduleFamiliesCount[family];
            }

            return 0;
        }

        //-----------------------------------
        public Customer FindCustomerByUid(string uid)
        {
            return Customers.SingleOrDefault(x => (string)x.Uid == uid);
        }

        /// <summary>
        /// Appends one CustomerItem per equipped piece that has a matching inventory proxy; with a
        /// filter, only pieces whose item type equals the filter are added.
        /// </summary>
        void AddHeroItems(string filter, Customer hero, bool isPvP, List< CustomerItem > list, IEnumerable< KeyValuePair< Customer.EquipmentType, CustomerEquipment > > equipments)
        {
            foreach( var p in equipments )
            {
                // Empty equipment slots carry no uid and are skipped.
                if(string.IsNullOrEmpty((string)p.Value.uid))
                    continue;

                // The proxy key includes quality, so equipment is matched to the exact (uid,
                // quality) entry.
                InventoryItemProxy ii = FindInventoryItemProxyByUid((string)p.Value.uid, (long)p.Value.quality);
                if (ii != null)
                {
                    var ci = new CustomerItem(ii, hero, isPvP);
                    // A non-matching item is dropped via continue rather than reaching the
                    // unfiltered Add below.
                    if(!string.IsNullOrEmpty(filter))
                    {
                        if(ii != null && ii.ItemData.type == filter)
                            list.Add(ci);
                        continue;
                    }
                    list.Add(ci);
                }
            }
        }

        public List< CustomerItem > GenerateHeroItemsList (string filter)
        {
            var ret = new List< CustomerItem >();
            // Locked heroes are left out; each unlocked hero contributes both its regular and its
            // PvP equipment, so an item equipped in both sets yields two entries.
            foreach(var hero in Customers.Where(x => !x.isLocked))
            {
                AddHeroItems(filter, hero, false, ret, hero.equipments);
                AddHeroItems(filter, hero, true, ret, hero.pvpEquipments);
            }
            return ret;
        }

        //-----------------------------------
        public Worker FindWorkerByUid(string uid)
        {
            return Workers.SingleOrDefault(x => (string)x.Uid == uid);
        }

        //-----------------------------------
        public Employee FindEmployeeByIndex(long index)
        {
            return Employees.SingleOrDefault(x => x.Index == index);
        }

        //-----------------------------------
        public Employee FindEmployeeByUid(string uid)
        {
            return Employees.SingleOrDefault(x => (string)x.Uid == uid);
        }

        //-----------------------------------
        public Quest FindQuestByIndex(long index)
        {
            return Quests.SingleOrDefault(x => x.Index == index);
        }

        //-----------------------------------
        public Trade findTradeByIndex(long index)
        {
            return Trades.SingleOrDefault(x => x.Index == index);
        }

		//-----------------------------------
		public Trade findCityTradeByIndex(long index)
		{
			return CityTrades.SingleOrDefault(x => x.Index == index);
		}

        //-----------------------------------
        public Resource FindResourceByUid(string uid)
        {
            return Resources.SingleOrDefault(x => x.Uid == uid);
        }

        //-----------------------------------
        public Visitor FindVisitorByIndex(long index)
        {
            return Visitors.SingleOrDefault(x => x.Index == index);
        }

        //-----------------------------------
        public InventoryItem FindInventoryItemByUid(string itemUid)
        {
            return Inventory.SingleOrDefault(x => x.Uid == itemUid);
        }

		public InventoryItemProxy FindInventoryItemProxyByUid(string itemUid, long quality = 0)
		{
            var key = new KeyValuePair< string, long >( itemUid, quality );
            if( InventoryProxyIndex.ContainsKey( key ) )
                return InventoryProxyIndex[ key ];
            return null;
		}

        public InventoryItemProxy FindInventoryItemProxy(string itemUid, long minQuality, long minQuantity)
        {
            // Walks qualities upward from minQuality through 16 and returns the first proxy
            // holding at least minQuantity; with entries at quality 3 (quantity 1) and 5 (quantity
            // 4), minQuality 2 and minQuantity 2 return the quality 5 proxy.
            for( long q = minQuality; q <= 16; ++q )
            {
                var key = new KeyValuePair< string, long >( itemUid, q );
                if( InventoryProxyIndex.ContainsKey( key ) && InventoryProxyIndex[ key ].Quantity >= minQuantity )
                    return InventoryProxyIndex[ key ];
            }
            return null;
        }

        public int FindRecipeCountByType(string type)
        {
            if (_recipeCountByTypes.ContainsKey(type))
            {
                return _recipeCountByTypes[type];
            }

            return 0;
        }

        //-----------------------------------
        public Employee FindNextEmployeeToUnlock()
        {
            // Employees are searched in list order, so the first locked one is the next to unlock.
            return Employees.FirstOrDefault(x => x.Locked);
        }

        //-----------------------------------
        public Slot FindFreeSlot(bool skipAuto = false)
        {
            // With skipAuto, premium slots are excluded and only a free regular slot is returned.
            if (skipAuto)
                return Slots.FirstOrDefault(x => x.IsFree && !x.Premium);
            return Slots.FirstOrDefault(x => x.IsFree);
        }

        //-----------------------------------
        public Slot FindFreeAutoSlot()
        {
            // Counterpart of FindFreeSlot that returns only a free premium slot.
            return Slots.FirstOrDefault(x => x.IsFree && x.Premium.value);
        }

        public int GetNextAutoSlotIndex(string slotType) {
            int index = 0;

            // The next index equals the number of premium entries already in the chosen list: two
            // premium crafting slots give index 2, while an unrecognised category gives -1.
            switch(slotType) {
            case UNLOCK_SLOT_CRAFT :
                foreach(var slot in Slots) {
                    if (slot.Premium)
                        index++;
                }
                break;
            case UNLOCK_SLOT_QUEST :
                foreach(var quest in Quests) {
                    if (quest.Premium)
                        index++;
                }
                break;
            case UNLOCK_SLOT_TRADE :
                foreach(var trade in Trades) {
                    if (trade.Premium)
                        index++;
                }
                break;
            case UNLOCK_SLOT_FUSION :
                foreach(var fusion in Fusions) {
                    if (fusion.Premium)
                        index++;
                }
                break;
            default :
                index = -1;
                break;
            }

            return index;
        }

        public int GetNextAutoSlotPrice(string slotType) {
            int index = GetNextAutoSlotIndex(slotType);

            if (index != -1) {
                switch(slotType) {
                case UNLOCK_SLOT_CRAFT :
                    // The index selects a row in the matching slot level table; with two premium
                    // craft slots the price is craftSlotLevels[2].premium, and an index past the
                    // end of the table falls through to -1.
                    if (Game.instance.data.craftSlotLevels.Count > index) {
                        return Game.instance.data.craftSlotLevels[index].premium;
                    }
                    break;
                case UNLOCK_SLOT_QUEST :
                    if (Game.instance.data.questSlotLevels.Count > index) {
                        return Game.instance.data.questSlotLevels[index].premium;
                    }
                    break;
                case UNLOCK_SLOT_TRADE :
                    if (Game.instance.data.tradeSlotLevels.Count > index) {
                        return Game.instance.data.tradeSlotLevels[index].premium;
                    }
                    break;
                case UNLOCK_SLOT_FUSION :
                    if (Game.instance.data.fusionSlotLevels.Count > index) {
                        return Game.instance.data.fusionSlotLevels[index].premium;
                    }
                    break;
                default :
                    break;
                }
            }
            return -1;
        }

        //-----------------------------------
        public Employee FindFreeEmployee()
        {
            // A free employee position has no assigned uid and is not locked.
            return Employees.FirstOrDefault(x => x.Uid.value == null && !x.Locked);
        }

        //-----------------------------------
        public Quest FindFreeQuest()
        {
            // A quest position is free only when it has no uid, is not locked and has no state
            // yet.
            return Quests.FirstOrDefault(x => x.Uid.value == null && !x.Locked && x.State.value == null);
        }

        //-----------------------------------
        public Trade FindFreeTrade()
        {
            // A trade position is free when it was never created, is unlocked and its cooldown
            // time has passed.
            return Trades.FirstOrDefault(x => x.Creation == 0 && !x.Locked && x.CooldownLocalCompleteAt <= DateTime.Now);
        }

        public AdventureStatus FindAdventureStatusByUid(string adventureUid)
        {
            return AdventureStatuses.SingleOrDefault(x => (string)x.uid == adventureUid);
        }

		public AdventureRewardData FindAdventureRewardData(string adventureUid)
		{
			var activeAdventureStatus = FindAdventureStatusByUid(adventureUid);
			// An active adventure supplies its own reward data; otherwise the static reward data
			// for that uid is used.
			if(activeAdventureStatus != null)
				return activeAdventureStatus.rewardData;
			return AdventureStatus.GetRewardData(adventureUid);
		}

        public void SynchronizeInventoryProxy(bool clearProxy)
        {
			// Clearing is optional: Init rebuilds from scratch, while inventory change events only
			// add proxies for new (uid, quality) pairs.
			if(clearProxy)
		        InventoryProxy.Clear();

            if( InventoryProxy != null )
            {
                InventoryItemProxy item;
                foreach( var inventoryItem in Inventory )
                {
                    foreach( var q in InventoryItem.QUALITIES )
                    {
                        // Existing proxies are kept as they are, so a proxy object stays the same
                        // instance across inventory updates.
                        item = FindInventoryItemProxyByUid( inventoryItem.Uid, q );
                        if( item == null )
                        {
                            item = new InventoryItemProxy( inventoryItem, q );
                            // The quality is converted to long so the key matches the (string,
                            // long) keys used by the lookup methods.
                            InventoryProxyIndex.Add( new KeyValuePair< string, long >( inventoryItem.Uid, System.Convert.ToInt64( q ) ), item );
                            InventoryProxy.Add( item );
                        }
                    }
                }
            }
        }

        public List< AdventureData > availableAdventures {
            get {
                // The "adventures" modifier is expected to be a list of adventure keys; the result
                // keeps the enumeration order of the static adventure data, not the order of this
                // list.
                List<object> adventures = Modifier.value["adventures"] as List<object>;
                return Game.instance.data.Adventures.Where(x => adventures.Contains(x.Key)).Select(x => x.Value).ToList();
            }
        }


        //----------------------------------------
        void UpdateInventoryCount()
        {
            // Recounts everything from the current inventory, so it may run after any change
            // without drifting.
            long count = 0;
            _recipeCountByTypes.Clear();

            // Items of type "si" and "ch" count toward neither the stored total nor the recipe
            // counts.
            foreach (InventoryItem inventoryItem in Inventory.Where(x => x.itemData.type != "si" && x.itemData.type != "ch"))
            {
                count += inventoryItem.TotalQuantity();

                if (inventoryItem.CanCraft)
                {
                    if (!_recipeCountByTypes.ContainsKey(inventoryItem.itemData.type))
                        _recipeCountByTypes[inventoryItem.itemData.type] = 1;
                    else
                        _recipeCountByTypes[inventoryItem.itemData.type]++;
                }
            }

            // Published total is stored items plus PredictedCount: quantities 3 and 4 with a
            // predicted count of 2 give 9.
            InventoryCount.value = count + PredictedCount;
        }


        //----------------------------------------
        void OnPredictedCountChange(object sender, CallbackArg e)
        {
            UpdateInventoryCount();
        }

        //----------------------------------------
        void OnInventoryChange(object sender, CallbackArg e)
        {
			// False keeps existing proxies and only adds entries for items not yet indexed.
			SynchronizeInventoryProxy(false);
            
            UpdateInventoryCount();
        }

        //----------------------------------------
        void OnModulesChange(object sender, CallbackArg e)
        {
            int modulesCount = 0;

            _moduleFamiliesCount.Clear();

            foreach (var x in Modules)
            {
                // Limbo modules and modules with a non-zero appeal score are left out of
                // ModulesCount, though the family counts below still include them.
                if (!(bool)x.inLimbo && x.Data.appealScore == 0) {
                    modulesCount++;
                }

                if (!_moduleFamiliesCount.ContainsKey(x.Family))
                {
                    _moduleFamiliesCount[x.Family] = 1;
                }
                else
                {
                    _moduleFamiliesCount[x.Family]++;
                }
            }

            _modulesCount = modulesCount;
        }

        //----------------------------------------
        void OnFirstGemsChange(object sender, CallbackArg e)
        {
            var cba = e as FieldArg;
            if(cba != null)
            {
                // Only a false-to-true change sets the latch; a change back to false leaves
                // wasFirstGems as it is.
                if(!(bool)cba.valueOld && (bool)cba.valueNew)
                    wasFirstGems = true;
            }
        }

        //----------------------------------------
        public long StorageCapacity { get { return (long)Game.instance.user.Modifier.value["storage_capacity"]; } }


        //----------------------------------------
        public Dictionary<string, bool> CurrentDisciplines
        {
            get
            {
                Dictionary<string, bool> disciplinesAvailabilities = new Dictionary<string, bool>();
                foreach (var disc in StaticData.DISCIPLINES)
                {
                    // A discipline counts as available only when both its current value and its
                    // capacity are positive: value 3 with capacity 0 gives min 0, so false.
                    disciplinesAvailabilities.Add(disc, (Math.Min((long)Modifier.value[disc], (long)Modifier.value[disc + "_capacity"]) > 0));
                }

                return disciplinesAvailabilities;
            }
        }

        //----------------------------------------
        public bool HasRecipeForItemType(string type)
        {
            // "all" is accepted without looking at the recipe counts.
            if (type == "all")
            {
                return true;
            }

            return (FindRecipeCountByType(type) > 0);
        }


        //----------------------------------------
        public bool HasUnlockedWorkerWithSpeciality(string speciality)
        {
            // Any unlocked worker with a positive level in the discipline satisfies the check.
            return (Workers.FirstOrDefault(x => x.isUnlocked && x.GetDiscipline(speciality) > 0) != null);
        }

        //----------------------------------------
        public bool HasEmployeeWithSpeciality(string speciality)
        {
            // Only employees that currently have a worker assigned are considered.
            return (Employees.FirstOrDefault(x => (x.Worker != null && x.Worker.GetDiscipline(speciality) > 0)) != null);
        }

        //-----------------------------------
        public Customer FirstRecruitableCustomer()
        {
            return Customers.FirstOrDefault(x => x.isRecruitable);
        }

        public bool HasDoneRefuseTutorial()
        {
            // Skipping the tutorials counts as having done this one.
            TutorialData refuseTutorial = Game.instance.data.tutorials["refuse_customer"];
            return Tutorials.HasFlag(refuseTutorial.index) || Game.instance.user.Tutorials.HasBeenSkipped();
        }

        public bool HasUnlockedCarpenter()
        {
            TutorialData tuto = Game.instance.data.tutorials["hire_worker"];
            return Tutorials.HasFlag(tuto.index);
        }


        public bool CanCollectResources()
        {
            TutorialData tuto = Game.instance.data.tutorials["collect_resource"];
            // Gate pattern used throughout: open once the player is above the tutorial's level,
            // once its flag is set, or when the matching debug switch is on.
            return Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanCollectResource;
        }


        //-----------------------------------
        public bool CanHireWorker()
        {
            TutorialData tuto = Game.instance.data.tutorials["unlock_worker_slot"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanHireWorker);
        }

        //-----------------------------------
        public bool CanUpgradeShop()
        {
            TutorialData tuto = Game.instance.data.tutorials["shop_expansion"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanUpgradeShop);
        }

        //-----------------------------------
        public bool CanBuyModules()
        {
            TutorialData tuto = Game.instance.data.tutorials["purchase_bin"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanBuyModules);
        }


        //-----------------------------------
        public bool CanFireEmployee()
        {
            // Fixed level threshold, independent of any tutorial data.
            long levelRequired = 5;

            return (Level >= levelRequired);
        }

        public bool CanResetEmployeeSkills()
        {
            long levelRequired = 5;

            return (Level >= levelRequired);
        }

        //-----------------------------------
        public bool CanTrashItems()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            return (Level > tuto.level || Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index));
        }

        //-----------------------------------
        public bool CanHireAllWorkers()
        {
            TutorialData tuto = Game.instance.data.tutorials["hire_worker"];
            return (Level > tuto.level || Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index));
        }

        //-----------------------------------
        public bool CanViewItemInfo()
        {
            TutorialData tuto = Game.instance.data.tutorials["sell_item"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //-----------------------------------
        public bool CanAutoCreateParty()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool HasStartedQuest()
        {
            TutorialData tuto = Game.instance.data.tutorials["finish_quest"];
            return Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level;
        }

        //----------------------------------------
        public bool CanStartQuest()
        {
            return (HasStartedQuest() || !string.IsNullOrEmpty(ForceSelectQuestReward));
        }

        //----------------------------------------
        public bool CanDialog()
        {
            return (Level >= 3);
        }

        public bool CanRoulette()
        {
            return (Level >= 5);
        }

        public bool CanDisable()
        {
            return (Level >= 5);
        }

        //----------------------------------------
        public bool CanClickModule(GameModule module)
        {

            // A module still waiting for the server to confirm its install cannot be clicked at
            // all, even if the force switch below names it.
            if(module.module != null && module.module.isWaitingForServerInstall == true)
                return false;

            // While a specific module is forced, only the game object with that exact name is
            // clickable.
            if(!string.IsNullOrEmpty(ForceCanUpgradeModule))
                return (module.gameObject.name == ForceCanUpgradeModule);

            TutorialData tuto = Game.instance.data.tutorials["crafting_walkingstick"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanSpeakToVisitor()
        {
            TutorialData tuto = Game.instance.data.tutorials["sell_item"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanClickOnVisitor);
        }

        //----------------------------------------
        public bool CanRefuseVisitor()
        {
            TutorialData tuto = Game.instance.data.tutorials["sell_item"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanCraft()
        {
            TutorialData tuto = Game.instance.data.tutorials["crafting_knife"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanCraft);
        }

        //----------------------------------------
        public bool CanSpeedUpCraft()
        {
            TutorialData tuto = Game.instance.data.tutorials["sell_item"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanUnlockSlot()
        {
            TutorialData tuto = Game.instance.data.tutorials["collect_shortsword"];
            return ( Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanUnlockCraftingSlot );
        }

        //----------------------------------------
        public bool CanUnlockQuestSlot()
        {
            TutorialData tuto = Game.instance.data.tutorials["open_chest"];
            return ( Level > tuto.level || Tutorials.HasFlag(tuto.index) );
        }

        //----------------------------------------
        public bool CanBuyCustomizations()
        {
            TutorialData tuto = Game.instance.data.tutorials["upgrade_inventory"];
            return ( Level > tuto.level || Tutorials.HasFlag(tuto.index) );
        }

        //----------------------------------------
        public bool CanPayWithGems()
        {
            TutorialData tuto = Game.instance.data.tutorials["unlock_craftingSlot"];

            return ( Level > tuto.level || Tutorials.HasFlag( tuto.index ) || ForceCanUnlockCraftingSlot );
        }

        public bool HasSetupPvP()
        {
            TutorialData tuto = Game.instance.data.tutorials["setup_pvp_party"];
            return Tutorials.HasFlag(tuto.index);
        }

        public bool HasDonePvPBattle()
        {
            TutorialData tuto = Game.instance.data.tutorials["start_pvp_battle"];
            return Tutorials.HasFlag(tuto.index);
        }

        //----------------------------------------
        public bool CanCancelCraft()
        {
            // Strictly above level 2, unlike the other fixed-level gates, which use >=.
            long levelRequired = 2;

            return (Level > levelRequired);
        }

        //----------------------------------------
        public bool CanBuySpecialOffers()
        {
            long levelRequired = 2;

            return (Level >= levelRequired);
        }

        //----------------------------------------
        public bool CanViewHeroes()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index) || ForceCanViewHeroes);
        }

        //----------------------------------------
        public bool CanViewWorkers()
        {
            TutorialData tuto = Game.instance.data.tutorials["collect_resource"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanViewUpgradeShop()
        {
            TutorialData tuto = Game.instance.data.tutorials["hire_worker"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanUpgradeShopLevel()
        {
            TutorialData tuto = Game.instance.data.tutorials["purchase_bin"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanScrollWorkers()
        {
            TutorialData tuto = Game.instance.data.tutorials["hire_worker"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanScrollModules()
        {
            TutorialData tuto = Game.instance.data.tutorials["purchase_bin"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanUpgradeShopWithGold()
        {
            TutorialData tuto = Game.instance.data.tutorials["shop_expansion"];
            return (Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanChat()
        {
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level >= 3);
        }

        //----------------------------------------
        public bool CanGoInCity()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];

            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        public bool CanGoInPvP()
        {
            TutorialData tuto = Game.instance.data.tutorials["setup_pvp_party"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || ForceCanGoInPvP);
        }

        public bool CanChangePvPParty()
        {
            TutorialData tuto = Game.instance.data.tutorials["start_pvp_battle"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index));
        }

        public bool HasSelectedPvPPower()
        {
            TutorialData tuto = Game.instance.data.tutorials["hero_pvp_select_power"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index));
        }

        public bool UnlockedCity()
        {
            // Either the tutorial investment reaches the configured total or the player is at
            // least level 10.
            return ( Game.instance.user.TutorialInvest >= Game.instance.data.Constants.cityUnlockInvestTotal ||  Game.instance.user.Level >= 10 );
        }

        //----------------------------------------
        public bool CanViewBuildings()
        {
            TutorialData tuto = Game.instance.data.tutorials["invest_city"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool UnlockedCityFromInn()
        {
            TutorialData tuto = Game.instance.data.tutorials["go_in_city"];
            // Needs both the city to be unlocked and the "go_in_city" tutorial flag or its level.
            return ((UnlockedCity()) && (Tutorials.HasFlag(tuto.index) || (Level >= tuto.level)));
        }

        //----------------------------------------
        public bool CanHoldToSuggest()
        {
            TutorialData tuto = Game.instance.data.tutorials["dialog_options"];
            return (Tutorials.HasFlag(tuto.index));
        }

        //----------------------------------------
        public bool CanGoInTavern()
        {
            TutorialData tuto = Game.instance.data.tutorials["go_in_inn"];
            // ForceCanotGoInTavern wins over every other condition, including ForceCanGoInTavern.
            return ((ForceCanGoInTavern || (Level > tuto.level || Tutorials.HasFlag(tuto.index))) && !ForceCanotGoInTavern);
        }

        public bool CanGoInTradeHouse()
        {
            TutorialData tuto = Game.instance.data.tutorials["go_in_trade"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Level > tuto.level || ForceCanGoInTrade || Tutorials.HasFlag(tuto.index));
        }

        public bool CanOpenInventoryCardChest()
        {
            TutorialData tuto = Game.instance.data.tutorials["open_chest"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool CanOpenChest()
        {
            TutorialData tuto = Game.instance.data.tutorials["finish_quest"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool HasOpenedChest()
        {
            TutorialData tuto = Game.instance.data.tutorials["open_chest"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool CanGoOutOfInn()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool CanUnequip()
        {
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool CanPutModuleInLimbo()
        {
            TutorialData tuto = Game.instance.data.tutorials["upgrade_bin"];
            return (Game.instance.user.Tutorials.HasBeenSkipped() || Tutorials.HasFlag(tuto.index) || Level >= tuto.level);
        }

        public bool CanSeeCraftingSI()
        {
            long levelRequired = 5;

            return (Level >= levelRequired);
        }

        public bool CanSeeLimitedOffer()
        {
			long levelRequired = 2;

			return (Level >= levelRequired);
        }

        public bool HasInvestCity()
        {
            TutorialData tuto = Game.instance.data.tutorials["invest_city"];
            return (Game.instance.user.Tutorials.HasFlag(tuto.index));
        }

        public bool HasFinishedBasicTutorials()
        {
            TutorialData tuto = Game.instance.data.tutorials["upgrade_bin"];
            return (Game.instance.user.Tutorials.HasFlag(tuto.index));
        }

        public bool CanUpgradeModule()
        {
            TutorialData tuto = Game.instance.data.tutorials["upgrade_bin"];
            return (Game.instance.user.Tutorials.HasFlag(tuto.index) || Level >= tuto.level || !string.IsNullOrEmpty(ForceCanUpgradeModule));
        }

        public bool CanJoinCity()
        {
            TutorialData tuto = Game.instance.data.tutorials["join_city"];
            return (Game.instance.user.Tutorials.HasFlag(tuto.index) || Level > tuto.level || ForceCanJoinCity);
        }

        public bool HasChest() {
            // Returns true as soon as any chest defined in the static data has a quality-0 proxy
            // with a positive quantity.
            for(int i = 0;i < Game.instance.data.Chests.Count;i++) {
                 InventoryItemProxy chest = FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid, 0);
                 if (chest != null && chest.Quantity > 0) {
                     return true;
                 }
             }
            return false;
        }

        public bool CanSeeNews { get {
            return ( Level >= 5 );
            }
        }

        public bool CanSeeDaily { get {
            return ( Level >= 6 && HasFinishedBasicTutorials() );
            }
        }

        public bool CanSeePve   {  get {
                // Beyond level and basic tutorials, requires the last join value to be earlier
                // than the city's PvE start.
                return ( Level >= 6 && HasFinishedBasicTutorials() && lastJoin.value < City.pveStart );
            }
        }

        public bool CanSeeLiveOps {  get {
            return ( Level >= 4 );
            }
        }

        public bool CanAccessBetaFeatures {  get {
                return IsBetaUser;
            }
        }

        public bool CanWatchVideoAds
        {
            get
            {
                // No remaining starter promotion means no video ads.
                if (Game.instance.user.Promotions.starter <= 0)
                    return false;

                // When a "starter" package is defined, ads are allowed only while that package is
                // not valid; without such a package they are allowed.
                if (Game.instance.data.starterPackages.ContainsKey("starter"))
                {
                    var sp = Game.instance.data.starterPackages["starter"];
                    return !(sp.isValid);
                }

                return true;
            }
        }

        public bool CanOpenCustomerDescription(string customerUid) {
            // One-shot per customer: returns true the first time for a customer whose flag was
            // unset at Init, then marks it so later calls return false; unknown uids return false.
            if (customersTriggerDescription.ContainsKey(customerUid) && !customersTriggerDescription[customerUid]) {
                customersTriggerDescription[customerUid] = true;
                return true;
            }

            return false;
        }

        public bool IsPushNotificationTutorialDone()
        {
            TutorialData tuto = Game.instance.data.tutorials["push_notifications"];
            return (Game.instance.user.Tutorials.HasFlag(tuto.index));
        }

        public TimeSpan TotalTimePlayed
        {
            get
            {
                // Stored play time is in milliseconds and is added to the time elapsed in the
                // current session.
                TimeSpan totalTimePlayer = TimeSpan.FromMilliseconds((long)AchievementStats.timePlayed);
                return TimePlayed + totalTimePlayer;
            }
        }

        public TimeSpan TimePlayed {
            get {
                // Uses local clock time since Init, so a change of the device clock shifts the
                // result.
                return DateTime.Now - _loginLocalTime;
            }
        }

        public int RefillEnergyCost { get { return Game.instance.data.Constants.energyRefillCost; } }

        public bool isCrafting(InventoryItem ii) {
            // An item counts as being crafted when any crafting slot's uid equals the item's uid.
            return Slots.Count(x => (string)x.Uid == ii.Uid) > 0;
        }

        public void OnConsumePackage(string id) {
            // Any consumed package marks the player as having bought gems.
            Game.instance.user.HasBoughtGems.Set(true);
            // The "offer0" package adds 3000 to the daily gems and extends their end time by
            // 2592000 seconds (thirty days).
            if (id == "offer0") {
                dailyGems.Set(dailyGems.value + 3000);
                if (dailyGemsLocalCompletedAt.value > DateTime.Now)
                {
                    // If the offer is still running, the remaining seconds are carried over: with
                    // 5 days left (432000 s) the value set is 432000 + 2592000 = 3024000.
                    dailyGemsLocalCompletedAt.Set((dailyGemsLocalCompletedAt.value - DateTime.Now).TotalSeconds + 2592000.0);
                }
                else
                {
                    // An expired or unset offer starts a fresh 2592000-second period.
                    dailyGemsLocalCompletedAt.Set(2592000.0);
                }
            }
            if (Game.instance.data.starterPackages.ContainsKey(id)) {
                StarterPackageData starterPackageData = Game.instance.data.starterPackages[id];
                // A starter package with a positive flag number sets that flag for the player; a
                // flag of zero or below is ignored.
                if (starterPackageData != null && starterPackageData.flag > 0)
                {
                    Flags.SetFlag(starterPackageData.flag, true);
                }
            }
        }
    }
}
