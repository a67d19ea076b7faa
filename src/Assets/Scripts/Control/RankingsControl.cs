/*
 * Shows a rankings screen with a World tab and a City tab, and with buttons that choose which
 * ranking is listed: player net worth, mastery, appeal, honor, or city investment and city fame.
 * Setting either the rankingType or the ranking property rebuilds the view through UpdateUI and
 * UpdateListView. World rankings stream from the server in blocks through RankingsListView. City
 * rankings are computed locally from the user's city members. Selecting a row sends a one-shot
 * server request for that player or city and opens a detail view when the reply arrives. Each
 * event listener is added with a matching removal, either in OnDestroy or inside the handler that
 * consumes the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class RankingsControl : Control
    {
        /// <summary>
        /// Set true in Start and false in OnDestroy, so other code can tell whether a rankings
        /// screen currently exists.
        /// </summary>
        public static bool isCurrentlyActive = false;
        public enum RankingType
        {
            World, 
			City
        }

        public enum Ranking
        {
            Networth,
            Master,
            Appeal,
            Honor,
            CityFame,
            CityInvestment,
            Players,
        }
        /// <summary>
        /// Defaults to City, so the screen opens on the user's own city members until the World tab
        /// is chosen.
        /// </summary>
        private RankingType _rankingType = RankingType.City;
        /// <summary>
        /// Every assignment reloads the list, even when the value does not change.
        /// </summary>
        public RankingType rankingType
        {
            get
            {
                return _rankingType;
            }

            set
            {
                _rankingType = value;
                UpdateUI();
            }
        }

        /// <summary>
        /// Left at the enum default, Networth; Start still calls OnNetworth so the first UpdateUI
        /// runs.
        /// </summary>
        Ranking _ranking;
        public Ranking ranking
        {
            get
            {
                return _ranking;
            }

            set
            {
                _ranking = value;
                UpdateUI();
            }
        }

        public ButtonToggleController worldTab;
        public ButtonToggleController cityTab;
        /// <summary>
        /// Separate Text label used when the city name is in an Asian language; Start fills either
        /// this or cityTab.text and blanks the other.
        /// </summary>
        public Text cityTabAsianFallback;
        public ButtonController exitButton;
        public ButtonToggleController netWorthButton;
        public ButtonToggleController itemsButton;
        public ButtonToggleController cityInvestButton;
        public ButtonToggleController appealButton;
        public ButtonToggleController pvpButton;
        public ButtonToggleController cityFameButton;
        public ButtonController topButton;
        public TMPro.TextMeshProUGUI topTitle;
        public TMPro.TextMeshProUGUI topTitleDescription;
        public RankingsListView worldListView;
        public ListView cityListView;

        public CityFinderDetailControl cityFinderDetailPrefab;
        private CityFinderDetailControl _cityDetailControl;
        private City _city;

        /// <summary>
        /// Kept as a field so that OnRequireUserInfo can refuse a new player lookup while one is
        /// still in flight.
        /// </summary>
        ServerCommand _requireUserInfoCommand = new ServerCommand();

        /// <summary>
        /// True while OnTop has switched the world list to the top of the ranking instead of the
        /// user's nearby position; UpdateUI clears it.
        /// </summary>
        bool _isOnTop;

        // Use this for initialization
        protected override void Start()
        {
            base.Start();

            topTitle.text = Game.instance.text.GetText("rankings");

            isCurrentlyActive = true;
            exitButton.onClick.AddListener(OnExit);
            topButton.onClick.AddListener(OnTop);
            netWorthButton.onClick.AddListener(OnNetworth);
            itemsButton.onClick.AddListener(OnMaster);
            cityInvestButton.onClick.AddListener(OnCityNetworth);
            appealButton.onClick.AddListener(OnAppeal);
            pvpButton.onClick.AddListener(OnHonor);
            cityFameButton.onClick.AddListener(OnCityFame);

            worldTab.onClick.AddListener(OnWorldTab);
            cityTab.onClick.AddListener(OnCityTab);

            worldTab.text = Game.instance.text.GetText("chat_world_title");
            // A city name in an Asian language is drawn with Game.instance.asianFont on the
            // fallback label, and the tab's own text is emptied so the name is not drawn twice.
            if (Game.instance.IsAsianLanguage(Game.instance.user.City.name))
            {
                cityTab.text = string.Empty;
                cityTabAsianFallback.font = Game.instance.asianFont;
                cityTabAsianFallback.text = Game.instance.user.City.name;
            }
            else
            {
                cityTab.text = Game.instance.user.City.name;
                cityTabAsianFallback.text = string.Empty;
            }

            worldListView.listView.onObjectSelected += OnSelectedObjectChange;
            cityListView.onObjectSelected += OnSelectedObjectChange;

            // Selects the initial ranking, which goes through the property setter and builds the
            // first list.
            OnNetworth();

            // City rankings are only listed on the World tab, and the screen starts on the City
            // tab, so both city ranking buttons start disabled; OnWorldTab enables them.
            cityInvestButton.interactable = cityFameButton.interactable = false;

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            isCurrentlyActive = false;
            exitButton.onClick.RemoveListener(OnExit);
            topButton.onClick.RemoveListener(OnTop);
            netWorthButton.onClick.RemoveListener(OnNetworth);
            itemsButton.onClick.RemoveListener(OnMaster);
            cityInvestButton.onClick.RemoveListener(OnCityNetworth);
            appealButton.onClick.RemoveListener(OnAppeal);
            pvpButton.onClick.RemoveListener(OnHonor);
            cityFameButton.onClick.RemoveListener(OnCityFame);

            worldTab.onClick.RemoveListener(OnWorldTab);
            cityTab.onClick.RemoveListener(OnCityTab);

            worldListView.listView.onObjectSelected -= OnSelectedObjectChange;
            cityListView.onObjectSelected -= OnSelectedObjectChange;
            // Removes a city-info listener that may still be registered if GetCityInfo was called
            // and no reply arrived before destruction.
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);

			ViewRankings view = Game.instance.views.GetView<ViewRankings>();

            // Closes the paired ViewRankings view, if one exists, together with this control.
            if (view != null)
                view.ViewClose();
        }

        /// <summary>
        /// The listener is registered before the send so that the reply cannot be missed;
        /// OnInvitationCityInfoEvent removes it again, so each call handles exactly one reply.
        /// </summary>
        void GetCityInfo(string cityName)
        {
            Game.instance.serverEventDispatcher.AddListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);
            Game.instance.ServerSend("command", "GetCityInfo", "cityName", cityName);
        }

        /// <summary>
        /// Builds a foreign City from the reply and opens it full screen in a
        /// CityFinderDetailControl. If the reply's "city" entry is null, only an error message is
        /// shown.
        /// </summary>
        void OnInvitationCityInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            Game.instance.serverEventDispatcher.RemoveListener<GetCityInfoEvent>(OnInvitationCityInfoEvent);

            var evt = e.evt as GetCityInfoEvent;

            if (evt.data["city"] != null)
            {
                _city = new City(); // we pregenerate the city for state transition
                _city.Init();
                _city.UpdateForeignCity(evt.data["city"] as Dictionary<string, object>, evt.data["investments"] as Dictionary<string, object>, evt.data["improvements"] as List<object>);

                _cityDetailControl = Clone<CityFinderDetailControl>(cityFinderDetailPrefab);

                // The join button is enabled only when the city's minLevel is non-zero.
                _cityDetailControl.joinButton.interactable = (_city.minLevel != 0);
                _cityDetailControl.isInvite = true;

                _cityDetailControl.data = _city;

                var fameRank = evt.data["rank_fame"] as Dictionary<string, object>;
                var investRank = evt.data["rank_invest"] as Dictionary<string, object>;

                // Server ranks are zero-based, so a "rank" of 0 is shown as "#1". When a ranking
                // dictionary is missing, the text shows "#0" and the amount below shows 0.
                _cityDetailControl.fameRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), fameRank != null ? (long)fameRank["rank"] + 1 : 0);
                _cityDetailControl.investmentRank.text = string.Format("{0} #{1}", Game.instance.text.GetText("ranked"), investRank != null ? (long)investRank["rank"] + 1 : 0);

                _cityDetailControl.fameAmount.text = Utils.FormatNumber(fameRank != null ? (long)fameRank["score"] : 0);
                _cityDetailControl.investmentAmount.text = Utils.FormatNumber(investRank != null ? (long)investRank["score"] : 0);

                // Both handlers are removed in OnDetailDestroyed so the detail control holds no
                // reference back to this screen after it closes.
                _cityDetailControl.onVisit += OnVisitCity;
                _cityDetailControl.onDestroy += OnDetailDestroyed;

                WindowManager.instance.SetFullScreenWindow(_cityDetailControl);
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_no_longer_exists"), InfoPanel.MessageType.Error);
            }
        }

        /// <summary>
        /// Uses the City kept in _city from the last city-info reply to transition the game into
        /// visiting that city.
        /// </summary>
        void OnVisitCity()
        {
            if (_city != null)
            {
                Game.instance.gameMachine.TransitionTo(new StateVisitCity(_city));
            }
        }

        void OnDetailDestroyed()
        {
            _cityDetailControl.onVisit -= OnVisitCity;
            _cityDetailControl.onDestroy -= OnDetailDestroyed;
        }

        /// <summary>
        /// For city rankings the row name is a city name and is looked up with GetCityInfo.
        /// Otherwise it is a player name, taken from whichever list the current tab shows.
        /// </summary>
        private void OnSelectedObjectChange()
        {
            if (ranking == Ranking.CityInvestment || ranking == Ranking.CityFame)
            {
                // City rankings are only listed in worldListView, because UpdateUI disables the
                // City tab for them.
                GetCityInfo((worldListView.listView.SelectedObject as RankingControl.RankingInfo).name);
            }
            else
            {
                string userName = string.Empty;
                string displayName = string.Empty;
                switch (rankingType)
                {
                    case RankingType.World:
                        userName = (worldListView.listView.SelectedObject as RankingControl.RankingInfo).name;
                        break;
					case RankingType.City:
                        userName = (cityListView.SelectedObject as RankingControl.RankingInfo).name;
                       break;
                }
                
                if (!string.IsNullOrEmpty(userName))
                {
                    // Everything from the first '|' onward is dropped before the lookup; for
                    // example "bob|abc" becomes "bob", and a name without '|' is used whole.
                    int sepIndex = userName.IndexOf('|');
                    if (sepIndex >= 0)
                        displayName = userName.Substring(0, userName.IndexOf('|'));
                    else
                        displayName = userName;
                    
                    OnRequireUserInfo(displayName);
                }
            }
        }

        /// <summary>
        /// Sends no request while a previous lookup is still running, for an empty name, or when
        /// the lowercased name equals the user's own PlayerName value. Names are sent in lower
        /// case.
        /// </summary>
        private void OnRequireUserInfo(string playername)
        {
            if(!_requireUserInfoCommand.isInCall && !string.IsNullOrEmpty(playername) && Game.instance.user.PlayerName.value != playername.ToLower())
            {
			    Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(OnUserInfoEvent);
                _requireUserInfoCommand.Send("command", "GetUserInfo", "playername", playername.ToLower());
            }
        }

        /// <summary>
        /// The listener is removed first, so it handles only one reply. A reply with an empty id
        /// opens nothing; otherwise a WorldMember is filled from the reply and shown in a
        /// ViewDetail.
        /// </summary>
        private void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
			Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(OnUserInfoEvent);
			GetUserInfoEvent evt = e.evt as GetUserInfoEvent;
            if(!string.IsNullOrEmpty(evt.id))
            {
                WorldMember data = new WorldMember();
                data.id = evt.id;
                data.UpdateFrom(evt.data);
            
			    ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
                view.shopkeeper = data;
                view.ViewShow();
            }
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        /// <summary>
        /// Clears the top-of-list mode and re-selects the data source for the current ranking. The
        /// City tab is disabled while a city ranking is chosen, because the city list only ranks
        /// members.
        /// </summary>
        void UpdateUI()
        {
            _isOnTop = false;
            cityTab.interactable = !(ranking == Ranking.CityInvestment || ranking == Ranking.CityFame);

            switch (ranking)
            {
				case Ranking.Networth:
					topTitleDescription.text = Game.instance.text.GetText("ranking_networth");
                    // Each case pairs a localized description with the server ranking key that
                    // UpdateListView hands to the world list.
                    UpdateListView("Rankings:Users:Networth");
                    break;
				case Ranking.Master:
					topTitleDescription.text = Game.instance.text.GetText("ranking_mastery");
                    UpdateListView("Rankings:Users:Master");
                    break;
				case Ranking.Appeal:
					topTitleDescription.text = Game.instance.text.GetText("ranking_designer");
                    UpdateListView("Rankings:Users:Designer");
                    break;
				case Ranking.Honor:
					topTitleDescription.text = Game.instance.text.GetText("ranking_pvp");
                    UpdateListView("Rankings:Users:Honor");
                    break;
                case Ranking.CityInvestment:
					topTitleDescription.text = Game.instance.text.GetText("ranking_city_networth");
                    UpdateListView("Rankings:Cities:Networth");
                    break;
                case Ranking.CityFame:
					topTitleDescription.text = Game.instance.text.GetText("ranking_fame");
                    UpdateListView("Rankings:Cities:Fame");
                    break;
            }
        }
			
        /// <summary>
        /// The World tab streams currentRanking from the server, starting near the user's own entry
        /// (nearby = true). The City tab ignores the key and rebuilds the local member list.
        /// </summary>
        void UpdateListView(string currentRanking)
        {
            switch (rankingType)
            {
                case RankingType.World:
                    worldListView.gameObject.SetActive(true);
                    cityListView.gameObject.SetActive(false);

                    worldListView.nearby = true;
                    worldListView.isCity = (ranking == Ranking.CityInvestment || ranking == Ranking.CityFame);
                    worldListView.rankingType = ranking;
                    // Assigning currentRanking runs the RankingsListView setter, which calls
                    // ResetData and so starts a new load; the other fields are set first because
                    // that load reads them.
                    worldListView.currentRanking = currentRanking;
                    break;

                case RankingType.City:
                    worldListView.gameObject.SetActive(false);
                    cityListView.gameObject.SetActive(true);

                    UpdateCityListView();
                    break;
            }
        }

        /// <summary>
        /// Toggles between the top of the ranking and the nearby view. The first press turns off
        /// nearby and reloads from rank 1; the second press calls UpdateUI, which restores the
        /// nearby view.
        /// </summary>
        void OnTop()
        {
            if (!_isOnTop)
            {
                _isOnTop = true;
                worldListView.nearby = false;
                worldListView.isCity = false;
                // Assigning the property to itself is what triggers the reload, because the setter
                // calls ResetData.
                worldListView.currentRanking = worldListView.currentRanking;
            }
            else
            {
                UpdateUI();
            }
        }

        /// <summary>
        /// The tab is only reassigned, and the list only rebuilt, while isToggled is false; the
        /// city ranking buttons are enabled whatever the toggle state.
        /// </summary>
        void OnWorldTab()
        {
            cityInvestButton.interactable = cityFameButton.interactable = true;
            if(!worldTab.isToggled)
                rankingType = RankingType.World;
        }

        void OnCityTab()
        {
            cityInvestButton.interactable = cityFameButton.interactable = false;
            if(!cityTab.isToggled)
                rankingType = RankingType.City;
        }

        /// <summary>
        /// Each ranking button follows the same pattern as the tabs: the ranking is only assigned
        /// while its button's isToggled is false.
        /// </summary>
        void OnNetworth()
        {
            if(!netWorthButton.isToggled)
                ranking = Ranking.Networth;
        }

        void OnMaster()
        {
            if(!itemsButton.isToggled)
                ranking = Ranking.Master;
        }

        void OnAppeal()
        {
            if(!appealButton.isToggled)
                ranking = Ranking.Appeal;
        }

        void OnHonor()
        {
            if(!pvpButton.isToggled)
                ranking = Ranking.Honor;
        }

        /// <summary>
        /// This button is disabled by Start and OnCityTab and enabled only by OnWorldTab. The block
        /// below still toggles the World tab and switches the visible lists when the City tab is
        /// current.
        /// </summary>
        void OnCityNetworth()
        {
            // force to world tab if in city tab, and no listview
            if(rankingType == RankingType.City)
            {
                worldTab.isToggled = true;

                worldListView.gameObject.SetActive(true);
                cityListView.gameObject.SetActive(false);
            }

            if(!cityInvestButton.isToggled)
                ranking = Ranking.CityInvestment;
        }

        /// <summary>
        /// Same handling as OnCityNetworth, for the city fame ranking.
        /// </summary>
        void OnCityFame()
        {
            // force to world tab if in city tab, and no listview
            if(rankingType == RankingType.City)
            {
                worldTab.isToggled = true;
                worldListView.gameObject.SetActive(true);
                cityListView.gameObject.SetActive(false);
            }

            if(!cityFameButton.isToggled)
                ranking = Ranking.CityFame;
        }

        /// <summary>
        /// Ranks every city member that has a player name by the current ranking, highest score
        /// first, and fills cityListView in rank order. Each member's rank is its position in a
        /// descending ordering of all members, plus one.
        /// </summary>
        void UpdateCityListView()
        {
            cityListView.DeleteAll();
            var sortedList = new List<RankingControl.RankingInfo>();
            foreach (var cm in Game.instance.user.City.members.Where(cm => !string.IsNullOrEmpty(cm.playername)))
            {
                RankingControl.RankingInfo ri = new RankingControl.RankingInfo();
                int poundPos = cm.playername.IndexOf('#');
                // The displayed name is the member's name followed by the playername from its '#'
                // onward; for example name "Ana" with playername "ana#12" gives "Ana#12".
                ri.name = cm.name + cm.playername.Substring(poundPos, cm.playername.Length - poundPos);
                switch (ranking)
                {
                    case Ranking.Networth:
                        // OrderByDescending keeps members with equal scores in their original
                        // order, so ties get different ranks by list position.
                        ri.rank = Game.instance.user.City.members.OrderByDescending(x => x.achievementStats.nw.value).IndexOf(x => x.id == cm.id) + 1;
                        ri.score = cm.achievementStats.nw.value;
                        ri.type = Ranking.Networth;
                        break;
                    case Ranking.Master:
                        // Mastery is the sum of eight stats; the same sum is used below for the
                        // score, so rank and score agree.
                        ri.rank = Game.instance.user.City.members.OrderByDescending(x => x.achievementStats.mastery.value + x.achievementStats.blades.value +
                                                                                          x.achievementStats.sticks.value + x.achievementStats.range.value +
                                                                                          x.achievementStats.tank.value + x.achievementStats.spell.value +
                                                                                          x.achievementStats.rogue.value + x.achievementStats.royals.value).IndexOf(x => x.id == cm.id) + 1;
                        ri.score = cm.achievementStats.mastery +
                            cm.achievementStats.blades + cm.achievementStats.sticks +
                            cm.achievementStats.range + cm.achievementStats.tank +
                            cm.achievementStats.spell + cm.achievementStats.rogue +
                            cm.achievementStats.royals;
                        ri.type = Ranking.Master;
                        break;
                    case Ranking.Appeal:
                        ri.rank = Game.instance.user.City.members.OrderByDescending(x => x.achievementStats.appealScore.value).IndexOf(x => x.id == cm.id) + 1;
                        ri.score = cm.achievementStats.appealScore.value;
                        ri.type = Ranking.Appeal;
                        break;
                    case Ranking.Honor:
                        ri.rank = Game.instance.user.City.members.OrderByDescending(x => x.pvpElo).IndexOf(x => x.id == cm.id) + 1;
                        ri.score = cm.pvpElo;
                        ri.type = Ranking.Honor;
                        break;
                }

                sortedList.Add(ri);
            }
            // The loop above adds members in city order, so the list is sorted by rank before
            // being shown; blockIndex then numbers the rows 0, 1, 2 and so on in that order.
            sortedList.Sort((x, y) => x.rank.CompareTo(y.rank));

            for (int i = 0; i < sortedList.Count; i++)
            {
                sortedList[i].blockIndex = i;
                cityListView.AddItem(sortedList[i]);
            }
        }
    }

    /// <summary>
    /// Streams a server ranking in blocks of dataBlockSize rows. Either it first loads the block
    /// around the user's own entry (nearby) and then pages up and down from there, or it pages down
    /// from rank 1.
    /// </summary>
    public class RankingsListView : ListViewStreamer
    {
        /// <summary>
        /// While true, the next request asks the server for the rows around the user instead of an
        /// absolute rank. OnRankingsEvent sets it back to false after the first reply.
        /// </summary>
        public bool nearby = false;
        /// <summary>
        /// Chooses how the nearby reply is searched: by exact city name when true, by the start of
        /// the player name when false.
        /// </summary>
        public bool isCity = false;
        public RankingsControl.Ranking rankingType;
        protected override void Start()
        {
            base.Start();
            Game.instance.serverEventDispatcher.AddListener<GetRankingsEvent>(this.OnRankingsEvent);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _command.ClearCallbacks();
            Game.instance.serverEventDispatcher.RemoveListener<GetRankingsEvent>(this.OnRankingsEvent);
        }

        /// <summary>
        /// Forward paging stops at _bottomRank. It starts unbounded and is set only when
        /// OnServerResponse sees a reply that carried no ranks.
        /// </summary>
        private int _bottomRank = int.MaxValue;
        /// <summary>
        /// Rank offset just past the last loaded block. Forward loads add dataBlockSize to it,
        /// ResetData sets it to 0, and a nearby reply moves it next to the user's block.
        /// </summary>
        private int _topRank = 0;

        /// <summary>
        /// Returns the block offset to load next in the given direction, or null when there is
        /// none. With a block size of 100 and _topRank 250, forward gives floor(349 / 100) * 100 =
        /// 300.
        /// </summary>
        protected override object GetBlockIdentifier(Direction dir)
        {
            if (dir == Direction.Forward)
            {
                int nextBlock = Math.Max(0, Convert.ToInt32(Math.Floor((float)(_topRank + dataBlockSize - 1) / dataBlockSize) * dataBlockSize));
                if (nextBlock >= _bottomRank)
                    return null;
                return nextBlock;
            }
            else
            {
                if (_topRank < dataBlockSize)
                    return null;
                // Backward steps over the currentBlocks already loaded; for example _topRank 300,
                // two current blocks and size 100 give floor(99 / 100) * 100 = 0.
                return Math.Max(0, Convert.ToInt32(Math.Floor((float)(_topRank - dataBlockSize * currentBlocks - 1) / (float)dataBlockSize) * dataBlockSize));
            }
        }

        /// <summary>
        /// Adds one placeholder RankingInfo per row of the block at once, so the rows exist before
        /// their data arrives.
        /// </summary>
        protected override List<Item> AddItems(Direction dir)
        {
            var items = new List<Item>();
            if (dir == Direction.Forward)
            {
                for (int i = 0; i < dataBlockSize; i++)
                {
                    var item = new RankingControl.RankingInfo();
                    item.blockIndex = i;
                    items.Add(item);
                    listView.AddItem(item);
                }
                _topRank += dataBlockSize;
            }
            else
            {
                // Inserting at index 0 from the last row down leaves the new rows in blockIndex
                // order 0, 1, 2 at the top of the list; items is reversed so the returned list has
                // that same order.
                for (int i = dataBlockSize - 1; i >= 0; i--)
                {
                    var item = new RankingControl.RankingInfo();
                    item.blockIndex = i;
                    items.Add(item);
                    listView.InsertItem(item, 0);
                }
                items.Reverse();
                // _topRank only moves back when the streamer is already holding its maximum number
                // of blocks.
                if (currentBlocks >= maxBlocks)
                    _topRank -= dataBlockSize;
            }
            return items;
        }

        protected override void RemoveItems(object identifier)
        {
            // Drops the stored callback for a block that is being removed, so a late reply for it
            // is not delivered.
            callbacks.Remove(FlooredHundred((int)identifier));
        }

        // for callback handling with manual responses / multiple requests for neighboring data
        private Dictionary<int, Action<List<object>>> callbacks = new Dictionary<int, Action<List<object>>>();
        ServerCommand _command = new ServerCommand();
        int _lastFlooredHundread;
        bool _lastRequestServed;
        /// <summary>
        /// Sends one GetRankings request per block. The server's "rank" is one-based, so block 200
        /// asks for rank 201, while nearby requests send 0. A block must not be requested again
        /// while its earlier callback is still stored, since Dictionary.Add throws on a duplicate
        /// key.
        /// </summary>
        protected override void GetItems(object identifier, Action<List<object>> callback)
        {
            int flooredHundred = FlooredHundred((int)identifier);
            _lastFlooredHundread = flooredHundred;
            _lastRequestServed = false;

            _command.onServerResponseEvent += OnServerResponse;
            _command.Send("command", "GetRankings", "ranking", _currentRanking, "rank", nearby ? 0 : flooredHundred + 1, "nearby", nearby);

            callbacks.Add(flooredHundred, callback);
        }

        /// <summary>
        /// _lastRequestServed is set by OnRankingsEvent when a reply carries ranks. If it is still
        /// false here, the request returned nothing, so its block is ended and both rank bounds
        /// collapse onto it, which stops further paging past it.
        /// </summary>
        private void OnServerResponse()
        {
            _command.onServerResponseEvent -= OnServerResponse;
            if (!_lastRequestServed)
            {
                EndBlock(_lastFlooredHundread);
                _topRank = _lastFlooredHundread;
                _bottomRank = _lastFlooredHundread;
            }
        }

        /// <summary>
        /// Fills a placeholder row from one server entry; the rank is stored as the server sent it,
        /// and the row takes this view's current ranking type.
        /// </summary>
        protected override object ParseData(Item item, object data)
        {
            var dict = data as Dictionary<string, object>;
            var rankItem = item as RankingControl.RankingInfo;
            if (dict != null && rankItem != null)
            {
                rankItem.name = (string)dict["name"];
                rankItem.rank = (long)dict["rank"];
                rankItem.score = (long)dict["score"];
                rankItem.type = rankingType;
                return rankItem;
            }
            return null;
        }

        private string _currentRanking;
        public string currentRanking
        {
            get
            {
                return _currentRanking;
            }
            set
            {
                _currentRanking = value;
                ResetData();
            }
        }

        /// <summary>
        /// Clears pending callbacks as well as the base data, so replies to requests made before
        /// the reset find no callback to fire.
        /// </summary>
        protected override void ResetData()
        {
            base.ResetData();
            callbacks.Clear();
            _topRank = 0;
        }

        /// <summary>
        /// Handles every GetRankingsEvent while this view exists. The block key comes from the
        /// first returned rank; for example a first rank of 1234 gives key 1200.
        /// </summary>
        private void OnRankingsEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            var evt = e.evt as GetRankingsEvent;
            if (evt.ranks != null)
            {
                _lastRequestServed = true;

                int flooredHundred = FlooredHundred((long)(evt.ranks[0] as Dictionary<string, object>)["rank"]);

                if (nearby)
                {
                    // A nearby reply is where the list actually starts, so the callback and data
                    // block stored under 0 are moved to the real key, and every row's
                    // blockIdentifier is updated to match it.
                    _topRank = flooredHundred + dataBlockSize;
                    if (callbacks.Count > 0)
                    {
                        var cb = callbacks[0];
                        callbacks.Remove(0);
                        callbacks.Add(flooredHundred, cb);

                        var dataBlock = blocks[0];
                        blocks.Remove(0);
                        blocks.Add(flooredHundred, dataBlock);

                        for (int i = 0; i < listView.ItemCount; i++)
                        {
                            (listView.ItemAt(i) as RankingControl.RankingInfo).blockIdentifier = flooredHundred;
                        }
                    }
                }

                if (callbacks.ContainsKey(flooredHundred))
                {
                    // Delivers the rows only when a request for that block is still pending;
                    // otherwise the event is ignored.
                    Utils.Fire(callbacks[flooredHundred], evt.ranks);
                }

                // After the first nearby block arrives, the list scrolls to the user's own entry.
                // Cities must match exactly, and player rows only need to start with the user's
                // lowercased player name, which allows for text added after the name. A null or
                // empty name searches for the empty string.
                if (nearby)
                {
                    string findValue = string.Empty;
                    if (!isCity)
                        findValue = Game.instance.user.PlayerName;
                    else
                        findValue = Game.instance.user.City.name;

                    if (!string.IsNullOrEmpty(findValue))
                    {
                        findValue = findValue.ToLower();
                    }
                    else
                    {
                        findValue = string.Empty;
                    }

                    for (int i = 0; i < listView.ItemCount; ++i)
                    {
                        var rankInfo = (listView.ItemAt(i) as RankingControl.RankingInfo);

                        string rankName = string.Empty;
                        if (!string.IsNullOrEmpty(rankInfo.name))
                        {
                            rankName = rankInfo.name.ToLower();
                        }

                        if ((isCity && rankName == findValue) || (!isCity && rankName.StartsWith(findValue, StringComparison.Ordinal)))
                        {
                            listView.FocusOnItemObject(rankInfo);
                            listView.UpdateList();
                            break;
                        }
                    }
                    // Cleared even when no row matched, so later blocks are requested by absolute
                    // rank.
                    nearby = false;
                }
            }
        }

        /// <summary>
        /// Rounds down to a multiple of 100; for example 257 gives 200 and 99 gives 0.
        /// </summary>
        private int FlooredHundred(double num)
        {
            return Convert.ToInt32(Math.Floor(num / 100.0f) * 100);
        }
    }
}
