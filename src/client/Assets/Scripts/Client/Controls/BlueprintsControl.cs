/*
 * Builds a blueprint shop screen at runtime. Start clones a card list, puts a blueprint card grid
 * into the list's card panel and a banner into that grid, wires their buttons and events, starts
 * an async load of an HD model and schedules the first dialog bubble. Each click on the context
 * text moves the bubble to the next numbered dialog entry, and Update hides the bubble container
 * whenever the bubble animator reaches its None state. Picking a card opens a yes/no popup;
 * confirming sends a purchase command to the server and closes the view.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class BlueprintsControl : Control
	{
		public CardsListShortControl cardsListPrefab;
		CardsListShortControl cardsList;

		public BlueprintsCardsControl blueprintsCardsPrefab;
		BlueprintsCardsControl blueprintsCards;

		public BlueprintsBannerControl blueprintsBannerPrefab;
		BlueprintsBannerControl blueprintsBannerControl;

		/// <summary>
		/// Async loader for the HD model; its OnAsyncResult handler is attached in Start and
		/// detached in OnDestroy.
		/// </summary>
		LoadingReference _hdReference;
		/// <summary>
		/// Number of the dialog entry on screen; UpdateDialog increments it before reading, so the
		/// first bubble shows entry 1.
		/// </summary>
		long _currentDialog;
		/// <summary>
		/// Hash of the base layer's None state, compared against fullPathHash in Update.
		/// </summary>
		int _noneStateId = Animator.StringToHash ("Base Layer.None");

		void OnHdLoad(LoadResult result)
		{
			if (result == LoadResult.Success) {
				GameObject go = _hdReference.Instanciate<GameObject> ();
				// The model is parented only while hdRoot is still empty, so a second load result
				// cannot add a duplicate model.
				if (go != null && cardsList.hdRoot.childCount == 0) {
					go.transform.SetParent (cardsList.hdRoot, false);
					IsoSorting isoSorting = go.GetComponentInChildren<IsoSorting> ();
					if (isoSorting != null) {
						isoSorting.ForceSortingOrder = 100;
					}
				}
			}
		}

		protected override void Start ()
		{
			base.Start ();

			_hdReference = new LoadingReference (); 
			_hdReference.OnAsyncResult += OnHdLoad;

			cardsList = Clone<CardsListShortControl> (cardsListPrefab); 
			cardsList.SetParent (this);
			cardsList.backgroundExitButton.onClick.AddListener (OnCloseClick);
			cardsList.exitButton.onClick.AddListener (OnCloseClick);

			blueprintsCards = Clone<BlueprintsCardsControl> (blueprintsCardsPrefab); 
			blueprintsCards.SetParent (cardsList.cardsPanel);
			blueprintsCards.onCardSelected += OnCardSelected;

			blueprintsBannerControl = Clone<BlueprintsBannerControl> (blueprintsBannerPrefab);
			blueprintsBannerControl.SetParent (blueprintsCards);

			// The first bubble appears a quarter second after Start; each later click on the
			// context text moves it on by one entry.
			StartCoroutine (TimerUtils.CallbackIn (0.25f, () => UpdateDialog()));
			cardsList.contextTextButton.onClick.AddListener (UpdateDialog);

			string assetName = "barman_hd"; 
			_hdReference.LoadAsync (assetName, typeof(GameObject));

			// Paired with the decrement in OnDestroy so the HUD counter stays balanced across open
			// and close.
			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			if (_hdReference != null) {
				_hdReference.OnAsyncResult -= OnHdLoad;
			}

			// The view is also closed here, so it closes however this control goes away.
			View viewBlueprints = Game.instance.views.GetView<ViewBlueprints> ();
			if (viewBlueprints != null) {
				viewBlueprints.ViewClose ();
			}

			cardsList.backgroundExitButton.onClick.RemoveListener (OnCloseClick);
			cardsList.exitButton.onClick.RemoveListener (OnCloseClick);
			cardsList.contextTextButton.onClick.RemoveListener (UpdateDialog);
			blueprintsCards.onCardSelected -= OnCardSelected;

			Game.instance.playerHud.shortMenu--;
		}

		void UpdateDialog()
		{
			// Example: with _currentDialog at 2 this call shows barman_fragment3 and peeks at
			// barman_fragment4; the next arrow appears only if that entry exists and the current
			// text does not start with '['.
			_currentDialog++;
			string dialog = GetCurrentDialog ();
			string nextDialog = GetCurrentDialog (1);
			bool haveNextDialog = !string.IsNullOrEmpty (nextDialog) && dialog [0] != '[';

			// If the user don't have a blueprint equipment, show a missing fragment message 
			if (!blueprintsCards.HasBlueprint ()) {
				// The missing-fragment message replaces any numbered entry and never shows a next
				// arrow.
				haveNextDialog = false;
				dialog = Game.instance.data.GetDialog ("barman_fargment_missing1"); 
			}
			
			// An empty entry or one starting with '[' ends the conversation: the else branch plays
			// BubbleOut on both animators and clears the text.
			if (!string.IsNullOrEmpty(dialog) && dialog[0] != '[') {
				cardsList.contextContainer.gameObject.SetActive (true);
				cardsList.animator.SetTrigger ("BubbleIn");
				cardsList.buttonAnimator.SetTrigger ("BubbleIn");
				cardsList.contextText.text = dialog;
				cardsList.nextBubbleArrow.gameObject.SetActive (haveNextDialog);

				// The bubble sound plays only while the view system is idle.
				if (Game.instance.views.IsIdle ()) {
					Game.instance.soundManager.PlaySound (eSoundId.eSFX_Bubble);
				}
			}		
			else {
				// BubbleIn is reset first so a pending trigger cannot reopen the bubble after
				// BubbleOut.
				cardsList.animator.ResetTrigger ("BubbleIn");
				cardsList.animator.SetTrigger ("BubbleOut");
				cardsList.contextText.text = string.Empty;

				cardsList.buttonAnimator.ResetTrigger ("BubbleIn");
				cardsList.buttonAnimator.SetTrigger ("BubbleOut");
			}	
		}
			
		string GetCurrentDialog (int delta = 0)
		{
			// The key is built by appending a number, e.g. _currentDialog 1 with delta 1 gives
			// barman_fragment2.
			return Game.instance.data.GetDialog ("barman_fragment" + (_currentDialog+delta));
		}

		void OnCardSelected(InventoryItemCardControl.CardInfo data)
		{
			// The card's data is cast to ItemData; its name fills the confirmation body and its
			// uid is the purchase target.
			ItemData iData = data.data as ItemData;

			// Confirmation popup
			PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("blueprint_purchase_confirmation_title"),
				string.Format(Game.instance.text.GetText("blueprint_purchase_confirmation_body"), Utils.FormatTitle(iData.name)),
				Game.instance.text.GetText("yes"),
				Game.instance.text.GetText("no"),
				()=>{
				// Purchase the blueprint
				Game.instance.ServerSend("command", "PurchaseBlueprint", "uid", iData.uid);
				// The view closes right after the command is sent, without waiting for the
				// server's answer.
				OnCloseClick();
			});
		}

		void Update()
		{
			// Dialog collider not being deactivated on view stop/close, which can lead to bad situations
			// So we check here the bubble state and deactivate the dialog collider
			AnimatorStateInfo asi = cardsList.animator.GetCurrentAnimatorStateInfo (0);
			if (asi.fullPathHash == _noneStateId) {
				cardsList.contextContainer.gameObject.SetActive (false);
			}
		}

		/// <summary>
		/// Shared by both exit buttons and the purchase confirmation; it closes the ViewBlueprints
		/// view if one is open.
		/// </summary>
		void OnCloseClick()
		{
			View viewBlueprints = Game.instance.views.GetView<ViewBlueprints> ();
			if (viewBlueprints != null) {
				viewBlueprints.ViewClose ();
			}
		}
	}
}
