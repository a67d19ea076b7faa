/*
 * Debug cheat panel. OnViewInit wires the prefab's buttons to methods that either send cheat
 * strings through one shared ServerCommand or call the server directly. The gem and package cheats
 * also change local user state. The other public methods are not wired here.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ViewCheats : View
    {
        /// <summary>
        /// Shared by the cheat methods; each returns early while isInCall is set, so a click during
        /// an open request is dropped.
        /// </summary>
        ServerCommand _command = new ServerCommand();

        // The cheat buttons of the view's prefab, each calling the method it was set to call there.
        public Button buttonAddGold;
        public Button buttonAddGems;
        public InputField cheatText;
        public Button buttonAddPackage;
        public Button buttonExecuteCheat;
        public Button buttonPvpFindTarget;
        public Button buttonPvpAttackTarget;
        public Button buttonShowHideFps;
        public Button buttonCrash;
        public Button buttonClose;

        protected override void OnViewInit()
        {
            // Gold and gems use fixed amounts, 1000 and 100. The package and cheat buttons read
            // the input field's text when clicked, not when the view initialises.
            buttonAddGold.onClick.AddListener(() => AddGold(1000));
            buttonAddGems.onClick.AddListener(() => AddGems(100));
            buttonAddPackage.onClick.AddListener(() => AddPackage(cheatText.text));
            buttonExecuteCheat.onClick.AddListener(() => ExecuteCheat(cheatText.text));
            buttonPvpFindTarget.onClick.AddListener(PvPFindTarget);
            buttonPvpAttackTarget.onClick.AddListener(PvPAttackTarget);
            buttonShowHideFps.onClick.AddListener(ShowHideFps);
            buttonCrash.onClick.AddListener(Crash);
            buttonClose.onClick.AddListener(CloseWindow);
        }

        protected override void OnViewShutdown()
        {
        }

        protected override void OnViewShow()
        {
        }

        protected override void OnViewHide()
        {

        }
        
        public void CheckAdLimit()
        {
            AdLimits.HasReachedCap(AdLimits.Type.Applovin);
        }

        public void CheckAdLimit2()
        {
            AdLimits.HasReachedCap(AdLimits.Type.Tapjoy);
        }
        
        public void ConsumeApplovin()
        {
            AdLimits.Consume(AdLimits.Type.Applovin);
        }

        public void AddGold(int quantity)
        {
            if (_command.isInCall)
            {
                return;
            }

            // For example, quantity 1000 sends "give(gold,1000)".
            _command.Send("command", "CheatCommand", "cheatCommand", string.Format("give(gold,{0})", quantity));
        }

        public void AddGems(int quantity)
        {
            if (_command.isInCall)
            {
                return;
            }
            // HasBoughtGems is set locally before the send, whatever the server replies. Only a
            // quantity of exactly 3000 also consumes "offer0" locally.
            Game.instance.user.HasBoughtGems.Set(true);
            _command.Send("command", "CheatCommand", "cheatCommand", string.Format("give(gems,{0})", quantity));

            if (quantity == 3000)
            {
                Game.instance.user.OnConsumePackage("offer0");
            }
        }

        public void AddPackage(string name)
        {
            if (_command.isInCall)
            {
                return;
            }

            // The input text becomes the package name, as in "give(name,1)". Only a known starter
            // package with a non-zero flag also sets that flag locally.
            _command.Send("command", "CheatCommand", "cheatCommand", string.Format("give({0},1)", name));

            if (Game.instance.data.starterPackages.ContainsKey(name))
            {
                var package = Game.instance.data.starterPackages[name];
                if (package.flag != 0)
                {
                    Game.instance.user.Flags.SetFlag(package.flag, true);
                }
            }
        }

        public void ExecuteCheat(string cheat)
        {
            if (_command.isInCall)
            {
                return;
            }

            // The raw input text is sent unchanged as the cheat.
            _command.Send("command", "CheatCommand", "cheatCommand", cheat);
        }

        public void CloseWindow()
        {
            Game.instance.views.ViewDispose(this);
        }

        public void ShowNavMesh()
        {
            // The workshop layout is tried first, then the tavern; if neither is open, nothing
            // happens.
            var shop = Game.instance.views.GetLayout<LayoutWorkshop>();
            if (shop != null)
            {
                shop.ViewShop.ActionShowNavMesh();
                return;
            }

            var tavern = Game.instance.views.GetLayout<LayoutTavern>();
            if (tavern != null)
            {
                tavern.Tavern.ActionShowNavMesh();
                return;
            }
        }

        public void ToggleControlsPool()
        {
            // Flips the static pool switch on Control, so it applies to every control.
            Control.ControlPoolEnabled = !Control.ControlPoolEnabled;
        }

        public void ShowHideFps()
        {
            Bootstrap.instance.ToggleDebugDisplay();
        }

        public void TestGooglePlayPurchaseVerification()
        {
            string json = "{\"orderId\":\"00000000000000000000.0000000000000000\",\"packageName\":\"com.bellanor.shopheroes\",\"productId\":\"offer1\",\"purchaseTime\":1433619214182,\"purchaseState\":0,\"purchaseToken\":\"PURCHASE_TOKEN_PLACEHOLDER\"}";
            string signature = "SIGNATURE_PLACEHOLDER";

            // A fresh ServerCommand, so this request is not held back by the shared command's
            // isInCall.
            ServerCommand command = new ServerCommand();
            command.Send("command", "VerifyGooglePlayReceipt", "json", json, "signature", signature, "payload", null);
        }

        public void TestITunesPurchaseVerification()
        {
            string receipt = "RECEIPT_PLACEHOLDER";
            ServerCommand command = new ServerCommand();
            command.Send("command", "VerifyITunesReceipt", "receipt", receipt);
        }

        public void Crash()
        {
            // Calling ToString on a null reference throws a NullReferenceException.
            object t = null;
            t.ToString();
        }

        public void PvPFindTarget()
        {
            // Sent straight through Game.instance, with no isInCall check.
            Game.instance.ServerSend("command", "PvpFindTarget");
        }

        public void PvPAttackTarget()
        {
            Game.instance.ServerSend("command", "PvpAttackTarget");
        }
    }
}
