/*
 * Shows a shopkeeper profile, either the player's own (User mode) or another city member's
 * (CityMember mode), and switches its panels, tabs and buttons to match. Assigning cMember chooses
 * the mode. Start wires the buttons and raises the HUD counters that OnDestroy lowers again. It
 * then picks the first tab, builds a level-sorted list of the player's city members for next/prev
 * browsing, and calls UpdateUI, which fills every label from either the member or the player. When
 * another player is shown, a GetUserInfo request is sent, and the navigation buttons stay disabled
 * until OnServerCommand receives the reply. In User mode, Update refreshes the roulette countdown
 * every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Bellanor {
public class DetailShopkeeperControl : Control {
    private CityMember _cMember;
    public enum Mode {
        User,
        CityMember,
        /// <summary>
        /// _Self has the same value as User, so the two compare equal and every mode check treats
        /// them as one case.
        /// </summary>
        _Self = User, // the player's own profile
    }
    public Mode mode {get; set;}
    /// <summary>
    /// The setter overwrites mode: a non-null member selects CityMember and null selects User, so a
    /// mode set earlier by hand is lost when cMember is assigned.
    /// </summary>
    public CityMember cMember {
        get {
            return _cMember;
        }
        set {
            if(value != null) {
                mode = Mode.CityMember;
            }else{
                mode = Mode.User;
            }
            _cMember = value;
        }
    }
    public bool isPassBy {get;set;}
    public TMPro.TextMeshProUGUI playerName = null;
    public UnityEngine.UI.Text asianFallbackName = null;
    public TMPro.TextMeshProUGUI playerNameTag = null;
    public UnityEngine.UI.Text asianFallbackNameTag = null;
    public UnityEngine.UI.Slider levelSlider = null;
    public TMPro.TextMeshProUGUI progressText = null;
    public TMPro.TextMeshProUGUI maxLevelText = null;
    public TMPro.TextMeshProUGUI userLevel = null;
    public TMPro.TextMeshProUGUI playerStatText = null;
    public UnityEngine.UI.Image mayorIcon = null;
    public ImageLoader levelIcon = null;
    public UnityEngine.RectTransform worldMemberTopPanel = null;
    public TMPro.TextMeshProUGUI worldMemberCityName = null;
    public UnityEngine.UI.Button exitButton = null;
    public ButtonController rouletteButton = null;
    public ButtonController promotionsButton = null;
    public PromotionsControl promotionsPrefab;
    public ButtonsToggleController toggles;
    public ButtonToggleController infoTabButton;
    public ButtonToggleController achievementsTabButton;
    public ButtonToggleController mayorTabButton;
    public UnityEngine.RectTransform userPanel = null;
    public UnityEngine.RectTransform cityMemberPanel = null;
    public DetailShopkeeperCustomizationsControl skCustomizationsControl = null;
    public DetailShopkeeperCityMemberControl skCityMemberControl = null;
    public ButtonController nextCityMember = null;
    public ButtonController prevCityMember = null;
    public View view {get;set;}

    public UnityEngine.RectTransform infoTab = null;
    public UnityEngine.RectTransform achievementTab = null;
    public UnityEngine.RectTransform achievementBottomTab = null;
    public UnityEngine.RectTransform mayorTab = null;
    /// <summary>
    /// Position of cMember in _neighbours. It stays -1 in User mode, in pass-by views and when the
    /// member is not in the player's city list, and -1 hides the navigation buttons.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Filled only by Start, so OnNext and OnPrev rely on the buttons staying hidden when it was
    /// never built.
    /// </summary>
    private CityMember[] _neighbours;
    /// <summary>
    /// One command object is reused for every GetUserInfo request this window sends.
    /// </summary>
    ServerCommand _command = new ServerCommand();

    protected override void Start() {
        base.Start();
        exitButton.onClick.AddListener(OnExit);
        nextCityMember.onClick.AddListener(OnNext);
        prevCityMember.onClick.AddListener(OnPrev);
       
        infoTabButton.onToggled += OnTabToggled;
        achievementsTabButton.onToggled += OnTabToggled;
        mayorTabButton.onToggled += OnTabToggled;
        infoTabButton.text = Game.instance.text.GetText("shopkeeper_info", true);
        achievementsTabButton.text = Game.instance.text.GetText("shopkeeper_achievements", true);
        mayorTabButton.text = Game.instance.text.GetText("shopkeeper_mayor", true);
        playerStatText.text = Game.instance.text.GetText("shopkeeper_player_stat", true);
        rouletteButton.onClick.AddListener(OnRoulette);
        promotionsButton.onClick.AddListener(OnPromotions);

        // These increments are matched one for one by the decrements in OnDestroy.
        Game.instance.playerHud.shortMenu++;
        Game.instance.playerHud.showGemsMode++;
        Game.instance.playerHud.showGoldMode++;

        // Runs before UpdateUI so the first refresh already sees which tab is toggled.
        ToggleTab();

        if(mode == Mode.CityMember && !isPassBy) {
            _neighbours = Game.instance.user.City.members.ToArray();
            // Sorting by level sets the order next/prev walk in. IndexOf then finds cMember's
            // place in that order, or -1 if it is absent.
            Utils.Quicksort(_neighbours, SortingUtils.SortByCityMemberLevel);

            _currentIndex = System.Array.IndexOf(_neighbours, cMember);
        }

        //close the navigation buttons if the user is from the world outside his/her city
        nextCityMember.gameObject.SetActive(_currentIndex != -1);
        prevCityMember.gameObject.SetActive(_currentIndex != -1);

        Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        UpdateUI();
    }

    /// <summary>
    /// Opens the achievements tab when at least one achievement is both visible and unclaimed, and
    /// the info tab otherwise. For example, if every unclaimed achievement is hidden, the info tab
    /// is chosen.
    /// </summary>
    void ToggleTab() {
        var achievements = Game.instance.user.Achievements;
        foreach(var achievement in achievements) {
            if(!achievement.data.hidden && !achievement.claimed) {
                achievementsTabButton.isToggled = true;
                return;
            }
        }

        infoTabButton.isToggled = true;
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        nextCityMember.onClick.RemoveListener(OnNext);
        prevCityMember.onClick.RemoveListener(OnPrev);
        exitButton.onClick.RemoveListener(OnExit);
        rouletteButton.onClick.RemoveListener(OnRoulette);
        promotionsButton.onClick.RemoveListener(OnPromotions);
        infoTabButton.onToggled -= OnTabToggled;
        achievementsTabButton.onToggled -= OnTabToggled;

        Game.instance.playerHud.shortMenu--;
        Game.instance.playerHud.showGemsMode--;
        Game.instance.playerHud.showGoldMode--;

        // Destroying the control also closes the owning view, the same as pressing exit.
        if(view != null) {
            view.ViewClose();
        }
    }

    /// <summary>
    /// Runs again on every tab toggle and navigation step, so each pass first resets the slider and
    /// max-level text before the mode branch sets the rest.
    /// </summary>
    void UpdateUI() {
        long level = 0, xp = 0;
        var name = string.Empty;
        var playername = string.Empty;
        var mayorId = Game.instance.user.City.mayorId;//set mayor icon

        maxLevelText.gameObject.SetActive(false);
        levelSlider.gameObject.SetActive(true);

        // Roulette and promotions belong only to the player's own profile.
        rouletteButton.gameObject.SetActive(mode == Mode.User && Game.instance.user.CanRoulette());
        promotionsButton.gameObject.SetActive(mode == Mode.User && Game.instance.user.CanSeeNews);

        if(mode == Mode.CityMember) {
            userPanel.gameObject.SetActive(false);
            cityMemberPanel.gameObject.SetActive(true);
            mayorIcon.gameObject.SetActive(mayorId == cMember.id);

            name = cMember.name;
            playername = cMember.playername;
            level = cMember.currentLevel;
            xp = cMember.currentXp;

            // Only someone other than the player gets the city header, which shows a WorldMember's
            // own city or otherwise the player's city. The same branch locks navigation and
            // requests fresh user info. Each visit adds a handler, and OnServerCommand removes one
            // per reply.
            if(Game.instance.user.Id != cMember.id) {
                worldMemberTopPanel.gameObject.SetActive(true);
                worldMemberCityName.text = cMember is WorldMember ? (cMember as WorldMember).cityName : Game.instance.user.City.name;
                nextCityMember.interactable = false;
                prevCityMember.interactable = false;

                _command.onServerResponseEvent += OnServerCommand;
                _command.Send(new object[] {"command", "GetUserInfo", "playername", cMember.playername});
            }else{
                worldMemberTopPanel.gameObject.SetActive(false);
            }

            // isPassBy is handed to the member panel before its data is set.
            skCityMemberControl.isPassBy = isPassBy;
            skCityMemberControl.data = cMember;
            skCustomizationsControl.UpdateUI();
        }else{
            worldMemberTopPanel.gameObject.SetActive(false);
            userPanel.gameObject.SetActive(true);
            cityMemberPanel.gameObject.SetActive(false);

            // The achievements toggle drives two panels, the main tab and a bottom strip.
            infoTab.gameObject.SetActive(infoTabButton.isToggled);
            achievementTab.gameObject.SetActive(achievementsTabButton.isToggled);
            achievementBottomTab.gameObject.SetActive(achievementsTabButton.isToggled);
            mayorTab.gameObject.SetActive(mayorTabButton.isToggled);
            // The mayor tab can be used only by the city's mayor, and only when the city has a
            // name.
            mayorTabButton.interactable = mayorId == Game.instance.user.Id && !string.IsNullOrEmpty(Game.instance.user.City.name);
            mayorIcon.gameObject.SetActive(mayorId == Game.instance.user.Id);

            name = Game.instance.user.Name;
            playername = Game.instance.user.PlayerName;
            level = Game.instance.user.Level;
            xp = Game.instance.user.Xp;
        }

        // Only the display name decides the font path, and playername follows it. The unused pair
        // of labels is emptied so that only one version of the name is visible.
        if(Game.instance.IsAsianLanguage(name)) {
            playerName.text = string.Empty;
            playerNameTag.text = string.Empty;

            asianFallbackName.font = Game.instance.asianFont;
            asianFallbackNameTag.font = Game.instance.asianFont;

            asianFallbackName.text = name;
            asianFallbackNameTag.text = playername;
        }else{
            asianFallbackName.text = string.Empty;
            asianFallbackNameTag.text = string.Empty;

            playerName.text = name;
            playerNameTag.text = playername;
        }

        //update level
        if(level == Game.instance.data.Constants.maximumFameLevel) {
            levelSlider.gameObject.SetActive(false);
            maxLevelText.gameObject.SetActive(true);

            maxLevelText.text = Game.instance.text.GetText("max_level", true);
        }else{
            // The slider shows xp as a fraction of the xp needed for the next level. For example,
            // 250 xp against a next level needing 1000 gives 0.25. The total is tinted light grey
            // through the colour tag.
            var currentLevel = Game.instance.data.GetFameLevel(level + 1);
            levelSlider.minValue = 0.0f;
            levelSlider.maxValue = 1.0f;
            levelSlider.value = System.Convert.ToSingle((double)xp / (double)currentLevel.xp);
            progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(xp, ','), Utils.FormatNumber(currentLevel.xp, ','));
        }

        // The badge uses the PvP season rank. A rank above pvpNoIconRanking and up to
        // pvpEpicRanking gets the epic material, and any other rank gets the normal one.
        long rank = mode == Mode.CityMember ? cMember.achievementStats.pvpSeasonRank.value : Game.instance.user.AchievementStats.pvpSeasonRank.value;

        levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(rank).Replace("icon_level", "level_player_empty"));
        userLevel.text = string.Format("{0}{1}",
                rank > Game.instance.data.Constants.pvpNoIconRanking && rank <= Game.instance.data.Constants.pvpEpicRanking ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL,
                Utils.FormatNumber(level, ','));
    }

    /// <summary>
    /// Closes this window first, then enters the roulette state unless the game is already in it.
    /// </summary>
    void OnRoulette() {
        OnExit();
        if(!Game.instance.gameMachine.InIn<StateRoulette>())
            Game.instance.gameMachine.TransitionTo<StateRoulette>();
    }

    void OnPromotions() {
        // Without a chat instance the promotions window receives an empty queue.
        var broadcasts = Game.instance.chat != null ? Game.instance.chat.GetBroadcasts(Chat.Target.Notification) : new Queue<Chat.Broadcast>();
        var data = Clone<PromotionsControl>(WindowManager.instance.PopupsControls.promotionsPrefab);
        data.loginNotificationControl.data = broadcasts;
        WindowManager.instance.SetFullScreenWindow(data);
    }

    void OnTabToggled() {
        UpdateUI();
    }

    public void OnExit() {
        if(view != null) {
            view.ViewClose();
        }
    }

    /// <summary>
    /// Wraps around the sorted list. For example, with 5 neighbours, pressing next at index 4 goes
    /// to index 0, and pressing prev at 0 goes to 4.
    /// </summary>
    void OnNext() {
        _currentIndex++;
        if(_currentIndex >= _neighbours.Length) {
            _currentIndex = 0;
        }

        this.cMember = _neighbours[_currentIndex];
        UpdateUI();
    }

    void OnPrev() {
        _currentIndex--;
        if(_currentIndex < 0) {
            _currentIndex = _neighbours.Length -1;
        }

        this.cMember = _neighbours[_currentIndex];
        UpdateUI();
    }

    void OnServerCommand() {
        // Unsubscribes at once so the handler acts on a single reply. Navigation is re-enabled
        // only if the window is still showing a member.
        _command.onServerResponseEvent -= OnServerCommand;

        if(mode == Mode.CityMember) {
            if(nextCityMember != null && prevCityMember != null) {
                nextCityMember.interactable = true;
                prevCityMember.interactable = true;
            }
        }
    }

    /// <summary>
    /// Runs every frame in User mode. A positive time left until LocalNextAt shows as a countdown,
    /// and zero or less shows the "free" text.
    /// </summary>
    void Update() {
        if(mode == Mode.User) {
            var next = Game.instance.user.Roulette.LocalNextAt;
            var now = System.DateTime.Now;
            var rtime = (System.DateTime)next - now;

            if(rtime.TotalMilliseconds > 0) {
                rouletteButton.text = Utils.FormatTimeSpan(rtime, true);
            }else{
                rouletteButton.text = Game.instance.text.GetText("free", true);
            }

        }
    }
}
}
