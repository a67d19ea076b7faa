using System;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PveProgressControl : ObjectControl
    {
        /// <summary>
        /// Payload expected in data. itemsGathered is the user's own haul, and isPrediction says
        /// whether the city total still excludes it.
        /// </summary>
        public class Info
        {
            public long itemsGathered;
            public bool isPrediction;

            public Info(long itemsGathered, bool isPrediction)
            {
                this.itemsGathered = itemsGathered;
                this.isPrediction = isPrediction;
            }
        }

        /// <summary>
        /// With no data the screen behaves as a prediction. Otherwise data is read as an Info.
        /// </summary>
        bool isPrediction { get { return data != null ? (data as Info).isPrediction : true; } }
        /// <summary>
        /// PveProgressUser lowers this value as tiers are consumed, so the change is written back
        /// into the Info. Without data the setter does nothing and the getter yields 0.
        /// </summary>
        long userItemsGathered
        {
            get { return data != null ? (data as Info).itemsGathered : 0; }
            set
            {
                if (data != null)
                {
                    (data as Info).itemsGathered = value;
                }
            }
        }
        /// <summary>
        /// City items still left to animate. OnUpdateUI sets it and PveProgressCity reduces it per
        /// tier segment.
        /// </summary>
        long cityItemsGathered { get; set; }

        public ImageLoader tierImage;
        public TMPro.TextMeshProUGUI endlessLevelText;
        public Material desaturate;
        public ParticleSystem levelUpParticle;
        public Slider progressSlider;
        public Image progressFill;
        public Sprite progressFillNormal;
        public Sprite progressFillDisabled;
        public Image progressOutline;
        public Color progressOutlineNormal;
        public Color progressOutlineDisabled;

        public TMPro.TextMeshProUGUI pveItemsAmountHad;
        public ImageLoader pveItemsAmoundHadImage;
        public ParticleSystem[] progressParticles;

        public RectTransform pveItemsGatheredContent;
        public TMPro.TextMeshProUGUI pveItemsGatheredTitle;
        public TMPro.TextMeshProUGUI pveItemsGathered;
        public ImageLoader pveItemsGatheredImage;


        public ButtonController continueButton;
        public Button skipAnimation;
        public Animator pveAnimator;

        /// <summary>
        /// UpdateProgress rebuilds these for every tier segment. The progress states poll
        /// IsTweening to know when a segment has finished.
        /// </summary>
        SliderTweener _progressTweener = null;
        TextTweener _pveItemsAmountHadTweener = null;
        TextTweener _pveItemsGatheredTweener = null;

        /// <summary>
        /// Handle to the looping tween sound, kept so StopTweenSound can stop that exact playback.
        /// </summary>
        PlaySoundResult _progressTweenerSound = null;

        PveProgressMachine _machine;

        /// <summary>
        /// City phase bounds. _cityItemsFrom and _cityTierFrom advance as each tier is consumed,
        /// while the "To" values stay fixed.
        /// </summary>
        bool _showCity;
        long _cityTierFrom;
        long _cityTierTo;
        long _cityItemsFrom;
        long _cityItemsTo;

        /// <summary>
        /// User phase bounds, kept in the same way as the city fields.
        /// </summary>
        bool _showUser;
        long _userTierFrom;
        long _userTierTo;
        long _userItemsFrom;
        long _userItemsTo;

        /// <summary>
        /// Once set it is never reset. It shortens tweenTime and waitTime and makes LevelUp
        /// complete immediately.
        /// </summary>
        bool _skipAnim = false;

        PveInfo _pveInfo = null;
        /// <summary>
        /// Built on first access from the city's current pve uid and cached afterwards, so a later
        /// change of pveUid is not reflected.
        /// </summary>
        PveInfo pveInfo { get { if (_pveInfo == null) _pveInfo = new PveInfo(Game.instance.data.FindPve(Game.instance.user.City.pveUid)); return _pveInfo; } }

        /// <summary>
        /// Builds the machine, whose constructor queues the first state, and hooks UpdateFsm into
        /// the scheduler at Fsm priority.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            continueButton.onClick.AddListener(OnContinue);
            _machine = new PveProgressMachine("PveRewardMachine", this);
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

            // These HUD counters are incremented here and decremented by the same amount in
            // OnDestroy, so overlapping screens stay balanced.
            Game.instance.playerHud.shortMenu += 1;
            Game.instance.playerHud.showGoldMode += 1;
            Game.instance.playerHud.showGemsMode += 1;

            skipAnimation.onClick.AddListener(OnSkip);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            continueButton.onClick.RemoveListener(OnContinue);
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

            Game.instance.playerHud.shortMenu -= 1;
            Game.instance.playerHud.showGoldMode -= 1;
            Game.instance.playerHud.showGemsMode -= 1;

            skipAnimation.onClick.RemoveListener(OnSkip);
        }

        /// <summary>
        /// The machine is only updated once it reports started.
        /// </summary>
        void UpdateFsm()
        {
            if (_machine.started)
                _machine.Update();
        }

        /// <summary>
        /// Does nothing unless data and the resolved pve data are present. In that case the phase
        /// fields keep their defaults.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (data != null && pveInfo != null && pveInfo.pveData != null)
            {
                continueButton.text = Game.instance.text.GetText("continue", true, true);

                // The city phase starts where the player last looked. In a prediction, pveItem
                // does not yet include the user's items. Otherwise they are subtracted out.
                // Example: lastSeen 100, pveItem 180 and user 30 give a city phase of 100→150 and
                // a user phase of 150→180. As a prediction they give 100→180 and 180→210.
                _cityItemsFrom = pveInfo.city.lastSeenPveItems;
                _cityItemsTo = isPrediction ? pveInfo.city.pveItem : pveInfo.city.pveItem - userItemsGathered;
                cityItemsGathered = _cityItemsTo - _cityItemsFrom;
                _cityTierFrom = pveInfo.GetTier(_cityItemsFrom);
                _cityTierTo = pveInfo.currentTier;

                // The user phase continues exactly where the city phase ends.
                _userItemsFrom = _cityItemsTo;
                _userItemsTo = _userItemsFrom + userItemsGathered;
                _userTierFrom = pveInfo.currentTier;
                // When the pve is completed, the user tier is held at the current tier and does
                // not advance.
                _userTierTo = pveInfo.isCompleted ? _userTierFrom : pveInfo.GetTier(_userItemsTo);

                pveItemsAmoundHadImage.LoadAsync("icon_" + pveInfo.pveData.loot);
                pveItemsGatheredImage.LoadAsync("icon_" + pveInfo.pveData.loot);

                // These flags are only ever set to true here and are never cleared.
                if (cityItemsGathered > 0)
                {
                    _showCity = true;
                }

                if (userItemsGathered > 0)
                {
                    _showUser = true;
                }

                // Presets the bar for whichever phase will animate first.
                UpdateStatus(_showCity);

                // Stores the larger end value so the next showing starts from it. In a prediction
                // this includes the predicted user items.
                Game.instance.user.City.lastSeenPveItems = Math.Max(_cityItemsTo, _userItemsTo);
            }
        }

        /// <summary>
        /// Sets the title and resets the bar to the chosen phase's current "from" values. It runs
        /// before each slide-in and after each level-up, so the bar restarts on the next tier's
        /// range.
        /// </summary>
        void UpdateStatus(bool showCity)
        {
            if (showCity)
            {
                pveItemsGatheredTitle.text = Game.instance.text.GetText("city_gained", true, true);
                UpdateProgress(_cityItemsFrom, _cityTierFrom, cityItemsGathered);
            }
            else
            {
                pveItemsGatheredTitle.text = Game.instance.text.GetText("you_gained", true, true);
                UpdateProgress(_userItemsFrom, _userTierFrom, userItemsGathered);
            }
        }

        /// <summary>
        /// The slider spans the cap interval that contains itemsFrom, and the label counts relative
        /// to the lower cap. Example: last cap 100, current cap 250 and itemsFrom 160 give a slider
        /// of 100..250 at 160. The initial label reads "0 / 150", and the formatter renders value
        /// minus min, which is 60.
        /// </summary>
        void UpdateProgress(long itemsFrom, long tierFrom, long itemsGathered)
        {
            progressSlider.minValue = (float)pveInfo.GetLastCap(itemsFrom);
            progressSlider.maxValue = (float)pveInfo.GetCurrentCap(itemsFrom);
            progressSlider.value = (float)itemsFrom;
            pveItemsAmountHad.text = string.Format("{0} <#B0B0B0>/ {1}", 0, Utils.FormatNumber(progressSlider.maxValue - progressSlider.minValue));

            _progressTweener = new SliderTweener(progressSlider, itemsFrom);
            _pveItemsAmountHadTweener = new TextTweener(pveItemsAmountHad, itemsFrom);
            _pveItemsAmountHadTweener.formater = (double value) => { return string.Format("{0} <#B0B0B0>/ {1}", Utils.FormatNumber(Convert.ToInt32(value - progressSlider.minValue)), Utils.FormatNumber(progressSlider.maxValue - progressSlider.minValue)); };

            // The bar and tier icon are greyed out when the tier is not unlocked. Beyond the
            // defined levels, the unlock state of the last defined level decides instead.
            bool isDesat = (tierFrom <= pveInfo.pveLevels.Count && !pveInfo.IsTierUnlocked(tierFrom)) || (tierFrom > pveInfo.pveLevels.Count && !pveInfo.IsTierUnlocked(pveInfo.pveLevels.Count));

            progressFill.sprite = isDesat ? progressFillDisabled : progressFillNormal;
            progressOutline.color = isDesat ? progressOutlineDisabled : progressOutlineNormal;

            // The icon index is clamped to LAST_TIER. The endless level text appears only beyond
            // the defined levels.
            var tier = Math.Min(tierFrom, pveInfo.LAST_TIER);
            tierImage.SetMaterial(isDesat ? desaturate : null);
            tierImage.LoadAsync(string.Format("icon_tier{0}.$ns", tier));
            endlessLevelText.text = tierFrom <= pveInfo.pveLevels.Count ? string.Empty : string.Format(Game.instance.text.GetText("pve_endless", true, true), pveInfo.GetEndlessLevel(itemsFrom));

            // The "gathered" counter starts at the full remaining amount, and the progress states
            // tween it down.
            _pveItemsGatheredTweener = new TextTweener(pveItemsGathered, itemsGathered);
        }

        /// <summary>
        /// Closes the progress view if it is open. Teardown then happens through OnDestroy.
        /// </summary>
        void OnContinue()
        {
            var viewPveProgress = Game.instance.views.GetView<ViewPveProgress>();
            if (viewPveProgress != null)
                viewPveProgress.ViewClose();
        }

        void OnSkip()
        {
            _skipAnim = true;
        }

        public void StartTweenSound()
        {
            _progressTweenerSound = Game.instance.soundManager.PlaySound(eSoundId.eSFX_HeroXpTweener);
        }

        public void StopTweenSound()
        {
            // The null check makes a repeated stop harmless.
            if (_progressTweenerSound != null)
            {
                _progressTweenerSound.ActingVariation.Stop();
                _progressTweenerSound = null;
            }
        }

        /// <summary>
        /// Reactivates the particle objects before playing. StopParticles only stops emission and
        /// leaves the objects active.
        /// </summary>
        public void StartParticles()
        {
            foreach (var ps in progressParticles)
            {
                ps.gameObject.SetActive(true);
                ps.Play();
            }
        }

        public void StopParticles()
        {
            foreach (var ps in progressParticles)
            {
                ps.Stop();
            }
        }

        /// <summary>
        /// Stop followed by Play restarts the burst even if it is still playing. onComplete fires
        /// after 0.75 s, or at once when skipping.
        /// </summary>
        public void LevelUp(Action onComplete)
        {
            levelUpParticle.gameObject.SetActive(true);

            levelUpParticle.Stop();
            levelUpParticle.Play();

            if (_skipAnim)
            {
                Utils.Fire(onComplete);
            }
            else
            {
                StartCoroutine(TimerUtils.CallbackIn(0.75f, onComplete));
            }
        }

        /// <summary>
        /// The first state is the city slide-in, reached after a 0.4 s delay.
        /// </summary>
        class PveProgressMachine : Machine
        {
            public PveProgressControl context;

            public PveProgressMachine(string name, PveProgressControl context) : base(name)
            {
                this.context = context;

                TransitionTo(new TimerUtils.CallbackInState(0.4f, new PveItemsSlideIn(true)));
            }
        }

        /// <summary>
        /// Base for all states. It reaches the control through the owning machine and supplies
        /// timings that depend on skipping.
        /// </summary>
        class PveState : State
        {
            public PveProgressControl context
            {
                get { return ((PveProgressMachine)Machine).context; }
            }

            protected float tweenTime
            {
                get
                {
                    // Skipping keeps a tiny non-zero duration, so the same tweens and transitions
                    // still run to completion.
                    return !context._skipAnim ? 0.65f : 0.01f;
                }
            }

            protected float waitTime
            {
                get
                {
                    return !context._skipAnim ? 0.5f : 0.01f;
                }
            }
        }

        /// <summary>
        /// Slides the item panel in for one phase. If the city phase was requested but nothing was
        /// gathered for the city, it goes on to the user phase instead.
        /// </summary>
        class PveItemsSlideIn : PveState
        {
            bool _isCity;
            int _animId = Animator.StringToHash("Base Layer.SlideIdle");

            bool goInCityProgress { get { return _isCity && context._showCity; } }

            public PveItemsSlideIn(bool isCity)
            {
                _isCity = isCity;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                context.UpdateStatus(goInCityProgress); // show correct values before animation
                context.pveAnimator.SetTrigger("SlideInItem");
            }

            protected override Result Update()
            {
                // Waits until the animator has actually reached the idle-slide state before
                // starting progress.
                if (context.pveAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != _animId)
                {
                    return Result.Continue;
                }

                if (goInCityProgress)
                {
                    return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveProgressCity()));
                }
                else
                {
                    return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveProgressUser()));
                }
            }
        }

        /// <summary>
        /// After the city slide-out, the user phase follows only if the user gathered items.
        /// Otherwise, or after the user slide-out, the screen finishes.
        /// </summary>
        class PveItemsSlideOut : PveState
        {
            bool _isCity;
            int _animId = Animator.StringToHash("Base Layer.Idle");

            bool goInUserProgress { get { return _isCity && context._showUser; } }

            public PveItemsSlideOut(bool isCity)
            {
                _isCity = isCity;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                context.pveAnimator.SetTrigger("SlideOutItem");
            }

            protected override Result Update()
            {
                if (context.pveAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash != _animId)
                {
                    return Result.Continue;
                }

                if (goInUserProgress)
                {
                    return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveItemsSlideIn(false)));
                }
                else
                {
                    return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveFinishState()));
                }
            }
        }

        /// <summary>
        /// Animates one tier segment of the city phase and decides whether a level-up follows.
        /// </summary>
        class PveProgressCity : PveState
        {
            bool _isLevelingUp;
            bool _isEndless;

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                context.StartParticles();
                context.StartTweenSound();

                var max = context.progressSlider.maxValue;
                var min = context.progressSlider.minValue;
                var val = context.progressSlider.value;
                // The target is clamped to the current segment's cap, so one pass never runs past
                // a tier boundary.
                double tweeningValue = Math.Min((float)context._cityItemsTo, max);

                // Beyond the defined levels, the target tier is not known ahead, so a level-up
                // happens whenever the segment fills. Otherwise it repeats while the current tier
                // differs from the target tier.
                if (context._cityTierFrom > context.pveInfo.pveLevels.Count)
                {
                    _isLevelingUp = tweeningValue >= max;
                    _isEndless = true;
                }
                else
                {
                    _isLevelingUp = context._cityTierFrom != context._cityTierTo;
                    _isEndless = false;
                }

                context._progressTweener.TweenTo(tweeningValue, tweenTime);
                context._pveItemsAmountHadTweener.formater = (double value) => { return string.Format("{0} <#B0B0B0>/ {1}", Utils.FormatNumber(Convert.ToInt32(value - min)), Utils.FormatNumber(max - min)); };
                context._pveItemsAmountHadTweener.TweenTo(tweeningValue, tweenTime);

                // When leveling up, the room left in the segment (max − val) is subtracted from
                // the remaining items. Example: min 100, max 250, val 160 and 200 remaining leave
                // 200 − 90 = 110. Without a level-up, nothing remains.
                context.cityItemsGathered = _isLevelingUp ? Convert.ToInt64(context.cityItemsGathered - (max - min - (val - min))) : 0;
                context._pveItemsGatheredTweener.TweenTo(context.cityItemsGathered, tweenTime);

                // When leveling up this equals tweeningValue, the segment cap where the next
                // segment begins. Otherwise it jumps to the final value.
                context._cityItemsFrom = _isLevelingUp ? Convert.ToInt64(context._cityItemsFrom + (tweeningValue - context._cityItemsFrom)) : context._cityItemsTo;
                // Incremented on every pass. PveLevelUpState subtracts 1 to recover the tier just
                // completed.
                context._cityTierFrom += 1;
            }

            protected override Result Update()
            {
                // Moves on only once all three tweens have ended, and treats a missing tweener as
                // finished.
                var progressIsTweening = context._progressTweener != null && context._progressTweener.IsTweening;
                var itemsAmountHadIsTweening = context._pveItemsAmountHadTweener != null && context._pveItemsAmountHadTweener.IsTweening;
                var itemsGatheredIsTweening = context._pveItemsGatheredTweener != null && context._pveItemsGatheredTweener.IsTweening;

                if (!progressIsTweening && !itemsAmountHadIsTweening && !itemsGatheredIsTweening)
                {
                    if (_isLevelingUp)
                    {
                        return Result.TransitionTo(new PveLevelUpState(true, _isEndless));
                    }
                    else
                    {
                        return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveItemsSlideOut(true)));
                    }
                }

                return Result.Continue;
            }

            /// <summary>
            /// Particles and sound stop whichever state comes next.
            /// </summary>
            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                context.StopParticles();
                context.StopTweenSound();
            }
        }

        /// <summary>
        /// Mirrors PveProgressCity using the user fields. Lowering userItemsGathered writes back
        /// into the Info through its setter.
        /// </summary>
        class PveProgressUser : PveState
        {
            bool _isLevelingUp;
            bool _isEndless;

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                context.StartParticles();
                context.StartTweenSound();

                var max = context.progressSlider.maxValue;
                var min = context.progressSlider.minValue;
                var val = context.progressSlider.value;
                // The clamp keeps each pass within one tier segment. The level-up rules match the
                // city phase.
                double tweeningValue = Math.Min((float)context._userItemsTo, max);

                if (context._userTierFrom > context.pveInfo.pveLevels.Count)
                {
                    _isLevelingUp = tweeningValue >= max;
                    _isEndless = true;
                }
                else
                {
                    _isLevelingUp = context._userTierFrom != context._userTierTo;
                    _isEndless = false;
                }

                context._progressTweener.TweenTo(tweeningValue, tweenTime);
                context._pveItemsAmountHadTweener.formater = (double value) => { return string.Format("{0} <#B0B0B0>/ {1}", Utils.FormatNumber(Convert.ToInt32(value - min)), Utils.FormatNumber(max - min)); };
                context._pveItemsAmountHadTweener.TweenTo(tweeningValue, tweenTime);

                // Same remaining-items arithmetic as the city phase: subtract the room left in the
                // segment, or drop to 0 without a level-up.
                context.userItemsGathered = _isLevelingUp ? Convert.ToInt64(context.userItemsGathered - (max - min - (val - min))) : 0;
                context._pveItemsGatheredTweener.TweenTo(context.userItemsGathered, tweenTime);

                context._userItemsFrom = _isLevelingUp ? Convert.ToInt64(context._userItemsFrom + (tweeningValue - context._userItemsFrom)) : context._userItemsTo;
                context._userTierFrom += 1;
            }

            protected override Result Update()
            {
                var progressIsTweening = context._progressTweener != null && context._progressTweener.IsTweening;
                var itemsAmountHadIsTweening = context._pveItemsAmountHadTweener != null && context._pveItemsAmountHadTweener.IsTweening;
                var itemsGatheredIsTweening = context._pveItemsGatheredTweener != null && context._pveItemsGatheredTweener.IsTweening;

                if (!progressIsTweening && !itemsAmountHadIsTweening && !itemsGatheredIsTweening)
                {
                    if (_isLevelingUp)
                    {
                        return Result.TransitionTo(new PveLevelUpState(false, _isEndless));
                    }
                    else
                    {
                        return Result.TransitionTo(new TimerUtils.CallbackInState(waitTime, new PveItemsSlideOut(false)));
                    }
                }

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                context.StopParticles();
                context.StopTweenSound();
            }
        }

        /// <summary>
        /// Plays the reward effects for one crossed tier, then returns to the progress state of the
        /// same phase.
        /// </summary>
        class PveLevelUpState : PveState
        {
            bool _isFinished;
            bool _isCity;
            bool _isEndless;

            public PveLevelUpState(bool isCity, bool isEndless)
            {
                _isCity = isCity;
                _isEndless = isEndless;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // Defined tiers always slide coins and add fame when the completed tier is a
                // multiple of 5. Example: after tier 5, _cityTierFrom is 6, so 6 − 1 = 5 and 5 % 5
                // == 0. Endless tiers slide fame only.
                if (!_isEndless)
                {
                    context.pveAnimator.SetTrigger("SlideCoins");
                    if ((_isCity ? context._cityTierFrom - 1 : context._userTierFrom - 1) % 5 == 0)
                        context.pveAnimator.SetTrigger("SlideFame");
                }
                else
                {
                    context.pveAnimator.SetTrigger("SlideFame");
                }

                // The callback only raises a flag, which Update polls so the transition happens on
                // the machine's own tick.
                context.LevelUp(() => { _isFinished = true; });

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_PveGainReward);
            }

            protected override Result Update()
            {
                if (_isFinished)
                {
                    if (_isCity)
                    {
                        return Result.TransitionTo<PveProgressCity>();
                    }
                    else
                    {
                        return Result.TransitionTo<PveProgressUser>();
                    }
                }

                return Result.Continue;
            }

            /// <summary>
            /// Rebuilds the slider range and tweeners from the advanced "from" values before the
            /// progress state is entered again.
            /// </summary>
            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);
                context.UpdateStatus(_isCity);
            }
        }

        /// <summary>
        /// Shows the continue button and stays here. Leaving the screen goes through OnContinue.
        /// </summary>
        class PveFinishState : PveState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                context.pveAnimator.SetTrigger("SlideContinue");
            }

            protected override Result Update()
            {
                return Result.Continue;
            }
        }
    }
}
