/*
 * Shows a full-screen hero list and turns a picked hero card into a callback to the caller or into
 * a detail view. OnViewShow builds and configures the HeroControl and turns off the HUD's forced
 * settings and rankings. OnViewShutdown restores that flag and detaches the control, so it needs
 * OnViewShow to have run first. Where details open with the heal hook, a later event from the
 * detail view fires the callback with the stored card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor {
    public class ViewHeroes : View {
        public HeroControl heroControlPrefab;
        private HeroControl heroControl;
        private ViewDetail _view;
        public System.Action<HeroCardControl.CardInfo> onHeroSelected;
        /// <summary>
        /// HUD flag as it was before this view forced it off, written back on shutdown.
        /// </summary>
        private bool _wasShowingRankingsAndSettings;

        /// <summary>
        /// Last picked card, which OnHeroHeal passes on later.
        /// </summary>
        private HeroCardControl.CardInfo _cardInfo;

        public HeroControl.Mode mode { get; set; }

        public object contextObject { get; set; }

        public List<string> excludedHeroes { get; set; }

        protected override void OnViewShutdown() {
            Game.instance.playerHud.forceShowSettingsAndRankings = _wasShowingRankingsAndSettings;

            heroControl.onHeroSelected -= OnHeroSelected;
            heroControl.Detach();
        }

        protected override void OnViewShow() {
            heroControl = Control.Clone<HeroControl>(heroControlPrefab, true);
            heroControl.onHeroSelected += OnHeroSelected;
            heroControl.excludedHeroes = excludedHeroes;
            heroControl.mode = mode;
            // Only the property matching the context's runtime type is set. For example, a
            // QuestData context leaves advData and pveInfo null.
            heroControl.questData = contextObject is QuestData ? contextObject as QuestData : null;
            heroControl.advData = contextObject is AdventureData ? contextObject as AdventureData : null;
            heroControl.pveInfo = contextObject is PveInfo ? contextObject as PveInfo : null;
            heroControl.Attach();

            _wasShowingRankingsAndSettings = Game.instance.playerHud.forceShowSettingsAndRankings;
            Game.instance.playerHud.forceShowSettingsAndRankings = false;

            WindowManager.instance.SetFullScreenWindow(heroControl);
        }

        private void OnHeroSelected(HeroCardControl.CardInfo cardInfo) {
            _cardInfo = cardInfo;
            Customer hero = cardInfo.data as Customer;

            // The click is ignored when the card data is not a Customer or the hero is locked.
            if (heroControl != null && hero != null && !hero.isLocked) {
                if (heroControl.mode == HeroControl.Mode.Ranking) {
                    this.ShowDetails(hero, false);
                }
                else if (heroControl.mode == HeroControl.Mode.PvPSelector) {
                    if (onHeroSelected != null) {
                        onHeroSelected.Fire(cardInfo);
                    }
                    else {
                        this.ShowDetails(hero, false);
                    }
                }
                else {
                    // In other modes, a hero may be picked only if QuestAt is not negative,
                    // LocalNextQuestAt has passed and no item is broken.
                    bool hasBrokenItem = hero.HasBrokenItems;

                    if (hero.QuestAt >= 0 && hero.LocalNextQuestAt < DateTime.Now && !hasBrokenItem) {
                        // Gathers each distinct Uid from every party in the user's quests. A hero
                        // found there is refused.
                        var questableHeroes = new List<string>();
                        foreach (Quest q in Game.instance.user.Quests) {
                            foreach (string heroUid in q.Party) {
                                if (!questableHeroes.Contains(heroUid)) {
                                    questableHeroes.Add(heroUid);
                                }
                            }
                        }
                        // Example: a hero with QuestAt 0, LocalNextQuestAt a minute ago and no
                        // broken items, but listed in a quest party, gets the warning and opens
                        // details with the heal hook.
                        if (questableHeroes.Contains(hero.Uid)) {
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_hero_in_quest"), InfoPanel.MessageType.Error);
                            ShowDetails(hero, true);
                        }
                        else {
                            if (onHeroSelected != null) {
                                onHeroSelected.Fire(cardInfo);
                            }
                        }
                    }
                    else {
                        if (hasBrokenItem) {
                            Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("quest_hero_broken_item_warning"), InfoPanel.MessageType.Error);
                        }

                        // Heroes that fail the check open details with the heal hook, so the pick
                        // can still finish from there.
                        ShowDetails(hero, true);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the details.
        /// </summary>
        /// <param name="hero">Hero.</param>
        private void ShowDetails(Customer hero, bool attachOnHeroHeal) {
            // _view is replaced on every call, so OnHeroHeal unsubscribes only from the latest
            // detail view.
            _view = Game.instance.views.ViewCreate<ViewDetail>();
            _view.hero = hero;
            _view.ViewShow();
            _view.isAttachedToCustomEvent = attachOnHeroHeal;

            if (attachOnHeroHeal) {
                _view.customEvent += OnHeroHeal;
            }
        }

        private void OnHeroHeal(object obj) {
            // Only a DetailHeroControl payload counts. The stored card is fired, then the handler
            // unsubscribes and the current full-screen window is removed.
            if (obj is DetailHeroControl) {
                Utils.Fire(onHeroSelected, _cardInfo);

                if (_view != null) {
                    _view.customEvent -= OnHeroHeal;
                    WindowManager.instance.RemoveCurrentFullScreenWindow();
                }
            }
        }
    }
}
