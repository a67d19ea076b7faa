/*
 * Shows the detail card for one worker: name, class, level and XP progress, a hire or fire button,
 * the discipline selectors, and a body model loaded asynchronously under hdRoot. Setting data
 * clears the cached employee, so the next read looks it up again by the worker's Uid, and that
 * employee's change callback drops the cache and redraws. The next and previous buttons cycle
 * through hired workers when the current one is hired, and through unlocked unhired workers
 * otherwise. Hiring, firing and slot unlocks all send through one shared ServerCommand, and
 * OnServerResponse re-enables the controls that firing locks. Shutdown applies pending discipline
 * points before it unloads the body and detaches listeners.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Random = UnityEngine.Random;

namespace Bellanor
{
    public class DetailWorkerControl : ObjectControl
    {
        public TextMeshProUGUI workerNameTxt;
        public TextMeshProUGUI workerClassTxt;
        public ButtonController exitButton;
        /// <summary>
        /// Parent of the instantiated body model; its children are destroyed whenever the body is
        /// unloaded or the shown worker changes.
        /// </summary>
        public Transform hdRoot;

        public Slider workerProgress;
        public TextMeshProUGUI progressText;
        public TextMeshProUGUI workerLevelText;
        public TextMeshProUGUI workerLevelUnlockText;
        public TextMeshProUGUI skillPointsText;
        public TextMeshProUGUI maxLevelText;

        public Image progressFillImage;
        /// <summary>
        /// Gray fill marks a worker at max level who still has an unlock to reach; green fill is
        /// used while XP is filling toward the next level.
        /// </summary>
        public Sprite progressFillGray;
        public Sprite progressFillGreen;

        public ButtonController hireButton;
        /// <summary>
        /// Used instead of a direct hire when CanHireAllWorkers is true, so the gold cost is
        /// confirmed first.
        /// </summary>
        public ButtonControllerCurrencyConfirm hireConfirm;
        public ButtonController fireButton;

        public DetailWorkerDisciplinesControl disciplinesSelectors;

        public ButtonController nextWorker;
        public ButtonController prevWorker;

        /// <summary>
        /// Made active while a fire request is pending, at the same time exit and navigation are
        /// disabled.
        /// </summary>
        public Button ClickCatcher;

        public RectTransform workerDetailPanel;
        public RectTransform workerDescriptionContent;

        public WorkerDescriptionControl workerDescriptionPrefab;

        private GameObject _workerBody;
        /// <summary>
        /// Null when no body is loaded or loading; its name is compared with
        /// "&lt;Uid&gt;DetailCard" to tell whether the loaded body belongs to the current worker.
        /// </summary>
        private LoadingReference _workerBodyRef;
        public ViewDetail view { get; set; }

        /// <summary>
        /// Shared by hire, fire and slot-unlock sends; OnServerResponse removes itself after each
        /// response, so every hire or fire subscribes again before sending.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// Null when data is not a Worker, which OnUpdateUI checks before drawing.
        /// </summary>
        private Worker worker
        {
            get { return data as Worker; }
        }

        

        public override object data
        {
            get
            {
                return base.data;
            }
            set
            {
                // Clearing employee first unsubscribes from the previous worker's employee, so its
                // changes stop redrawing a card that now shows another worker.
                employee = null;
                base.data = value;
            }
        }

        /// <summary>
        /// Lazily cached lookup; null means the worker is not hired. A null result is not cached,
        /// so each read for an unhired worker calls FindEmployeeByUid again. Reading it requires
        /// data to be a Worker.
        /// </summary>
        private Employee employee
        {
            get
            {
                if (_employee == null)
                {
                    // Assigning through the setter rather than the field subscribes
                    // OnEmployeChange on the found employee.
                    employee = Game.instance.user.FindEmployeeByUid((string) worker.Uid);
                }
                
                return _employee;
            }
            set
            {
                if (_employee != null)
                {
                    _employee.callbackContext.onChanges -= OnEmployeChange;
                }
                
                _employee = value;

                if (_employee != null)
                {
                    _employee.callbackContext.onChanges += OnEmployeChange;
                }
            }
        }

        private void OnEmployeChange(object sender, CallbackArgs e)
        {
            // Clearing the cache unsubscribes from this employee and forces a fresh lookup in
            // UpdateUI, so a change in hire state is picked up.
            employee = null;
            UpdateUI();
        }

        protected override void Initialize()
        {
            hireButton.onClick.AddListener(OnHireClick);
            fireButton.onClick.AddListener(OnFireClick);
            nextWorker.onClick.AddListener(NextWorker);
            prevWorker.onClick.AddListener(PreviousWorker);
            exitButton.onClick.AddListener(OnExit);

            // Navigation visibility is set once when the card opens and is not recomputed in
            // OnUpdateUI.
            nextWorker.gameObject.SetActive(Game.instance.user.CanHireAllWorkers());
            prevWorker.gameObject.SetActive(Game.instance.user.CanHireAllWorkers());
            
            hireButton.title = Game.instance.data.GetText("hire_employee");
            fireButton.text = Game.instance.data.GetText("fire_employee");

            skillPointsText.text = Game.instance.text.GetText("skill_points", true, true, false);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
            disciplinesSelectors.UpdateUI();
        }

        protected override void Shutdown()
        {
            // Pending discipline points are applied before anything else in the card is cleared.
            disciplinesSelectors.Apply();
            UnloadBody();
            
            hireButton.onClick.RemoveListener(OnHireClick);
            fireButton.onClick.RemoveListener(OnFireClick);
            nextWorker.onClick.RemoveListener(NextWorker);
            prevWorker.onClick.RemoveListener(PreviousWorker);
            exitButton.onClick.RemoveListener(OnExit);

            // Unsubscribes from the employee before data is nulled; the data setter below clears
            // it again.
            employee = null;

            if (view != null)
            {
                view.hasBeenDestroyed = true;
                view.ViewClose();
            }
            data = null;
        }

       private void NextWorker()
        {
            // The list depends on the current worker: if hired, every worker that has an employee;
            // otherwise unlocked workers without one.
            var workerList = employee != null
                ? Game.instance.user.Workers
                .Where(x => Game.instance.user.FindEmployeeByUid(x.Uid) != null).ToList()
                : Game.instance.user.Workers
                .Where(x => Game.instance.user.FindEmployeeByUid(x.Uid) == null
                && x.isUnlocked).ToList();

            var workerIndex = workerList.IndexOf(worker);
            // Wraps from the last entry to the first; for example, with [A, B, C] and C shown,
            // index 2 equals Count - 1, so A is next. A worker missing from the list gives index
            // -1 and moves to the first entry.
            var nextWorker  = workerIndex == (workerList.Count - 1)
                ? workerList.First()
                : workerList.ElementAt(workerIndex + 1);

            if (data != nextWorker)
            {
                // The old body's children are destroyed here; the stale load reference is replaced
                // in OnUpdateUI when its name no longer matches.
                Utils.DestroyChildren(hdRoot, true);
                data = nextWorker;
            }
        }

       private void PreviousWorker()
        {
            var workerList = employee != null 
                ? Game.instance.user.Workers
                .Where(x => Game.instance.user.FindEmployeeByUid(x.Uid) != null).ToList() 
                : Game.instance.user.Workers
                .Where(x => Game.instance.user.FindEmployeeByUid(x.Uid) == null 
                && x.isUnlocked).ToList();

            var workerIndex = workerList.IndexOf(worker);
            // Wraps from the first entry to the last; with [A, B, C] and A shown, index 0 selects
            // C. Index -1, for a worker not in the list, also selects the last entry.
            var nextWorker  = workerIndex <= 0 
                ? workerList.Last()
                : workerList.ElementAt(workerIndex - 1);

            if (data != nextWorker)
            {
                Utils.DestroyChildren(hdRoot, true);
                data = nextWorker;
            }
        }

        protected override void OnUpdateUI()
        {
            if (worker != null)
            {
                workerNameTxt.text = Utils.FormatTitle(worker.data.nicename);
                workerClassTxt.text = Utils.FormatTitle(worker.data.name);
                


                // The hire button appears only for an unhired worker, shows its abbreviated pay,
                // and is clickable only while gold covers that pay.
                hireButton.gameObject.SetActive(employee == null);
                hireButton.text = Utils.abreviateNumber(worker.pay);
                hireButton.interactable = worker.pay <= Game.instance.user.Gold;

                // Fire stays disabled while ForceCanFireWorker is false, which OnFireClick sets
                // until the server responds.
                fireButton.gameObject.SetActive(Game.instance.user.CanFireEmployee() && employee != null);
                fireButton.interactable = Game.instance.user.ForceCanFireWorker;


                workerLevelText.text = worker.Level.ToString();
                maxLevelText.text = string.Empty;

                ImprovementData improvementData;

                workerProgress.gameObject.SetActive(true);

                // Three display states: below max level, a green bar of Xp over nextLevelXp; at
                // max level with an unlock, a full gray bar and text naming the next improvement
                // step and its level; at max level with no unlock, the bar is hidden and a
                // max-level label shown.
                if (worker.Level >= worker.maxLevel)
                {
                    if (worker.unlock != null)
                    {
                        improvementData = Game.instance.user.City.GetNextStepToUnlock(worker.unlock.improvementData);
                        // The TextMeshPro size tag shrinks the unlock text relative to the label's
                        // base size.
                        workerLevelUnlockText.text = string.Format("<size=-5>{0}", string.Format(Game.instance.text.GetText("building_parent", true, true, false),
                            Game.instance.data.FindImprovementName(improvementData), improvementData.level));

                        // A 0 to 1 range with value at max draws a full bar regardless of XP.
                        workerProgress.minValue = 0;
                        workerProgress.maxValue = 1;
                        workerProgress.value = workerProgress.maxValue;
                        progressFillImage.sprite = progressFillGray;
                    }
                    else
                    {
                        workerProgress.gameObject.SetActive(false);
                        workerLevelUnlockText.text = string.Empty;
                        maxLevelText.text = Game.instance.text.GetText("max_level", true, true, false);
                    }

                    progressText.text = string.Empty;
                }
                else
                {
                    progressFillImage.sprite = progressFillGreen;
                    workerLevelUnlockText.text = string.Empty;
                    workerProgress.minValue = 0;
                    // For example, Xp 350 and nextLevelXp 1000 give a bar from 0 to 1000 filled to
                    // 350 and text "350 / 1000" through FormatNumber.
                    workerProgress.maxValue = (float)worker.nextLevelXp;
                    workerProgress.value = worker.Xp.value;
                    progressText.text = string.Format("{0} <color=#DDDDDD>/ {1}",
                        Utils.FormatNumber(workerProgress.value, ','), Utils.FormatNumber(workerProgress.maxValue, ','));
                }

                disciplinesSelectors.data = worker;

                var bodyRef = (string)worker.Uid + "DetailCard";
                // A load reference named for another worker is dropped before a new one starts, so
                // a late result for the old worker is not instantiated.
                if (_workerBodyRef != null && bodyRef != _workerBodyRef.name)
                {
                   UnloadBody();
                }
                
                // Starts a load only when none exists, so repeated refreshes for the same worker
                // do not reload the body.
                if (_workerBodyRef == null)
                {
                    _workerBodyRef = new LoadingReference();
                    _workerBodyRef.OnAsyncResult += OnBodyLoad;
                    _workerBodyRef.LoadAsync(bodyRef, typeof(GameObject));
                }
            }
        }

        void UnloadBody()
        {
            if (_workerBodyRef != null)
            {
                // The handler is removed before Unload so a pending result cannot arrive after the
                // reference is released; hdRoot is cleared even when nothing was loaded.
                _workerBodyRef.OnAsyncResult -= OnBodyLoad;
                _workerBodyRef.Unload();
                _workerBodyRef = null;
            }
            Utils.DestroyChildren(hdRoot, true);
        }

        private void OnBodyLoad(LoadResult result)
        {
            // One-shot handler; on any result other than SUCCESS nothing is shown.
            _workerBodyRef.OnAsyncResult -= OnBodyLoad;
            if (result == LoadResult.SUCCESS)
            {
                GameObject asset = _workerBodyRef.GetAsset<GameObject>();
                _workerBody = GameObject.Instantiate(asset) as GameObject;
                _workerBody.name = asset.name;
                // Passing false keeps the prefab's local position, rotation and scale under
                // hdRoot.
                _workerBody.transform.SetParent(hdRoot.transform, false);
            }
        }

        private void HireWorkerInternal(string workerUid)
        {
            // Subscribing before Send makes sure the response reaches OnServerResponse; the sound
            // plays at once rather than on response.
            _command.onServerResponseEvent += OnServerResponse;
            _command.Send("command", "HireWorker", 
                "worker", workerUid);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_HireWorker);
        }

        #region HireClick
        /// <summary>
        /// Does nothing for a hired or locked worker. With a free employee slot it hires directly,
        /// setting the hire_worker tutorial flag, or asks for gold confirmation when
        /// CanHireAllWorkers is true. With no free slot it offers to unlock the next slot, or
        /// reports that no slots remain.
        /// </summary>
        private void OnHireClick()
        {
            if (employee == null && worker.isUnlocked)
            {
                if (Game.instance.user.FindFreeEmployee() != null)
                {
                    if (!Game.instance.user.CanHireAllWorkers())
                    {
                        HireWorkerInternal((string)worker.Uid);
                        TutorialData td = Game.instance.data.tutorials["hire_worker"];
                        Game.instance.user.Tutorials.SetFlag(td.index, true);
                    }
                    else
                    {
                        hireConfirm.Activate(ButtonControllerCurrencyConfirm.Type.Gold, worker.pay, () =>
                        {
                            HireWorkerInternal((string)worker.Uid);
                        });
                    }
                }
                else
                {
                    var nextToUnlockEmployee = Game.instance.user.FindNextEmployeeToUnlock();
                    if (nextToUnlockEmployee != null)
                    {
                        var slotData = Game.instance.data.FindEmployeeSlot(nextToUnlockEmployee.Index);
                        
                        var config = new AlertPopupControl.Config();
                        config.isFullscreen = false;
                        config.ignoreBlur = true;
                        config.topImage = "level_workers";
                        // Slot indexes are zero-based, so Index 0 is shown as 1.
                        config.title = string.Format(Game.instance.text.GetText("slot_add_employee", true, true, false), Utils.FormatNumber(nextToUnlockEmployee.Index + 1, ','));
                        config.body = Game.instance.text.GetText("slot_add_employee_description", true, true, false);

                        config.button1 = new AlertPopupControl.Button();

                        // Once the user's level reaches the slot's level the gold button buys it;
                        // below that level the button is disabled and shows the required level.
                        if (Game.instance.user.Level >= slotData.level)
                        {
                            config.button1.mode = AlertPopupControl.Button.Mode.Gold;
                            config.button1.goldCost = slotData.gold;
                            config.button1.text = Utils.abreviateNumber(slotData.gold); 
                            config.button1.interactable = !Game.instance.user.ForceCanHireWorker;
                            config.button1.action = () =>
                            {
                                // Slot unlock sends do not subscribe OnServerResponse, so no
                                // button re-enable step follows them.
                                _command.Send("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0, "kind", "employees");
                            };
                        }
                        else
                        {
                            config.button1.mode = AlertPopupControl.Button.Mode.Custom;
                            config.button1.customImage = "level_player_empty";
                            config.button1.text = Utils.FormatNumber(slotData.level, ',');
                            config.button1.interactable = false;
                        }

                        config.button2 = new AlertPopupControl.Button();
                        config.button2.name = "BuyWithGemsButton";
                        config.button2.mode = AlertPopupControl.Button.Mode.Gems;
                        // The charged gem cost becomes 0 while ForceCanHireWorker is set, while
                        // the label keeps the table price.
                        config.button2.gemsCost = Game.instance.user.ForceCanHireWorker ? 0 : slotData.gems;
                        config.button2.text = Utils.FormatNumber(slotData.gems, ',');
                        config.button2.action = () =>
                        {
                            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
                            _command.Send("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", "employees");
                        };

                        AlertPopupControl.Show(config);
                    }
                    else
                    {
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("fire_worker_max_slots"),
                            InfoPanel.MessageType.Info);
                    }
                }
            }
        }
        #endregion

        #region FireClick

        /// <summary>
        /// Backing field for the employee property; write it only through that setter so the change
        /// subscription stays matched.
        /// </summary>
        Employee _employee;

        private void OnFireClick()
        {
            // Counts only employee entries whose Uid is filled; with one or none, firing is
            // refused and an error shown.
            int employeeCount = Game.instance.user.Employees.Count(x => !string.IsNullOrEmpty(x.Uid));

            if (employeeCount <= 1)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_last_worker"), InfoPanel.MessageType.Error);
                return;
            }

            // When the jack promotion counter is 0 and the user's level is from 11 to 29, the
            // promotion is marked seen on the server and locally before anything is shown. If the
            // package popup opens, this click ends there and the fire confirmation is not shown;
            // if the package is invalid or its asset or component is missing, firing continues
            // below.
            if(Game.instance.user.Promotions.jack == 0 && Game.instance.user.Level >= 11
                && Game.instance.user.Level < 30)
            {           
                var jackPack = Game.instance.data.starterPackages.SingleOrDefault(x => x.Value.uid == "jack").Value;
                Game.instance.ServerSend("command", "SeenPromotion", "promotion", jackPack.uid);
                Game.instance.user.Promotions.jack.Set(1);
                if (jackPack.isValid)
                {
                    string assetID = $"Package_{jackPack.uid}";
                    GameObject go = Game.instance.assets.CloneGameObject(assetID);
                    if (go != null)
                    {
                        PackagePopupControl package = go.GetComponent<PackagePopupControl>();
                        if (package != null)
                        {
                            package.data = jackPack;

                            package.OnBuyNow += () =>
                            {
                                Game.instance.paymentsManager.Purchase(jackPack.uid);
                                Game.instance.user.Flags.SetFlag(jackPack.flag, true);
                            };

                            WindowManager.instance.SetPopupWindow(package, true);
                            return;
                        }
                    }
                }
            }         

            string title = string.Format(Game.instance.text.GetText("fire_employee") + " {0} ?", employee.Worker.data.name);
            string body = string.Format("{0}\n{1}\n{2}",
                Game.instance.text.GetText("fire_worker_confirmation1"),
                string.Format(Game.instance.text.GetText("fire_worker_confirmation2"), employee.Worker.data.name),
                string.Format(Game.instance.text.GetText("fire_worker_confirmation3"), Utils.FormatNumber(employee.Worker.pay, ',')));

            // On confirmation, pending discipline points are applied before the fire request, and
            // fire, exit and navigation are locked until OnServerResponse restores them.
            PopupUtils.ConfirmPopupShow(title, body, Game.instance.text.GetText("fire_employee"), string.Empty, () =>
            {
                disciplinesSelectors.Apply();

                fireButton.interactable = false;
                // Keeps the fire button disabled through any OnUpdateUI refresh that happens
                // before the server responds.
                Game.instance.user.ForceCanFireWorker = false;
                UpdateButtons(false);

                _command.onServerResponseEvent += OnServerResponse;
                _command.Send("command", "FireEmployee",
                    "worker", employee.Uid);

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_FireWorker);
            });
        }
        #endregion
        

        private void OnServerResponse()
        {
            // Removing itself first means each subscription handles exactly one response.
            _command.onServerResponseEvent -= OnServerResponse;

            // Controls are restored even if the card has closed; the UI refresh only runs while
            // data is still set, since Shutdown nulls it.
            Game.instance.user.ForceCanFireWorker = true;
            UpdateButtons(true);

            if (data != null)
            {
                hireButton.interactable = true;
                fireButton.interactable = true;
                UpdateUI();
            }
        }

        #region not used
        private void OnClosing()
        {
            workerDetailPanel.gameObject.SetActive(true);
        }
        #endregion 

        private void OnExit()
        {
            if (view != null)
            {
                view.ViewClose();
            }
        }

        /// <summary>
        /// ClickCatcher's visibility is always the inverse of the enabled state of exit and
        /// navigation.
        /// </summary>
        private void UpdateButtons(bool enable)
        {
            if (enable)
            {
                exitButton.interactable = true;
                nextWorker.interactable = true;
                prevWorker.interactable = true;
                ClickCatcher.gameObject.SetActive(false);
            }
            else
            {
                exitButton.interactable = false;
                nextWorker.interactable = false;
                prevWorker.interactable = false;
                ClickCatcher.gameObject.SetActive(true);
            }
        }
    }
}
