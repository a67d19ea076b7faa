/*
 * Shows one editable row per discipline of a worker and keeps a local count of unspent discipline
 * points in step with the row edits, sending the final values to the server. Setting data first
 * applies any pending edits for the old worker, then moves the change subscription to the new
 * worker. OnUpdateUI rebuilds the rows, and each row's add or remove callback shifts the free
 * count by one, refreshes every row, fires onUpdate and updates the reset button. The reset button
 * opens a gold-or-gems popup and rebuilds the rows once the server replies.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Bellanor
{
	public class DetailWorkerDisciplinesControl : ObjectControl
    {
        public DetailWorkerDisciplineControl disciplinePrefab;
		public RectTransform content;
        public ButtonController resetSkills;
        public Image resetSkillsBackground;
        public TextMeshProUGUI skillsPts;

        /// <summary>
        /// Filled by OnUpdateUI; hasChanges, Apply and GetHighestDiscipline all read it, so it must
        /// match the rows currently under content.
        /// </summary>
        private List<DetailWorkerDisciplineControl> disciplineControls = new List<DetailWorkerDisciplineControl>();
		private ServerCommand _command = new ServerCommand();
		/// <summary>
		/// Local copy of worker.free that row edits move by one before the server is told; any
		/// worker change event overwrites it with worker.free.
		/// </summary>
		private long _freeDisciplines;
		
		public Action onUpdate
		{
			get; set;
		}

		override public System.Object data {
			set {
				// Apply runs while worker and the rows still belong to the old worker; running it
				// after base.data changes would send the old edits under the new worker's Uid.
				if (this.worker != null) {
					Apply ();
					this.worker.callbackContext.onChanges -= this.OnWorkerChange;
				}
				if (value != null) {
					this._freeDisciplines = (value as Worker).free;
				}
				
				base.data = value;
				if (this.worker != null) {
					this.worker.callbackContext.onChanges += this.OnWorkerChange;
				}
				
				if(base.data != null)
				{
					UpdateResetButton();
				}
			}
			get {
				return base.data;
			}
		}
		
		public long freeDisciplines {
			get {
				return this._freeDisciplines;
			}
		}

		private bool hasChanges {
			get {
				foreach (DetailWorkerDisciplineControl d in this.disciplineControls) {
					if (d != null && d.currentDiscipline != d.startingDiscipline)
						return true;
				}

				return false;
			}
		}

		private Worker worker {
			get {
				return (data as Worker);
			}
		}

		protected override void Start()
		{
			base.Start();
            resetSkills.onClick.AddListener(ResetWorkerDisciplines);
            resetSkills.text =  Game.instance.text.GetText("reset_disciplines");
			UpdateResetButton();
		}
		
		protected override void OnDestroy()
		{
			base.OnDestroy();
            // Goes through the setter, so pending edits are sent and the change handler is removed
            // from the worker.
            data = null;
			UnregisterDisciplineSelectors();
            resetSkills.onClick.RemoveListener(ResetWorkerDisciplines);
		}
		
		protected override void OnUpdateUI() {
			// Handlers are removed before the old rows are destroyed, so no stale row can call
			// back into this control.
			this.UnregisterDisciplineSelectors();
			Utils.DestroyChildren (content, true);
			if (worker != null) {
                skillsPts.text = _freeDisciplines.ToString();
                foreach (KeyValuePair<string, long> pair in worker.data.disciplines) {
					DetailWorkerDisciplineControl instance = DetailWorkerDisciplineControl.Clone<DetailWorkerDisciplineControl>(disciplinePrefab, false);
                    instance.disciplinesControl = this;
					instance.discipline = pair.Key;
					instance.worker = worker;
					instance.onDisciplineAdd += this.OnDisciplineAdd;
					instance.onDisciplineRemove += this.OnDisciplineRemove;
                    instance.SetParent(content);
					disciplineControls.Add(instance);
				}
			}
		}

		private void UnregisterDisciplineSelectors() {
			foreach (DetailWorkerDisciplineControl d in this.disciplineControls) {
				d.onDisciplineAdd -= this.OnDisciplineAdd;
				d.onDisciplineRemove -= this.OnDisciplineRemove;
			}
			
			this.disciplineControls.Clear();
		}

		private void OnWorkerChange(System.Object sender, CallbackArgs e) {
			// A change reported by the worker replaces the local count, dropping any local
			// adjustment.
			this._freeDisciplines = this.worker.free;
            skillsPts.text = _freeDisciplines.ToString();

            if (onUpdate != null)
                onUpdate.Fire();
            UpdateResetButton();
		}
		
		private void OnDisciplineAdd() {
			// For example, 3 free points become 2. Every row is refreshed because each holds this
			// control as disciplinesControl and can read freeDisciplines.
			this._freeDisciplines--;
            skillsPts.text = _freeDisciplines.ToString();
			foreach (DetailWorkerDisciplineControl d in this.disciplineControls)
				d.ForceUpdate();

            if (onUpdate != null)
                onUpdate.Fire();
            UpdateResetButton();
		}
		
		private void OnDisciplineRemove() {
			this._freeDisciplines++;
            skillsPts.text = _freeDisciplines.ToString();
			foreach (DetailWorkerDisciplineControl d in this.disciplineControls)
				d.ForceUpdate();

            if (onUpdate != null)
                onUpdate.Fire();
            UpdateResetButton();
		}

        private void UpdateResetButton()
        {
            // The button is hidden when the user cannot reset skills; otherwise it is enabled only
            // when the worker reports changed disciplines, and its background material is cleared.
            if (!Game.instance.user.CanResetEmployeeSkills())
            {
                resetSkills.gameObject.SetActive(false);
            }
            else if (worker != null && worker.HasDisciplinesBeenChanged)
            {
                resetSkills.interactable = true;
                resetSkillsBackground.material = null;
            }
            else
            {
                resetSkills.interactable = false;
            }
        }

        public void Apply() {
			if (this.hasChanges) {
				// Sends a full map: row values plus 0 for each StaticData.DISCIPLINES entry with
				// no row. Rows a=2, b=1 with DISCIPLINES a, b, c give {a:2, b:1, c:0}.
				// Dictionary.Add throws if two rows share a discipline key.
				var disciplines = new Dictionary<string, long>();
				foreach (DetailWorkerDisciplineControl d in this.disciplineControls) 
					disciplines.Add (d.discipline, d.currentDiscipline);

				foreach (string discipline in StaticData.DISCIPLINES) {
					if (!disciplines.ContainsKey(discipline)) {
						disciplines.Add(discipline,0);
                    }
                }
				_command.Send(new System.Object[]{
					"command", "SetWorkerDisciplines",
					"worker", worker.Uid,
					"disciplines", disciplines
				});
			}
		}

        public void ResetWorkerDisciplines ()
        {
            long gold = worker.resetCost;
            // The gem price comes from the gold curve, rounded up and never below 1: a curve value
            // of 2.3 gives 3 gems, 0.2 gives 1.
            float f = (float) Utils.applySegmentedCurve(Game.instance.data.goldCurves, gold);
            long gems = (long)Mathf.Max(1, Mathf.Ceil(f));

            PopupUtils.GoldOrGemsPopupShow(Game.instance.text.GetText("reset_worker_skill_title"), Game.instance.text.GetText("reset_worker_skill_confirmation"), gold, gems, () => {
                // User wants to spend gold
                resetSkills.interactable = false;
                // The handler is attached before Send so the reply is caught; OnServerResponse
                // detaches it, so each reset gets one callback.
                _command.onServerResponseEvent += OnServerResponse;
                _command.Send(new System.Object[] {
                    "command" , "ResetWorkerDisciplines",
                    "worker" , worker.Uid,
                    "useGems" , false,
                    "gemsPrediction" , 0
                }); 
                
            }, () => {
                // User wants to spend some gems
                resetSkills.interactable = false;
                _command.onServerResponseEvent += OnServerResponse;
                _command.Send(new System.Object[] {
                    "command" , "ResetWorkerDisciplines",
                    "worker" , worker.Uid,
                    "useGems" , true,
                    "gemsPrediction" , gems
                }); 
                
            });        
        }

        /// <summary>
        /// Keeps the button disabled and re-renders the rows through UpdateUI after a reset reply.
        /// </summary>
        private void OnServerResponse ()
        {
            _command.onServerResponseEvent -= OnServerResponse;
            resetSkills.interactable = false;
            UpdateUI();
        }

        public DetailWorkerDisciplineControl GetHighestDiscipline() {
            // The first row is the starting candidate even when it is mastery; later mastery rows
            // are skipped, and ties keep the earlier row. An empty list makes this index throw.
            DetailWorkerDisciplineControl highest = this.disciplineControls[0];
            foreach (DetailWorkerDisciplineControl d in this.disciplineControls) {
                if (d.discipline != "mastery" && d.currentDiscipline > highest.currentDiscipline)
                    highest = d;
            }
            
            return (highest);
        }
	}
}
