/*
 * Shows the countdown and progress bar for either the user's module upgrade or a fusion slot,
 * picked by isFusion. The slot property chooses which Slot to track. Start subscribes to that
 * slot's changes, and each change clears the cached fusion choice and re-evaluates visibility in
 * UpdateSlot. Update redraws the timer every frame and, once the slot is done, shows a completion
 * popup if the view is idle.
 */
using System;

using TMPro;
using Bellanor;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Module upgrade control to show time left to upgrade.
    /// </summary>
	public class ModuleUpgradeControl : Control
    {
        public TextMeshProUGUI  timer;
        public Slider           progressBar;
        public bool isFusion;
        
        public GameModule gameModule { get; set; }
        
        /// <summary>
        /// Full duration of the next level's upgrade, used only in non-fusion mode as the progress
        /// denominator.
        /// </summary>
        private TimeSpan    _timeToCraft;
	
	    Slot _fusionSlot;
	    Slot _subscribedFusionSlot;
	    bool _update;
	    
	    private Slot slot
	    {
		    get
		    {
				// Fusion selection, cached until a change: the first Done slot wins outright.
				// Otherwise a started slot (Begin != 0) that ends earliest is preferred. Example:
				// A not started, B ending at 50, C ending at 30 gives A, then B, then C.
				if (isFusion) {
					if (_fusionSlot == null) {
						_fusionSlot = Game.instance.user.Fusions [0];
						foreach (Slot f in Game.instance.user.Fusions) {
							if (f.Done) {
								_fusionSlot = f;
								break;
							}
							if (!_fusionSlot.Done) {
								if (_fusionSlot.Begin == 0 || (f.Begin != 0 && _fusionSlot.End > f.End)) {
									_fusionSlot = f;
								}
							}
						}
					}
					return _fusionSlot;
				}
				return Game.instance.user.ModuleUpgrade;
			}
        }

        protected override void Start()
        {
            base.Start();

            if (!isFusion) {
	            ModuleData nextModule = Game.instance.data.FindModule (gameModule.module.Data.family, gameModule.module.Level + 1);
	            // The next level's time is converted from seconds, e.g. 90 gives 90000 ms.
	            long levelTimeMS = Convert.ToInt64 (nextModule.time * 1000);
	            _timeToCraft = TimeSpan.FromMilliseconds (levelTimeMS);
	            slot.callbackContext.onChanges += OnModuleUpgradeChange;
            } else {
	            _subscribedFusionSlot = slot;
	            _subscribedFusionSlot.callbackContext.onChanges += OnModuleUpgradeChange;
	            foreach (var f in Game.instance.user.Fusions) {
		            f.callbackContext.onChanges += OnModuleUpgradeChange;
	            }
            }

            UpdateSlot ();
        }

        protected override void OnDestroy ()
        {
	        base.OnDestroy ();
	        // Fusion mode unsubscribes the slot saved in Start, since the cached slot property may
	        // now point elsewhere.
	        Slot subscribedSlot = isFusion ? _subscribedFusionSlot : slot;
	        if (subscribedSlot != null) {
		        subscribedSlot.callbackContext.onChanges -= OnModuleUpgradeChange;
	        }
	        if (isFusion) {
		        foreach (var f in Game.instance.user.Fusions) {
			        f.callbackContext.onChanges -= OnModuleUpgradeChange;
		        }
	        }
        }

        void OnModuleUpgradeChange (object sender, CallbackArgs e)
        {
	        // Clearing the cache makes the next slot read choose a fusion slot again from the
	        // current data.
	        _fusionSlot = null;
	        UpdateSlot ();
        }

        void UpdateSlot()
        {
	        Slot currentSlot = slot;
	        if (currentSlot != null)
	        {
		        // Non-fusion mode shows the timer only while this module's Id is the upgrade Uid;
		        // fusion mode requires the slot's Type to be "fusion".
		        _update = gameModule != null && (!isFusion ? !string.IsNullOrEmpty(currentSlot.Uid) && currentSlot.Uid == gameModule.module.Id : currentSlot.Type == "fusion");
		        timer.gameObject.SetActive(_update);
		        progressBar.gameObject.SetActive(_update);
	        }
        }

        // Update
        void Update()
        {
	        if (_update)
	        {
		        if (slot.Done)
		        {
					timer.text = !isFusion ? Game.instance.text.GetText ("call_to_action_deploy") : Game.instance.text.GetText ("call_to_action_collect");
					progressBar.value = 1f;

					if (!slot.hasSeenContextPopup && Game.instance.views.IsInLayout<LayoutWorkshop>() && !Game.instance.views.IsInTransition() && Game.instance.startUpManager.isFinished && !gameModule.module.inLimbo && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None) {
						if (isFusion) {
							PopupUtils.FusionCompletePopup (gameModule, slot);
						}
						else {
							PopupUtils.ModuleCompletePopup (gameModule);
						}
					}
		        }
		        else if (!isFusion)
		        {
			        TimeSpan timeLeftMS = (slot.LocalCompleteAt.Get() - DateTime.Now);
					double ms = timeLeftMS.TotalMilliseconds;
					// Elapsed share of the full upgrade time, e.g. 30000 ms left of 90000 gives
					// about 0.67.
					double percent = (_timeToCraft.TotalMilliseconds - ms) / _timeToCraft.TotalMilliseconds;

					progressBar.value = (float)percent;
		            
		            timer.text = Utils.FormatTimeSpan(slot.LocalCompleteAt.Get() - DateTime.Now, true);
		        }
		        else
		        {
					TimeSpan timeLeftMS = (slot.LocalCompleteAt.Get() - DateTime.Now);
					double ms = timeLeftMS.TotalMilliseconds;
					double percent = 1.0 - (ms / (slot.End.value - slot.Begin.value));
					
					progressBar.value = (float)percent;
		            timer.text = Utils.FormatTimeSpan(slot.LocalCompleteAt.Get() - DateTime.Now, true);
                }
			}
        }
	}
}
