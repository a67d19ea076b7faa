/*
 * Shows one hero's result after a quest: the XP bar and level, the injured or resting status with
 * a countdown to the next quest, an optional story line or loot reward bubble, and the hero's
 * animated Spine body. Everything it shows comes from the QuesterResultInfo held in data, so data
 * must be set before Start and OnUpdateUI run. OnUpdateUI seeds the sliders from the hero's old XP
 * and level. A lazily created QuesterResultMachine, ticked through the game scheduler, then pops
 * the panel in and sets the pose. Outside callers step the XP animation with TweenXp, LevelUpHero
 * and the reward methods. The XP tween sound is reference counted in static fields that every
 * instance shares.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using TMPro;
using UnityEngine.UI;
using Spine.Unity;
using DarkTonic.MasterAudio;
using Priority = Bellanor.Scheduler.Priority;

namespace Bellanor
{
	public class QuesterResultControl : ObjectControl
	{
		public Button heroSelectionButton;
		public Transform root;
		public RectTransform rewardContent;
		public ImageLoader rewardImage;
		public Outline rewardImageOutline;
		/// <summary>
		/// Created by UpdateQuestReward only for item rewards. SetRewardContentSelectionColor tints
		/// it when it is non-null.
		/// </summary>
		public ItemControl itemControl { get; set; }
		public ItemControl itemControlPrefab;
		public TextMeshPro rewardText;
		public Material rewardNormalMaterial;
		public Material rewardBoostedMaterial;
		public Image rewardLoot;
		public ButtonToggleController rewardToggle;

		public RectTransform heroPanel;
		public RectTransform statusPanel;
		public RectTransform timePanel;
		public RectTransform brokenItemsPanel;
		public TextMeshProUGUI brokenAmountText;
		public Image statusInjuredImage;
		public Image statusRestingImage;
		public Image statusReadyImage;
		public UIGlow statusReadyGlow;
		public TextMeshProUGUI statusTimerText;
		public Slider xpSlider;
		/// <summary>
		/// Built in OnUpdateUI starting at the old XP value, so OnUpdateUI must run before any
		/// TweenXp call.
		/// </summary>
		public SliderTweener xpTweener { get; set; }
		/// <summary>
		/// Preview bar that is set straight to the target value before xpSlider tweens toward it,
		/// so it shows where the tween will end.
		/// </summary>
		public Slider nextLevelXpSlider;
		public Image sliderFill;
		public TextMeshProUGUI maxLevelText;

		public TextMeshProUGUI heroLevel;
		public RectTransform shieldLevel;

		public Image heroShadow;
		public Sprite shadowNormal;
		public Sprite shadowInjured;
		public Image rewardBubbleBackground;
		/// <summary>
		/// Tint used for the reward bubble, text and image when the reward is not selected.
		/// </summary>
		public Color transparent;
		public Image extraLootArrow;
		public Image bubbleOutline;

		public RectTransform storyPanel;
		public TextMeshProUGUI storyText;

		public Animation anim;
		public AnimationClip popIn;
		public AnimationClip rewardPopIn;
		public AnimationClip rewardPopOut;
		public AnimationClip infoPopIn;
		public AnimationClip rewardSelected;
		public AnimationClip rewardUnselected;

		/// <summary>
		/// Loads the hero's card prefab asynchronously. OnBodyLoad instantiates the result.
		/// </summary>
		private LoadingReference _heroBodyRef;
		public SkeletonAnimation skeletonAnim	{ get; set; }

		public Transform levelUpFxLocation;
		public ParticleSystem levelUpFx;
		/// <summary>
		/// Filled on the first StartParticles call and reused after that.
		/// </summary>
		private ParticleSystem[] xpParticles;
		public RectTransform xpParticlePanel;

		/// <summary>
		/// Read every frame by Update, which then shows the ready image and glow in place of the
		/// injured or resting image.
		/// </summary>
		private bool _statusIsBlinking;
		private bool _canAnimLoot;

		/// <summary>
		/// Cleared by OnHeroChange whenever the hero's Xp or Level changes. OnHeroSelect refuses to
		/// open the detail view while it is false.
		/// </summary>
		public bool hasFinishedXpGain					{ get; set; }
		public bool skipAllAnims							{ get; set; }
		public bool canOpenDetailControl		{ get; set; }
		public bool hasShownRollReward      { get; set; }

		/// <summary>
		/// These read through data cast with "as". If data is not a QuesterResultInfo, the cast
		/// gives null and every access throws a NullReferenceException.
		/// </summary>
		public HeroStatus status						{ get { return (data as QuesterResultInfo).status; } }
		public Customer hero                { get { return (data as QuesterResultInfo).hero; } }
		public bool isStoryLeader           { get { return (data as QuesterResultInfo).isStoryLeader; } }
		public bool isStorySuccess          { get { return (data as QuesterResultInfo).isStorySuccess; } }
		public bool isAdventure             { get { return (data as QuesterResultInfo).isAdventure; } }
		public string pveUid                { get { return (data as QuesterResultInfo).pveUid; } }
		public bool pveLootable             { get { return (data as QuesterResultInfo).pveLootable; } }

		public bool hasShownLoot            { get; set; }
		public bool hasLootedReward         { get; set; }
		public bool lockRewardToggle        { get; set; }
		/// <summary>
		/// The loot bubble only animates for adventures whose hero survived, and only while the
		/// toggle is not locked.
		/// </summary>
		private bool canUpdateLoot          { get { return !this.lockRewardToggle && this.isAdventure && this.status.alive; } }

		/// <summary>
		/// Setting this re-runs UpdateRewardUI at once, so assigning true is what triggers the loot
		/// pop-in.
		/// </summary>
		public bool canAnimLoot
		{
			get { return this._canAnimLoot; }
			set
			{
				this._canAnimLoot = value;
				this.UpdateRewardUI();
			}
		}
		/// <summary>
		/// hasShownLoot ends up true on both branches. In the animated branch it is set from the
		/// rewardPopIn callback, not right away.
		/// </summary>
		public void UpdateRewardUI()
		{
			if (this.canUpdateLoot && this.canAnimLoot)
			{
				this.rewardBubbleBackground.gameObject.SetActive(true);
				IEnumerator seq = this.anim.PlayQueueWithOptions(this.rewardPopIn.name, delegate
				{
					this.hasShownLoot = true;
				});
				this.StartCoroutine(seq);

				this.SetRewardContentSelection(true);
			}
			else
			{
				this.hasShownLoot = true;
			}
		}

		QuesterResultMachine _machine;
		/// <summary>
		/// Created on first access. Its constructor already places it in
		/// QuesterResultWaitForReturn.
		/// </summary>
		public QuesterResultMachine machine
		{
			get
			{
				if (this._machine == null)
				{
					this._machine = new QuesterResultMachine("QuesterResultMachine", this);
				}
				return this._machine;
			}
		}

		protected override void Awake()
		{
			base.Awake();

			this._heroBodyRef = new LoadingReference();
			this._heroBodyRef.OnAsyncResult += OnBodyLoad;
		}

		protected override void Start()
		{
			base.Start();

			// Registered here and unregistered in OnDestroy, so the machine is only ticked while
			// this control exists.
			Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Priority.Fsm);

			this.heroSelectionButton.onClick.AddListener(OnHeroSelect);
			// Reads hero from data, so the QuesterResultInfo must already be assigned when Start
			// runs.
			this.hero.callbackContext.onChanges += OnHeroChange;

			this.heroPanel.gameObject.SetActive(false);

			this.maxLevelText.text = Game.instance.text.GetText("max_level");
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			this.heroSelectionButton.onClick.RemoveListener(OnHeroSelect);
			this.hero.callbackContext.onChanges -= OnHeroChange;

			this._heroBodyRef.OnAsyncResult -= OnBodyLoad;
			this._heroBodyRef.Unload();

			// The sound lives in a static field shared by every instance, so destroying this
			// control stops it.
			if(_xpTweenerSound != null)
			{
				_xpTweenerSound.ActingVariation.Stop();
			}

			Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
		}

		void UpdateFsm()
		{
			// Update calls are skipped until the machine reports started.
			if (this.machine.started)
			{
				this.machine.Update();
			}
		}

		/// <summary>
		/// Refreshes the shadow and broken-items panel and plays a fist pump. It then clears
		/// hasFinishedXpGain if any changed field is Xp or Level; the break stops at the first such
		/// match.
		/// </summary>
		void OnHeroChange(object sender, CallbackArgs e)
		{
			if (this.hero.IsReady)
			{
				this.heroShadow.sprite = this.shadowNormal;
				this.heroShadow.color = new Color(1, 1, 1, 0.5f);
			}

			if (this.hero.HasBrokenItems == false)
			{
				this.brokenItemsPanel.gameObject.SetActive(false);
			}

			FistPump();

			foreach (CallbackArg arg in e)
			{
				FieldArg fieldArg = arg as FieldArg;
				if (fieldArg != null)
				{
					if (fieldArg.id == this.hero.Xp.id || fieldArg.id == this.hero.Level.id)
					{
						this.hasFinishedXpGain = false;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Chooses the bar scale from the old level. Without a level up the maximum is the current
		/// nextLevelXp. After a level up it is oldNextLevelXp, so the bar first fills the old
		/// level. Example: oldLevel 3, Level 4, oldXp 80, oldNextLevelXp 100 makes the bar start at
		/// 80/100.
		/// </summary>
		protected override void OnUpdateUI()
		{
			this.xpSlider.minValue = 0;
			this.nextLevelXpSlider.minValue = 0;

			if (this.hero.Level == this.hero.oldLevel)
			{
				this.xpSlider.maxValue = (float)this.hero.nextLevelXp;
			}
			else
			{
				this.xpSlider.maxValue = (float)this.hero.oldNextLevelXp;
			}

			this.xpSlider.value = (float)this.hero.oldXp;

			this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
			this.nextLevelXpSlider.value = (float)this.hero.oldXp;

			// Cleared after reading, so a second OnUpdateUI call would start the bar at zero.
			this.hero.oldXp = 0;

			this.heroLevel.text = this.hero.oldLevel.ToString();

			this.xpTweener = new SliderTweener(this.xpSlider, this.xpSlider.value);

			this.storyPanel.gameObject.SetActive(false);
			this.rewardContent.gameObject.SetActive(false);
			this.rewardImageOutline.enabled = false;

			if (this.isStoryLeader && this.isStorySuccess)
			{
				this.storyPanel.gameObject.SetActive(true);
				// The key is the hero Uid followed by the story number padded to two digits (3
				// becomes "03"). The failure key below uses the story number plus one.
				this.storyText.text = Game.instance.data.GetDialog(string.Format("{0}{1,2:00}_success", this.hero.Uid, this.hero.Story.value), true);
			}
            else if (this.isStoryLeader && !this.isStorySuccess)
            {
				this.storyPanel.gameObject.SetActive(true);
				this.storyText.text = Game.instance.data.GetDialog(string.Format("{0}{1,2:00}_failure", this.hero.Uid, this.hero.Story.value + 1), true);
			}
            else if (this.status.alive && this.status.loot.Count > 0)
			{
				this.rewardContent.gameObject.SetActive(true);

				this.UpdateQuestReward(this.status.loot.First());
			}

			this.brokenAmountText.text = this.status.GetBrokenItemsAmount().ToString();
			this.brokenItemsPanel.gameObject.SetActive(this.hero.HasBrokenItems);

			// The countdown compares with local DateTime.Now. Update recomputes it every frame.
			TimeSpan nextQuestIn = this.hero.LocalNextQuestAt.Get() - DateTime.Now;
			this.statusInjuredImage.gameObject.SetActive(!this.status.alive);
			this.statusRestingImage.gameObject.SetActive(this.status.alive);
			this.statusTimerText.text = Utils.FormatTimeSpan(nextQuestIn, true);

			this._heroBodyRef.LoadAsync(this.hero.data.miniAsset + "Card", typeof(GameObject));

			// A hero that was already at max level before and after the quest gets a full bar,
			// grayed when unlock is set.
			if (this.hero.oldLevel == this.hero.Level && this.hero.maxLevel == this.hero.Level)
			{
				this.xpSlider.minValue = 0;
				this.xpSlider.maxValue = 1;
				this.xpSlider.value = 1;

				if(this.hero.unlock != null)
				{
					this.sliderFill.sprite = Game.instance.assets.GetTexture("meter_fill_gray");
				}
			}

			this.xpSlider.gameObject.SetActive(false);
			this.statusPanel.gameObject.SetActive(false);
		}

		/// <summary>
		/// Clears whatever the previous reward left under rewardImage and resets the image and the
		/// text material, then fills both according to the reward type string. Items get an
		/// ItemControl clone, hide the plain image, and show an amount only above 1. Gold and
		/// fragment amounts are abbreviated; gems are shown raw. Any unrecognised type falls back
		/// to icon_none with no text.
		/// </summary>
		void UpdateQuestReward(QuestReward qr)
		{
			Utils.DestroyChildren(this.rewardImage.gameObject.transform);
			this.rewardImage.GetComponent<Image>().enabled = true;
			this.rewardText.fontSharedMaterial = this.rewardNormalMaterial;

			if (qr.type == "item")
			{
				this.itemControl = Control.Clone(this.itemControlPrefab);
				this.itemControl.SetParent(this.rewardImage.GetComponent<RectTransform>());
				this.itemControl.quality = (int)qr.rewardQuality;
				this.itemControl.size = ItemControl.Size.Small;
				this.itemControl.hasEffects = false;
				this.itemControl.data = Game.instance.data.FindItem(qr.rewardUid);
				this.rewardImage.GetComponent<Image>().enabled = false;

				if (qr.amount > 1)
				{
					this.rewardText.text = string.Format("x{0}", qr.amount);
				}
				else
				{
					this.rewardText.text = string.Empty;
				}
			}
			else if (qr.type == "bpf")
			{
				this.rewardImage.LoadAsync("fragment.$ns");
				this.rewardText.text = string.Format("x{0}", Utils.abreviateNumber(qr.amount));
			}
			else if (qr.type == "gold")
			{
				this.rewardImage.LoadAsync("icon_coin");
				this.rewardText.text = string.Format("x{0}", Utils.abreviateNumber(qr.amount));
			}
			else if (qr.type == "gems")
			{
				this.rewardImage.LoadAsync("icon_gem");
				this.rewardText.text = string.Format("x{0}", qr.amount);
			}
			else if (qr.type == "pve")
			{
				this.rewardImageOutline.enabled = true;

				// The pve reward relies on pveUid from the result info rather than on the reward
				// itself.
				PveData pve = Game.instance.data.FindPve(this.pveUid);

				if (this.pveLootable)
				{
					this.rewardImage.LoadAsync("icon_" + pve.loot);
					this.rewardText.text = string.Format("x{0}", Utils.FormatNumber(qr.amount, ','));
					// SingleOrDefault throws if more than one bonus has this hero's uid.
					if (pve.bonuses.SingleOrDefault(x => x.uid == this.hero.Uid) != null)
					{
						this.rewardText.fontSharedMaterial = this.rewardBoostedMaterial;
					}
				}
				else
				{
					this.rewardImage.LoadAsync("icon_coin");
					// Expired pve loot is shown as gold. The amount is multiplied by the
					// pveExpiredLootToGold constant, so 5 loot with a constant of 10 shows x50
					// coins.
					this.rewardText.text = string.Format("x{0}", Utils.abreviateNumber(qr.amount * Game.instance.data.Constants.pveExpiredLootToGold));
				}
			}
			else if (qr.type == "xp_double")
			{
				this.rewardImage.LoadAsync("icon_xp_double");
				this.rewardText.text = string.Empty;
			}
			else if (qr.type == "heal_all")
			{
				this.rewardImage.LoadAsync("icon_heal_all");
				this.rewardText.text = string.Empty;
			}
			else if (qr.type == "repair_all")
			{
				this.rewardImage.LoadAsync("icon_repair_all");
				this.rewardText.text = string.Empty;
			}
            else
            {
				this.rewardImage.LoadAsync("icon_none");
				this.rewardText.text = string.Empty;
			}
		}

		/// <summary>
		/// Only a CUSTOM_ASSET_OK result produces a body. It starts in the walking animation and is
		/// parented under root with worldPositionStays false, so it takes root's local space.
		/// </summary>
		void OnBodyLoad(LoadResult result)
		{
			if (result == LoadResult.CUSTOM_ASSET_OK)
			{
				GameObject body = this._heroBodyRef.Instanciate<GameObject>();
				if (body != null)
				{
					this.skeletonAnim = body.GetComponentInChildren<SkeletonAnimation>();
					if (this.skeletonAnim != null)
					{
						this.skeletonAnim.AnimationName = "walking";
					}

					// Configure into scene
					body.transform.SetParent(this.root.transform, false);
				}
			}
		}
		
		/// <summary>
		/// Does nothing when the quest gave no XP, and advances at most one level per call. Without
		/// a level change it either shows the maxed bar or tweens to the current Xp. After a level
		/// change it fills the preview bar and tweens xpSlider to its maximum; TweenXpTo's callback
		/// then moves oldLevel up by one.
		/// </summary>
		public void TweenXp(float duration, Action onLevelUp)
		{
			if (this.status.xp > 0)
			{
				if (this.hero.oldLevel == this.hero.Level)
				{
					if (this.hero.maxLevel == this.hero.Level)
					{
						MaxedHero();
					}
					else
					{
						TweenToCurrentXp(duration);
					}
				}
				else
				{
					this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
					this.nextLevelXpSlider.value = this.xpSlider.maxValue;

					StartTweenSound();
					StartParticles();

					TweenXpTo(duration, this.xpSlider.maxValue, onLevelUp);
				}
			}
        }

        /// <summary>
        /// Walkthrough from old level 3 to level 5: the first completion sets oldLevel to 4 and,
        /// being still short of Level, sets a 0..1 bar. The next TweenXp fills that bar. The
        /// following completion sets oldLevel to 5 and the scale to nextLevelXp. A last TweenXp
        /// then takes the same-level path to the current Xp.
        /// </summary>
        void TweenXpTo(float duration, double tweenTo, Action onLevelUp)
        {
            this.xpTweener.TweenTo(tweenTo, duration, TweenerEasing.Linear, delegate
            {
                // Returns early if the control was destroyed while the tween ran.
                if (this.IsDestroyed() || this.gameObject == null)
                {
                    return;
                }

                this.hero.oldLevel++;

                this.heroLevel.text = this.hero.oldLevel.ToString();

                if (this.hero.oldLevel == this.hero.Level && this.hero.maxLevel == this.hero.Level)
                {
                    MaxedHero();
                }
                else
                {
                    this.xpSlider.maxValue = this.hero.Level == this.hero.oldLevel ? this.hero.nextLevelXp : 1;
                    this.xpSlider.value = 0;
                    this.xpTweener.Current = 0;

                    this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
                    this.nextLevelXpSlider.value = (long)this.hero.Xp;

                    // onLevelUp fires only when the hero did not just reach max level.
                    Utils.Fire(onLevelUp);
                }

                StopParticles();
                StopTweenSound();
            }, 0);
        }

        /// <summary>
        /// Starts no sound or particles when the bar already matches Xp, so each StartTweenSound
        /// here is paired with the StopTweenSound in the tween callback.
        /// </summary>
        void TweenToCurrentXp(float duration)
        {
            if (this.xpSlider.value != (long)this.hero.Xp)
            {
                StartTweenSound();
                StartParticles();

                this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
                this.nextLevelXpSlider.value = (long)this.hero.Xp;

                this.xpTweener.TweenTo((long)this.hero.Xp, duration, TweenerEasing.Linear, delegate
                {
                    StopParticles();
                    StopTweenSound();
                }, 0);
            }
        }

        /// <summary>
        /// Adds a one-shot completion handler that removes itself and then settles the pose to
        /// injured or idle depending on IsInjured.
        /// </summary>
        public void FistPump()
        {
            if (this.skeletonAnim != null)
            {
                this.skeletonAnim.AnimationName = "fistpump";

                if ((bool)this.hero.IsInjured)
                {
                    this.skeletonAnim.state.Complete += this.OnAnimInjured;
                }
                else
                {
                    this.skeletonAnim.state.Complete += this.OnAnimIdle;
                }
            }
        }

        public void IdleHero()
        {
            if (this.skeletonAnim != null)
            {
                this.skeletonAnim.AnimationName = "idle";
            }
        }

        public void InjuredHero()
        {
            if (this.skeletonAnim != null)
            {
                this.skeletonAnim.AnimationName = "injured";
            }
        }

        public void OnAnimIdle(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            if (this.skeletonAnim != null)
            {
                this.skeletonAnim.state.Complete -= this.OnAnimIdle;
                this.skeletonAnim.AnimationName = "idle";
            }
        }

        public void OnAnimInjured(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            if (this.skeletonAnim != null)
            {
                this.skeletonAnim.state.Complete -= this.OnAnimInjured;
                this.skeletonAnim.AnimationName = "injured";
            }
        }

        /// <summary>
        /// Spawns a new level-up effect on every call. Without a loaded skeleton, onComplete is
        /// never invoked.
        /// </summary>
        public void LevelUpHero(Action onComplete)
        {
            ParticleSystem particles = ParticleSystem.Instantiate(this.levelUpFx);
            particles.transform.SetParent(this.levelUpFxLocation, false);

            if (this.skeletonAnim != null)
            {
                this._onAnimComplete = onComplete;
                this._prevAnim = (bool)this.hero.IsInjured ? "injured" : "idle";
                this.skeletonAnim.AnimationName = "levelup";
                this.skeletonAnim.state.Complete += OnSkeletonAnimComplete;
            }
        }

		/// <summary>
		/// Only one pending callback is held; a second LevelUpHero before completion replaces it.
		/// </summary>
		private Action _onAnimComplete;
		private string _prevAnim;
        /// <summary>
        /// Restores the pose saved by LevelUpHero and then fires the stored callback.
        /// </summary>
        private void OnSkeletonAnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            this.skeletonAnim.state.Complete -= this.OnSkeletonAnimComplete;
            this.skeletonAnim.AnimationName = this._prevAnim;
            Utils.Fire(this._onAnimComplete);
        }

        public void OnHeroSelect()
        {
            if (this.hasFinishedXpGain && this.canOpenDetailControl && Game.instance.user.CanViewHeroes())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
                ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
                view.hero = this.hero;
                view.ViewShow();
            }
        }

        /// <summary>
        /// Shared by every instance, so overlapping tweens play a single sound. The first start
        /// plays it and the last stop ends it. Example: two heroes start, count 2; the first stops,
        /// count 1, sound continues; the second stops, count 0, sound stopped. Extra stops are
        /// clamped at 0.
        /// </summary>
        static int _tweenSoundRef = 0;
        static PlaySoundResult _xpTweenerSound;
        public void StartTweenSound()
        {
            if (_tweenSoundRef == 0)
            {
                _xpTweenerSound = Game.instance.soundManager.PlaySound(eSoundId.eSFX_HeroXpTweener);
            }

            _tweenSoundRef++;
        }

        public void StopTweenSound()
        {
            _tweenSoundRef--;

            if (_tweenSoundRef <= 0)
            {
                _tweenSoundRef = 0;
                if (_xpTweenerSound != null)
                {
                    _xpTweenerSound.ActingVariation.Stop();
                    _xpTweenerSound = null;
                }
            }
        }

        /// <summary>
        /// The child particle systems are cached on the first call, so systems added under this
        /// object later are not played.
        /// </summary>
        public void StartParticles()
        {
            this.xpParticlePanel.gameObject.SetActive(true);
            if (this.xpParticles == null)
            {
                this.xpParticles = this.gameObject.GetComponentsInChildren<ParticleSystem>();
            }

            foreach (ParticleSystem particle in this.xpParticles)
            {
                if (particle.isPlaying == false)
                {
                    particle.Play();
                }
            }
        }

        public void StopParticles()
        {
            if (this.xpParticles != null)
            {
                foreach (ParticleSystem particle in this.xpParticles)
                {
                    // Skips destroyed systems, since destroyed Unity objects compare equal to
                    // null.
                    if (particle != null)
                    {
                        if (particle.isPlaying == true)
                        {
                            particle.Stop();
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Sets only the preview bar, without tweening, using the same level cases as TweenXp.
		/// </summary>
		public void SetBlueXpBar()
		{
			if (this.status.xp > 0)
			{
				if (this.hero.oldLevel == this.hero.Level && this.hero.maxLevel != this.hero.Level && this.xpSlider.value != (long)this.hero.Xp)
				{
					this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
					this.nextLevelXpSlider.value = (long)this.hero.Xp;
				}
				else if (this.hero.oldLevel != this.hero.Level)
				{
					this.nextLevelXpSlider.maxValue = this.xpSlider.maxValue;
					this.nextLevelXpSlider.value = this.xpSlider.maxValue;
				}
			}
		}

		public void StartStatusBlinking()
		{
			this._statusIsBlinking = true;
		}

		public void StopStatusBlinking()
		{
			this._statusIsBlinking = false;
		}

		/// <summary>
		/// Shows a full bar. With unlock set the fill turns gray; otherwise the bar is replaced by
		/// the max-level text.
		/// </summary>
		void MaxedHero()
		{
			this.xpSlider.minValue = 0;
			this.xpSlider.maxValue = 1;
			this.xpSlider.value = 1;

			if (this.hero.unlock != null)
			{
				this.sliderFill.sprite = Game.instance.assets.GetTexture("meter_fill_gray");
			}
			else
			{
				this.maxLevelText.gameObject.SetActive(true);
				this.xpSlider.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Each frame, a reached next-quest time shows ready with no glow. Before that, blinking
		/// swaps the injured or resting image for the ready image and turns on the glow.
		/// </summary>
		void Update()
		{
			TimeSpan nextQuestIn = this.hero.LocalNextQuestAt.Get() - DateTime.Now;
			if (nextQuestIn.TotalSeconds <= 0)
			{
				this.statusTimerText.text = Game.instance.text.GetText("quest_preparation_ready");
				this.statusReadyImage.gameObject.SetActive(true);
				this.statusInjuredImage.gameObject.SetActive(false);
				this.statusRestingImage.gameObject.SetActive(false);
				this.statusReadyGlow.enabled = false;
			}
            else
            {
				if (this._statusIsBlinking)
				{
					this.statusReadyGlow.enabled = true;
				}
				else
				{
					this.statusReadyGlow.enabled = false;
				}

				this.statusInjuredImage.gameObject.SetActive(!this.status.alive && !this._statusIsBlinking);
				this.statusRestingImage.gameObject.SetActive(this.status.alive && !this._statusIsBlinking);
				this.statusReadyImage.gameObject.SetActive(this._statusIsBlinking);
				this.statusTimerText.text = Utils.FormatTimeSpan(nextQuestIn, true);
			}
		}

        /// <summary>
        /// Runs once. The callback marks the reward looted and pins rewardPopOut at its last frame.
        /// </summary>
        public void LootReward()
        {
            if (!this.hasLootedReward)
			{
				IEnumerator seq = this.anim.PlayWithOptions(this.rewardPopOut.name, delegate
				{
					this.hasLootedReward = true;
					this.anim[this.rewardPopOut.name].time = this.anim[this.rewardPopOut.name].length;
				});
				this.StartCoroutine(seq);
            }
        }

		public void RewardPopOut()
		{
			// The callback hides the bubble background and leaves rewardPopOut at its end.
			IEnumerator seq = this.anim.PlayWithOptions(this.rewardPopOut.name, 0.5f, delegate
			{
				this.rewardBubbleBackground.gameObject.SetActive(false);
				this.anim[this.rewardPopOut.name].time = this.anim[this.rewardPopOut.name].length;
			});
			this.StartCoroutine(seq);
		}

        /// <summary>
        /// The second callback swaps the shown reward to loot[1], so status.loot needs at least two
        /// entries. The first callback reveals the content, tints it by isAlone and sets
        /// hasShownRollReward.
        /// </summary>
        public void ShowRollReward(bool isAlone)
        {
            this.rewardBubbleBackground.gameObject.SetActive(true);
            IEnumerator seq = this.anim.PlayQueueWithOptions(this.rewardPopIn.name, delegate
            {
                this.rewardContent.gameObject.SetActive(true);
                this.SetRewardContentSelectionColor(isAlone);
                this.hasShownRollReward = true;
                this.anim[this.rewardPopIn.name].time = this.anim[this.rewardPopIn.name].length;
            }, delegate
            {
                this.UpdateQuestReward(this.status.loot[1]);
            });
            this.StartCoroutine(seq);
        }

		/// <summary>
		/// Tracks whether rewardSelected was last queued, so repeated calls with the same value
		/// queue no clip. The outline and arrow only change when isExtraLoot is passed.
		/// </summary>
		private bool _isSelectedAnim = false;
		public void SetRewardContentSelection(bool isSelected, bool isExtraLoot = false)
		{
			if (!this._isSelectedAnim && isSelected)
			{
				this._isSelectedAnim = true;
				this.anim.PlayQueued(this.rewardSelected.name);
				if (isExtraLoot)
				{
					this.bubbleOutline.gameObject.SetActive(true);
					this.extraLootArrow.gameObject.SetActive(true);
				}
			}
			else if (this._isSelectedAnim && !isSelected)
			{
				this._isSelectedAnim = false;
				this.anim.PlayQueued(this.rewardUnselected.name);
				if (isExtraLoot)
				{
					this.bubbleOutline.gameObject.SetActive(false);
					this.extraLootArrow.gameObject.SetActive(false);
				}
			}

			// The colour is applied on every call, even when no clip was queued.
			this.SetRewardContentSelectionColor(isSelected);
		}

        /// <summary>
        /// Applies white when selected and the transparent field otherwise, to the bubble, text,
        /// image and any item.
        /// </summary>
        public void SetRewardContentSelectionColor(bool isSelected)
        {
            if (isSelected)
            {
                this.rewardBubbleBackground.color = Color.white;
                this.rewardText.color = Color.white;
                this.rewardImage.SetColor(Color.white);
                if (this.itemControl != null)
                {
                    this.itemControl.color = Color.white;
                }
            }
            else 
            {
                this.rewardBubbleBackground.color = this.transparent;
                this.rewardText.color = this.transparent;
                this.rewardImage.SetColor(this.transparent);
                if (this.itemControl != null)
                {
                    this.itemControl.color = this.transparent;
                }
            }
        }

		/// <summary>
		/// The payload stored in data and read by the control's status, hero, story and pve
		/// properties.
		/// </summary>
		public class QuesterResultInfo
		{
			public HeroStatus status;
			public Customer hero;
			public bool isStoryLeader;
			public bool isStorySuccess;
			public bool isAdventure;
			public string pveUid;
			public bool pveLootable;

			public QuesterResultInfo(HeroStatus status, Customer hero, bool isStoryLeader, bool isStorySuccess, bool isAdventure, string pveUid, bool pveLootable)
			{
				this.status = status;
				this.hero = hero;
				this.isStoryLeader = isStoryLeader;
				this.isStorySuccess = isStorySuccess;
				this.isAdventure = isAdventure;
				this.pveUid = pveUid;
				this.pveLootable = pveLootable;
			}
		}
	}
}
