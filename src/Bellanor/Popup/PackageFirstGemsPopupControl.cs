/*
 * Promotes a first-time gems bonus. The subtitle and description show the bonus percent, and each
 * pack button shows a gem package with its extra gems. Later and exit remove the popup; show
 * removes it and opens the gem packages view filtered to gems. Two HUD counters raised in Start
 * are lowered in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PackageFirstGemsPopupControl : Control
    {
        public TMPro.TextMeshProUGUI subTitle;

        public TMPro.TextMeshProUGUI description;

        public ButtonController laterButton;

        public ButtonController exitButton;

        public ButtonController showButton;

        public ButtonController[] packButtons;

        public TMPro.TextMeshProUGUI[] packPrices;

        public TMPro.TextMeshProUGUI[] packBonus;
        
        protected override void Start()
        {
            this.laterButton.onClick.AddListener(OnExit);
            this.exitButton.onClick.AddListener(OnExit);
            this.showButton.onClick.AddListener(ShowPackage);

            // promotionFirstTimeGem is a fraction shown as a percent; for example, 0.25 times 100
            // gives 25 after Utils.RealRound.
            this.subTitle.text = string.Format(Game.instance.text.GetText("first_time_subtitle"), Utils.RealRound(100 * Game.instance.data.constants.promotionFirstTimeGem));
            this.description.text = string.Format(Game.instance.text.GetText("first_time_desc"), Utils.RealRound(100 * Game.instance.data.constants.promotionFirstTimeGem));

            for (int i = 0; i < this.packButtons.Length; i++)
            {
                // Button i uses the package keyed offer{i+1}, so N buttons need offer1 to offerN,
                // and packPrices and packBonus at least as long as packButtons. The bonus is the
                // package's gems times the promotion fraction: 200 gems at 0.25 gives +50.
                GemPackageData data = Game.instance.data.gemPackages[string.Format("offer{0}", i + 1)];

                this.packButtons[i].title = Game.instance.text.GetGemPackagesText(data);
                this.packPrices[i].text = data.gems.ToString();
                this.packBonus[i].text = string.Format("+{0}", Utils.RealRound(data.gems * Game.instance.data.constants.promotionFirstTimeGem));
            }

            ++Game.instance.playerHud.shortMenu;
            ++Game.instance.playerHud.showGoldMode;
        }

        protected override void OnDestroy()
        {
            this.laterButton.onClick.RemoveListener(OnExit);
            this.exitButton.onClick.RemoveListener(OnExit);
            this.showButton.onClick.RemoveListener(ShowPackage);

            --Game.instance.playerHud.shortMenu;
            --Game.instance.playerHud.showGoldMode;
        }
        
        /// <summary>
        /// A parameterless wrapper, so it can be added as a button listener. ShowPackages has an
        /// optional parameter and does not convert to a no-argument listener.
        /// </summary>
        public void ShowPackage()
        {
            this.ShowPackages();
        }

        public void ShowPackages(int index = 0)
        {
            OnExit();

            // The filter is stored under a key with the user id and flushed before the view is
            // created.
            Game.instance.gameCookie.SetString(Game.instance.user.Id + ":PackagesFilter", "gems");
            Game.instance.gameCookie.Flush();

            ViewGemPackages windows = Game.instance.views.ViewCreate<ViewGemPackages>();
            ViewGemPackages bagView = windows;
            bagView.ViewShow();

            // Only a positive index moves focus, so the default 0 leaves the view at its start.
            if (index > 0)
            {
                bagView.FocusToGemIndex(index);        
            }
        }

        private void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
