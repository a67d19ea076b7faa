/*
 * A list item that shows one Promotion. It clones a prefab named "PromotionTemplate" plus the
 * promotion's name and parents the clone under its own RectTransform. Each refresh destroys the
 * previous clone first, so at most one template hangs under the item. Assigning the promotion to
 * the clone's PromotionTemplateData lets that template react through onChange.
 */
using UnityEngine;
using TMPro;
using Bellanor;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    public class PromotionControl : SelectableObjectControl
    {
        private GameObject _gObj;

        private Promotion promotion
        {
            get { return data as Promotion; }
        }

        protected override void OnUpdateUI()
        {
            if (data != null)
            {
                if (_gObj != null)
                {
                    Destroy(_gObj);
                    _gObj = null;
                }
                _gObj = Game.instance.assets.CloneGameObject("PromotionTemplate" + promotion.name);
                // If no asset with that name exists, the item stays empty.
                if (_gObj != null)
                {
                    var pTemplateData = _gObj.GetComponent<PromotionTemplateData>();
                    pTemplateData.promotion = promotion;
                    _gObj.transform.SetParent(rectTransform, false);
                }
            }
        }
    }
}
