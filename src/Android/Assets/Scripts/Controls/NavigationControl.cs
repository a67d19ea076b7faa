/*
 * Shows, hides and enables the navigation bar's buttons from the current game-machine state and
 * the user's permissions, and turns each button click into opening a view or a state transition.
 * Start subscribes to user, view-manager, PvP, chat and server events, and many of them feed into
 * UpdateVisibility; OnDestroy detaches those subscriptions. Chat badges are tracked by three flags
 * that OnBroadcast sets and OnChat consumes when it opens the chat view, with ResetNotifIcon and
 * OnChatDestroyed unhooking listeners from the chat control. A non-null viewChat marks the chat
 * view as open, which suppresses new badges and stops a second chat view from being opened.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Linq;
using System;
using Opencoding.Console;

namespace Bellanor
{
	/// <summary>
	/// Navigation bar whose buttons sit under buttonsLayout, or under pvpLayout while the game
	/// machine is in PvP.
	/// </summary>
	public class NavigationControl : Control
	{
		public RectTransform eventsLayout;
		public RectTransform buttonsLayout;
		public RectTransform pvpLayout;
		public GridLayoutGroup gridLayout;
		
		public ButtonController workers;
		public Image workersNotification;
		public ButtonController heroes;
		public Image heroesNotification;
		public ButtonController modules;
		public Image modulesNotification;
		public ButtonController tradeHouse;
		public Image tradeNotification;
		public ButtonController cityFinder;
		public ButtonController cityMembers;
		public ButtonController chests;
		public Image invitesNotification;
		public ButtonController chat;
		public Image chatNotificationImage;
		public ButtonController pvp;
		public Image pvpNotification;
		public ButtonController cityUpgrade;

		public ButtonController chatPvp;
		public ButtonController heroesPvp;

		/// <summary>
		/// Set by OnChat when it opens the chat view and set back to null by OnChatDestroyed;
		/// OnBroadcast, OnMayorMessageChange and OnChat check it for null.
		/// </summary>
		private ViewChat viewChat;

		/// <summary>
		/// Pending-badge flags; OnChat and ResetNotifIcon check them in the order city, world,
		/// announcement and act only on the first one set.
		/// </summary>
		private bool _cityChatNotifVisible;
		private bool _worldChatNotifVisible;
		private bool _cityAnnouncementNotifVisible;

		/// <summary>
		/// Coarse grouping of the game state that UpdateVisibility uses to pick visible buttons;
		/// None covers every state not listed.
		/// </summary>
		private enum Type
		{
			None,
			Shop,
			City,
			Tavern,
			PvP
		}

		protected override void Start ()
		{
			base.Start();

			// Tutorial flag and level changes share one handler because both only trigger
			// UpdateVisibility.
			Game.instance.user.Tutorials.Flag1.onChange += OnTutorialChanges;
			Game.instance.user.Level.onChange += OnTutorialChanges;
			Game.instance.views.onLayoutCreated += OnLayoutChange;
			Game.instance.user.City.onMayorChange += OnMayorChange;
            Game.instance.user.City.mayorMessage.onChange += OnMayorMessageChange;
			Game.instance.user.invitations.onChange += OnInvitationsChange;
			Game.instance.user.Trades.onChildChange += OnTradesChanges;
			Game.instance.user.CityTrades.onChildChange += OnTradesChanges;

			Game.instance.recentUnlockManager.onChange += UpdateVisibility;
			PvPManager.onDisplayStart += OnPvpHideMenu;
			PvPManager.onDisplayEnd += OnPvpShowMenu;

			// Chat may be absent, so the broadcast hook is optional; the chat button's
			// interactable state also checks for null.
			if(Game.instance.chat != null)
			{
				Game.instance.chat.onBroadcast += OnBroadcast;
			}

			workers.onClick.AddListener(OnWorkers);
			heroes.onClick.AddListener(OnHeroes);
			modules.onClick.AddListener(OnModules);
			tradeHouse.onClick.AddListener(OnTradeHouse);
			cityFinder.onClick.AddListener(OnCityFinder);
			cityMembers.onClick.AddListener(OnCityMembers);
			chests.onClick.AddListener(OnChests);
			chat.onClick.AddListener(OnChat);
			pvp.onClick.AddListener(OnPvP);
			cityUpgrade.onClick.AddListener(OnCityUpgrade);

			Game.instance.serverEventDispatcher.AddListener<InventoryChangeEvent>(OnInventoryChange);

			// The chat badge starts lit while the city's mayor message is unseen.
			chatNotificationImage.gameObject.SetActive(!Game.instance.user.City.HasSeenMayorMessage());

			// Init runs before the first UpdateVisibility, which reads the manager's hasNotSeen
			// flags for the badges.
			Game.instance.recentUnlockManager.Init();
			UpdateVisibility();
		}

		/// <summary>
		/// Mirrors Start's subscriptions, then closes any ViewChat the view manager still holds.
		/// </summary>
		protected override void OnDestroy ()
		{
			base.OnDestroy();

			Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChanges;
			Game.instance.user.Level.onChange -= OnTutorialChanges;
			Game.instance.views.onLayoutCreated -= OnLayoutChange;
			Game.instance.user.City.onMayorChange -= OnMayorChange;
            Game.instance.user.City.mayorMessage.onChange -= OnMayorMessageChange;
			Game.instance.user.invitations.onChange -= OnInvitationsChange;
			Game.instance.user.Trades.onChildChange -= OnTradesChanges;
			Game.instance.user.CityTrades.onChildChange -= OnTradesChanges;

			Game.instance.recentUnlockManager.onChange -= UpdateVisibility;
			PvPManager.onDisplayStart -= OnPvpHideMenu;
			PvPManager.onDisplayEnd -= OnPvpShowMenu;

			if(Game.instance.chat != null)
			{
				Game.instance.chat.onBroadcast -= OnBroadcast;
			}

			workers.onClick.RemoveListener(OnWorkers);
			heroes.onClick.RemoveListener(OnHeroes);
			modules.onClick.RemoveListener(OnModules);
			tradeHouse.onClick.RemoveListener(OnTradeHouse);
			cityFinder.onClick.RemoveListener(OnCityFinder);
			cityMembers.onClick.RemoveListener(OnCityMembers);
			chat.onClick.RemoveListener(OnChat);
			pvp.onClick.RemoveListener(OnPvP);
			cityUpgrade.onClick.RemoveListener(OnCityUpgrade);

			Game.instance.serverEventDispatcher.RemoveListener<InventoryChangeEvent>(OnInventoryChange);

			ViewChat view = Game.instance.views.GetView<ViewChat>();
			if(view != null)
			{
				view.ViewClose();
			}
		}

        /// <summary>
        /// A new mayor message lights the chat badge only when no chat view is open from this bar.
        /// </summary>
        private void OnMayorMessageChange(object sender, EventArgs arg)
        {
            if(viewChat == null)
            {
                chatNotificationImage.gameObject.SetActive(true);
            }
        }

		/// <summary>
		/// Acts only while the game machine is in PvP, so display events elsewhere leave the layout
		/// as UpdateVisibility set it.
		/// </summary>
		private void OnPvpHideMenu()
		{
			if(Game.instance.gameMachine.InIn<StatePvP>())
			{
				pvpLayout.gameObject.SetActive(false);
			}
		}
		
		private void OnPvpShowMenu()
		{
			if(Game.instance.gameMachine.InIn<StatePvP>())
			{
				pvpLayout.gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// Only inventory items whose uid starts with "chest" or "bag" recompute the chests button;
		/// other uids and empty uids are ignored.
		/// </summary>
		private void OnInventoryChange(object sender, NetworkEventDispatcher.EventArgs e)
		{
			var evt = e.evt as InventoryChangeEvent;
			var uid = evt.uid;
			if(!string.IsNullOrEmpty(uid))
			{
				if(uid.StartsWith("chest") || uid.StartsWith("bag"))
				{
					chests.interactable = Game.instance.user.CanOpenChest() && Game.instance.user.HasChest();
				}			
			}
		}

		private void OnTutorialChanges(object sender, CallbackArg e)
		{
			UpdateVisibility();
		}

		private void OnLayoutChange(object sender, ViewManager.LayoutEvent e)
		{
			UpdateVisibility();
		}

		private void OnPlayerLevelChange(object sender, ViewManager.LayoutEvent e)
		{
			UpdateVisibility();
		}

		private void OnMayorChange()
		{
			UpdateVisibility();
		}

		private void OnInvitationsChange(object sender, CallbackArg e)
		{
			UpdateVisibility();
		}

		private void OnTradesChanges (object sender, CallbackArg e)
		{
			UpdateVisibility();
		}

		/// <summary>
		/// Ignores the user's own messages and everything arriving while the chat view is open;
		/// each target type lights the badge only if its settings toggle is on.
		/// </summary>
		private void OnBroadcast(Chat.Broadcast broadcast)
		{			
			if(viewChat == null && broadcast.senderId != Game.instance.user.Id)
			{
				// targetType goes through int to reach the Chat.Target enum.
				switch((Chat.Target)(int)broadcast.targetType)
				{
				case Chat.Target.City:
					if(Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.CityChatNotif])
					{
						chatNotificationImage.gameObject.SetActive(true);
						_cityChatNotifVisible = true;
					}
					break;
				case Chat.Target.World:
					if(Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.WorldChatNotif])
					{
						chatNotificationImage.gameObject.SetActive(true);
						_worldChatNotifVisible = true;
					}
					break;
				case Chat.Target.Notification:
					// Notifications count only when the payload is a CityNotification of type
					// "city_trade_fulfill".
					if(broadcast.data != null && broadcast.data is CityNotification)
					{
						if(Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.NotifChatNotif])
						{
							var cityNotif = broadcast.data as CityNotification;
							if(cityNotif.type == "city_trade_fulfill")
							{
								chatNotificationImage.gameObject.SetActive(true);
								_cityAnnouncementNotifVisible = true;
							}
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Recomputes visibility and interactability of every button from scratch, so calling it
		/// repeatedly is harmless. For example, in StateTavern it shows heroes, tradeHouse, pvp and
		/// chests and hides workers, modules and the city buttons.
		/// </summary>
		public void UpdateVisibility()
		{
			var state = Game.instance.gameMachine.state;

			var type = Type.None;
			// The first matching state wins; any other state leaves Type.None, which hides every
			// button below except chat.
			if(state is StateWorkshop)				
			{
				type = Type.Shop;
			}
			else if(state is StateCity)
			{
				type = Type.City;
			}
			else if(state is StateTavern)
			{
				type = Type.Tavern;
			}       
			else if(state is StatePvP)
			{
				type = Type.PvP;
			}     

			// Workers
			workers.gameObject.SetActive(type == Type.Shop);
			// interactable is set even for hidden buttons, and each badge also requires
			// interactable, so a locked button never shows a badge.
			workers.interactable = Game.instance.user.CanViewWorkers();
			workersNotification.gameObject.SetActive(workers.interactable && Game.instance.recentUnlockManager.hasNotSeenWorkers);
			heroes.gameObject.SetActive(type == Type.Shop || type == Type.Tavern || type == Type.PvP);
			heroes.interactable = Game.instance.user.CanViewHeroes();
			heroesNotification.gameObject.SetActive(heroes.interactable && Game.instance.recentUnlockManager.hasNotSeenCustomers);
			modules.gameObject.SetActive(type == Type.Shop);
			modules.interactable = Game.instance.user.CanViewUpgradeShop();
			modulesNotification.gameObject.SetActive(modules.interactable && Game.instance.recentUnlockManager.hasNotSeenModules);
			tradeHouse.gameObject.SetActive(type != Type.None && type != Type.PvP);
			tradeHouse.interactable = Game.instance.user.CanGoInTradeHouse();										
			// The trade badge lights when either personal or city trades have at least one entry
			// with Incoming above zero, and only if the button is active in the hierarchy.
			tradeNotification.gameObject.SetActive(tradeHouse.gameObject.activeInHierarchy && (Game.instance.user.Trades.Count(x => x.Incoming > 0) > 0 || Game.instance.user.CityTrades.Count(x => x.Incoming > 0) > 0));
			cityFinder.gameObject.SetActive(type == Type.City);
			cityFinder.interactable = Game.instance.user.CanJoinCity();
			pvp.gameObject.SetActive(type == Type.Tavern);
			pvp.interactable = Game.instance.user.CanGoInPvP();
			// The PvP badge needs at least one remaining PvP life.
			pvpNotification.gameObject.SetActive(pvp.interactable && Game.instance.user.PvPLives > 0);
			cityUpgrade.gameObject.SetActive(type == Type.City);
			cityMembers.gameObject.SetActive(type == Type.City);
			chests.gameObject.SetActive(type == Type.Tavern);	
			chests.interactable = Game.instance.user.CanOpenChest() && Game.instance.user.HasChest();
			invitesNotification.gameObject.SetActive(type == Type.City && Game.instance.user.invitations.Count > 0);
			// Chat needs permission plus a connected chat instance; it is not tied to any Type.
			chat.interactable = Game.instance.user.CanChat() && Game.instance.chat != null && Game.instance.chat.isConnected;

			// In PvP only pvpLayout is shown and the heroes and chat buttons are reparented into
			// it; otherwise they move back, with heroes at sibling index 0 (first) and chat at
			// index 100, toward the end.
			if(state is StatePvP)
			{
				eventsLayout.gameObject.SetActive(false);
				buttonsLayout.gameObject.SetActive(false);
				pvpLayout.gameObject.SetActive(true);
				heroes.transform.SetParent(pvpLayout);
				chat.transform.SetParent(pvpLayout);
			}
			else
			{				
				eventsLayout.gameObject.SetActive(true);
				buttonsLayout.gameObject.SetActive(true);
				pvpLayout.gameObject.SetActive(false);
				heroes.transform.SetParent(buttonsLayout);
				heroes.transform.SetSiblingIndex(0);
				chat.transform.SetParent(buttonsLayout);
				chat.transform.SetSiblingIndex(100);
			}
		}

		/// <summary>
		/// Opening requires CanHireWorker, a different check from the CanViewWorkers used for
		/// interactable.
		/// </summary>
		private void OnWorkers()
		{
			if(Game.instance.user.CanHireWorker())
			{
				Game.instance.views.ViewCreate<ViewWorkers>().ViewShow();				
			}
		}

		private void OnHeroes()
		{
			if(Game.instance.user.CanViewHeroes())
			{
				var viewHeroes = Game.instance.views.ViewCreate<ViewHeroes>();
				// Inside PvP the heroes view opens as a PvP selector; mode is set before ViewShow.
				if(Game.instance.gameMachine.InIn<StatePvP>())
				{
					viewHeroes.mode = HeroControl.Mode.PvPSelector;
				}
				viewHeroes.ViewShow();
			}
		}
		
		private void OnModules()
		{
			if(Game.instance.user.CanBuyModules())
			{
				Game.instance.views.ViewCreate<ViewModules>().ViewShow();				
			}
		}

		private void OnTradeHouse()
		{
			// Clicks are dropped unless the view manager is idle; the next three handlers follow
			// the same rule.
			if(Game.instance.user.CanGoInTradeHouse() && Game.instance.views.IsIdle())
			{				
				Game.instance.views.ViewCreate<ViewTrade>().ViewShow();
			}
		}

		private void OnCityFinder()
		{
			if(Game.instance.views.IsIdle())
			{
				Game.instance.views.ViewCreate<ViewCityFinder>().ViewShow();
			}
		}

		private void OnCityUpgrade()
		{
			if(Game.instance.views.IsIdle()) 
			{
				Game.instance.views.ViewCreate<ViewCityEditor>().ViewShow();
			}
		}

		private void OnCityMembers()
		{
			if(Game.instance.views.IsIdle()) 
			{
				Game.instance.views.ViewCreate<ViewNeighbours>().ViewShow();
			}
		}

		/// <summary>
		/// Transitions with no check of its own; the button's interactable state, refreshed by
		/// OnInventoryChange and UpdateVisibility, is the only gate.
		/// </summary>
		private void OnChests()
		{
			Game.instance.gameMachine.TransitionTo<StateChest>();
		}

		private void OnPvP()
		{
			Game.instance.gameMachine.TransitionTo<StatePvP>();
		}

		/// <summary>
		/// Opens chat only when no chat view is open, chat is allowed and connected, and any local
		/// ban has expired. The stored "ChatTab" cookie (default 0) decides where a pending badge
		/// goes: the city badge is cleared outright when the tab value is 1, and the world badge
		/// when it is 0. Otherwise the badge moves onto the matching tab button inside the chat
		/// view, and ResetNotifIcon is hooked to that button's click.
		/// </summary>
		public void OnChat()
		{
			if(viewChat == null && Game.instance.user.CanChat() && Game.instance.chat != null && Game.instance.chat.isConnected && Game.instance.user.chatBannedLocalAt < System.DateTime.Now)
			{
				viewChat = Game.instance.views.ViewCreate<ViewChat>();
				viewChat.ViewShow();
				
				if(_cityChatNotifVisible)
				{
					var activeChatTab = Game.instance.gameCookie.GetInt("ChatTab", 0);
					if(activeChatTab == 1)
					{
						chatNotificationImage.gameObject.SetActive(false);
						_cityChatNotifVisible = false;
					}
					else
					{						
						viewChat.chatControl.cityNotificationImage.gameObject.SetActive(true);
						viewChat.chatControl.cityButton.onClick.AddListener(ResetNotifIcon);
						viewChat.chatControl.onDestroy += OnChatDestroyed;
					}
				}
				else if(_worldChatNotifVisible)
				{
					var activeChatTab = Game.instance.gameCookie.GetInt("ChatTab", 0);
					if(activeChatTab == 0)
					{
						chatNotificationImage.gameObject.SetActive(false);
						_worldChatNotifVisible = false;
					}
					else
					{						
						viewChat.chatControl.worldNotificationImage.gameObject.SetActive(true);
						viewChat.chatControl.worldButton.onClick.AddListener(ResetNotifIcon);
						viewChat.chatControl.onDestroy += OnChatDestroyed;
					}
				}
				else if(_cityAnnouncementNotifVisible)
				{
					// Announcements always move to the in-view badge, whatever tab is stored.
					viewChat.chatControl.cityAnnouncementImage.gameObject.SetActive(true);
					viewChat.chatControl.cityAnnouncementButton.onClick.AddListener(ResetNotifIcon);
					viewChat.chatControl.onDestroy += OnChatDestroyed;
				}
				else
				{
					// With no flag set, for example a badge lit only by the mayor message, opening
					// chat just hides the badge.
					chatNotificationImage.gameObject.SetActive(false);
				}
			}
			else if(Game.instance.user.chatBannedLocalAt >= System.DateTime.Now)
			{
				Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_chat_banned", true, true), Utils.FormatTimeSpan(Game.instance.user.chatBannedLocalAt - System.DateTime.Now, true)), InfoPanel.MessageType.Error);
			}
			else
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_chat_unavailable", true, true), InfoPanel.MessageType.Error);
			}
		} 

		/// <summary>
		/// Removes ResetNotifIcon from all three tab buttons whichever was hooked, then nulls
		/// viewChat so OnChat and OnBroadcast resume.
		/// </summary>
		private void OnChatDestroyed()
		{
			viewChat.chatControl.worldButton.onClick.RemoveListener(ResetNotifIcon);
			viewChat.chatControl.cityButton.onClick.RemoveListener(ResetNotifIcon);
			viewChat.chatControl.cityAnnouncementButton.onClick.RemoveListener(ResetNotifIcon);
			viewChat.chatControl.onDestroy -= OnChatDestroyed;
			viewChat = null;
		}

		/// <summary>
		/// Hides the bar's badge and clears only the first set flag, in the same priority as
		/// OnChat, and unhooks itself from that tab button.
		/// </summary>
		private void ResetNotifIcon()
		{
			chatNotificationImage.gameObject.SetActive(false);

			if(_cityChatNotifVisible)
			{
				_cityChatNotifVisible = false;			
				viewChat.chatControl.cityButton.onClick.RemoveListener(ResetNotifIcon);
			}
			else if(_worldChatNotifVisible)
			{
				_worldChatNotifVisible = false;
				viewChat.chatControl.worldButton.onClick.RemoveListener(ResetNotifIcon);
			}
			else if(_cityAnnouncementNotifVisible)
			{
				_cityAnnouncementNotifVisible = false;
				viewChat.chatControl.cityAnnouncementButton.onClick.RemoveListener(ResetNotifIcon);
			}
		}

		/// <summary>
		/// Returns the first chest's uid by default; Chests must be non-empty or index 0 throws. If
		/// the user has opened a chest, it scans from the last entry down to index 1 and returns
		/// the first chest held with quantity above zero whose uid does not start with "key".
		/// Example: with three chests and only index 2 held, it returns index 2's uid; with only
		/// index 0 held, the loop never reaches it and index 0 is still returned as the default.
		/// </summary>
		private string FindBestChest()
		{
			var tempUid = Game.instance.data.Chests[0].uid;

			if(Game.instance.user.HasOpenedChest())
			{
				for(int i = Game.instance.data.Chests.Count - 1; i > 0; i--)
				{
					var invItemProxy = Game.instance.user.FindInventoryItemProxyByUid(Game.instance.data.Chests[i].uid);
					if(invItemProxy != null && invItemProxy.Quantity > 0 && !Game.instance.data.Chests[i].uid.StartsWith("key"))
					{
						tempUid = Game.instance.data.Chests[i].uid;
						break;
					}
				}
			}

			return tempUid;
		}
	}
}
