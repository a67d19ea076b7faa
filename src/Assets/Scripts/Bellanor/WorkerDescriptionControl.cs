/*
 * Fills a worker panel with name, description, points per level and starting disciplines, and
 * loads a detail-card body whose Spine skeleton now and then switches from idle to idle2.
 * Assigning worker fills the texts, clones discipline entries and starts the body load. OnLoadBody
 * parents the instance under workerPrefabHolder and hands its skeleton to Update. OnExit clears
 * the body and hides the panel without destroying the control, and OnDestroy unloads the body
 * reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Spine.Unity;

namespace Bellanor
{
    public class WorkerDescriptionControl : Control
    {
        public RectTransform workerDescriptionPanel;
        public RectTransform disciplinesContent;
        public TextMeshProUGUI workerName;
        public TextMeshProUGUI workerProfession;
        public TextMeshProUGUI workerDescription;
        public TextMeshProUGUI workerDisciplines;
        public TextMeshProUGUI workerPointsPerLevel;
        public TextMeshProUGUI pointsPerLevel;
        public RectTransform workerPrefabHolder;
        public ButtonController exitButton;
        public ButtonController clickCatcher;

        public WorkerDisciplineControl workerDisciplinePrefab;
        public Action onClosing;

        Worker _worker;
        SkeletonAnimation _skeletonAnim;

        /// <summary>
        /// Seconds spent idling and the threshold for the next idle2. Integer Random.Range excludes
        /// its maximum, so the first threshold is 5 to 9 and later ones are 8 to 14.
        /// </summary>
        float _idleTimerAnim;
        float _randomAnimTimerInterval;

        LoadingReference _bodyReference;

        public Worker worker
        {
            get { return _worker; }
            set
            {
                _worker = value;
                UpdateWorkerDescription();
                UpdateWorkerDisciplines();
                UpdateWorkerChibi();
            }
        }

        protected override void Start()
        {
            base.Start();

            _randomAnimTimerInterval = UnityEngine.Random.Range(5, 10);

            clickCatcher.onClick.AddListener(OnExit);
            exitButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            UnloadBody();

            clickCatcher.onClick.RemoveListener(OnExit);
            exitButton.onClick.RemoveListener(OnExit);
        }

        void Update()
        {
            if (_skeletonAnim != null)
            {
                _idleTimerAnim += Time.deltaTime;
                if (_idleTimerAnim > _randomAnimTimerInterval)
                {
                    // The switch happens only when idle2 is not already set, so AnimComplete is
                    // attached once per switch. The timer resets only on a switch.
                    if (_skeletonAnim.AnimationName != "idle2")
                    {
                        _skeletonAnim.AnimationName = "idle2";
                        _skeletonAnim.state.Complete += AnimComplete;
                        _randomAnimTimerInterval = UnityEngine.Random.Range(8, 15);
                        _idleTimerAnim = 0.0f;
                    }
                }
            }
        }

        void UpdateWorkerDescription()
        {
            workerName.text = worker.data.name;
            workerProfession.text = Game.instance.text.GetText("worker");
            workerDescription.text = Game.instance.data.GetDialog(worker.Uid + "_description");
            workerDisciplines.text = Game.instance.text.GetText("starting_disciplines");
            workerPointsPerLevel.text = Game.instance.text.GetText("points_per_level");
            pointsPerLevel.text = worker.data.pointsPerLevel.ToString();
        }

        void UpdateWorkerDisciplines()
        {
            // The "jack" worker gets no discipline entries; other workers get one entry for each
            // discipline above zero.
            if (worker.Uid != "jack")
            {
                foreach (KeyValuePair<string, long> discipline in worker.data.disciplines)
                {
                    if (discipline.Value > 0)
                    {
                        WorkerDisciplineControl wd = Clone(workerDisciplinePrefab, true);
                        wd.disciplineImage.LoadAsync(discipline.Key);
                        wd.disciplineLevel.text = discipline.Value.ToString();
                        wd.SetParent(disciplinesContent);
                        // Entries are named by worker uid plus discipline key, e.g. "annamining".
                        wd.gameObject.name = worker.Uid + discipline.Key;
                    }
                }
            }
        }

        void UpdateWorkerChibi()
        {
            string chibiName = worker.Uid + "DetailCard";
            _bodyReference = new LoadingReference();
            _bodyReference.OnAsyncResult += OnLoadBody;
            _bodyReference.LoadAsync(chibiName, typeof(GameObject));
        }

        void OnLoadBody(LoadResult result)
        {
            if (result == LoadResult.Success)
            {
                GameObject body = _bodyReference.Instanciate<GameObject>();
                // Setting _skeletonAnim here is what lets Update start timing idle swaps.
                _skeletonAnim = body.GetComponentInChildren<SkeletonAnimation>();
                
                if (body != null)
                {
                    body.transform.SetParent(workerPrefabHolder.transform, false);
                    body.name = _bodyReference.name;
                }
            }
        }

        void AnimComplete(Spine.AnimationState state, int trackIndex, int loopCount)
        {
            // The first completed loop of idle2 returns the skeleton to idle and detaches this
            // handler until the next switch.
            _skeletonAnim.AnimationName = "idle";
            state.Complete -= AnimComplete;
        }

        void UnloadBody()
        {
            if (_bodyReference != null)
            {
                _bodyReference.OnAsyncResult -= OnLoadBody;
                _bodyReference.Unload();
                _bodyReference = null;
            }
        }

        /// <summary>
        /// Clearing the body and nulling the skeleton stops Update's timer. The loaded body
        /// reference stays held until OnDestroy unloads it.
        /// </summary>
        void OnExit()
        {
            Utils.DestroyChildren(workerPrefabHolder, true);
            _skeletonAnim = null;
            workerDescriptionPanel.gameObject.SetActive(false);
            Utils.Fire(onClosing);
        }
    }
}
