/*
 * Drives a tavern screen in one of two layouts: a short card list with a hero's intro dialog when
 * `hero` is set, or a half-height list with filters and a quest banner otherwise. Initialize
 * clones the child controls from prefabs once. Attach picks the layout, wires button listeners,
 * starts loading the hero's HD asset and raises the player HUD counters. Shutdown undoes these in
 * matching branches and clears hero, quest and the dialog index. Dialog bubbles advance through
 * UpdateQuestDialog, which looks up keys built by GetCurrentDialog from a shared counter, while
 * Update hides the bubble container once the animator is back in its None state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TavernControl : Control
    {
        /// <summary>
        /// Created lazily in Initialize and parented into the half layout's context panel; Attach
        /// subscribes to its RefreshCallback only in the half layout.
        /// </summary>
        public TavernFiltersControl tavernFilters { get; set; }

        #region Inspector Fields
        /// <summary>
        /// Each prefab field pairs with a private instance that Initialize clones once and that is
        /// reused across Attach/Shutdown cycles.
        /// </summary>
        public CardsListHalfControl cardsListHalfPrefab;
        CardsListHalfControl cardsListHalf;

        public CardsListShortControl cardsListShortPrefab;
        CardsListShortControl cardsListShort;

        public TavernCardsControl tavernCardsPrefab;
        TavernCardsControl tavernCards;

        public TavernFiltersControl tavernFiltersPrefab;
        public TavernBannerControl tavernBannerPrefab;
        TavernBannerControl tavernBanner;
        #endregion

        #region Members
        /// <summary>
        /// Dialog index: UpdateQuestDialog increments it before reading, so the first bubble shown
        /// uses index 1; Shutdown resets it to 0.
        /// </summary>
        int _currentDialog;

        public Customer hero { get; set; }

        public Quest quest { get; set; }
        /// <summary>
        /// Raised by OnTavernCardSelected whenever tavernCards reports a selection.
        /// </summary>
        public Action<object> onTavernCardSelected;

        /// <summary>
        /// Holds the hero's dialog asset; created in Initialize, subscribed in Attach, unsubscribed
        /// and unloaded in Shutdown.
        /// </summary>
        LoadingReference _hdReference;

        /// <summary>
        /// Uid of the last entry in the user's available adventures; selects the half layout when
        /// no hero is set and prefixes the dialog key.
        /// </summary>
        string _latestAdventureUid;

        /// <summary>
        /// Gates Update so the animator checks run only between the end of Attach and Shutdown.
        /// </summary>
        bool _canUpdate;
        /// <summary>
        /// Hash of the animator's idle state path, compared with the current state's fullPathHash
        /// in Update.
        /// </summary>
        int _noneStateId = Animator.StringToHash("Base Layer.None");
        #endregion

        #region Controls Lifecycle
        public override void Attach()
        {
            base.Attach(); // call first, for game states sanity

            // Subscribed before the hero branch calls LoadAsync, so OnHdLoad is in place when the
            // load reports back.
            _hdReference.OnAsyncResult += OnHdLoad;
            var availableAdventures = Game.instance.user.availableAdventures;
            // Read on every Attach, even with a hero, because Shutdown and Update also test it to
            // decide which layout is active.
            _latestAdventureUid = availableAdventures[availableAdventures.Count - 1].uid;
            if (hero != null)
            {
                // Only the hero branch loads an HD asset; OnHdLoad parents the instance under an
                // hdRoot.
                _hdReference.LoadAsync(hero.dialogAssetName, typeof(GameObject));

                cardsListShort.gameObject.SetActive(true);
                cardsListHalf.gameObject.SetActive(false);
                tavernBanner.gameObject.SetActive(false);
                // Both exits close the window; Shutdown removes these same listeners in its
                // matching branch.
                cardsListShort.backgroundExitButton.onClick.AddListener(OnCloseClick);
                cardsListShort.exitButton.onClick.AddListener(OnCloseClick);
                // The bubble container starts hidden; UpdateQuestDialog shows it when there is a
                // readable dialog line.
                cardsListShort.contextContainer.gameObject.SetActive(false);
                cardsListShort.nextBubbleArrow.gameObject.SetActive(false);

                // show an intro dialog on start
                StartCoroutine(TimerUtils.CallbackIn(0.25f, () => { UpdateQuestDialog(); }));
                cardsListShort.contextTextButton.onClick.AddListener(UpdateQuestDialog);

                cardsListShort.Attach();
            }
            else if (_latestAdventureUid != null)
            {
                cardsListShort.gameObject.SetActive(false);
                cardsListHalf.gameObject.SetActive(true);
                tavernBanner.gameObject.SetActive(true);
                cardsListHalf.backgroundExitButton.onClick.AddListener(OnCloseClick);
                cardsListHalf.exitButton.onClick.AddListener(OnCloseClick);
                cardsListHalf.contextTextContainer.gameObject.SetActive(true);
                cardsListHalf.nextBubbleArrow.gameObject.SetActive(false);

                // Filter changes refresh the cards and the banner's filter text via
                // OnRefreshCallback.
                tavernFilters.RefreshCallback += OnRefreshCallback;
                tavernFilters.Attach();

                tavernBanner.data = quest;
                tavernBanner.bannerTitleText.text = Game.instance.text.GetText("quest");
                tavernBanner.Attach();

                // show an intro dialog on start
                StartCoroutine(TimerUtils.CallbackIn(0.25f, () => { UpdateQuestDialog(); }));
                cardsListHalf.contextButton.onClick.AddListener(UpdateQuestDialog);

                cardsListHalf.Attach();
            }

            // The short list also hosts the cards when neither hero nor adventure uid is set,
            // matching the branch Shutdown and Update take for that case.
            tavernCards.SetParent(hero != null || _latestAdventureUid == null ? cardsListShort.cardsPanel : cardsListHalf.cardsPanel);

            tavernCards.onTavernCardSelected += OnTavernCardSelected;
            tavernCards.hero = hero;
            tavernCards.tavernControl = this;
            // Hero cards align to the end of the list view, all others to the beginning.
            if (hero != null)
            {
                tavernCards.listView.UpdateContentAlignment(ListView.ContentAlignment.End);
            }
            else
            {
                tavernCards.listView.UpdateContentAlignment(ListView.ContentAlignment.Begin);
            }

            tavernCards.Attach();

            if (Game.instance.playerHud != null)
            {
                // Incremented here and decremented in Shutdown, so each Attach must be matched by
                // one Shutdown for the counters to return to their prior values.
                Game.instance.playerHud.shortMenu++;
                Game.instance.playerHud.showGemsMode++;
                Game.instance.playerHud.showGoldMode++;
            }

            // With a hero the cards refresh directly; otherwise the cards refresh in
            // OnRefreshCallback when the filters raise RefreshCallback.
            if (hero != null)
            {
                tavernCards.RefreshItems();
            }
            else
            {
                tavernFilters.RefreshFilters();
            }

            // Update starts working only after all child controls are attached.
            _canUpdate = true;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Each child is created only when absent, so later Initialize calls reuse the existing
            // instances.
            if (_hdReference == null)
            {
                _hdReference = new LoadingReference();
            }

            // lazy loading CardsListShort
            if (cardsListShort == null)
            {
                cardsListShort = Control.Clone(cardsListShortPrefab);
                cardsListShort.SetParent(this);
            }

            // lazy loading TavernCardListHalf
            if (cardsListHalf == null)
            {
                cardsListHalf = Control.Clone(cardsListHalfPrefab);
                cardsListHalf.SetParent(this);
            }

            // lazy loading TavernFilters
            if (tavernFilters == null)
            {
                tavernFilters = Control.Clone(tavernFiltersPrefab);
                // The filters live inside the half list's context panel, so cardsListHalf must be
                // cloned before this step.
                tavernFilters.SetParent(cardsListHalf.contextPanel);
            }

            if (tavernBanner == null)
            {
                tavernBanner = Control.Clone(tavernBannerPrefab);
                tavernBanner.SetParent(this);
            }

            // lazy loading TavernCards
            if (tavernCards == null)
            {
                tavernCards = Control.Clone(tavernCardsPrefab);
                tavernCards.SetParent(this);
            }
        }

        protected override void Shutdown()
        {
            base.Shutdown(); // call first, for game states sanity

            // Any open patron view is closed along with the tavern.
            var viewTavernPatron = Game.instance.views.GetView<ViewTavernPatron>();
            if (viewTavernPatron != null)
            {
                viewTavernPatron.ViewClose();
            }

            _hdReference.OnAsyncResult -= OnHdLoad;
            _hdReference.Unload();

            // Mirrors Attach's layout choice, and also takes the short branch when neither hero
            // nor adventure uid is set.
            if (hero != null || _latestAdventureUid == null)
            {
                cardsListShort.exitButton.onClick.RemoveListener(OnCloseClick);
                cardsListShort.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
                cardsListShort.contextTextButton.onClick.RemoveListener(UpdateQuestDialog);
                cardsListShort.Detach();
                // OnHdLoad only parents into an empty hdRoot, so clearing it here lets the next
                // hero's asset be placed in the short list.
                Utils.DestroyChildren(cardsListShort.hdRoot);
            }
            else if (_latestAdventureUid != null)
            {
                cardsListHalf.exitButton.onClick.RemoveListener(OnCloseClick);
                cardsListHalf.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
                cardsListHalf.contextButton.onClick.RemoveListener(UpdateQuestDialog);
                cardsListHalf.Detach();
                tavernFilters.RefreshCallback -= OnRefreshCallback;
                tavernFilters.Detach();
                tavernBanner.Detach();
            }

            tavernCards.onTavernCardSelected -= OnTavernCardSelected;
            tavernCards.Detach();

            if (Game.instance.playerHud != null)
            {
                Game.instance.playerHud.shortMenu--;
                Game.instance.playerHud.showGemsMode--;
                Game.instance.playerHud.showGoldMode--;
            }

            // Reset so the next Attach starts the dialog from index 1 again.
            _currentDialog = 0;
            hero = null;
            quest = null;

            _canUpdate = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // On re-enable, the bubble container is hidden when the current line is empty or
            // begins with '[', which counts as no dialog everywhere in this control.
            if (hero != null || _latestAdventureUid != null)
            {
                var dialog = GetCurrentDialog();
                if (hero != null)
                {
                    if (string.IsNullOrEmpty(dialog) || dialog[0] == '[')
                    {
                        cardsListShort.contextContainer.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(dialog) || dialog[0] == '[')
                    {
                        cardsListHalf.contextTextContainer.gameObject.SetActive(false);
                    }
                }
            }
        }

        void Update()
        {
            if (!_canUpdate)
            {
                return;
            }

            // Same layout test as Shutdown, so the check follows whichever list Attach activated.
            if (hero != null || _latestAdventureUid == null)
            {
                if (cardsListShort.gameObject.activeInHierarchy)
                {
                    // Once the bubble animator has returned to the None state, the container is
                    // hidden so the bubble leaves no empty frame behind.
                    if (cardsListShort.animator.GetCurrentAnimatorStateInfo(0).fullPathHash == _noneStateId)
                    {
                        cardsListShort.contextContainer.gameObject.SetActive(false);
                    }
                }
            }
            else if (_latestAdventureUid != null)
            {
                // Here the activity check uses the animator's own game object rather than the
                // list's.
                if (cardsListHalf.animator.gameObject.activeInHierarchy)
                {
                    if (cardsListHalf.animator.GetCurrentAnimatorStateInfo(0).fullPathHash == _noneStateId)
                    {
                        cardsListHalf.contextTextContainer.gameObject.SetActive(false);
                    }
                }
            }
        }
        #endregion

        #region Callback Handlers
        void OnHdLoad(LoadResult result)
        {
            if (result == LoadResult.SUCCESS)
            {
                var obj = _hdReference.Instanciate<GameObject>();
                if (obj != null)
                {
                    // The instance goes to the short list's hdRoot when a hero is set and that
                    // root is empty; otherwise to the half list's hdRoot if that one is empty; if
                    // neither applies it stays unparented.
                    if (hero != null && cardsListShort.hdRoot.childCount == 0)
                    {
                        obj.transform.SetParent(cardsListShort.hdRoot, false);
                    }
                    else if (cardsListHalf.hdRoot.childCount == 0)
                    {
                        obj.transform.SetParent(cardsListHalf.hdRoot, false);
                    }

                    var isoSorting = obj.GetComponentInChildren<IsoSorting>();
                    if (isoSorting != null)
                    {
                        // Forces sorting order 0 and moves the sorting object 50 units back along
                        // z.
                        isoSorting.ForceSortingOrder = 0;
                        isoSorting.transform.localPosition -= new Vector3(0, 0, 50);
                    }
                }
            }
        }

        void OnCloseClick()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        void OnTavernCardSelected(object cardData)
        {
            if (onTavernCardSelected != null)
            {
                // The external handler is null-checked before Fire is called with the card data.
                onTavernCardSelected.Fire(cardData);
            }
        }

        void OnRefreshCallback()
        {
            tavernCards.RefreshItems();
            // The banner shows the localized text for the filter currently selected.
            tavernBanner.bannerFilterText.text = Game.instance.text.GetText(tavernFilters.currentFilter);
        }
        #endregion

        void UpdateQuestDialog()
        {
            // Incremented before the lookup, so the first call reads index 1 and the nextDialog
            // lookup below probes index 2.
            _currentDialog++;

            var dialog = GetCurrentDialog();
            var nextDialog = GetCurrentDialog(1);
            // The next-bubble arrow shows only when the following key returns non-empty text.
            bool nextBubble = !string.IsNullOrEmpty(nextDialog);

            if (hero != null)
            {
                // Text starting with '[' is treated the same as empty: the bubble animates out
                // instead of showing it.
                if (!string.IsNullOrEmpty(dialog) && dialog[0] != '[')
                {
                    cardsListShort.contextContainer.gameObject.SetActive(true);
                    cardsListShort.animator.SetTrigger("BubbleIn");
                    cardsListShort.buttonAnimator.SetTrigger("BubbleIn");
                    cardsListShort.contextText.text = dialog;
                    cardsListShort.nextBubbleArrow.gameObject.SetActive(nextBubble);

                    // The bubble sound plays only while the views report idle.
                    if (Game.instance.views.IsIdle())
                    {
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
                    }
                }
                else
                {
                    // ResetTrigger clears a pending BubbleIn so it cannot fire after BubbleOut.
                    cardsListShort.animator.ResetTrigger("BubbleIn");
                    cardsListShort.animator.SetTrigger("BubbleOut");
                    cardsListShort.contextText.text = string.Empty;
                    cardsListShort.buttonAnimator.ResetTrigger("BubbleIn");
                    cardsListShort.buttonAnimator.SetTrigger("BubbleOut");
                }
            }
            else if (_latestAdventureUid != null)
            {
                // Same rules as the hero branch, but the half list has no button animator to
                // drive.
                if (!string.IsNullOrEmpty(dialog) && dialog[0] != '[')
                {
                    cardsListHalf.contextTextContainer.gameObject.SetActive(true);
                    cardsListHalf.animator.SetTrigger("BubbleIn");
                    cardsListHalf.contextText.text = dialog;
                    cardsListHalf.nextBubbleArrow.gameObject.SetActive(nextBubble);

                    if (Game.instance.views.IsIdle())
                    {
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_Bubble);
                    }
                }
                else
                {
                    cardsListHalf.animator.ResetTrigger("BubbleIn");
                    cardsListHalf.animator.SetTrigger("BubbleOut");
                    cardsListHalf.contextText.text = string.Empty;
                }
            }
        }

        string GetCurrentDialog(int delta = 0)
        {
            string text;
            if (hero != null)
            {
                // Example: Uid "abc", Story.value 2, _currentDialog 1 and delta 0 give
                // "abc03_intro_1"; {1,2:00} pads the story number to two digits.
                text = string.Format("{0}{1,2:00}_intro_{2}", hero.Uid, hero.Story.value + 1, _currentDialog + delta);
            }
            else
            {
                // Example: uid "adv" with index 3 gives "adv_03"; an index of 12 gives "adv_12".
                text = string.Format("{0}_{1,2:00}", _latestAdventureUid, _currentDialog + delta);
            }

            // The key is resolved through GetDialog; callers then apply the empty and '[' checks
            // to the result.
            return Game.instance.data.GetDialog(text);
        }
    }
}
