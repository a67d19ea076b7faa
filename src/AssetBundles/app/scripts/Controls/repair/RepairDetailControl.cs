/*
 * Shows broken items worn by the party of the Quest held in data, costliest repair first, filling
 * up to itemContent.Length slots and reporting any overflow in extraText. The broken list is
 * gathered on the first UI update that finds it empty, and inventory entries that aren't found are
 * initialised through InventoryItem.InitInventoryItem before a second lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class RepairDetailControl : ObjectControl
    {
        public TextMeshProUGUI extraText;
        public RectTransform[] itemContent;
        public ItemControl itemPrefab;

        public Quest quest
        {
            get { return data as Quest; }
        }

        private List<InventoryItemProxy> brokenItems = new List<InventoryItemProxy>();

        protected override void OnUpdateUI()
        {
            // Gathering runs only while the list is empty, so later updates reuse it; a party with
            // no broken items is scanned again on every update.
            if (brokenItems.Count == 0)
            {
                foreach (string uid in quest.Party)
                {
                    Customer customer = Game.instance.user.FindCustomerByUid(uid);
                    foreach (KeyValuePair<Customer.EquipmentType,CustomerEquipment> kvp in customer.equipments)
                    {
                        if (kvp.Value != null && kvp.Value.broken)
                        {
                            InventoryItemProxy item = Game.instance.user.FindInventoryItemProxyByUid(kvp.Value.uid, kvp.Value.quality);
                            if (item == null)
                            {
                                InventoryItem.InitInventoryItem(kvp.Value.uid, false);
                                item = Game.instance.user.FindInventoryItemProxyByUid(kvp.Value.uid, kvp.Value.quality);
                            }
                            brokenItems.Add(item);
                        }
                    }
                }

                // Sorted by RepairGemCost descending so the most expensive repairs take the
                // visible slots.
                brokenItems = (from i in brokenItems
                               orderby i.RepairGemCost descending
                               select i).ToList();
            }


            // Each slot below the broken count gets a fresh ItemControl clone and the rest are
            // hidden. With 5 slots and 7 items, slots 0 to 4 are filled and the extra text reports
            // 2 more.
            for(int i=0; i< itemContent.Length; i++)
            {
                if (i < brokenItems.Count)
                {
                    ItemControl itemControl = Control.Clone(this.itemPrefab, true);
                    itemControl.SetParent(itemContent[i]);
                    itemControl.hasEffects = false;
                    itemControl.data = brokenItems[i];
                    
                }
                else
                {
                    itemContent[i].gameObject.SetActive(false);
                }
            }

            // Empty when every item fits; otherwise the more_repairs text is formatted with the
            // overflow count.
            extraText.text = brokenItems.Count <= itemContent.Length ? string.Empty : string.Format(Game.instance.data.GetText("more_repairs"), brokenItems.Count - itemContent.Length);
        }
    }
}
