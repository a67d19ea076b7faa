/*
 * Fills a PVE overview panel from the PveInfo held in data: a character head and dialog line, the
 * reward for the current tier with any lock or progress that applies, and the city's top
 * contributor shown by name, item count and an animated shopkeeper figure. Start subscribes to
 * changes of the city's PVE item count and OnDestroy removes that handler, so each change reruns
 * the full UI refresh. OnUpdateUI runs the dialog, reward and MVP steps in that order and does
 * nothing while data is null. The shopkeeper figure is kept as the child of mvpRoot and reused
 * between refreshes. A coroutine removes the figure's particle systems once the figure reports it
 * is initialised.
 */
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;

namespace Bellanor {
	public class PveOverviewControl : ObjectControl {
		public ImageLoader pveHead;
		public TextMeshProUGUI pveHeadDialog;

		public ItemControl itemPrefab;
        private ItemControl pveRewardControl;
        public RectTransform pveRewardContent;
        public ImageLoader pveRewardImage;

        public TextMeshProUGUI nextRewardTitle;
		public TextMeshProUGUI nextRewardName;

        public RectTransform nextRewardItemsContent;
        public TextMeshProUGUI nextRewardItemRequired;
        public TextMeshProUGUI nextRewardItemRequiredLeft;
		public ImageLoader nextRewardLootImage;

        public RectTransform lockedRewardContent;
        public ImageLoader lockedShield;
        public TextMeshProUGUI lockedLevel;
        public TextMeshProUGUI lockedText;        

		public Transform mvpRoot;
        public TextMeshProUGUI mvpTitle;
        public TextMeshProControl mvpName;
        public Image mvpCrown;
        public TextMeshProUGUI mvpItems;
		public ImageLoader mvpLootImage;

		private PveInfo pInfo {
			get { return (data as PveInfo); }
		}

		/// <summary>
		/// Read fresh from the current user on each access rather than cached.
		/// </summary>
		private City city {
			get { return Game.instance.user.City; }
		}

		protected override void Start() {
			base.Start();

			city.pveItem.onChange += OnCityPveChange;
		}

		protected override void OnEnable() {
			base.OnEnable();

			// Unity stops a behaviour's coroutines when its GameObject is deactivated, so a
			// particle strip begun before the panel was hidden may not have finished. It is
			// started again here, and setting isInit first lets the coroutine skip its wait.
			if(mvpRoot.childCount > 0) {
				ShopkeeperPartsContainer existingSKPartsContainer = mvpRoot.GetComponentInChildren<ShopkeeperPartsContainer>();
				if(existingSKPartsContainer != null) {
					existingSKPartsContainer.isInit = true;
					StartCoroutine(DisableParticlesInShopkeeper(existingSKPartsContainer));
				}
			}
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			// Pairs with the subscription in Start so the city's event stops calling this control
			// once it is destroyed.
			city.pveItem.onChange -= OnCityPveChange;
		}

		private void OnCityPveChange(object sender, CallbackArg arg) {
			UpdateUI();
		}

		protected override void OnUpdateUI() {
			if(data != null) {
				UpdateDialog();
                UpdateReward();
                UpdateMvp();
			}
		}

		private void UpdateDialog() {
            pveHead.LoadAsync(pInfo.pveData.bulkIcon + "_head");
            pveHeadDialog.text = Game.instance.text.GetText(pInfo.pveData.uid + "_pve_dialog");
        }

        private void UpdateReward() {
            int currentTier = System.Convert.ToInt32(pInfo.currentTier);
            bool isCompleted = pInfo.isCompleted;
            bool isTierUnlocked = pInfo.IsTierUnlocked(currentTier);

            // The reward item control is cloned once on the first refresh and kept under
            // pveRewardContent for later refreshes.
            if(pveRewardControl == null) {
                pveRewardControl = Clone<ItemControl>(itemPrefab);
                pveRewardControl.SetParent(pveRewardContent);
            }

            nextRewardTitle.text = Game.instance.text.GetText(isCompleted ? "pve_best_reward" : "pve_next_reward");

            //Determine which reward will be shown and the level cap to compare to.
            PveRewardData reward = null;
            long levelCap;
            // Tiers count from one while rewards and level caps are indexed from zero. A completed
            // run past tier 1 shows the previous tier as the best reward earned: completed at
            // currentTier 3 reads rewards[1] and GetLevelCap(1), while an incomplete tier 3 reads
            // rewards[2]. A completed tier 1 falls to the else branch and shows rewards[0].
            if(isCompleted && currentTier > 1) {
                reward = pInfo.pveData.rewards[currentTier - 2];
                levelCap = pInfo.GetLevelCap(currentTier - 2);
            } else {                
                reward = pInfo.pveData.rewards[currentTier - 1];
                levelCap = pInfo.GetLevelCap(currentTier - 1);
            }

            // The name is visible by default; the lock branches below hide it again.
            nextRewardName.gameObject.SetActive(true);
            switch (reward.type) {
                case PveRewardData.Type.Gems:
                case PveRewardData.Type.Gold:
                case PveRewardData.Type.Item:
                    UpdateNextReward(reward);
                    break;
                case PveRewardData.Type.Recipe:
                    InventoryItem ii = Game.instance.user.FindInventoryItemByUid(reward.uid);
                    // A recipe the user can already craft, whose unlock time is more than seven
                    // days before now in local time, is replaced by the reward's alt entry. For
                    // example, unlocked ten days ago shows the alternative, and unlocked three
                    // days ago still shows the recipe. A recipe not found in the inventory also
                    // shows the recipe.
                    if(ii != null && ii.CanCraft && Utils.FromUnixTime(ii.UnlockDate).ToLocalTime().AddDays(7) < System.DateTime.Now) {
                        UpdateNextReward(reward.alt);
                    } else {
                        UpdateNextReward(reward);
                    }
                    break;
            }

            // Both panels are hidden first so that at most one branch below turns one back on. A
            // completed tier with no lock shows neither panel, only the reward name.
            nextRewardItemsContent.gameObject.SetActive(false);
            lockedRewardContent.gameObject.SetActive(false);
            // The player level lock is checked first, so it takes priority over the tier
            // investment lock, and it shows the required player level.
            if((long)Game.instance.user.Level < levelCap) {
                nextRewardName.gameObject.SetActive(false);
                lockedRewardContent.gameObject.SetActive(true);
                lockedShield.LoadAsync("level_player_empty");
                lockedLevel.text = Utils.FormatNumber((double)levelCap);
                lockedText.text = Game.instance.text.GetText("pve_locked_level");
            } else if(!isTierUnlocked && currentTier < pInfo.LAST_TIER) {
                nextRewardName.gameObject.SetActive(false);
                lockedRewardContent.gameObject.SetActive(true);
                lockedShield.LoadAsync("level_building_empty");
                ImprovementUnlockData unlockData = Game.instance.data.GetPveUnlock(currentTier);
                lockedLevel.text = Utils.FormatNumber((double)unlockData.unlockedAt);
                lockedText.text = Game.instance.text.GetText("pve_locked_invest");
            } else if (!isCompleted) {
                nextRewardItemsContent.gameObject.SetActive(true);
                // Remaining items are the current cap minus what the city has gathered. For
                // example, a cap of 1000 with 650 gathered shows 350.
                nextRewardItemRequired.text = Utils.FormatNumber((double)pInfo.currentItemCap - (long)pInfo.city.pveItem);
                nextRewardItemRequiredLeft.text = Game.instance.text.GetText("left");
                nextRewardLootImage.LoadAsync("icon_" + pInfo.pveData.loot);
            }
        }

        /// <summary>
        /// Gold and gems show a plain icon and hide the item control. Items and recipes show the
        /// item control and hide the icon. Each case writes the name followed by an x and the
        /// quantity, or by the blueprint label for recipes.
        /// </summary>
        private void UpdateNextReward(PveRewardData rData) {
            switch (rData.type) {
                case PveRewardData.Type.Gold:
                    pveRewardControl.gameObject.SetActive(false);
                    pveRewardImage.gameObject.SetActive(true);
                    pveRewardImage.LoadAsync("icon_coin");
                    nextRewardName.text = string.Format("{0} x{1}", Utils.FormatTitle(Game.instance.text.GetText("gold")), rData.quantity);
                    break;
                case PveRewardData.Type.Gems:
                    pveRewardControl.gameObject.SetActive(false);
                    pveRewardImage.gameObject.SetActive(true);
                    pveRewardImage.LoadAsync("icon_gem");
                    nextRewardName.text = string.Format("{0} x{1}", Utils.FormatTitle(Game.instance.text.GetText("gems_iap")), rData.quantity);
                    break;
                case PveRewardData.Type.Item:
                    pveRewardControl.gameObject.SetActive(true);
                    pveRewardImage.gameObject.SetActive(false);
                    pveRewardControl.quality = System.Convert.ToInt32(rData.quality);
                    ItemData item = Game.instance.data.FindItem(rData.uid);
                    pveRewardControl.data = Game.instance.data.FindItem(rData.uid);
                    // The quality word is added only when quality is above zero, with a trailing
                    // space so the format joins it to the item name. Quality 0 gives just the item
                    // name.
                    string quality = rData.quality > 0 ? Game.instance.data.GetText("item_quality_" + rData.quality) + " " : string.Empty;
                    nextRewardName.text = string.Format("{0}{1} x{2}", Utils.FormatTitle(quality), Utils.FormatTitle(item.name), rData.quantity);
                    break;
                case PveRewardData.Type.Recipe:
                    pveRewardControl.gameObject.SetActive(true);
                    pveRewardImage.gameObject.SetActive(false);
                    pveRewardControl.isBlueprint = true;
                    item = Game.instance.data.FindItem(rData.uid);
                    pveRewardControl.data = item;
                    nextRewardName.text = string.Format("{0} {1}", Game.instance.text.GetText("pve_blueprint_name"), Utils.FormatTitle(item.name));
                    break;
            }
        }

        private void UpdateMvp() {
            mvpTitle.text = Game.instance.text.GetText("pve_mvp");
            City city = Game.instance.user.City;
            // Members are ordered by itemsGathered value, highest first. The result is null when
            // the city has no PVE members.
            CityPveMember topContributor = city.pveMembers.OrderByDescending(x => x.itemsGathered.value).FirstOrDefault();
            // The top contributor is matched to a city member by id. The result is null when no
            // member matches, which sends display to the local-user fallback below.
            CityMember cityTopContributor = topContributor == null ? null : (from member in city.members where member.id == topContributor.id select member).SingleOrDefault();

            // The fallback shows the local user with zero items and a crown only if that user is
            // mayor.
            if (topContributor != null && cityTopContributor != null) {
                mvpCrown.gameObject.SetActive(Game.instance.user.City.mayorId == cityTopContributor.id);
                mvpName.text = cityTopContributor.name;
                // The "player" material marks the local player and "user" marks anyone else,
                // compared by playername.
                if (cityTopContributor.playername == Game.instance.user.PlayerName.value) {
                    mvpName.SetMaterial("player");
                } else {
                    mvpName.SetMaterial("user");
                }

                mvpItems.text = Utils.FormatNumber((long)topContributor.itemsGathered);
            } else {
                mvpCrown.gameObject.SetActive(Game.instance.user.City.mayorId == Game.instance.user.Id);
                mvpName.text = Game.instance.user.Name;
                mvpName.SetMaterial("player");
                mvpItems.text = Utils.FormatNumber(0d);
            }

            mvpLootImage.LoadAsync("icon_" + pInfo.pveData.loot);
            
            // Uses the matched contributor's current shopkeeper, or the local user's own when no
            // member matched.
            Shopkeeper sk = cityTopContributor != null ? cityTopContributor.currentShopkeeper : Game.instance.user.Shopkeeper;
            // Male and female figures are separate assets, so a gender change respawns the figure,
            // while the same gender updates its parts in place. A non-empty root with no
            // SkeletonAnimation is left untouched. A container without a shopkeeper takes the else
            // branch and receives sk.
            if(mvpRoot.childCount == 0) {
                SpawnShopkeeper(sk);
            } else {
                SkeletonAnimation skeletonAnimation = mvpRoot.GetComponentInChildren<SkeletonAnimation>();
                if(skeletonAnimation != null) {
                    ShopkeeperPartsContainer skinAccessor = skeletonAnimation.GetComponent<ShopkeeperPartsContainer>();
                    if(skinAccessor.shopKeeper != null && skinAccessor.shopKeeper.gender != sk.gender) {
                        SpawnShopkeeper(sk);
                    } else {
                        skinAccessor.shopKeeper = sk;
                        skinAccessor.UpdateShopkeeperParts();
                    }
                }
            }
        }

        /// <summary>
        /// Clearing mvpRoot first keeps a single figure under it. Gender "m" loads the male front
        /// asset and any other value loads the female one. SetParent with false keeps the clone's
        /// local transform values instead of its world position.
        /// </summary>
        private void SpawnShopkeeper(Shopkeeper sk) {
            Utils.DestroyChildren(mvpRoot);
            string skName = sk.gender == "m" ? "male" : "female";
            SkeletonAnimation skeletonAnimation = Game.instance.assets.CloneGameObject<SkeletonAnimation>("shop_keeper_" + skName + "_front");
            ShopkeeperPartsContainer skinAccessor = skeletonAnimation.GetComponent<ShopkeeperPartsContainer>();
            skinAccessor.shopKeeper = sk;
            skeletonAnimation.transform.SetParent(mvpRoot, false);
            StartCoroutine(DisableParticlesInShopkeeper(skinAccessor));
        }

        /// <summary>
        /// Waits one frame at a time until the container reports isInit or has been destroyed,
        /// which Unity's null check detects. It then removes every ParticleSystem in the
        /// container's hierarchy, inactive ones included.
        /// </summary>
        IEnumerator DisableParticlesInShopkeeper(ShopkeeperPartsContainer container) {
            while(container != null && !container.isInit) {
                yield return null;
            }

            if(container != null) {
                ParticleSystem[] particles = container.transform.GetComponentsInChildren<ParticleSystem>(true);
                if(particles.Length > 0) {
                    foreach(ParticleSystem particle in particles) {
                        Game.instance.DestroyObject(particle.gameObject);
                    }
                }
            }

            yield return null;
        }
    }
}
