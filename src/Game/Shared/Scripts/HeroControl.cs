/*
 * The hero-picking window. Initialize clones three parts once: a card list frame under this
 * control, a banner inside the frame, and the hero cards inside the frame's panel. Attach
 * configures the parts and attaches them, refreshes the cards and raises two global counters, and
 * Shutdown undoes each step, so calls must stay paired. A chosen card reaches onHeroSelected
 * through OnHeroSelected.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
    public class HeroControl : Control
    {
        /// <summary>
        /// The card and banner controls read this to decide what they show, for example PvP power
        /// and party markers in PvPSelector.
        /// </summary>
        public enum Mode : int
        {
            Inspector,
            LeaderSelector,
            FollowerSelector,
            PvPSelector,
            Selector,
            Ranking,
        }

        public CardsListShortControl cardsListPrefab;
        private CardsListShortControl cardsList;

        public HeroCardsControl heroCardsPrefab;
        public HeroBannerControl heroBannerPrefab;

        public Mode mode { get; set; }
        public string heroRestriction { get; set; }
        
        private HeroBannerControl heroBannerControl;
        public HeroCardsControl heroCards { get; set; }

        public System.Action<HeroCardControl.CardInfo> onHeroSelected;

        public List<string> excludedHeroes { get; set; }
        public QuestData questData { get; set; }
        public AdventureData advData { get; set; }
        public PveInfo pveInfo { get; set; }
        
        public override void Attach()
        {
            base.Attach();
            
            cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
            cardsList.exitButton.onClick.AddListener(OnCloseClick);
            cardsList.Attach();

            // The banner's mode and adventure data are copied before its Attach so it sees them
            // when it builds itself.
            heroBannerControl.mode = mode;
            heroBannerControl.advData = advData;
            heroBannerControl.pveInfo = pveInfo;
            heroBannerControl.Attach();

            // The back reference is set before Attach and RefreshItems because the cards read
            // mode, exclusions and quest data from it.
            heroCards.heroControl = this;
            heroCards.onHeroCardSelected += OnHeroSelected;
            heroCards.Attach();
            if(Game.instance.playerHud != null)
            {
                // The cards are refreshed only when a player HUD exists. Shutdown decrements
                // shortMenu under the same condition so the counter stays balanced.
                Game.instance.playerHud.shortMenu++;
                heroCards.RefreshItems();
            }
            // Incremented on every Attach and decremented on every Shutdown, so each attach must
            // be matched by one shutdown.
            Game.instance.disconnectMode++;
        }
        
        protected override void Initialize()
        {
            base.Initialize();
            
            // The null checks make the clones happen once even if Initialize runs again.
            if (cardsList == null)
            {
                cardsList = Clone(cardsListPrefab, false);
                cardsList.SetParent(this);
            }

            if (heroBannerControl == null)
            {
                heroBannerControl = Clone(heroBannerPrefab, false);
                heroBannerControl.SetParent(cardsList);
            }

            if (heroCards == null)
            {
                heroCards = Clone(heroCardsPrefab, false);
                heroCards.SetParent(cardsList.cardsPanel);
            }
        }

        protected override void Shutdown()
        {
            base.Shutdown();

            // Closes the heroes view if one is open when this window shuts down.
            View heroesView = Game.instance.views.GetView<ViewHeroes>();
            if(heroesView != null)
            {
                heroesView.ViewClose();
            }

            cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.exitButton.onClick.RemoveListener(OnCloseClick);
            cardsList.Detach();

            heroCards.onHeroCardSelected -= OnHeroSelected;
            heroCards.Detach();
            heroBannerControl.Detach();
            if (Game.instance.playerHud != null)
            {
                Game.instance.playerHud.shortMenu--;
            }
            Game.instance.disconnectMode--;
        }
        
        private void OnCloseClick()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
        
        /// <summary>
        /// A null card, from a selection that is not a hero card, is dropped rather than forwarded.
        /// </summary>
        private void OnHeroSelected(HeroCardControl.CardInfo cardInfo)
        {
            if (cardInfo == null)
            {
                return;
            }

            Utils.Fire(onHeroSelected, cardInfo); 
        }
    }
}
