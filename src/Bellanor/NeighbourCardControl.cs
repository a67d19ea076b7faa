/*
 * Renders one card of the player's city roster: either a city member, with name, level, net worth,
 * investor grade, online status and an animated shopkeeper head, or an empty invite slot. The
 * card's data is a CardInfo, and its setter moves the member change subscription from the old
 * member to the new one. Initialize and Shutdown pair the city list and input subscriptions, so a
 * change to the member or to the list ends in UpdateUI. OnUpdateUI picks member or invite content,
 * chooses the skin by mayor, own player or other, and rebuilds the shopkeeper only when needed.
 */
using UnityEngine;
using TMPro;
using Spine.Unity;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using System;

namespace Bellanor
{
    public class NeighbourCardControl : CardControl
    {
        /// <summary>
        /// This is the item stored both in the list and in data. A null cityMember marks an invite
        /// slot, and slotIndex numbers those slots.
        /// </summary>
        public struct CardInfo
        {
            public CityMember cityMember;
            public int slotIndex;

            public CardInfo(CityMember cityMember, int slotIndex = 0)
            {
                this.cityMember = cityMember;
                this.slotIndex = slotIndex;
            }
        }

        // ---------------------------------------------------------------------
        // Members player views
        // ---------------------------------------------------------------------
        public RectTransform mayorCrown;
        public TextMeshProUGUI playerName;
        public Text asianFallbackName;
        public TextMeshProUGUI playerLevel;
        public TextMeshProUGUI playerRating;
        public TextMeshProUGUI playerGold;
        public RectTransform headRoot;

        public Image statusImage;
        public Sprite onlineSprite;
        public Sprite offlineSprite;

        public Image background;
        public Sprite cardNormalUp;
        public Sprite cardNormalDown;
        /// <summary>
        /// These pressed-state sprites are built in Awake and paired in OnUpdateUI with the
        /// matching up sprite on the background.
        /// </summary>
        SpriteState cardNormalSS;
        public Sprite cardPlayerUp;
        public Sprite cardPlayerDown;
        SpriteState cardPlayerSS;
        public Sprite cardMayorUp;
        public Sprite cardMayorDown;
        SpriteState cardMayorSS;
        public RectTransform cityMemberContent;

        public RectTransform emptyContent;
        public TextMeshProUGUI emptyCallToActionText;
        public TextMeshProUGUI emptyExtraInfoText;
       

        // ---------------------------------------------------------------------
        // Update data fields
        // ---------------------------------------------------------------------
        public override object data
        {
            get
            {
                return base.data;
            }
            set
            {
                // Removes the event on the member
                if (cityMember != null)
                {
                    // Unsubscribing before data is replaced stops the previous member's changes
                    // from redrawing this card once it shows someone else.
                    cityMember.callbackContext.onChanges -= OnCityMemberChange;
                }

                base.data = value;

                // Adds the event on the member
                if (cityMember != null)
                {
                    cityMember.callbackContext.onChanges += OnCityMemberChange;
                }

                // The object name ends in "_Invite" when the card holds no member, and has no
                // suffix otherwise.
                name = string.Format("NeighbourCardControl{0}", cityMember == null ? "_Invite" : string.Empty);
            }
        }
        
        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void Start()
        {
            base.Start();
            selectionButton.onClick.AddListener(OnSelection);
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();
            selectionButton.onClick.RemoveListener(OnSelection);
        }
       
        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void Awake()
        {
            base.Awake();
            
            // Only the pressed sprite is set here; the up sprite goes to background.sprite in
            // OnUpdateUI.
            cardNormalSS = new SpriteState
            {
                pressedSprite = cardNormalDown
            };
            cardMayorSS = new SpriteState
            {
                pressedSprite = cardMayorDown
            };
            cardPlayerSS = new SpriteState
            {
                pressedSprite = cardPlayerDown
            };
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void Initialize()
        {
            base.Initialize();
            Game.instance.user.City.members.onChange += OnCityMembersChange;
            Game.instance.user.City.members.onChildChange += OnCityMembersChange;
            // A mouse press outside any UI element clears this card's selection through
            // OnUnselection.
            Game.instance.inputManager.onMouseDownNotOverUi += OnUnselection;
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void Shutdown()
        {
            base.Shutdown();
            // Destroying the spawned head leaves headRoot empty, so the next OnUpdateUI spawns a
            // fresh shopkeeper.
            Utils.DestroyChildren(headRoot, true);
            Game.instance.user.City.members.onChange -= OnCityMembersChange;
            Game.instance.user.City.members.onChildChange -= OnCityMembersChange;
            Game.instance.inputManager.onMouseDownNotOverUi -= OnUnselection;
            // Assigning null goes through the data setter, which drops the subscription to the
            // member.
            data = null;
        }

        private void OnCityMembersChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        private void OnCityMemberChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }


        // ---------------------------------------------------------------------
        // Returns the cityMember being shown in this card.
        // null if this is not a valid member of the current city.
        // ---------------------------------------------------------------------
        CityMember cityMember
        {
            get
            {
                if (data != null)
                {
                    // data has to be a CardInfo here; any other non-null value makes this unboxing
                    // cast throw.
                    CardInfo cardInfo = (CardInfo)data;
                    return cardInfo.cityMember;
                }

                return null;
            }
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        City city
        {
            get
            {
                // This is non-null for every card that has data, invite cards included, so
                // OnUpdateUI runs for both kinds.
                return data != null ? Game.instance.user.City : null;
            }
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            // Stops the iso cam from moving
            if (IsoCamera.currentIsoCam != null)
            {
                // The camera is only locked here; nothing in this class unlocks it.
                IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
            }
        }
	

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        void SetName(string name)
        {
            // Names that IsAsianLanguage accepts go to the legacy Text field with the Asian font.
            // The other field is cleared so that only one name is visible.
            if (Game.instance.IsAsianLanguage(name))
            {
                playerName.text = string.Empty;
                asianFallbackName.font = Game.instance.asianFont;
                asianFallbackName.text = name;
            }
            else
            {
                asianFallbackName.text = string.Empty;
                playerName.text = name;
            }
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        protected override void OnUpdateUI()
        {
            if (city != null)
            {
                string mayorId = city.mayorId;

                if (cityMember != null)
                {
                    // City member content
                    cityMemberContent.gameObject.SetActive(true);
                    emptyContent.gameObject.SetActive(false);
                    background.color = Color.white;

                    // Show the centralized data
                    if (Game.instance.user.Id == cityMember.id)
                    {
                        playerLevel.text = Game.instance.user.Level.value.ToString();
                        playerGold.text = Utils.abreviateNumber((long)Game.instance.user.AchievementStats.nw);

                        SetName(Game.instance.user.Name);

                    }
                    else
                    {
                        playerLevel.text = cityMember.currentLevel.ToString();
                        playerGold.text = Utils.abreviateNumber((long)cityMember.currentAchievementStats.nw);
                        SetName(cityMember.name);
                    }

                    // Mayor crown
                    mayorCrown.gameObject.SetActive(cityMember.id == mayorId);

                    // Card background
                    if (cityMember.id == mayorId)
                    {
                        selectionButton.spriteState = cardMayorSS;
                        background.sprite = cardMayorUp;
                    }
                    else if (Game.instance.user.Id == cityMember.id)
                    {
                        selectionButton.spriteState = cardPlayerSS;
                        background.sprite = cardPlayerUp;
                    }
                    else
                    {
                        selectionButton.spriteState = cardNormalSS;
                        background.sprite = cardNormalUp;
                    }


                    //
                    // Updates the investor rating
                    //

                    float averageInvestment = 1.0f / city.members.Count;
                    float percentage = (long)cityMember.currentAchievementStats.investor / (float)city.totalInvestments;
                    float investorRatio = percentage / averageInvestment;

                    UpdateInvestorText(investorRatio);
                    
                    // An empty sign-in leaves MinValue, and an empty sign-out copies the sign-in
                    // time.
                    DateTime signInDateTime = DateTime.MinValue;
                    if (!String.IsNullOrEmpty(cityMember.signin))
                    {
                        signInDateTime = Convert.ToDateTime(cityMember.signin);
                    }

                    DateTime signOutDateTime = signInDateTime;
                    if (!String.IsNullOrEmpty(cityMember.signout))
                    {
                        signOutDateTime = Convert.ToDateTime(cityMember.signout);
                    }


                    // Online? Offline?
                    statusImage.sprite = (signInDateTime > signOutDateTime) ? onlineSprite : offlineSprite;

                    // Updates the shop-keeper
                    if (headRoot.childCount == 0)
                    {
                        SpawnShopkeeper();
                    }
                    else
                    {
                        SkeletonAnimation shopKeeper = headRoot.GetComponentInChildren<SkeletonAnimation>();
                        if (shopKeeper != null)
                        {
                            ShopkeeperPartsContainer shopKeeperParts = shopKeeper.GetComponent<ShopkeeperPartsContainer>();
                            if (cityMember.currentShopkeeper == null)
                            {
                                // Make sure the city always has a default shopkeeper setup!
                                SpawnShopkeeper();
                            }
                            else if (shopKeeperParts.shopKeeper != null && shopKeeperParts.shopKeeper.gender != cityMember.currentShopkeeper.gender)
                            {
                                SpawnShopkeeper();
                            }
                            else
                            {
                                // For the same gender, the existing instance is reused and only
                                // its parts are refreshed.
                                shopKeeperParts.shopKeeper = cityMember.currentShopkeeper;
                                shopKeeperParts.UpdateShopkeeperParts();
                            }
                        }
                    }
                }
                else
                {
                    // Invite content
                    cityMemberContent.gameObject.SetActive(false);
                    emptyContent.gameObject.SetActive(true);
                    // Invite cards always use the normal skin and show no extra info text.
                    selectionButton.spriteState = cardNormalSS;
                    background.sprite = cardNormalUp;
                    emptyCallToActionText.text = Game.instance.text.GetText("call_to_action_invite", isUpper: true);
                    emptyExtraInfoText.text = string.Empty;
                }
            }
        }

        private void SpawnShopkeeper()
        {
            // Reset the card information
            Utils.DestroyChildren(headRoot, true);
            // A Shopkeeper is created for a member that has none before the gender is read below.
            if(cityMember.shopkeeper ==null)
            {
                cityMember.shopkeeper = new Shopkeeper();
            }
            // Gender "m" picks "shop_keeper_male_front"; any other value picks the female prefab.
            string gendr = (string)cityMember.currentShopkeeper.gender == "m" ? "male" : "female";
            String prefabName = "shop_keeper_" + gendr + "_front";

            SkeletonAnimation newLook = Game.instance.assets.CloneGameObject<SkeletonAnimation>(prefabName);

            ShopkeeperPartsContainer shopKeeperParts = newLook.GetComponent<ShopkeeperPartsContainer>();
            shopKeeperParts.shopKeeper = cityMember.currentShopkeeper;

            newLook.transform.SetParent(headRoot, false);
            // A SortingGroup is added to the root and to each direct child so that SetChildLayer
            // has a sorting order to set. Parts without one are left unchanged by SetChildLayer.
            newLook.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>();
            for (int i=0; i<newLook.transform.childCount; i++)
            {
                Transform child = newLook.transform.GetChild(i);
                child.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>();
            }

            // The named parts get order 1 and the numbered parts get order 0, so the first group
            // draws over the second within the head.
            SetChildLayer(newLook, "wings", 1);
            SetChildLayer(newLook, "cape", 1);
            SetChildLayer(newLook, "hat", 1);
            SetChildLayer(newLook, "hair", 1);
            SetChildLayer(newLook, "tattoo", 1);
            SetChildLayer(newLook, "face", 1);
            SetChildLayer(newLook, "leftArm", 1);

            SetChildLayer(newLook, "0", 0);
            SetChildLayer(newLook, "1", 0);
            SetChildLayer(newLook, "2", 0);
            SetChildLayer(newLook, "3", 0);
        }


        private void SetChildLayer(SkeletonAnimation shopKeeper, String childName, int layerIndex)
        {
            // Missing parts, and parts without a SortingGroup, are skipped quietly, so a prefab
            // that lacks some of these names still spawns.
            GameObject child = UnityEngineUtil.GetChildGameObject(shopKeeper.gameObject, childName);
            if (child==null)
            {
                return;
            }
            SortingGroup sorter = child.GetComponent<SortingGroup>();
            if (sorter == null)
            {
                return;
            }
            sorter.sortingOrder = layerIndex;
        }
        // -----------------------------------------------
        // -----------------------------------------------
        void OnSelection()
        {
            // Selection is set by the card's button here and cleared by a mouse press outside the
            // UI.
            selected = true;
            // -----------------------------------------------
            // Play Click Sound
            // -----------------------------------------------
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        // -----------------------------------------------
        // -----------------------------------------------
        void OnUnselection()
        {
            if (selected)
            {
                selected = false;
            }
        }

        // ---------------------------------------------------------------------
        // ---------------------------------------------------------------------
        void UpdateInvestorText(float investorRatio)
        {
            // Grades run from SSS down to E, and the thresholds are checked from the highest down,
            // so the first match wins. For example, a ratio of 0.8 fails the check for 1 and
            // passes the check for 0.75, giving B. Anything below 0.01, or a NaN ratio, fails
            // every check and gives E.
            if (investorRatio >= 30)
            {
                playerRating.text = "<#ff00a1>SSS</color>";
            }
            else if (investorRatio >= 15)
            {
                playerRating.text = "<#00ffde>SSS</color>";
            }
            else if (investorRatio >= 10)
            {
                playerRating.text = "<#79fffa>SS</color>";
            }
            else if (investorRatio >= 5)
            {
                playerRating.text = "<#c0f7ff>S</color>";
            }
            else if (investorRatio >= 1)
            {
                playerRating.text = "<#0acd00>A</color>";
            }
            else if (investorRatio >= .75f)
            {
                playerRating.text = "<#ffe400>B</color>";
            }
            else if (investorRatio >= .25f)
            {
                playerRating.text = "<#ff7e00>C</color>";
            }
            else if (investorRatio >= .01f)
            {
                playerRating.text = "<#ff3600>D</color>";
            }
            else
            {
                playerRating.text = "<#c30900>E</color>";
            }

        }
    }

}
