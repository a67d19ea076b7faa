/*
 * Fills a list with the avatar customizations shown under the avatar control's current filter tab.
 * RefreshItems keeps an entry only when three conditions hold. It must be unlocked or within the
 * user's level, must match the shopkeeper's gender unless marked "x", and its family must map
 * through groupAll to the current filter. Colour families also get a material from
 * ShopkeeperPartsContainer.PartsColors. Entries are sorted by cost and added to the list view.
 * avatarControl must be set before RefreshItems, because currentFilter reads through it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor {
    public class AvatarCardsControl : Control {
		public AvatarControl avatarControl {
            get; set;
        }

        /// <summary>
        /// Only the keys are used, to tell colour families apart from item families.
        /// </summary>
        Dictionary<string, string> groupColor = new Dictionary<string, string>() { { "color_skin", "skin" }, { "color_hair", "hair" }, { "color_eyes", "eye" }, { "color_shirt", "top" }, { "color_pants", "bottom" } };
        /// <summary>
        /// Maps each customization family to its filter tab. Several families share a tab; for
        /// example, "tattoo" and "face" both list under "face".
        /// </summary>
        Dictionary<string, string> groupAll = new Dictionary<string, string>() 
        { 
            {"color_skin","skin" }, 
            { "color_hair","hair"}, 
            {"color_eyes","eye"}, 
            {"color_shirt","top"}, 
            {"color_pants","bottom"}, 
            { "hat","head"}, 
            {"face","face"}, 
            {"tattoo","face"}, 
            {"cape","back"}, 
            {"wings","back"}, 
            {"leftArm","hand"} 
        };

        string currentFilter {
            get { return avatarControl.filters.currentFilter; }
        }

		public ListView listView;
        public System.Action<object> onAvatarCardSelected;

		protected override void Start() {
            base.Start();

            listView.onObjectSelected += OnSelectedObjectChange;
        }
		
        protected override void OnDestroy() {
            base.OnDestroy();

            listView.onObjectSelected -= OnSelectedObjectChange;
        }

        void OnSelectedObjectChange() {
            Utils.Fire(onAvatarCardSelected, listView.SelectedObject);
        }

        public void RefreshItems() {
            listView.DeleteAll();

            var avatarCustomizations = new List<AvatarCardControl.AvatarCustomization>();

            foreach(var cData in Game.instance.data.shopkeeperCustomizationsData.Values) {
                // A customization passes if it is unlocked, or if the user's level is at least its
                // required level.
                if(!(Game.instance.user.Shopkeeper.IsCustomizationUnlocked(cData) || Game.instance.user.Level >= cData.level)) {
                    continue;
                }

                // A gender of "x" lets the customization through for either shopkeeper gender.
                if(cData.gender != "x" && ((string)Game.instance.user.Shopkeeper.gender) != cData.gender) {
                    continue;
                }

                // Every customization family must be a key here, because the dictionary indexer
                // throws on a missing key.
                if (groupAll[cData.family] != currentFilter) {
                    continue;
                }

                // Equipped means the avatar control holds an item of the same family with the same
                // uid.
                var isCustomizationEquiped = avatarControl.equiped.ContainsKey(cData.family) && avatarControl.equiped[cData.family].uid == cData.uid;

                if (groupColor.ContainsKey(cData.family)) {
                    var partColor = ShopkeeperPartsContainer.PartColor.Invalid;
                    // Each of the five colour families maps to one of these tabs, so partColor is
                    // set before the lookup below.
                    switch (groupAll[cData.family]) {
                        case "skin":
                            partColor = ShopkeeperPartsContainer.PartColor.Skin;
                            break;
                        case "hair":
                            partColor = ShopkeeperPartsContainer.PartColor.Hair;
                            break;
                        case "top":
                            partColor = ShopkeeperPartsContainer.PartColor.Shirt;
                            break;
                        case "bottom":
                            partColor = ShopkeeperPartsContainer.PartColor.Pants;
                            break;
                        case "eye":
                            partColor = ShopkeeperPartsContainer.PartColor.Eyes;
                            break;
                    }

                    // PartsColors is indexed first by colour kind and then by customization uid.
                    avatarCustomizations.Add(new AvatarCardControl.AvatarCustomization(cData, ShopkeeperPartsContainer.PartsColors[partColor][cData.uid].material, partColor, isCustomizationEquiped));
                } else {
                    // Item families carry no material and an Invalid colour; the card uses this to
                    // load an icon instead.
                    avatarCustomizations.Add(new AvatarCardControl.AvatarCustomization(cData, null, ShopkeeperPartsContainer.PartColor.Invalid, isCustomizationEquiped));
                }
            }

            // Cheapest first. List.Sort is not stable, so items of equal cost have no fixed order.
            avatarCustomizations.Sort((AvatarCardControl.AvatarCustomization x, AvatarCardControl.AvatarCustomization y) => {
                return x.cData.cost.CompareTo(y.cData.cost);
            });

            foreach (var avatarCustomization in avatarCustomizations) {
                listView.AddItem(avatarCustomization);
            }
        }
    }
}
