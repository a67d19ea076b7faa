/*
 * A list card for one hero. It shows the hero's name, level progress, power, skill icons and
 * status, and it loads a Spine mini body asynchronously. The card's data is a CardInfo that
 * bundles the selector mode, the hero (a Customer) and the quest data. Setting the data moves the
 * subscriptions to the hero's quest, to the hero's equipment changes and to the user's modifier,
 * and each of these calls UpdateUI. OnUpdateUI rebuilds the static parts through the Update*
 * helpers. Update() runs every frame to refresh countdown text and to cycle the idle animations. A
 * tap marks the card selected, and a long press opens the hero detail view.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using TMPro;
using UnityEngine.EventSystems;
using Spine.Unity;

namespace Bellanor
{
    public class HeroCardControl : CardControl
    {
        /// <summary>
        /// The payload stored in the card's data. The hero getter casts data with "as Customer", so
        /// any other object here gives a null hero and the card stays blank.
        /// </summary>
        public class CardInfo
        {
            public HeroControl.Mode mode;
            public object data;
            public QuestData questData;

            public CardInfo(HeroControl.Mode mode, object data, QuestData questData)
            {
                this.mode = mode;
                this.data = data;
                this.questData = questData;
            }
        }

        public RectTransform heroPrefabHolder;
        public TMPro.TextMeshProUGUI heroName;
        public TMPro.TextMeshProUGUI notificationText;
        public Slider heroLevelProgress;
        public Image levelProgressFill;
        public Sprite greenFill;
        public Sprite grayFill;
        public TMPro.TextMeshProUGUI maxLevelText;
        public RectTransform heroPower;
        public TextMeshProControl heroPowerText;
        public Image heroPowerIcon;
        public Sprite heroPowerSet;
        public Sprite heroPowerCity;
        public Sprite heroPowerBoth;
        public RectTransform heroSkillsRect;
        public TMPro.TextMeshProUGUI heroSkillsTitle;
        public ImageLoader[] heroSkillsImages;
        public RectTransform status;
        public Image statusImage;
        public TMPro.TextMeshProUGUI statusText;
        public Image brokenItemsImage;
        public Image pvpPartyMemberImage;
        public Sprite ready;
        public Sprite resting;
        public Sprite healing;
        public Sprite questing;
        public TMPro.TextMeshProUGUI castleRequirementText;
        public Image background;
        public Sprite normalCardUp;
        public Sprite normalCardDown;
        /// <summary>
        /// Pressed-state sprite sets built in Awake. UpdateStatus swaps them onto selectionButton
        /// together with the matching up sprite on the background.
        /// </summary>
        private SpriteState normalSS;
        public Sprite redCardUp;
        public Sprite redCardDown;
        private SpriteState redSS;
        public Sprite grayCardUp;

        /// <summary>
        /// The instance of the loaded body prefab. UpdateHero compares its name against the asset
        /// name to avoid reloading the same body.
        /// </summary>
        private GameObject _heroBody;
        private SkeletonAnimation _skeletonAnim;
        /// <summary>
        /// Seconds spent in the ready state since the last idle2 play. It is compared against
        /// _randomAnimTimerInterval.
        /// </summary>
        private float _idleTimerAnim;
        private float _randomAnimTimerInterval;
        /// <summary>
        /// The quest whose Party contains this hero, found when data is set and used by Update for
        /// the questing countdown.
        /// </summary>
        private Quest _quest;

        private LoadingReference _bodyReference;
        /// <summary>
        /// True while the hero's cooldown is running. It lets Update run one full UpdateUI on the
        /// first frame after the cooldown ends.
        /// </summary>
        private bool _isInCooldown = false;

        public override object data
        {
            get
            {
                return base.data;
            }

            // Unsubscribing happens before base.data changes because hero reads through data. Done
            // afterwards, the handlers would be removed from the new hero instead of the old one
            // and the old hero would keep calling back into this card.
            set
            {
                if (_quest != null)
                {
                    _quest.callbackContext.onChanges -= onQuestChange;
                }

                if (hero != null)
                {
                    hero.onEquipmentChanges -= OnHeroEquipmentChanges;
                    if (Game.instance.user != null && Game.instance.user.Modifier != null)
                    {
                        Game.instance.user.Modifier.onChange -= OnModifierChange;
                    }
                }

                base.data = value;

                if (data != null)
                {
                    // Only quests with a positive End or the "done" state are considered. A match
                    // both stores the quest and subscribes to its changes.
                    foreach (Quest q in Game.instance.user.Quests)
                    {
                        if (q.End.value > 0 || (string)q.State == "done")
                        {
                            foreach (string uid in q.Party)
                            {
                                if (uid == (string)hero.Uid)
                                {
                                    _quest = q;
                                    _quest.callbackContext.onChanges += onQuestChange;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (hero != null)
                {
                    hero.onEquipmentChanges += OnHeroEquipmentChanges;
                    Game.instance.user.Modifier.onChange += OnModifierChange;
                    // For example, hero uid "h1" in PvPSelector mode names the object "PvPh1Card",
                    // and in other modes "h1Card".
                    gameObject.name = (mode == HeroControl.Mode.PvPSelector ? "PvP" : string.Empty) + hero.Uid.value + "Card";
                }
            }
        }

        /// <summary>
        /// Null both when no data is set and when CardInfo.data is not a Customer.
        /// </summary>
        private Customer hero
        {
            get
            {
                if (data != null)
                {
                    return (data as CardInfo).data as Customer;
                }
                return null;
            }
        }

        /// <summary>
        /// Unlike hero and questData this has no null guard, so it may only be read while data is
        /// set.
        /// </summary>
        private HeroControl.Mode mode
        {
            get
            {
                return (data as CardInfo).mode;
            }
        }

        private QuestData questData
        {
            get
            {
                if (data != null)
                {
                    return (data as CardInfo).questData;
                }
                return null;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // The integer overload of Random.Range excludes its maximum, so the first idle2 delay
            // is a whole number of seconds from 5 to 14.
            _randomAnimTimerInterval = UnityEngine.Random.Range(5,15);
            // Enables the long-press detection that drives onLongPress, which opens the detail
            // view through OnInfo.
            useLongPress = true;

            normalSS = new SpriteState();
            normalSS.pressedSprite = normalCardDown;

            redSS = new SpriteState();
            redSS.pressedSprite = redCardDown;
        }

        protected override void Initialize()
        {
            base.Initialize();

            selectionButton.onClick.AddListener(OnSelection);
            onLongPress += OnInfo;

            // The body prefab is loaded through this reference. Each completed load arrives in
            // OnLoadBody, which parents the instance into heroPrefabHolder.
            _bodyReference = new LoadingReference();
            _bodyReference.OnAsyncResult += OnLoadBody;
        }

        protected override void Shutdown()
        {
            base.Shutdown();

            // Going through the data setter drops the quest, equipment and modifier subscriptions
            // before the card is torn down.
            data = null;

            selectionButton.onClick.RemoveListener(OnSelection);
            onLongPress -= OnInfo;

            _bodyReference.OnAsyncResult -= OnLoadBody;
            _bodyReference.Unload();
            
            Utils.DestroyChildren(heroPrefabHolder, true);
        }

        protected override void Start()
        {
            base.Start();
        }

        private void OnModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        private void OnHeroEquipmentChanges()
        {
            UpdateUI();
        }

        private void onQuestChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// The helpers each read the hero fresh, so their order only matters for
        /// UpdateNotification, which must run before the hero is marked seen below.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (hero != null)
            {
                UpdateHero();
                UpdateStatus();
                UpdateHeroPower();
                UpdateHeroSkills();
                UpdateNotification();

                //Check the flags
                selectionButton.interactable = true;
                // A forced hero makes every other card non-interactable. Otherwise only pvp-locked
                // heroes in the PvP selector are blocked.
                if (Game.instance.user.ForceSelectHero != null)
                {
                    selectionButton.interactable = Game.instance.user.ForceSelectHero == (string)hero.Uid;
                }
                else
                {
                    selectionButton.interactable = !(mode == HeroControl.Mode.PvPSelector && hero.isPvpLocked);
                }
                
                // The "new" label was already set from the unseen state in this pass. Marking the
                // hero seen here clears it on the next update.
                if (Game.instance.recentUnlockManager.customers.HasNotSeen(hero.data))
                {
                    Game.instance.recentUnlockManager.customers.SetSeen(hero.data);
                }

                // The flag is set locally and sent to the server only when it is missing, so
                // repeated updates send the command once per flag.
                if (!Game.instance.user.Flags.HasFlag(hero.data.flag))
                {
                    Game.instance.user.Flags.SetFlag(hero.data.flag, true);
                    Game.instance.ServerSend("command", "SetFlag", "flag", hero.data.flag, "value", true);
                }
            }
        }

        private void UpdateNotification()
        {
            notificationText.text = hero != null && Game.instance.recentUnlockManager.customers.HasNotSeen(hero.data) ? $"{Utils.FormatTitle(Game.instance.text.GetText("new"))}!" : string.Empty;
        }

        /// <summary>
        /// On anything but SUCCESS nothing is instantiated and the holder stays empty. The holder
        /// was cleared before the load started.
        /// </summary>
        private void OnLoadBody(LoadResult result)
        {
            if (result == LoadResult.SUCCESS)
            {
                _heroBody = _bodyReference.Instanciate<GameObject>();
                // Passing false keeps the prefab's local position and scale relative to the
                // holder.
                _heroBody.transform.SetParent(heroPrefabHolder.transform, false);

                _skeletonAnim = _heroBody.GetComponentInChildren<SkeletonAnimation>();
                if (_skeletonAnim != null)
                {
                    // The PvP selector always idles, and pvp-locked heroes also get a saturation
                    // changer on their mesh. Outside PvP, a negative QuestAt (questing) walks, a
                    // running cooldown shows injured or idle, and a ready hero idles.
                    if (mode == HeroControl.Mode.PvPSelector)
                    {
                        _skeletonAnim.AnimationName = "idle";

                        if(hero.isPvpLocked)
                        {
                            MeshRenderer meshrender = _heroBody.GetComponentInChildren<MeshRenderer>();
                            if(meshrender != null)
                            {
                                meshrender.gameObject.AddComponent<SpineSaturateMaterialChanger>();
                            }
                        }
                    }
                    else if(hero.QuestAt < 0)
                    {
                        _skeletonAnim.AnimationName = "walking";
                    }
                    else if (hero.LocalNextQuestAt > DateTime.Now)
                    {
                        if(hero.IsInjured)
                        {
                            _skeletonAnim.AnimationName = "injured";
                            _skeletonAnim.Initialize(true);
                        }
                        else
                        {
                            _skeletonAnim.AnimationName = "idle";
                        }
                    }
                    else
                    {
                        _skeletonAnim.AnimationName = "idle";
                    }
                }
            }
        }

        /// <summary>
        /// Name, level bar and max-level text are reset first. They are filled in only for unlocked
        /// heroes that are not pvp-locked in the PvP selector.
        /// </summary>
        private void UpdateHero()
        {
            heroName.text = string.Empty;

            if (hero != null)
            {
                //Update UI
                maxLevelText.text = string.Empty;
                heroLevelProgress.gameObject.SetActive(false);

                if(!hero.isLocked)
                {
                    if(mode != HeroControl.Mode.PvPSelector || !hero.isPvpLocked)
                    {
                        heroLevelProgress.gameObject.SetActive(true);
                        heroName.text = $"{hero.data.name}, {Utils.FormatTitle(Game.instance.text.GetText("abbrevLevel"))}.{hero.Level}";

                        // At max level with no further unlock, the bar is replaced by the
                        // max-level text. With an unlock, a full gray bar is shown (range 0 to 1,
                        // value 1).
                        if(hero.Level >= hero.maxLevel)
                        {
                            if (hero.unlock == null)
                            {
                                heroLevelProgress.gameObject.SetActive(false);
                                maxLevelText.text = Game.instance.text.GetText("max_level");
                            }
                            else
                            {
                                levelProgressFill.sprite = grayFill;
                                heroLevelProgress.minValue = 0;
                                heroLevelProgress.maxValue = 1;
                                heroLevelProgress.value = 1;
                            }
                        }
                        else
                        {
                            // Below max level the bar spans 0 to nextLevelXp, so Xp 250 of 1000
                            // fills a quarter in green.
                            heroLevelProgress.minValue = 0;
                            heroLevelProgress.maxValue = hero.nextLevelXp;
                            heroLevelProgress.value = hero.Xp;
                            levelProgressFill.sprite = greenFill;
                        }
                    }
                }
            }

            //UPDATE  Pvp Hero Requirement
            castleRequirementText.text = string.Empty;
            if (mode == HeroControl.Mode.PvPSelector && hero.isPvpLocked)
            {
                HeroUnlockData unlock = Game.instance.data.FindPvpHeroUnlock((string)hero.Uid);
                if (unlock != null)
                {
                    // Built from two localized labels followed by the improvement level required
                    // to unlock the hero for PvP.
                    castleRequirementText.text = $"{Game.instance.text.GetText("pve_locked_invest")} {Game.instance.text.GetText("level_short")} {unlock.improvementData.level}";
                }
            }

            //Update BODY
            if (_heroBody != null && _heroBody.name == hero.data.miniAsset + "Card(Clone)")
            {
                return;
            }

            // A different or missing body is cleared before the new load. OnLoadBody fills the
            // holder when the load finishes.
            Utils.DestroyChildren(heroPrefabHolder, true);

            if (hero != null && !hero.isLocked)
            {
                _skeletonAnim = null;// null even if the body exist to ready the AnimationComplete
                _bodyReference.LoadAsync(hero.data.miniAsset + "Card", typeof(GameObject));
            }
        }

        /// <summary>
        /// Defaults to the normal card. Outside PvP, an unlocked hero shows the status badge, and
        /// the card turns red while questing or in cooldown. A pvp-locked hero in the PvP selector
        /// gets the gray background but keeps the normal pressed sprite.
        /// </summary>
        private void UpdateStatus()
        {
            background.sprite = normalCardUp;
            selectionButton.spriteState = normalSS;

            status.gameObject.SetActive(false);
            if (hero.isLocked == false && mode != HeroControl.Mode.PvPSelector)
            {
                status.gameObject.SetActive(true);
                if (hero.QuestAt < 0 || hero.LocalNextQuestAt > DateTime.Now)
                {
                    background.sprite = redCardUp;
                    selectionButton.spriteState = redSS;
                }
            }
            else if (mode == HeroControl.Mode.PvPSelector && hero.isPvpLocked)
            {
                background.sprite = grayCardUp;
            }

            pvpPartyMemberImage.gameObject.SetActive(false);
            // The broken-items icon takes precedence. The PvP party marker is checked only when
            // nothing is broken, and only in the PvP selector against the uids in
            // PvPGround.EDIT_TEAM.
            if (hero.HasBrokenItems)
            {
                brokenItemsImage.gameObject.SetActive(true);
            }
            else
            {
                brokenItemsImage.gameObject.SetActive(false);

                if (mode == HeroControl.Mode.PvPSelector)
                {
                    foreach (string id in PvPGround.EDIT_TEAM)
                    {
                        if (id == (string)hero.Uid)
                        {
                            pvpPartyMemberImage.gameObject.SetActive(true);
                            break;
                        }
                    }
                }
            }
        }

        private void UpdateHeroPower()
        {
            //Update Power
            heroPower.gameObject.SetActive(false);

            if(hero.isLocked == false)
            {
                if(mode != HeroControl.Mode.PvPSelector || !hero.isPvpLocked)
                {
                    heroPower.gameObject.SetActive(true);
                    heroPowerIcon.gameObject.SetActive(false);

                    // The second argument asks for PvP power when the card is in the PvP selector.
                    var powerData = hero.GetHeroPowerInfo(null, mode == HeroControl.Mode.PvPSelector);

                    heroPowerText.text = Utils.FormatNumber(powerData.power, ',');

                    // In PvP only the equipment-set bonus is shown. Elsewhere a boostModifier of
                    // at least 0.25 wins. For example, 0.3 with set power 10 gives "boosted" with
                    // the combined icon, 0.1 with set power 10 gives "setboosted" with the set
                    // icon, and 0.3 with no set power gives "boosted" with the city icon.
                    if (mode == HeroControl.Mode.PvPSelector)
                    {
                        if (powerData.equipSetPower > 0)
                        {
                            heroPowerText.SetMaterial("setboosted");
                            heroPowerIcon.gameObject.SetActive(true);
                            heroPowerIcon.sprite = heroPowerSet;
                        }
                        else
                        {
                            heroPowerText.SetMaterial("notboosted");
                        }
                    }
                    else
                    {
                        if (powerData.boostModifier >= .25)
                        {
                            heroPowerText.SetMaterial("boosted");
                            heroPowerIcon.gameObject.SetActive(true);
                            if (powerData.equipSetPower > 0)
                            {
                                heroPowerIcon.sprite = heroPowerBoth;
                            }
                            else
                            {
                                heroPowerIcon.sprite = heroPowerCity;
                            }
                        }
                        else if (powerData.equipSetPower > 0)
                        {
                            heroPowerText.SetMaterial("setboosted");
                            heroPowerIcon.gameObject.SetActive(true);
                            heroPowerIcon.sprite = heroPowerSet;
                        }
                        else
                        {
                            heroPowerText.SetMaterial("notboosted");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follower and Leader selectors show the hero's regular powers, while the PvP selector
        /// shows PvP powers. Other modes leave the panel hidden. Both loops stop at the number of
        /// image slots.
        /// </summary>
        private void UpdateHeroSkills()
        {
            heroSkillsRect.gameObject.SetActive(false);

            if (hero.isLocked == false)
            {
                if(mode != HeroControl.Mode.PvPSelector || !hero.isPvpLocked)
                {
                    if (mode == HeroControl.Mode.FollowerSelector || mode == HeroControl.Mode.LeaderSelector)
                    {
                        heroSkillsRect.gameObject.SetActive(true);
                        heroSkillsTitle.text = Game.instance.text.GetText(mode == HeroControl.Mode.LeaderSelector ? "disciplines_leader" : "disciplines");

                        for (int i = 0; i < hero.PowersInfo.Count; ++i)
                        {
                            if(i >= heroSkillsImages.Length)
                            {
                                break;
                            }

                            var powerData = hero.PowersInfo[i];                            
                            ImageLoader img = heroSkillsImages[i];
                            // In leader mode a power without the "leader" condition hides its
                            // whole slot. A power whose level requirement is unmet keeps the slot
                            // frame but hides the icon.
                            if (mode == HeroControl.Mode.LeaderSelector && powerData.power.condition != "leader")
                            {
                                img.transform.parent.gameObject.SetActive(false);
                            }
                            else if (hero.Level >= powerData.levelReq)
                            {
                                img.transform.parent.gameObject.SetActive(true);
                                img.gameObject.SetActive(true);

                                // When the uid ends in a digit, that digit becomes "1" so every
                                // level shares one image. For example "fireball3" loads
                                // "fireball1_small", or "fireball1" in leader mode. A uid ending
                                // in a letter is used unchanged.
                                string level = powerData.power.uid.Substring(powerData.power.uid.Length - 1);
                                int level_int = 0;
                                bool dirty = int.TryParse(level, out level_int);
                                //remove the level of the skill for the image
                                string powerUid = dirty ? powerData.power.uid.Substring(0, powerData.power.uid.Length - 1) + "1" : powerData.power.uid;
                                img.LoadAsync(powerUid + (mode == HeroControl.Mode.LeaderSelector ? string.Empty : "_small"));
                            }
                            else
                            {
                                img.transform.parent.gameObject.SetActive(true);
                                img.gameObject.SetActive(false);
                            }
                        }
                    }
                    else if (mode == HeroControl.Mode.PvPSelector)
                    {
                        heroSkillsRect.gameObject.SetActive(true);
                        heroSkillsTitle.text = Game.instance.text.GetText("pvp_power");

                        for(int i = 0; i < hero.pvpPowersInfo.Count; ++i)
                        {
                            if (i >= heroSkillsImages.Length)
                            {
                                break;
                            }

                            var powerData = hero.pvpPowersInfo[i];

                            ImageLoader img = heroSkillsImages[i];

                            // A PvP power's icon appears once the hero's Story reaches the power's
                            // storyReq. Below that the slot frame stays but the icon is hidden.
                            if (hero.Story >= powerData.storyReq)
                            {
                                img.transform.parent.gameObject.SetActive(true);
                                img.gameObject.SetActive(true);
                                img.LoadAsync(powerData.pvpPowerData.assetName + "_small");
                            }
                            else
                            {
                                img.transform.parent.gameObject.SetActive(true);
                                img.gameObject.SetActive(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame and handles four states in order: questing, recovering, the first frame
        /// after recovery, and ready. The early return covers frames before data or the user's
        /// modifier exist.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (data == null || Game.instance.user == null || Game.instance.user.Modifier == null)
            {
                return;
            }

            if (hero != null && !hero.isLocked)
            {
                if (hero.QuestAt < 0)// Questing
                {
                    if (_quest != null)
                    {
                        // A quest in the "done" state shows "completed" instead of a countdown,
                        // regardless of its completion time.
                        TimeSpan duration =  _quest.LocalCompleteAt.Get() - DateTime.Now;
                        if ((string)_quest.State == "done")
                        {
                            duration = TimeSpan.Zero;
                        }

                        statusText.text = (string)_quest.State == "done" ? Game.instance.text.GetText("completed") : Utils.FormatTimeSpan(duration);
                    }
                    else
                    {
                        statusText.text = Game.instance.text.GetText("completed");
                    }
                    
                    statusImage.sprite = questing;
                }
                else if (hero.LocalNextQuestAt > DateTime.Now)// recovering
                {
                    // Remembering the cooldown lets the branch below refresh the card once when
                    // LocalNextQuestAt passes. Without it the card would stay red with the resting
                    // or healing sprite.
                    _isInCooldown = true;
                    TimeSpan duration = hero.LocalNextQuestAt.Get() - DateTime.Now;

                    if(hero.IsInjured)
                    {
                        statusImage.sprite = healing;
                    }
                    else
                    {
                        statusImage.sprite = resting;
                    }

                    statusText.text = Utils.FormatTimeSpan(duration);
                }
                else if (_isInCooldown)
                {
                    // STOP SHOW COOLDOWN AND RESET TO IDLE
                    UpdateUI();
                    if (_skeletonAnim != null)
                    {
                        _skeletonAnim.AnimationName = "idle";
                    }        
                    _isInCooldown = false;
                }
                else// ready/idle
                {
                    statusText.text = Game.instance.text.GetText("quest_preparation_ready");
                    statusImage.sprite = ready;
                    if (_skeletonAnim != null)
                    {
                        _idleTimerAnim += Time.deltaTime;
                        // The name check stops idle2 from restarting while it plays. For example,
                        // with an interval of 8, idle2 starts about 8 seconds into the ready
                        // state, and a new interval of 5 to 14 seconds starts counting from zero.
                        if (_idleTimerAnim > _randomAnimTimerInterval && _skeletonAnim.AnimationName != "idle2")
                        {
                            _skeletonAnim.AnimationName = "idle2";
                            _skeletonAnim.state.Complete += AnimComplete;
                            _randomAnimTimerInterval = UnityEngine.Random.Range(5, 15);
                            _idleTimerAnim = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the body to idle after idle2 finishes and unsubscribes, so each idle2 play
        /// triggers this handler once.
        /// </summary>
        private void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            _skeletonAnim.AnimationName = "idle";
            state.Complete -= AnimComplete;
        }

        /// <summary>
        /// Sets the base card's selected state. The surrounding list reports the selection from
        /// there.
        /// </summary>
        private void OnSelection()
        {
            selected = true;
        }

        /// <summary>
        /// Opened by a long press, it shows the detail view for this card's hero.
        /// </summary>
        private void OnInfo()
        {
            ViewDetail detailView = Game.instance.views.ViewCreate<ViewDetail>();
            detailView.hero = hero;
            detailView.ViewShow();
        }
    }
}
