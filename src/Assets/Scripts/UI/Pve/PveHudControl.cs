/*
 * Shows a HUD entry for the city's PvE event, with an icon, a title and an alert for unclaimed
 * rewards. A click only sets flags, and a small state machine, ticked through the game scheduler,
 * turns them into UI: from Idle it first opens a progress view if the city's PvE item count
 * changed since last seen, then opens a full-screen PvE window and returns to Idle. City change
 * events keep visibility, the alert and the cached member entry up to date.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class PveHudControl : Control
	{
	    [UiControl]
	    public RectTransform content;

	    [UiControl]
	    public ButtonController button;

	    [UiControl]
	    public ImageLoader itemToGather;

	    [UiControl]
	    public TextMeshProUGUI title;

	    [UiControl]
	    public PveControl pvePrefab;

	    [UiControl]
	    public Image alert;

	    /// <summary>
	    /// Holds the HUD for its states and starts in Idle as soon as it is built.
	    /// </summary>
	    class PveHudMachine : Machine
	    {
	        public PveHudControl context;

	        public PveHudMachine(string name, PveHudControl hud) : base(name)
	        {
	            context = hud;
	            TransitionTo<Idle>();
	        }
	    }

	    class PveHudState : State
	    {
	        protected PveHudControl context => (Machine as PveHudMachine).context;
	    }

	    class Idle : PveHudState
	    {
	        protected override Result Update()
	        {
	            // Progress is checked before the menu, so a click with new items shows progress
	            // first; OpenMenu follows because _showMenu is still set.
	            if (context._showProgress)
	            {
	                return Result.TransitionTo<Progress>();
	            }

	            if (context._showMenu)
	            {
	                return Result.TransitionTo<OpenMenu>();
	            }

	            return Result.Continue;
	        }
	    }

	    class Progress : PveHudState
	    {
	        ViewPveProgress _view;

	        protected override void TransitionIn(State previous)
	        {
	            // Clearing the flag on entry means one click opens one progress view.
	            context._showProgress = false;
	            _view = Game.instance.views.ViewCreate<ViewPveProgress>();
	            _view.itemsGathered = 0;
	            _view.ViewShow();
	        }

	        protected override Result Update()
	        {
	            if (_view.visible)
	            {
	                return Result.Continue;
	            }

	            // Once the progress view closes, the menu opens.
	            return Result.TransitionTo<OpenMenu>();
	        }
	    }

	    class OpenMenu : PveHudState
	    {
	        protected override void TransitionIn(State previous)
	        {
	            base.TransitionIn(previous);
	            // Clearing the flag here stops Idle from reopening the window on the next tick.
	            context._showMenu = false;
	            var location = Control.Clone(context.pvePrefab);
	            WindowManager.instance.SetFullScreenWindow(location, false);
	        }

	        protected override Result Update()
	        {
	            return Result.TransitionTo<Idle>();
	        }
	    }

	    private bool _active;

	    private PveHudMachine _machine;

	    private bool _showProgress;

	    private bool _showMenu;

	    private CityPveMember _member;

	    /// <summary>
	    /// Found on first use by matching the user's id; SingleOrDefault throws if more than one
	    /// entry matches. While no entry matches, each access searches again, and a pveUid change
	    /// clears the cache.
	    /// </summary>
	    private CityPveMember member
	    {
	        get
	        {
	            if (_member == null)
	            {
	                _member =
	                    Game.instance.user.City.pveMembers.SingleOrDefault(x => x.id == Game.instance.user.Id);
	            }

	            return _member;
	        }
	    }

	    private City city => Game.instance.user.City;

	    protected override void Start()
	    {
	        base.Start();

            Game.instance.user.City.callbackContext.onChanges += OnCityChange;
	        Game.instance.user.City.pveItem.onChange += OnCityPveItemChange;
            Game.instance.user.City.pveUid.onChange += OnCityPveUidChange;
	        button.onClick.AddListener(OnClick);
	        title.text = Game.instance.text.GetText("city_raid", true);
            alert.gameObject.SetActive(member != null && member.hasUnclaimedRewards);
	        UpdateUI();
	        // The machine is built before UpdateFsm is registered, and UpdateFsm ticks it only
	        // once started.
	        _machine = new PveHudMachine("PveHudMachine", this);
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
	    }

        protected override void OnDestroy()
	    {
	        base.OnDestroy();

            Game.instance.user.City.callbackContext.onChanges -= OnCityChange;
	        Game.instance.user.City.pveItem.onChange -= OnCityPveItemChange;
            Game.instance.user.City.pveUid.onChange -= OnCityPveUidChange;
	        button.onClick.RemoveListener(OnClick);
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
	    }

	    private void UpdateFsm()
	    {
	        if (_machine.started)
	        {
	            _machine.Update();	            
	        }
	    }

	    private void OnCityPveItemChange(object sender, CallbackArg e)
	    {
	        alert.gameObject.SetActive(member != null && member.hasUnclaimedRewards);    
	    }

	    private void OnCityPveUidChange(object sender, CallbackArg e)
	    {
            _member = null;
        }

        void OnCityChange(object sender, CallbackArgs e)
	    {
	        UpdateUI();
	    }

	    void OnClick()
	    {
            alert.gameObject.SetActive(false);
	        // With pveItem 5 and lastSeenPveItems 3, a click shows progress and then the menu;
	        // when they are equal, only the menu opens.
	        if ((long)city.pveItem != city.lastSeenPveItems)
	        {
	            _showProgress = true;
	        }

            _showMenu = true;
	    }


	    void UpdateUI()
	    {
	        // Visible when the user can see PvE, the city has a PvE uid, and either the event has
	        // not ended or this member still has rewards to claim.
	        _active = Game.instance.user.CanSeePve
                && !string.IsNullOrEmpty(city.pveUid)
                && (!city.pveEnded || (member != null && member.hasUnclaimedRewards));

	        content.gameObject.SetActive(_active);
	        if (_active)
	        {
                PveData data = Game.instance.data.FindPve(Game.instance.user.City.pveUid);
	            // The icon name is the PvE data's uid with the "icon_head_" prefix and ".$ns"
	            // suffix.
	            itemToGather.LoadAsync("icon_head_" + data.uid + ".$ns");
	        }

	    }
	}
}
