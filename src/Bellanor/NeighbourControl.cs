/*
 * Builds the neighbour screen from prefabs at Start: a short cards list, a banner inside it, and
 * the neighbour cards inside its cards panel. Both exit buttons close the ViewNeighbours view. A
 * selected card either opens that member's detail view or starts an invitation for an empty slot.
 * Start and OnDestroy raise and lower the HUD short-menu and disconnect-mode counters, so the two
 * have to stay paired.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bellanor
{
	// ---------------------------------------------------------------------
	// ---------------------------------------------------------------------
	public class NeighbourControl : Control
	{
		public CardsListShortControl			cardsListPrefab;
		CardsListShortControl					cardsList;
	
		public NeighbourBannerControl			neighbourBannerPrefab;
		NeighbourBannerControl					neighbourBannerControl;
	
	
		public NeighbourCardsControl			neighbourCardsPrefab;
		NeighbourCardsControl					neighbourCards;
	
	
		public CityFacebookInviteControl		facebookInvitePrefab;
		CityFacebookInviteControl				facebookInviteControl;
	

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		protected override void Start()
		{
			base.Start();

			cardsList = Clone<CardsListShortControl>(cardsListPrefab, false);
			cardsList.SetParent(this);

			cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
			cardsList.exitButton.onClick.AddListener(OnCloseClick);

			// The banner is parented to the cards list itself, while the cards go into its cards
			// panel.
			neighbourBannerControl = Clone<NeighbourBannerControl>(neighbourBannerPrefab, false);
			neighbourBannerControl.SetParent(cardsList);

			neighbourCards = Clone<NeighbourCardsControl>(neighbourCardsPrefab, false);
			neighbourCards.SetParent(cardsList.cardsPanel);
			neighbourCards.onNeighbourCardSelected += OnNeighbourCardSelected;

			Game.instance.playerHud.shortMenu++;
			Game.instance.disconnectMode++;
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		protected override void OnDestroy()
		{
			base.OnDestroy();

			View view = Game.instance.views.GetView<ViewNeighbours>();
		
			// The view is closed only if it is still found, so destroying this control after the
			// view is gone does not throw here.
			if(view != null)				
				view.ViewClose();
			
			cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
			cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
		
			neighbourCards.onNeighbourCardSelected -= OnNeighbourCardSelected;

			Game.instance.playerHud.shortMenu--;
			Game.instance.disconnectMode--;
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		void OnCloseClick()
		{
			Game.instance.views.GetView<ViewNeighbours>().ViewClose();
		}

		// ---------------------------------------------------------------------
		// ---------------------------------------------------------------------
		void OnNeighbourCardSelected(object data)
		{
			// Null arrives when the list selection is cleared, and it is ignored.
			if (data != null)
			{
				NeighbourCardControl.CardInfo cardInfo = (NeighbourCardControl.CardInfo)data;

				if (cardInfo.cityMember == null)
				{
					// Empty slots lead to an invitation only when CanJoinCity allows it; otherwise
					// a warning message is pushed instead.
					if (Game.instance.user.CanJoinCity() == true)
					{
						Auth auth = AuthManager.instance.GetAuth("facebook");

						// Facebook invites are offered only when a facebook auth exists and the
						// game is not running inside any of the four hosting sites checked here.
						bool insideSocialNetwork = Bootstrap.insideKongregate || Bootstrap.insideMiniclip || Bootstrap.insideU77 || Bootstrap.insideArmorGames;
                        bool enableFacebookInvite = auth != null && !insideSocialNetwork;
                        if (enableFacebookInvite == true)
						{		
							// While ForceShowFacebookInvitationRewards is set, the tutorial popup
							// is shown instead of the invite control.
							if (Game.instance.user.ForceShowFacebookInvitationRewards == true)
							{
								FacebookTutorialPopupControl facebookTutorialPopupControl = Clone<FacebookTutorialPopupControl>(WindowManager.instance.PopupsControls.facebookTutorialPopupControl, false);
								WindowManager.instance.SetPopupWindow(facebookTutorialPopupControl);
							}
							else
							{
								facebookInviteControl = Clone<CityFacebookInviteControl>(facebookInvitePrefab, false);
								facebookInviteControl.SetAuth(auth);
								WindowManager.instance.SetPopupWindow(facebookInviteControl);
							}
						}
						else
						{
							// Without Facebook invites, the player invites someone by typing that
							// player's name.
							AlertPopupControl popup = PopupUtils.TextInputPopupShow(
								Game.instance.text.GetText("invite_a_friend", isUpper: true),
                                Game.instance.text.GetText("invite_ask_friend_name", isUpper: true),
                                Game.instance.text.GetText("invite_need_id", isUpper: true),
								string.Empty,
                                Game.instance.text.GetText("invite", isUpper: true));

							popup.positiveButton.onClick.AddListener(() => 
							{ 
								// The typed name is lowercased before it is sent, so "Alice" goes
								// out as "alice".
								Game.instance.ServerSend("command", "InviteCityMember", "memberName", popup.inputField.text.ToLower());
							});
						}
					}
					else
					{
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("cannot_invite_warning"), InfoPanel.MessageType.Error);
					}
				}
				else
				{
					ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
				
					// A member card opens the detail view with that member as its shopkeeper.
					view.shopkeeper = ((NeighbourCardControl.CardInfo)data).cityMember;
						
					view.ViewShow();
				}
			}
		}
	}
}
