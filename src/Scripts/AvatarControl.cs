/*
 * Runs the avatar customization screen: it keeps a local draft of the shopkeeper's equipped parts,
 * one per family, previews edits on a front and a back rig, and sends the difference to the
 * server. Card selections and unequip events edit _equiped and _toUnequip, and each edit is
 * followed by UpdateData, which prices the draft and chooses which action buttons show. A state
 * machine ticked by the game scheduler moves between Idle, Customizations and Share. Button
 * handlers only set request flags; the states act on them once the current animation has stopped.
 * Server responses reload the draft from the user's shopkeeper.
 */
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {

	public class AvatarControl : Control {

		public ButtonController exitButton;
		public Button exitPanel;
		public TextMeshProUGUI bannerText;
		public TextMeshProUGUI playername;

		public ButtonToggleController maleButton;
		public ButtonToggleController femaleButton;

		public ButtonController shareButton;
		public ButtonController applyChangesButton;
		public ButtonController applyChangesGemsButton;
		public ButtonControllerCurrencyConfirm applyChangesConfirm;

		public Transform hdRootFront;
		public Transform hdRootBack;

		public AvatarFiltersControl filters;
		public AvatarCardsControl cardsList;
		public Animation anim;
		public AnimationClip animCustomizationsIn;
		public AnimationClip animCustomizationsOut;
		public AnimationClip animShareIn;
		public AnimationClip animShareOut;

		private bool _showIdle;
		private bool _showCustomizations;
		private bool _showShare;
		/// <summary>
		/// Counts exit presses made outside Idle. Idle's TransitionIn resets it, so only presses
		/// made before the screen gets back to Idle add up.
		/// </summary>
		private int _exitCount;
		private bool _hasChanges;
		/// <summary>
		/// Total cost of drafted items that the server's shopkeeper neither has unlocked nor
		/// already equipped; 0 means the plain apply button is used.
		/// </summary>
		private long _gemsCost;

		private ShopkeeperPartsContainer _shopkeeperPartsFront;
		private ShopkeeperPartsContainer _shopkeeperPartsBack;

		/// <summary>
		/// Draft of what will be equipped, keyed by customization family, so a family holds at most
		/// one item and choosing a new one replaces the old one.
		/// </summary>
		private Dictionary<string, ShopkeeperCustomizationData> _equiped = new Dictionary<string, ShopkeeperCustomizationData>();
		/// <summary>
		/// Families whose server-equipped item was removed in the draft; ApplyChanges sends one
		/// removal entry for each of them.
		/// </summary>
		private Dictionary<string, ShopkeeperCustomizationData> _toUnequip = new Dictionary<string, ShopkeeperCustomizationData>();

		/// <summary>
		/// Only ticked through UpdateFsm, which skips it until a state has been entered.
		/// </summary>
		private Machine _machine = new Machine("customization");
		private ServerCommand _command = new ServerCommand();

		#region Properties

		public Dictionary<string, ShopkeeperCustomizationData> equiped { get { return _equiped; } }
		public Dictionary<string, ShopkeeperCustomizationData> toUnequip { get { return _toUnequip; } }

		/// <summary>
		/// These are static, so handlers added here live past this component unless OnDestroy
		/// removes them, as it does for OnUnequip.
		/// </summary>
		public static System.Action<ShopkeeperCustomizationData> onUnselect { get; set; }
		public static System.Action<ShopkeeperCustomizationData> onUnequip { get; set; }

		#endregion

		#region Init/Destroy

		protected override void Start()
		{
			base.Start();

			exitButton.onClick.AddListener(OnExit);
			exitPanel.onClick.AddListener(OnExit);
			onUnequip += OnUnequip;

			filters.RefreshCallback += OnRefreshCallback;
			cardsList.avatarControl = this;
			cardsList.onAvatarCardSelected += OnAvatarCardSelected;

			shareButton.onClick.AddListener(OnShare);
			shareButton.text = Game.instance.text.GetText("share", true, true);

			applyChangesButton.onClick.AddListener(OnApplyChanges);
			applyChangesButton.text = Game.instance.text.GetText("apply_changes", true, true);

			applyChangesGemsButton.onClick.AddListener(OnApplyChangesWithGems);
			applyChangesGemsButton.title = Game.instance.text.GetText("apply_changes", true, true);

			bannerText.text = Game.instance.text.GetText("customize", true, true);

			maleButton.onClick.AddListener(OnMale);
			femaleButton.onClick.AddListener(OnFemale);

			playername.text = Game.instance.user.Name;

			// Any gender value other than "m" shows the female toggle.
			if (Game.instance.user.Shopkeeper.gender == "m")
			{
				maleButton.isToggled = true;
			}
			else
			{
				femaleButton.isToggled = true;
			}

			InitShopkeeper(Game.instance.user.Shopkeeper);

			// The update is registered before the first transition; UpdateFsm checks started, so
			// ticks arriving before Idle is entered do nothing.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
			_machine.TransitionTo(new Idle(this));

			// Paired with the decrement in OnDestroy, so the HUD counter stays balanced when
			// several screens are open.
			Game.instance.playerHud.shortMenu++;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			exitButton.onClick.RemoveListener(OnExit);
			exitPanel.onClick.RemoveListener(OnExit);
			onUnequip -= OnUnequip;

			filters.RefreshCallback -= OnRefreshCallback;
			cardsList.onAvatarCardSelected -= OnAvatarCardSelected;

			shareButton.onClick.RemoveListener(OnShare);
			applyChangesButton.onClick.RemoveListener(OnApplyChanges);
			applyChangesGemsButton.onClick.RemoveListener(OnApplyChangesWithGems);

			maleButton.onClick.RemoveListener(OnMale);
			femaleButton.onClick.RemoveListener(OnFemale);

			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
			Game.instance.playerHud.shortMenu--;

			// Closes the avatar view, if one is open, together with this screen.
			ViewAvatar viewAvatar = Game.instance.views.GetView<ViewAvatar>();
			if (viewAvatar != null)
			{
				viewAvatar.ViewClose();
			}
		}

		#endregion

		#region Private API

		private void UpdateFsm()
		{
			if (_machine.started)
			{
				_machine.Update();
			}
		}

		/// <summary>
		/// From Idle one press closes the window. From another state a press asks to return to
		/// Idle; for example, presses while an animation keeps the state from changing take the
		/// count from 0 to 1, then to 2, and the third press closes.
		/// </summary>
		private void OnExit()
		{
			if (_machine.InIn<Idle>() || _exitCount >= 2)
			{
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
			else
			{
				_exitCount ++;
				_showIdle = true;
			}
		}

		/// <summary>
		/// Fired when the selected filter tab changes: from Idle it opens the customization panel,
		/// and the card list is refreshed in every case.
		/// </summary>
		private void OnRefreshCallback()
		{
			if (_machine.InIn<Idle>())
			{
				_showCustomizations = true;
			}

			cardsList.RefreshItems();
		}

		private void OnShare()
		{
			if (_machine.InIn<Idle>())
			{
				_showShare = true;
			}
		}

		private void OnApplyChanges()
		{
			ApplyChanges(false);
		}

		private void OnApplyChangesWithGems()
		{
			// The confirm control is given the current gem total and runs the paid apply only when
			// the player confirms.
			applyChangesConfirm.Activate(ButtonControllerCurrencyConfirm.Type.Gems, _gemsCost, delegate
			{
				ApplyChanges(true);
			});
		}

		/// <summary>
		/// Builds one payload entry for each drafted item that is not already equipped on the
		/// server (uid, whether gems pay, and the expected gem cost) and one family-only entry for
		/// each pending removal. If both groups are empty, no command is sent.
		/// </summary>
		private void ApplyChanges(bool useGems)
		{
			List<Dictionary<string, object>> customizations = new List<Dictionary<string, object>>();
			foreach (ShopkeeperCustomizationData cData in equiped.Values)
			{
				// Items the server already has equipped are left out, so an unchanged family sends
				// nothing.
				if(!Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData))
				{
					customizations.Add(new Dictionary<string, object>()
					{
						{"uid", cData.uid},
						{"useGems", useGems},
						{"gemsPrediction", useGems ? cData.cost : 0},
					});
				}
			}
			foreach(ShopkeeperCustomizationData cData in toUnequip.Values)
			{
				customizations.Add(new Dictionary<string, object>()
				{
					{"family", cData.family},
				});
			}
			if(customizations.Count > 0)
			{
				// Both apply buttons are hidden while the request is pending; UpdateData in the
				// response handler shows them again as needed.
				applyChangesButton.gameObject.SetActive(false);
				applyChangesGemsButton.gameObject.SetActive(false);
				_command.onServerResponseEvent += OnServerResponseUpdate;
				_command.Send("command", "UpdateShopkeeperCustomizations", "customizations", customizations);
			}
		}

		/// <summary>
		/// The handler removes itself first, so each request runs it once. It then rebuilds the
		/// draft from the now-updated server shopkeeper and recomputes buttons; from Customizations
		/// it also asks to return to Idle.
		/// </summary>
		private void OnServerResponseUpdate()
		{
			_command.onServerResponseEvent -= OnServerResponseUpdate;

			UpdateEquipment();
			UpdateData();

			if (_machine.InIn<Customizations>())
			{
				_showIdle = true;
			}
		}

		/// <summary>
		/// Recomputes _gemsCost and _hasChanges from the draft and sets the buttons. For example,
		/// two locked drafted items costing 50 and 30 give _gemsCost 80, so _hasChanges is true and
		/// the gems button shows 80.
		/// </summary>
		private void UpdateData()
		{
			_gemsCost = 0;
			foreach(ShopkeeperCustomizationData cData in _equiped.Values)
			{
				if(!Game.instance.user.Shopkeeper.IsCustomizationUnlocked(cData) && !Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData))
				{
					_gemsCost += cData.cost;
				}
			}

			// With no gem cost there is still a change when anything is pending removal, the
			// counts differ, or some server-equipped item is missing from the draft; equal counts
			// with every item present mean no change.
			_hasChanges = false;
			if(_gemsCost == 0)
			{
				List<ShopkeeperCustomizationData> userCustomizations = Game.instance.user.Shopkeeper.EquipedCustomizations;
				if (_toUnequip.Count == 0 && _equiped.Count == userCustomizations.Count)
				{
					foreach (ShopkeeperCustomizationData userData in userCustomizations)
					{
						if (!_equiped.ContainsValue(userData))
						{
							_hasChanges = true;
							break;
						}
					}
				}
				else
				{
					_hasChanges = true;
				}
			}
			else
			{
				_hasChanges = true;
			}

			// Idle shows share only when nothing has changed, and shows the plain apply button
			// only for a free pending change.
			if(_machine.InIn<Idle>())
			{
				shareButton.gameObject.SetActive(!_hasChanges);
				applyChangesButton.gameObject.SetActive(_gemsCost == 0 && _hasChanges);
				applyChangesGemsButton.gameObject.SetActive(_gemsCost > 0);
			}
			else
			{
				// Inside the panels share is hidden and the free apply button stays visible but is
				// disabled until a change exists.
				shareButton.gameObject.SetActive(false);
				applyChangesButton.gameObject.SetActive(_gemsCost == 0);
				applyChangesButton.interactable = _hasChanges;
				applyChangesGemsButton.gameObject.SetActive(_gemsCost > 0);
			}

			applyChangesGemsButton.text = _gemsCost.FormatNumber();
		}

		/// <summary>
		/// Reached through the static onUnequip event; a family that is not drafted only causes
		/// UpdateData to run.
		/// </summary>
		private void OnUnequip(ShopkeeperCustomizationData cData)
		{
			if(equiped.ContainsKey(cData.family))
			{
				_shopkeeperPartsFront.UnEquipPart(cData);
				_shopkeeperPartsBack.UnEquipPart(cData);
				equiped.Remove(cData.family);
				// A removal is only queued for the server when the server really has this item
				// equipped; items that were only drafted are simply dropped.
				if (Game.instance.user.Shopkeeper.IsCustomizationEquiped(cData))
				{
					toUnequip[cData.family] = cData;
				}
				filters.filters[cData.family].alertImage.gameObject.SetActive(false);
			}
			UpdateData();
		}

		/// <summary>
		/// Handles a card click: puts the card's item into its family's draft slot, previews it on
		/// both rigs, flags the family's filter when the item must still be paid for, and unselects
		/// the other selected card of that family.
		/// </summary>
		private void OnAvatarCardSelected(object data)
		{
			AvatarCardControl.AvatarCustomization customization = data as AvatarCardControl.AvatarCustomization;
			if(customization != null)
			{
				// onUnselect is fired with the newly chosen item whenever its family already had a
				// drafted item.
				if (equiped.ContainsKey(customization.cData.family))
				{
					Utils.Fire(onUnselect, customization.cData);
				}

				// Choosing an item for a family cancels any pending removal for that family.
				equiped[customization.cData.family] = customization.cData;
				toUnequip.Remove(customization.cData.family);
				// Color cards recolor the existing part by uid; other cards swap the whole part.
				if (customization.partColor != ShopkeeperPartsContainer.PartColor.Invalid)
				{
					_shopkeeperPartsFront.ChangeColor(customization.partColor, customization.cData.uid);
					_shopkeeperPartsBack.ChangeColor(customization.partColor, customization.cData.uid);
				}
				else
				{
					_shopkeeperPartsFront.ChangePart(customization.cData);
					_shopkeeperPartsBack.ChangePart(customization.cData);
				}

				// The alert shows only for items that are still locked and cost more than zero.
				filters.filters[customization.cData.family].alertImage.gameObject.SetActive(!Game.instance.user.Shopkeeper.IsCustomizationUnlocked(customization.cData) && customization.cData.cost > 0);

				// Stops at the first match, which keeps a single selected card per family as long
				// as that rule already held.
				foreach (object obj in cardsList.listView.Items)
				{
					AvatarCardControl.AvatarCustomization listCustomization = obj as AvatarCardControl.AvatarCustomization;
					if (listCustomization != customization && listCustomization.isSelected && listCustomization.cData.family == customization.cData.family)
					{
						listCustomization.isSelected = false;
						break;
					}
				}
			}

			UpdateData();
		}

		/// <summary>
		/// Any rigs spawned earlier are destroyed before new ones are built, so a gender change
		/// does not leave two shopkeepers under the same root.
		/// </summary>
		private void InitShopkeeper(Shopkeeper shopkeeper)
		{
			if (_shopkeeperPartsFront != null)
			{
				hdRootFront.DestroyChildren(true);
			}
			if (_shopkeeperPartsBack != null)
			{
				hdRootBack.DestroyChildren(true);
			}
			// The negative x scale mirrors each rig horizontally.
			_shopkeeperPartsFront = SpawnShopkeeper(shopkeeper, "_front", hdRootFront, new Vector3(-45, 45, 1));
			_shopkeeperPartsBack = SpawnShopkeeper(shopkeeper, "_back", hdRootBack, new Vector3(-45, 45, 1));

			UpdateEquipment();
			UpdateData();
		}

		private void UpdateEquipment()
		{
			_equiped.Clear();
			_toUnequip.Clear();
			foreach (ShopkeeperCustomizationData cData in Game.instance.user.Shopkeeper.EquipedCustomizations)
			{
				_equiped[cData.family] = cData;
			}
			if (filters.filters != null)
			{
				foreach (var keyValue in filters.filters)
				{
					keyValue.Value.alertImage.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Chooses the rig asset from gender and side, for example "shop_keeper_male_front"; a null
		/// shopkeeper or any gender other than "m" uses the female rig.
		/// </summary>
		private ShopkeeperPartsContainer SpawnShopkeeper(Shopkeeper shopkeeper, string side, Transform transform, Vector3 localScale)
		{
			string sex = shopkeeper == null ? "female" : (shopkeeper.gender == "m" ? "male" : "female");
			Spine.Unity.SkeletonAnimation skeletonAnimation = Game.instance.assets.CloneGameObject<Spine.Unity.SkeletonAnimation>("shop_keeper_" + sex + side);
			ShopkeeperPartsContainer res = skeletonAnimation.GetComponent<ShopkeeperPartsContainer>();
			res.shopKeeper = shopkeeper;
			// Passing false keeps the rig's local transform, so the scale set next is taken
			// relative to the root.
			res.transform.SetParent(transform, false);
			res.transform.localScale = localScale;
			return res;
		}

		/// <summary>
		/// Only sends the toggle command when the current gender differs, so tapping the already
		/// active gender does nothing.
		/// </summary>
		private void OnMale()
		{
			if (Game.instance.user.Shopkeeper.gender.value == "f")
			{
				_command.onServerResponseEvent += OnSexChange;
				_command.Send("command", "ChangeShopkeeperGender");
			}
		}

		private void OnFemale()
		{
			if (Game.instance.user.Shopkeeper.gender.value == "m")
			{
				_command.onServerResponseEvent += OnSexChange;
				_command.Send("command", "ChangeShopkeeperGender");
			}
		}

		/// <summary>
		/// The handler removes itself so that each command response triggers it once.
		/// </summary>
		private void OnSexChange()
		{
			_command.onServerResponseEvent -= OnSexChange;

			// Unity's overloaded equality makes this false once the component has been destroyed,
			// so a late server reply does not rebuild a closed screen.
			if (this != null)
			{
				InitShopkeeper(Game.instance.user.Shopkeeper);
			}
		}

		#endregion

		#region State

		private class Idle : State
		{
			private AvatarControl _avatarControl;

			public Idle(AvatarControl ctrl)
			{
				_avatarControl = ctrl;
			}

			/// <summary>
			/// Resets the exit counter and the return request, lays out the buttons for Idle, and
			/// clears the filter tab, so the next tab press raises a change again.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				_avatarControl._exitCount = 0;
				_avatarControl._showIdle = false;
				_avatarControl.UpdateData();
				if (_avatarControl.filters.toggleGroup.selected != null)
				{
					_avatarControl.filters.toggleGroup.selected.isToggled = false;
				}
			}

			protected override State.Result Update()
			{
				// Waits for any running animation, such as the previous panel's out clip, before
				// leaving; when both requests are set, customizations wins over share.
				if (!_avatarControl.anim.isPlaying)
				{
					if (_avatarControl._showCustomizations)
					{
						return Result.TransitionTo(new Customizations(_avatarControl));
					}

					if(_avatarControl._showShare)
					{
						return Result.TransitionTo(new Share(_avatarControl));
					}
				}
				return Result.Continue;
			}
		}

		private class Customizations : State
		{
			private AvatarControl _avatarControl;

			public Customizations(AvatarControl ctrl)
			{
				_avatarControl = ctrl;
			}

			/// <summary>
			/// Clears its request flag and switches UpdateData into the panel layout before the in
			/// clip plays.
			/// </summary>
			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				_avatarControl._showCustomizations = false;
				_avatarControl.UpdateData();

				_avatarControl.anim.Play(_avatarControl.animCustomizationsIn.name, PlayMode.StopSameLayer);
			}

			protected override State.Result Update()
			{
				// A return request is only acted on after the in clip has finished.
				if (!_avatarControl.anim.isPlaying && _avatarControl._showIdle)
				{
					return Result.TransitionTo(new Idle(_avatarControl));
				}
				return Result.Continue;
			}

			/// <summary>
			/// The out clip started here is the one that Idle.Update waits on.
			/// </summary>
			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				_avatarControl.anim.Play(_avatarControl.animCustomizationsOut.name, PlayMode.StopSameLayer);
			}
		}

		private class Share : State
		{
			private AvatarControl _avatarControl;
			private bool _isSharing;

			public Share(AvatarControl ctrl)
			{
				_avatarControl = ctrl;
			}

			protected override void TransitionIn(State previous)
			{
				base.TransitionIn(previous);

				// Raises HUD counters that TransitionOut lowers again, so every entry has a
				// matching exit.
				Game.instance.playerHud.showGemsMode ++;
				Game.instance.playerHud.showGoldMode ++;

				_avatarControl.exitButton.gameObject.SetActive(false);

				_avatarControl._showShare = false;
				_avatarControl.anim.Play(_avatarControl.animShareIn.name, PlayMode.StopSameLayer);
			}

			protected override State.Result Update()
			{
				// Once the in clip ends, the share is started once per Share state; a return
				// request made before then wins over sharing.
				if (!_avatarControl.anim.isPlaying)
				{
					if(_avatarControl._showIdle)
					{
						return Result.TransitionTo(new Idle(_avatarControl));
					}
					else if(!_isSharing)
					{
						_isSharing = true;
						ShareCustomization();
					}
				}
				return Result.Continue;
			}

			protected override void TransitionOut(State next)
			{
				base.TransitionOut(next);

				Game.instance.playerHud.showGemsMode --;
				Game.instance.playerHud.showGoldMode --;

				_avatarControl.exitButton.gameObject.SetActive(true);

				_avatarControl.anim.Play(_avatarControl.animShareOut.name, PlayMode.StopSameLayer);
			}

			private void ShareCustomization()
			{
				ScreenshotHelper.instance.OnShareScreenshotDone += OnShareScreenshotDone;
				ScreenshotHelper.instance.Share();
			}

			/// <summary>
			/// Only removes the handler, so each share adds a single subscription; the result is
			/// not used.
			/// </summary>
			private void OnShareScreenshotDone(bool done)
			{
				ScreenshotHelper.instance.OnShareScreenshotDone -= OnShareScreenshotDone;
			}
		}

		#endregion
	}
}
