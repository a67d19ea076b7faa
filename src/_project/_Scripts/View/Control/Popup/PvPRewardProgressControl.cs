/*
 * Animates the bar for the bag reward shown after a PvP win. OnUpdateUI reads the user's bag
 * counters, places the slider and counter text one unit below their target, and tweens both up by
 * one over half a second while particles and a sound play. The slider tween's completion callback
 * stops the particles and the sound. OnDestroy also stops the sound, for when the control goes
 * away before the tween ends.
 */
using DarkTonic.MasterAudio;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PvPRewardProgressControl : ObjectControl
    {
        #region Reward Data
        /// <summary>
        /// Payload passed in as the control's data; it carries only the uid used to build the
        /// reward icon name.
        /// </summary>
        public class RewardData
        {
            public string rewardUid;

            public RewardData(string rewardUid)
            {
                this.rewardUid = rewardUid;
            }
        }

        /// <summary>
        /// Null when no data was set or the data is of another type, and OnUpdateUI then does
        /// nothing.
        /// </summary>
        public RewardData rewardData
        {
            get
            {
                return data as RewardData;
            }
        }
        #endregion

        public ImageLoader rewardImage;
        public Material desaturate;
        public Slider progressSlider;
        public Image progressFill;
        public TextMeshProUGUI progressText;
        public ParticleSystem[] progressParticles;

        SliderTweener _progressSliderTweener;
        TextTweener _progressTextTweener;
        /// <summary>
        /// Handle of the sound started by StartTweenSound. It is null when nothing is playing, so a
        /// second StopTweenSound call has no effect.
        /// </summary>
        PlaySoundResult _progressTweenerSound;

        protected override void OnDestroy()
        {
            base.OnDestroy();

            StopTweenSound();
        }

        protected override void OnUpdateUI()
        {
            if(rewardData != null)
            {
                // A bag count of 0 is read as the reward being earned, and the bar then measures
                // total wins instead of bag progress.
                bool getsReward = (long)Game.instance.user.PvPBag == 0;
                long maxBarValue = getsReward ? (long)Game.instance.user.PvPBagsWon * Game.instance.data.Constants.pvpArenaBagWins : (long)Game.instance.user.PvPBag;
                // Example: PvPBag 3 with PvPBagsToWin 5 animates the bar from 2 to 3 out of 5.
                // PvPBag 0 with PvPBagsWon 2 and pvpArenaBagWins 5 fills it from 9 to 10 out of
                // 10.
                long currentBarValue = maxBarValue - 1;

                rewardImage.LoadAsync(String.Format("icon_{0}", rewardData.rewardUid));
                progressSlider.minValue = 0f;
                progressSlider.maxValue = getsReward ? maxBarValue : (float)Game.instance.user.PvPBagsToWin;
                progressSlider.value = currentBarValue;
                _progressSliderTweener = new SliderTweener(progressSlider, currentBarValue);
                _progressTextTweener = new TextTweener(progressText, currentBarValue);
                // Shows the rounded tweened value, then the slider's maximum inside a colour tag.
                _progressTextTweener.formater = (double value) => (string.Format("{0} <#B0B0B0>/ {1}", Utils.RealRound(value), progressSlider.maxValue));
                _progressTextTweener.TweenTo(maxBarValue, 0.5, TweenerEasing.Linear);
                _progressSliderTweener.TweenTo(maxBarValue, 0.5, TweenerEasing.Linear, () =>
                {
                    // Unity reports a destroyed component as equal to null, so this skips the
                    // cleanup when the popup closed before the tween finished.
                    if(this != null)
                    {
                        if(getsReward)
                        {
                            // Clears the reward icon's material once a bar that ends in a reward
                            // is full.
                            rewardImage.SetMaterial(null);
                        }

                        StopParticles();
                        StopTweenSound();
                    }
                });

                StartParticles();
                StartTweenSound();
            }
        }

        public void StartParticles()
        {
            foreach(ParticleSystem particle in progressParticles)
            {
                // The object is activated before Play so that hidden particles still appear.
                // StopParticles only stops them and leaves them active.
                particle.gameObject.SetActive(true);
                particle.Play();
            }
        }

        public void StopParticles()
        {
            foreach(ParticleSystem particle in progressParticles)
            {
                particle.Stop();
            }
        }

        public void StartTweenSound()
        {
            _progressTweenerSound = Game.instance.soundManager.PlaySound(eSoundId.eSFX_HeroXpTweener);
        }

        public void StopTweenSound()
        {
            if(_progressTweenerSound != null)
            {
                _progressTweenerSound.ActingVariation.Stop();
                _progressTweenerSound = null;
            }
        }
    }
}
