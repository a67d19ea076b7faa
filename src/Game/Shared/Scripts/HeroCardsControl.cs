/*
 * Fills a list view with hero cards for the HeroControl that owns it. RefreshItems takes the
 * user's unlocked heroes, drops excluded uids, and sorts them with a comparer that depends on
 * whether the mode is the PvP selector. It then wraps each hero in a CardInfo carrying the mode
 * and quest data, and can focus a forced hero. Selection in the list is forwarded through
 * onHeroCardSelected.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace Bellanor
{
    public class HeroCardsControl : Control
    {
        public ListView listView;
        public HeroCardControl heroCardPrefab;
        public System.Action<HeroCardControl.CardInfo> onHeroCardSelected;

        /// <summary>
        /// Must be assigned before RefreshItems, since excludedHeroes, mode and the quest data are
        /// all read from it.
        /// </summary>
        public HeroControl heroControl { get; set; }
        private List<string> excludedHeroes { get { return heroControl.excludedHeroes; } }
        private HeroControl.Mode mode { get { return heroControl.mode; } }

        public override void Attach()
        {
            base.Attach();
            listView.itemPrefab = heroCardPrefab;
            
            listView.onObjectSelected += OnSelectedObjectChange;
        }

        public override void Detach()
        {
            base.Detach();

            listView.onObjectSelected -= OnSelectedObjectChange;
        }

        public void RefreshItems()
        {
            // A null exclusion list is treated as empty, so every unlocked hero is listed.
            List<string> excluded = excludedHeroes == null ? new List<string>() : excludedHeroes;

            Customer[] sortedHeroes;

            if (mode != HeroControl.Mode.PvPSelector)
            {
                sortedHeroes = (from x in Game.instance.user.Customers
                                where x.isLocked == false
                                && !excluded.Contains((string)x.Uid)
                                select x).ToArray();
                
                Utils.Quicksort(sortedHeroes, SortingUtils.SortCustomerByLocked);
            }
            else
            {
                sortedHeroes = (from x in Game.instance.user.Customers
                                where x.isLocked == false
                                && !excluded.Contains((string)x.Uid)
                                select x).ToArray();

                Utils.Quicksort(sortedHeroes, SortingUtils.SortCustomerByPvpLocked);
            }

            List<object> cards = new List<object>();
            foreach (Customer c in sortedHeroes)
            {
                cards.Add(new HeroCardControl.CardInfo(mode, c, heroControl.questData));
            }

            // Cards are added in sorted order, so an index into sortedHeroes is also the index of
            // that hero's card in the list view.
            listView.SwapData(cards, false);
            if(Game.instance.user.ForceFocusHero != null)
            {
                int index = Utils.IndexOf(sortedHeroes, x => (string)x.Uid == Game.instance.user.ForceFocusHero);
                if(index != -1)
                {
                    listView.FocusOnItemIndex(index, true);
                }
            }
        }
        
        private void OnSelectedObjectChange()
        {
            if(onHeroCardSelected != null)
            {
                // The selected object is cast to CardInfo, so a non-card selection fires with
                // null. HeroControl ignores null.
                Utils.Fire(onHeroCardSelected, listView.SelectedObject as HeroCardControl.CardInfo);
            }
        }
    }
}
