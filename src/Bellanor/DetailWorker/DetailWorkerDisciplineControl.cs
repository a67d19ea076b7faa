/*
 * Draws one row of a worker's discipline allocation and lets the player add or remove pending
 * points by tap or by holding a button. _startingDiscipline holds the worker's stored value and
 * _currentDiscipline counts up from it; removal never goes below the stored value, and adding
 * needs free points from the owning DetailWorkerDisciplinesControl. Each change fires
 * onDisciplineAdd or onDisciplineRemove for the owner to account for. Setting worker or
 * discipline, or a change callback from the worker, resets both values to the stored one and
 * redraws. Start subscribes to the worker, so worker must be set before then.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System;

namespace Bellanor
{
    public class DetailWorkerDisciplineControl : Control
    {
        public ButtonController addButton;
        public LongPress addLongPress;
        public ButtonController removeButton;
        public LongPress removeLongPress;

        public UnityEngine.UI.Image addBackground;
        public UnityEngine.UI.Image removeBackground;

        public ImageLoader disciplineImage;
        public TextMeshProUGUI disciplineLevel;
        public TextMeshProUGUI disciplineName;

        /// <summary>
        /// Template cloned once into _desaturate and tinted with disabledColor; the clone greys the
        /// icon for disciplines with no stored points.
        /// </summary>
        public Material desaturate;
        private Material _desaturate;
        public Color disabledColor;
        /// <summary>
        /// Level text uses positiveMat when pending points are added or the worker reports this
        /// discipline as changed, normalMat otherwise.
        /// </summary>
        public Material positiveMat;
        public Material normalMat;

        public Image background;
        /// <summary>
        /// UI_Med backs rows with stored points, UI_Light rows with none.
        /// </summary>
        public Material UI_Med;
        public Material UI_Light;

        public TooltipControl tooltipPrefab;
        public ButtonController tooltipButton;

        public System.Action onDisciplineAdd { get; set; }
        public System.Action onDisciplineRemove { get; set; }

        public string description { get; set; }

        private Worker _worker;
        public Worker worker
        {
            get { return _worker; }
            // Refreshes only once discipline is known; whichever of worker and discipline is set
            // second triggers the reset and redraw.
            set
            {
                _worker = value;
                if (!string.IsNullOrEmpty(discipline))
                {
                    _startingDiscipline = worker.GetDiscipline(discipline);
                    _currentDiscipline = _startingDiscipline;
                    UpdateUI();
                }
            }
        }

        private string _discipline;
        public string discipline
        {
            get { return _discipline; }
            set
            {
                _discipline = value;
                if (worker != null)
                {
                    _startingDiscipline = worker.GetDiscipline(_discipline);
                    _currentDiscipline = _startingDiscipline;
                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// The worker's stored value at the last reset; OnRemoveDiscipline never lowers the current
        /// count below it.
        /// </summary>
        private long _startingDiscipline;
        public long startingDiscipline
        {
            get { return _startingDiscipline; }
        }
        private long _currentDiscipline;
        public long currentDiscipline
        {
            get { return _currentDiscipline; }
        }

        public DetailWorkerDisciplinesControl disciplinesControl { get; set; }
        /// <summary>
        /// Read from the owner, so disciplinesControl must be assigned before UpdateUI or any add
        /// runs.
        /// </summary>
        public long freeDiscipline
        {
            get { return disciplinesControl.freeDisciplines; }
        }

        float _timer;
        float _lastTimer;
        bool _addLongPress;
        bool _removeLongPress;
        /// <summary>
        /// Hold repeat rate: 10 points per second, one every 0.1 s.
        /// </summary>
        float _pointsPerSeconds = 10;

        protected override void Start()
        {
            base.Start();

            worker.callbackContext.onChanges += OnWorkerChange;
            addButton.onClick.AddListener(OnAddDiscipline);
            addLongPress.onLongPressStart += OnAddLongPressStart;
            addLongPress.onLongPressEnd += OnAddLongPressEnd;
            removeLongPress.onLongPressStart += OnRemoveLongPressStart;
            removeLongPress.onLongPressEnd += OnRemoveLongPressEnd;
            removeButton.onClick.AddListener(OnRemoveDiscipline);
            tooltipButton.onClick.AddListener(OnTooltip);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _desaturate = null;

                 worker.callbackContext.onChanges -= OnWorkerChange;
            addButton.onClick.RemoveListener(OnAddDiscipline);
            addLongPress.onLongPressStart -= OnAddLongPressStart;
            addLongPress.onLongPressEnd -= OnAddLongPressEnd;
            removeLongPress.onLongPressStart -= OnRemoveLongPressStart;
            removeLongPress.onLongPressEnd -= OnRemoveLongPressEnd;
            removeButton.onClick.RemoveListener(OnRemoveDiscipline);
            tooltipButton.onClick.RemoveListener(OnTooltip);
        }

        public void ForceUpdate()
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
            description = Game.instance.text.GetText(discipline + "_tooltip");

            if (_desaturate == null)
            {
                _desaturate = Material.Instantiate(desaturate);
                _desaturate.SetColor("_Color", disabledColor);
            }

            disciplineImage.LoadAsync(discipline);

            var disCap = (long)Game.instance.user.Modifier.value[$"{discipline}_capacity"];
            // Adds this row's pending delta to the user's total for the discipline; for example,
            // modifier 4, stored 2 and current 5 give 7, shown as "(7/10)" with capacity 10. The
            // suffix is skipped for mastery and when capacity is 0 or less.
            var disEmployees = (long)Game.instance.user.Modifier.value[discipline] + currentDiscipline - _startingDiscipline;
            
            disciplineName.text = Utils.FormatTitle(Game.instance.data.GetText(discipline));
            if (disCap > 0 && discipline != "mastery")
            {
                disciplineName.text = $"{disciplineName.text} ({disEmployees}/{disCap})";
            }
            // Rows with no stored points are read-only: both add and remove are hidden.
            if (startingDiscipline > 0)
            {
                background.material = UI_Med;
                disciplineLevel.text = Utils.FormatNumber(currentDiscipline, ',');
                disciplineLevel.fontSharedMaterial = (currentDiscipline > startingDiscipline || worker.HasDisciplineBeenChanged(discipline)) ? positiveMat : normalMat;
                disciplineImage.SetMaterial(null);
                // Once pending points exist, the remove button takes the icon's place.
                removeButton.gameObject.SetActive(currentDiscipline != _startingDiscipline);
                disciplineImage.gameObject.SetActive(currentDiscipline == _startingDiscipline);
                addButton.gameObject.SetActive(freeDiscipline > 0);

                // Mastery may not exceed the highest current value among the rows. When it does,
                // one point is removed, and that call redraws again, repeating until it fits or
                // reaches the stored value; for example, mastery 6 with a highest of 5 drops to 5.
                if (discipline == "mastery")
                {
                    var grey = disciplinesControl.GetHighestDiscipline();
                    if (currentDiscipline > grey.currentDiscipline)
                        OnRemoveDiscipline();

                    addButton.gameObject.SetActive(currentDiscipline < grey.currentDiscipline && freeDiscipline > 0);
                }
            }
            else
            {
                background.material = UI_Light;
                disciplineLevel.text = "<#999999>-</color>";
                disciplineImage.SetMaterial(_desaturate);
                removeButton.gameObject.SetActive(false);
                addButton.gameObject.SetActive(false);
            }
        }

        private void OnAddDiscipline()
        {
            // Each point fires onDisciplineAdd so the owner can update freeDisciplines before the
            // redraw.
            if (freeDiscipline > 0)
            {
                _currentDiscipline++;
                Utils.Fire(onDisciplineAdd);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
                UpdateUI();
            }
        }

        private void OnRemoveDiscipline()
        {
            if (currentDiscipline > _startingDiscipline)
            {
                _currentDiscipline--;
                Utils.Fire(onDisciplineRemove);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
                UpdateUI();
            }
        }

        /// <summary>
        /// A change to the worker discards any pending points in this row.
        /// </summary>
        private void OnWorkerChange(object sender, CallbackArgs e)
        {
            _startingDiscipline = worker.GetDiscipline(discipline);
            _currentDiscipline = _startingDiscipline;
            UpdateUI();
        }

        private void OnTooltip()
        {
            // A new tooltip is cloned on every tap and placed against this row.
            TooltipControl tooltip = Control.Clone<TooltipControl>(tooltipPrefab, false);
            tooltip.Init(this.rectTransform, description);
        }

        private void OnAddLongPressStart()
        {
            _addLongPress = true;
            // While holding, the click listener is removed so releasing the button does not add
            // one more point; it is restored when the hold ends.
            addButton.onClick.RemoveListener(OnAddDiscipline);
        }

        private void OnAddLongPressEnd()
        {
            _addLongPress = false;
            // Resetting both timers makes the next hold start counting from zero.
            _timer = 0;
            _lastTimer = 0;
            addButton.onClick.AddListener(OnAddDiscipline);
        }

        private void OnRemoveLongPressStart()
        {
            _removeLongPress = true;
            removeButton.onClick.RemoveListener(OnRemoveDiscipline);
        }

        private void OnRemoveLongPressEnd()
        {
            _removeLongPress = false;
            _timer = 0;
            _lastTimer = 0;
            removeButton.onClick.AddListener(OnRemoveDiscipline);
        }

        void Update()
        {
            if (_addLongPress)
            {
                // Add takes precedence if both holds are flagged. The elapsed time since the last
                // applied step is divided by 0.1 s and rounded by Convert.ToInt64; for example,
                // 0.27 s gives 3 steps and advances _lastTimer to 0.3, ahead of the timer, so the
                // next step waits a little longer.
                _timer += Time.deltaTime;

                float interval = 1 / _pointsPerSeconds;
                long steps = Convert.ToInt64((_timer - _lastTimer) / interval);

                for (int i = 0; i < steps; i++)
                {
                    OnAddDiscipline();
                }

                if (steps > 0)
                    _lastTimer += steps * interval;
            }
            else if (_removeLongPress)
            {
                // Same stepping as the add branch, calling OnRemoveDiscipline, which stops
                // lowering at the stored value.
                _timer += Time.deltaTime;

                float interval = 1 / _pointsPerSeconds;
                long steps = Convert.ToInt64((_timer - _lastTimer) / interval);

                for (int i = 0; i < steps; i++)
                {
                    OnRemoveDiscipline();
                }

                if (steps > 0)
                    _lastTimer += steps * interval;
            }
        }
    }
}
