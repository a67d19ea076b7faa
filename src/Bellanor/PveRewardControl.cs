/*
 * Shows one tier of a city PVE reward list: the reward, the progress toward that tier's item cap,
 * why the tier is locked, and a claim button. Its data is an Info that pairs a PveInfo with a tier
 * index, where a negative index marks the endless row after the fixed tiers. OnUpdateUI chooses
 * between the past-cap, in-progress and endless layouts and hands the reward display to
 * UpdateReward. OnClaim marks the reward claimed locally, plays an effect, sends ClaimCityReward
 * to the server and redraws. The control listens to the city's pveItem change from Initialize
 * until Shutdown, so each change redraws it.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Bellanor;
using TMPro;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine.Events;

namespace Bellanor {
	public class PveRewardControl : SelectableObjectControl {
		public Image progressForeground;
		public Slider progressBar;
		public Material yellowMat;
		public Material darkMat;
		public ImageLoader tierImage;
		public ItemControl itemPrefab;
		/// <summary>
		/// Cloned from itemPrefab on the first fixed-tier update and reused after that; it stays
		/// null until then, which is why the endless branch checks it before hiding it.
		/// </summary>
		private ItemControl pveRewardControl;
		public RectTransform itemContent;
		public ImageLoader pveRewardImage;
		public TextMeshProUGUI pveRewardQuantity;
		public RectTransform lockedContent;
		public ImageLoader lockedShield;
		public TextMeshProUGUI lockedLevel;
		public TextMeshProUGUI lockedText;
		public TextMeshProUGUI pveRewardName;
		public ButtonController claimButton;
		public Image claimedIcon;
		public RectTransform requiredItemsContent;
		public TextMeshProControl requiredItemsText;
		public ImageLoader requiredItemImage;
		public Material desaturate;
		/// <summary>
		/// Backing field for pveMember; once a member is found, it stays cached for the life of the
		/// control.
		/// </summary>
		private CityPveMember _pveMember;
		/// <summary>
		/// List item data: index is the position in pveData.rewards, or -1 for the endless row.
		/// </summary>
		public class Info {
			public PveInfo pInfo;
			public int index;
			public Info(PveInfo pInfo, int index) {
				this.pInfo = pInfo;
				this.index = index;
			}
		}
		/// <summary>
		/// Subscribes to pveItem changes and the claim click; Shutdown must remove exactly these
		/// two.
		/// </summary>
		protected override void Initialize () {
			base.Initialize ();
			Game.instance.user.City.pveItem.onChange += OnCityPveChange;
			claimButton.onClick.AddListener (OnClaim);
			claimButton.text = Game.instance.text.GetText ("claim");
		}
		protected override void Shutdown() {
			base.Shutdown ();
			Game.instance.user.City.pveItem.onChange -= OnCityPveChange;
			claimButton.onClick.RemoveListener (OnClaim);
		}
		/// <summary>
		/// A negative (endless) index always gets the normal text material; otherwise it is
		/// disabled when there is no data, the tier is past its cap, or the tier is not unlocked.
		/// </summary>
		protected override void OnEnable() {
			base.OnEnable ();
			if (index >= 0) {
				if ((data != null) && (!pInfo.IsItemPastCap (index)) && pInfo.IsTierUnlocked (index)) {
					requiredItemsText.SetMaterial ("normal");
				} else {
					requiredItemsText.SetMaterial ("disabled");
				}
			} else {
				requiredItemsText.SetMaterial ("normal");
			}
		}
		void OnCityPveChange(object sender, CallbackArg arg) {
			UpdateUI ();
		}
		PveInfo pInfo {
			get {
				if (data != null) {
					return (data as Info).pInfo;
				}
				return null;
			}
		}
		/// <summary>
		/// Without data this returns 0, so callers then treat the control as tier 0.
		/// </summary>
		int index {
			get {
				if (data != null) {
					return (data as Info).index;
				}
				return 0;
			}
		}
		/// <summary>
		/// Finds the member whose id matches the current user; SingleOrDefault throws if more than
		/// one matches.
		/// </summary>
		CityPveMember pveMember {
			get {
				if (_pveMember == null) {
					_pveMember = Game.instance.user.City.pveMembers.SingleOrDefault (x => x.id == Game.instance.user.Id);
				}
				return _pveMember;
			}
		}
		protected override void OnUpdateUI() {
			if (data != null) {
				if (index >= 0) {
					// IsTierUnlocked, the icon name and GetPveUnlock take a one-based tier, so
					// index 2 asks about tier 3 and loads "icon_tier3.$ns".
					bool tierUnlocked = pInfo.IsTierUnlocked (index + 1);
					tierImage.SetMaterial (tierUnlocked ? null : desaturate);
					tierImage.LoadAsync ("icon_tier" + (index+1) + ".$ns");
					requiredItemImage.LoadAsync ("icon_" + pInfo.pveData.loot);

					lockedContent.gameObject.SetActive (false);
					if (pveRewardControl == null) {
						pveRewardControl = Control.Clone (itemPrefab, true);
						pveRewardControl.SetParent (itemContent);
						pveRewardControl.isMaskable = true;
					}
					// Reset on every update because the clone is reused and UpdateReward sets
					// isBlueprint only for Recipe.
					pveRewardControl.isBlueprint = false;

					PveRewardData rData = pInfo.pveData.rewards [index];
					switch (rData.type) {
					case PveRewardData.Type.Gems:
						UpdateReward (rData);
						break;
					case PveRewardData.Type.Gold:
						UpdateReward (rData);
						break;
					case PveRewardData.Type.Item:
						UpdateReward (rData);
						break;
					case PveRewardData.Type.Recipe:
						InventoryItem iItem = Game.instance.user.FindInventoryItemByUid(rData.uid);
						// Shows the alternate reward once the user owns the recipe item, can craft
						// it, and more than seven days have passed since its Unix-time unlock
						// date, compared in local time.
						if ((iItem != null) && iItem.CanCraft && (Utils.FromUnixTime (iItem.UnlockDate).ToLocalTime ().AddDays (7) < DateTime.Now)) {
							rData = rData.alt;
						}
						UpdateReward (rData);
						break;
					}

					//Checkpoint: checked if player participated and if yes if he reached this tier
					progressBar.minValue = 0;
					progressBar.maxValue = 1f;
					progressBar.value = 0;
					// Player level needed to receive this tier's reward.
					long levelCap = pInfo.GetLevelCap(index);
					CityPveMember member = Game.instance.user.City.pveMembers.SingleOrDefault (x => x.id == Game.instance.user.Id);
					// Past cap: the bar is full and the claim state shows only when level, tier
					// unlock and participation all hold. Otherwise the lock reason is picked in
					// priority order: not participating, tier not unlocked, level too low. At
					// least one of these must be true in that branch.
					if (pInfo.IsItemPastCap (index)) {
						requiredItemsContent.gameObject.SetActive (false);
						progressBar.value = 1f;
						if (Game.instance.user.Level >= levelCap && tierUnlocked && member != null) { //Can receive reward
							bool isClaimed = member != null ? member.IsRewardClaimed (index) : false;
							claimButton.gameObject.SetActive (!isClaimed);
							claimedIcon.gameObject.SetActive (isClaimed);
							progressForeground.material = yellowMat;
						} else { //Cannot receive reward yet, check if player has not participated or success in previous tier or level
							claimButton.gameObject.SetActive (false);
							claimedIcon.gameObject.SetActive (false);
							lockedContent.gameObject.SetActive (true);
							if (member == null) {
								lockedShield.gameObject.SetActive (false);
								lockedText.text = Game.instance.text.GetText ("pve_locked_must_participate");
							} else if (!tierUnlocked) {
								lockedShield.gameObject.SetActive (true);
								lockedShield.LoadAsync ("level_building_empty");
								ImprovementUnlockData unlock = Game.instance.data.GetPveUnlock (index + 1);
								lockedLevel.text = Utils.FormatNumber (unlock.unlockedAt, ',');
								lockedText.text = Game.instance.text.GetText ("pve_locked_invest");
							} else if (Game.instance.user.Level < levelCap) {
								lockedShield.gameObject.SetActive (true);
								lockedShield.LoadAsync ("level_player_empty");
								lockedLevel.text = Utils.FormatNumber (levelCap, ',');
								lockedText.text = Game.instance.text.GetText ("pve_locked_level");
							}
						}
					} else {
						requiredItemsContent.gameObject.SetActive (false);
						claimButton.gameObject.SetActive (false);
						claimedIcon.gameObject.SetActive (false);
						lockedContent.gameObject.SetActive (true);
						// Cap range of this tier. For example, caps 100 and 250 at index 1 with
						// pveItem 175 fill the bar to (175-100)/(250-100) = 0.5.
						long maxValue = pInfo.pveLevels [index].cap;
						long prevValue = index > 0 ? pInfo.pveLevels [index - 1].cap : 0;
						if (!tierUnlocked) {
							lockedShield.gameObject.SetActive (true);
							lockedShield.LoadAsync ("level_building_empty");
							ImprovementUnlockData unlock = Game.instance.data.GetPveUnlock (index + 1);
							lockedLevel.text = Utils.FormatNumber (unlock.unlockedAt, ',');
							lockedText.text = Game.instance.text.GetText ("pve_locked_invest");
						} else if (Game.instance.user.Level < levelCap) {
							lockedShield.gameObject.SetActive (true);
							lockedShield.LoadAsync ("level_player_empty");
							lockedLevel.text = Utils.FormatNumber (levelCap, ',');
							lockedText.text = Game.instance.text.GetText ("pve_locked_level");
						} else {
							lockedContent.gameObject.SetActive (false);
							requiredItemsContent.gameObject.SetActive (true);
							requiredItemsText.text = Utils.FormatNumber (maxValue, ',');
						}
						// Only the current tier gets partial fill (currentTier is one-based);
						// other tiers below their cap stay at 0. The 1f factor makes the division
						// floating point.
						if (index == pInfo.currentTier - 1) {
							progressBar.value = 1f * (pInfo.city.pveItem - prevValue) / (maxValue - prevValue);
						}
						if (tierUnlocked) {
							progressForeground.material = yellowMat;
							requiredItemsText.SetMaterial ("normal");
						} else {
							progressForeground.material = darkMat;
							requiredItemsText.SetMaterial ("disabled");
						}
					}
				} else {//TIER 31 and more
					tierImage.SetMaterial (null);
					tierImage.LoadAsync ("icon_tier31.$ns");
					requiredItemImage.LoadAsync ("icon_" + pInfo.pveData.loot);
					if (pveRewardControl != null) {
						pveRewardControl.gameObject.SetActive (false);
					}
					pveRewardImage.gameObject.SetActive (true);
					pveRewardImage.LoadAsync ("icon_city_fame.$ns");
					pveRewardName.text = String.Format(Game.instance.text.GetText ("pve_city_face"), pInfo.endlessLevel - 1);
					pveRewardQuantity.text = String.Format ("+{0}", 1);
					progressBar.minValue = pInfo.lastEndlessItemCap;
					progressBar.maxValue = pInfo.currentEndlessItemCap;
					progressBar.value = pInfo.city.pveItem;
					claimButton.gameObject.SetActive (false);
					claimedIcon.gameObject.SetActive (false);
					lockedContent.gameObject.SetActive (false);
					requiredItemsContent.gameObject.SetActive (true);
					// The items needed per endless level are the gap between the last two fixed
					// caps, so pveLevels must hold at least two entries.
					long shifted = pInfo.pveLevels [pInfo.pveLevels.Count - 1].cap - pInfo.pveLevels [pInfo.pveLevels.Count - 2].cap;
					requiredItemsText.text = Utils.FormatNumber (shifted, ',');
					progressForeground.material = yellowMat;
					requiredItemsText.SetMaterial ("normal");
				}
			}
		}
		/// <summary>
		/// Gold and Gems show a plain icon and hide the item clone; Item and Recipe show the clone
		/// bound to the item data. It relies on OnUpdateUI having created pveRewardControl first.
		/// </summary>
		void UpdateReward(PveRewardData rData) {
			switch (rData.type) {
			case PveRewardData.Type.Gold:
				pveRewardControl.gameObject.SetActive (false);
				pveRewardImage.gameObject.SetActive (true);
				pveRewardImage.LoadAsync ("icon_coin");
				pveRewardName.text = Game.instance.text.GetText ("gold").FormatTitle ();
				break;
			case PveRewardData.Type.Gems:
				pveRewardControl.gameObject.SetActive (false);
				pveRewardImage.gameObject.SetActive (true);
				pveRewardImage.LoadAsync ("icon_gem");
				pveRewardName.text = Game.instance.text.GetText ("gems_iap");
				break;
			case PveRewardData.Type.Item:
				pveRewardControl.gameObject.SetActive (true);
				pveRewardImage.gameObject.SetActive (false);
				pveRewardControl.quality = Convert.ToInt32(rData.quality);
				ItemData iData = Game.instance.data.FindItem (rData.uid);
				pveRewardControl.data = iData;
				// The quality prefix appears only above 0. For example, quality 2 looks up
				// "item_quality_2" and adds a trailing space before the item name.
				string q = rData.quality > 0 ? Game.instance.data.GetText ("item_quality_" + rData.quality) + " " : String.Empty;
				pveRewardName.text = String.Format ("{0}{1}", q.FormatTitle(), iData.name.FormatTitle());
				break;
			case PveRewardData.Type.Recipe:
				pveRewardControl.gameObject.SetActive (true);
				pveRewardImage.gameObject.SetActive (false);
				pveRewardControl.isBlueprint = true;
				iData = Game.instance.data.FindItem (rData.uid);
				pveRewardControl.data = iData;
				pveRewardName.text = String.Format ("{0} {1}", Game.instance.text.GetText ("pve_blueprint_name"), iData.name.FormatTitle());
				break;
			}
			// A quantity of 1 or less shows no label; larger amounts show "x" plus the abbreviated
			// number.
			pveRewardQuantity.text = rData.quantity > 1 ? String.Format ("x{0}", Utils.abreviateNumber (rData.quantity)) : String.Empty;
		}
		/// <summary>
		/// Without a matching member nothing happens. The effect is played before the state
		/// changes. The claim is recorded locally before the server call, so UpdateUI immediately
		/// hides the button and shows the claimed icon.
		/// </summary>
		void OnClaim() {
			if (pveMember != null) {
				PlayFx ();
				pveMember.SetRewardClaimed (index);
				Game.instance.ServerSend ("command", "ClaimCityReward", "index", index);
				UpdateUI ();
			}
		}
		/// <summary>
		/// The recipe swaps to its alternate when the user owns it and can craft it; unlike
		/// OnUpdateUI, there is no seven-day condition here.
		/// </summary>
		void PlayFx() {
			PveRewardData rData = pInfo.pveData.rewards [index];
			if (rData.type == PveRewardData.Type.Recipe) {
				InventoryItem iItem = Game.instance.user.FindInventoryItemByUid(rData.uid);
				if ((iItem != null) && iItem.CanCraft) {
					rData = rData.alt;
				}
			}
			switch (rData.type) {
			case PveRewardData.Type.Gems:
				Game.instance.fxManager.GemsFxToGemsTarget (Convert.ToInt32 (rData.quantity), pveRewardImage.transform.position, WindowManager.instance.currentCamera);
				break;
			case PveRewardData.Type.Gold:
				Game.instance.fxManager.CoinsFxToCoinsTarget (pveRewardImage.transform.position, WindowManager.instance.currentCamera);
				break;
			case PveRewardData.Type.Item:
			case PveRewardData.Type.Recipe:
				// Item and Recipe rewards both animate from the reward image's position, using the
				// sprite shown by the item clone.
				Game.instance.fxManager.StoreItem (pveRewardImage.GetComponent <RectTransform> (), pveRewardControl.itemImage.GetTargetSprite ());
				break;
			}
		}
	}
}
