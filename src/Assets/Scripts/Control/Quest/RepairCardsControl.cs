/*
 * Builds repair cards for broken equipment worn by each party member of the assigned quest, and
 * passes list selections on to onCardSelected. Start subscribes to the list view and then builds
 * the cards, so quest must be set before Start runs. OnDestroy removes that subscription.
 */
using System;

namespace Bellanor
{
    public class RepairCardsControl : Control
    {
        public Quest quest { get; set; }

        public ListView listView;

        public System.Action<object> onCardSelected;

        protected override void Start()
        {
            base.Start();
            listView.onObjectSelected += OnSelectedObjectChange;
            RefreshItems();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            listView.onObjectSelected -= OnSelectedObjectChange;
        }

        public void RefreshItems()
        {
            // Clears the old cards first, so calling this again rebuilds the list instead of
            // adding duplicate cards.
            listView.DeleteAll();
            foreach (var pid in quest.Party)
            {
                var cus = Game.instance.user.FindCustomerByUid(pid);
                foreach (var ce in cus.equipments)
                {
                    if (ce.Value != null && ce.Value.broken == true)
                    {
                        var item = Game.instance.user.FindInventoryItemProxyByUid(ce.Value.uid, (long)ce.Value.quality);
                        if (item == null)
                        {
                            InventoryItem.InitInventoryItem(ce.Value.uid, false);
                            item = Game.instance.user.FindInventoryItemProxyByUid(ce.Value.uid, (long)ce.Value.quality);
                        }
                        listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Repair, item, cus, null, null));
                    }
                }
            }
        }

        private void OnSelectedObjectChange()
        {
            Utils.Fire(onCardSelected, listView.SelectedObject);
        }
    }
}
