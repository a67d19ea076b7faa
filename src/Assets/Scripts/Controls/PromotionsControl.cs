/*
 * A full-screen list of the user's WhatsNew promotions, sorted by their order. Start fills the
 * list once, keeping only entries that are valid, have a template prefab and match the current
 * platform, and then settles the scroller. Start also raises three HUD counters, which OnDestroy
 * lowers again. The exit button removes the current full-screen window.
 */
using System;
using System.Linq;
using UnityEngine;
using TMPro;


namespace Bellanor
{
    public class PromotionsControl : Control
    {
        public ButtonController exitButton;
        public TextMeshProUGUI topText;
        public ListView listView;
        public ListViewScroller listViewScroller;
        public LoginNotificationControl loginNotificationControl;

        protected override void Start()
        {
            base.Start();

            topText.text = Game.instance.text.GetText("login_notification_title", true, true);
            exitButton.onClick.AddListener(OnExit);
            InitPromotions();

            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGemsMode++;
            Game.instance.playerHud.showGoldMode++;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            exitButton.onClick.RemoveListener(OnExit);
            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGemsMode--;
            Game.instance.playerHud.showGoldMode--;
        }

        void InitPromotions()
        {
            // OrderBy is a stable sort, so entries with equal order keep their WhatsNew sequence.
            var promotions = Game.instance.user.WhatsNew.OrderBy(x => x.order);
            foreach (var promotion in promotions)
            {
                // Uses the same "PromotionTemplate" plus name rule as PromotionControl; a
                // promotion without a matching asset is skipped.
                GameObject obj = Game.instance.assets.LoadGameObject("PromotionTemplate" + promotion.name);
                if(promotion.isValid && obj != null)
                {
                    bool shouldDisplay = false;
                    // The match ignores case. "android" and unknown platform names are always
                    // shown, while "ios" and "web" are never shown. The remaining names are shown
                    // only inside the matching host.
                    switch (promotion.platform.ToLower())
                    {
                        case "ios":
                            break;
                        case "android":
                            shouldDisplay = true;
                            break;
                        case "web":
                            break;
                        case "facebook":
                            if (Bootstrap.insideFacebookCanvas)
                            {
                                shouldDisplay = true;
                            }
                            break;
                        case "kongregate":
                            if (Bootstrap.insideKongregate)
                            {
                                shouldDisplay = true;
                            }
                            break;
                        case "miniclip":
                            if (Bootstrap.insideMiniclip)
                            {
                                shouldDisplay = true;
                            }
                            break;
                        case "u77":
                            if (Bootstrap.insideU77)
                            {
                                shouldDisplay = true;
                            }
                            break;
                        case "armorgames":
                            if (Bootstrap.insideArmorGames)
                            {
                                shouldDisplay = true;
                            }
                            break;
                        default:
                            shouldDisplay = true;
                            break;
                    }

                    if (shouldDisplay)
                    {
                        listView.AddItem(promotion);
                    }
                }               
            }
            
            // The list is refreshed once after all items are added. OnEndDrag is then called with
            // null to run the scroller's end-of-drag handling without an actual drag.
            listView.UpdateList();
            listViewScroller.OnEndDrag(null);
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
