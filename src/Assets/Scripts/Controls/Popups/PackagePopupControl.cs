/*
 * Shows a purchase popup for either a starter package or a gem package, depending on the runtime
 * type of the bound data. OnUpdateUI fills in the name, the currency panels and the price text.
 * For timed starter packages, Update then redraws a countdown every frame until the offer expires.
 * When isExclusive is set, Start raises three player HUD counters and OnDestroy lowers the same
 * three, so the two calls must run as a pair. Both buttons close the popup, and paying also fires
 * OnBuyNow afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class PackagePopupControl : ObjectControl
    {
        //prefabs
        public TextMeshProControl packageName;
        public TextMeshProControl packageDescription;
        public ButtonController payButton;
        public ButtonController exitButton;
        /// <summary>
        /// Turned on only when running inside Kongregate, where prices are shown in kreds.
        /// </summary>
        public Image kongKredImg;
        public Image kongKredImg2;
        /// <summary>
        /// Holds the multiplied price line for exclusive starter packages, or the remaining
        /// fountain amount for the offer0 gem package; otherwise it is cleared.
        /// </summary>
        public TextMeshProUGUI extraInfo;

        // Starter / Exclusive offer
        public RectTransform packageBody;
        /// <summary>
        /// Used only for gem packages, where it replaces packageBody when isExclusive is set.
        /// </summary>
        public RectTransform alternativeBody;

        //callbacks
        public System.Action OnBuyNow;

        /// <summary>
        /// Set on every OnUpdateUI; once it is true, Update stops drawing the countdown.
        /// </summary>
        private bool _isExpired;

        /// <summary>
        /// Read in Start and in OnDestroy, so changing it between them leaves the HUD counters
        /// unbalanced.
        /// </summary>
        public bool isExclusive;

        public GameObject GoldPanel;    //left legacy
        public TextMeshProUGUI GoldAmount;  //left legacy

        public GameObject GemPanel;
        public TextMeshProUGUI GemAmount;

        /// <summary>
        /// The default "{0}" shows only the formatted time until OnUpdateUI loads the localized
        /// format.
        /// </summary>
        string _timeFormat = "{0}";

        /// <summary>
        /// Null whenever data is not a StarterPackageData, which is what selects the branch in
        /// OnUpdateUI.
        /// </summary>
        private StarterPackageData starterPackageData
        {
            get { return data as StarterPackageData; }
        }

        private GemPackageData gemPackageData
        {
            get { return data as GemPackageData; }
        }

        protected override void Start()
        {
            base.Start();

            payButton.onClick.AddListener(OnPayButton); //confirm button
            exitButton.onClick.AddListener(OnExit);

            // The counters are incremented, not set, so each open window adds its own share and
            // OnDestroy must remove exactly that share.
            if (isExclusive)
            {
                Game.instance.playerHud.shortMenu++;
                Game.instance.playerHud.showGemsMode++;
                Game.instance.playerHud.showGoldMode++;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            payButton.onClick.RemoveListener(OnPayButton);
            exitButton.onClick.RemoveListener(OnExit);
            if (isExclusive)
            {
                Game.instance.playerHud.shortMenu--;
                Game.instance.playerHud.showGemsMode--;
                Game.instance.playerHud.showGoldMode--;
            }
        }

        protected override void OnUpdateUI()
        {
            // Loaded before the branches on every refresh, so Update always formats with the
            // current text.
            _timeFormat = Game.instance.text.GetText("gem_package_ends_in", true, true);
            if (starterPackageData != null)
            {
                // The legacy gold fields may be left unassigned, hence the null checks; each panel
                // is hidden when its amount is zero.
                if (GoldAmount != null && GoldPanel != null)
                {
                    GoldAmount.text = string.Format("x{0}", Utils.FormatNumber(starterPackageData.gold, ','));
                    GoldPanel.SetActive(starterPackageData.gold > 0);
                }
                if (GemAmount != null && GemPanel != null)
                {
                    GemAmount.text = string.Format("x{0}", Utils.FormatNumber(starterPackageData.gems, ','));
                    GemPanel.SetActive(starterPackageData.gems > 0);
                }

                // A flag the user already has marks a timed offer as expired even while time
                // remains.
                var hasFlag = Game.instance.user.Flags.HasFlag(starterPackageData.flag);
                var shouldRedTextColor = false;

                // Timed and window-limited offers expire when the timer reaches zero or the flag
                // is set, and they are the only ones drawn in red.
                if (starterPackageData.expiresType == StarterPackageData.ExpiresType.TimeLimited ||
                    starterPackageData.expiresType == StarterPackageData.ExpiresType.WindowLimited)
                {
                    _isExpired = starterPackageData.timeLeft.TotalMilliseconds <= 0 || hasFlag;
                    shouldRedTextColor = true;
                }
                else if (starterPackageData.expiresType == StarterPackageData.ExpiresType.DelayedRelease)
                {
                    // Delayed-release offers rely on the data's own expiry; every other type is
                    // never expired here.
                    _isExpired = starterPackageData.isExpired;
                }
                else
                {
                    _isExpired = false;
                }

                // Integer division after the conversion, so rmb 650 gives 6 and the string
                // "¥6<size=-10>", which is passed as the fallback text to GetFormattedPrice.
                string originalCost = string.Format("¥{0}<size=-10>", Convert.ToInt32(starterPackageData.rmb) / 100);
                string text;
                if (Bootstrap.insideKongregate)
                {
                    kongKredImg.gameObject.SetActive(true);
                    text = Utils.FormatNumber(starterPackageData.kreds, ',');

                    if (isExclusive)
                    {
                        // Shows the kred price scaled by the promotion multiplier and rounded; for
                        // example, 100 kreds with a multiplier of 1.5 gives 150.
                        extraInfo.text = Utils.FormatNumber(Utils.RealRound(starterPackageData.kreds * Game.instance.data.constants.promotionStarterPriceMultiplicator));
                        kongKredImg2.gameObject.SetActive(true);
                    }
                }
                else
                {
                    text = Game.instance.paymentsManager.GetFormattedPrice(starterPackageData.uid, originalCost);

                    if (isExclusive)
                    {
                        double originalCostValue = Convert.ToDouble(starterPackageData.rmb) / 100;
                        // The cost value is parsed from the store's formatted price string as a
                        // currency in the current culture.
                        double.TryParse(Game.instance.paymentsManager.GetFormattedPrice(starterPackageData.uid, starterPackageData.rmb), System.Globalization.NumberStyles.Currency, null, out originalCostValue);
                        double multipliedCost = Utils.RoundToPrecision(originalCostValue * Game.instance.data.constants.promotionStarterPriceMultiplicator);
                        // Replaces the C2 form of the parsed cost inside the price text with the
                        // C2 form of the multiplied cost; for example, "$4.99" times 2 becomes
                        // "$9.98". If the text does not contain that exact string, extraInfo shows
                        // the unchanged price.
                        extraInfo.text = text.Replace(originalCostValue.ToString("C2"), multipliedCost.ToString("C2")); //need to make sure there is no e-14 on the price (e.g. 5.5999999999999996)
                    }
                }

                payButton.text = text;

                // Hidden here; Update shows it again while a countdown is running.
                packageDescription.gameObject.SetActive(false);
                if (shouldRedTextColor)
                {
                    packageName.SetMaterial("red");
                    packageDescription.SetMaterial("red");
                }
                else
                {
                    packageName.SetMaterial("purple");
                    packageDescription.SetMaterial("purple");
                }
                packageName.text = starterPackageData.name;
                packageDescription.text = string.Empty;

            }
            else if (gemPackageData != null)
            {
                // Same price fallback as for starter packages: rmb divided by 100 with integer
                // division.
                string originalCost = string.Format("¥{0}<size=-10>", Convert.ToInt32(gemPackageData.rmb) / 100);
                string text;
                if (Bootstrap.insideKongregate)
                {
                    kongKredImg.gameObject.SetActive(true);
                    text = Utils.FormatNumber(gemPackageData.kreds, ',');
                }
                else
                {
                    text = Game.instance.paymentsManager.GetFormattedPrice(gemPackageData.uid, originalCost);
                }

                payButton.text = text;

                
                packageDescription.gameObject.SetActive(false);
                packageName.SetMaterial("blue");
                packageName.text = Game.instance.text.GetGemPackagesText(gemPackageData);
                // The button title repeats the package name set just above.
                payButton.title = packageName.text;

                // Exclusive gem popups swap to the alternative body and show the description, and
                // their header texts override the package name set earlier.
                packageBody.gameObject.SetActive(!isExclusive);
                alternativeBody.gameObject.SetActive(isExclusive);
                packageDescription.gameObject.SetActive(isExclusive);
                if (isExclusive)
                {
                    packageName.text = Game.instance.text.GetText("foutain_renew_header_title", true, true);
                    packageDescription.text = Game.instance.text.GetText("fountain_renew_header_desc", true, true);
                }

                // Applies only to the offer0 package when dailyGems is positive; dailyGems is
                // divided by 100 before formatting, so 300 gives 3.
                if(gemPackageData.uid == "offer0" && Game.instance.user.dailyGems > 0)
                {
                    extraInfo.text = string.Format(Game.instance.text.GetText("package_fountain_time_remaining", true, true), Game.instance.user.dailyGems / 100);
                }
                else
                {
                    extraInfo.text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Does per-frame work only for timed or window-limited starter packages that are not yet
        /// expired.
        /// </summary>
        private void Update()
        {
            if (starterPackageData != null)
            {
                if (starterPackageData.expiresType == StarterPackageData.ExpiresType.TimeLimited ||
                    starterPackageData.expiresType == StarterPackageData.ExpiresType.WindowLimited)
                {
                    if (!_isExpired)
                    {
                        // Once the time runs out, UpdateUI is called instead of drawing the
                        // countdown. OnUpdateUI then sets _isExpired for these types, which ends
                        // this branch.
                        if (starterPackageData.timeLeft.TotalMilliseconds <= 0)
                        {
                            UpdateUI();
                        }
                        else
                        {
                            packageDescription.gameObject.SetActive(true);
                            // Rewrites the countdown every frame, using the localized format with
                            // the remaining time.
                            packageDescription.text = string.Format(_timeFormat, Utils.FormatTimeSpan(starterPackageData.timeLeft, true));
                        }
                    }
                }
            }
        }

        private void OnPayButton()
        {
            // The popup is removed before OnBuyNow fires.
            OnExit();
            Utils.Fire(OnBuyNow);
        }

        void OnExit()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
