/*
 * Shows the player's employee capacity as hired over unlocked counts and offers a popup to unlock
 * the next employee slot. Attach subscribes to changes on the user's Employees collection and on
 * its children, so each change re-runs OnEmployeeChange to refresh the counter and the add button.
 * Detach removes the same handlers and the click listener, so the two must stay paired. OnAddSlot
 * builds an AlertPopupControl with a gold choice and a gems choice, and each sends an
 * UnlockNextSlot command to the server.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;

namespace Bellanor
{
    public class WorkerBannerControl : Control
    {
        public TextMeshProUGUI  topText;
        public TextMeshProUGUI  descText1;
        public TextMeshProControl  descText2;
        public ButtonController addButton;

        public override void Attach()
        {
            base.Attach();


            // With no user at attach time no handlers are hooked and the counter is not filled in.
            if (Game.instance.user != null)
            {
                Game.instance.user.Employees.onChange += OnEmployeeChange;
                Game.instance.user.Employees.onChildChange += OnEmployeeChange;
            }

            topText.text = Game.instance.text.GetText("employees");
            descText1.text = string.Format("{0}:", Game.instance.text.GetText("capacity"));
            addButton.onClick.AddListener(OnAddSlot);
            addButton.text = Game.instance.text.GetText("slot_add");

            // Runs the handler once by hand so the counter and button match the current state
            // before any change event fires; the sender and argument are not used.
            if (Game.instance.user != null)
                OnEmployeeChange(null, null);
        }

        public override void Detach()
        {
            if (Game.instance.user != null)
            {
                Game.instance.user.Employees.onChange -= OnEmployeeChange; 
                Game.instance.user.Employees.onChildChange -= OnEmployeeChange;
            }

            addButton.onClick.RemoveListener(OnAddSlot);
            base.Detach();
        }

        private void OnEmployeeChange(object sender, CallbackArg e)
        {
            // An entry counts as hired when its Uid value is non-empty, and as an available slot
            // when it is not Locked, so the entries stand for slots whether or not they are
            // filled.
            int employeeCount      = Game.instance.user.Employees.Count(x => !string.IsNullOrEmpty(x.Uid.value));
            int employeeSlotCount  = Game.instance.user.Employees.Count(x => !(bool)x.Locked);
   
            // Full capacity turns the counter red: 3 hired in 3 unlocked slots shows "3/3" in red,
            // while 2 of 3 shows normally.
            descText2.SetMaterial(employeeCount == employeeSlotCount ? "red" : "normal");
            descText2.text =  string.Format("{0}/{1}", employeeCount.ToString(), employeeSlotCount.ToString());

            // The add button shows only while some slot is still locked: with 3 of 5 entries
            // unlocked it is visible, and with 5 of 5 it is hidden.
            addButton.gameObject.SetActive(employeeSlotCount < Game.instance.user.Employees.Count);
        }
        
        private void OnAddSlot()
        {
            // Nothing happens when there is no further employee to unlock.
            Employee employee = Game.instance.user.FindNextEmployeeToUnlock();
            if (employee != null)
            {
                SlotData slotData = Game.instance.data.FindEmployeeSlot(employee.Index);

                AlertPopupControl.Config config      = new AlertPopupControl.Config();
                    
                config.isFullscreen                  = false;
                config.ignoreBlur                    = true;
                config.topImage                      = "level_workers";
                config.topImageShadow                = true;
                // The slot index is zero-based, so index 2 is shown to the player as slot 3.
                config.title                         = string.Format(Game.instance.text.GetText("slot_add_employee"), Utils.FormatNumber(employee.Index + 1));
                config.body                          = Game.instance.text.GetText("slot_add_employee_description"); 
                config.buttonMiddleText              = Game.instance.text.GetText("or");
                config.button1                       = new AlertPopupControl.Button();
                config.button1.mode                  = AlertPopupControl.Button.Mode.GoldAdvanced;
                config.button1.goldCost              = slotData.gold;
                config.button1.text                  = Utils.abreviateNumber(slotData.gold);
                // Gold purchase is enabled only once the player level reaches the slot's required
                // level, and never while ForceCanHireWorker is set.
                config.button1.interactable          = Game.instance.user.Level >= slotData.level ? !Game.instance.user.ForceCanHireWorker: false;
                config.button1.action                = ()=>{Game.instance.ServerSend("command", "UnlockNextSlot", "useGems", false, "gemsPrediction", 0 ,"kind", "employees");};

                // A disabled gold button shows the required level on a level badge image in place
                // of the add title.
                if (!config.button1.interactable)
                {
                    config.button1.title             = Game.instance.text.GetText("slot_unlock_at");
                    config.button1.customImage       = "level_player_empty";
                    config.button1.customText        = Utils.FormatNumber(slotData.level);
                }
                else
                {
                    config.button1.title             = Game.instance.text.GetText("slot_add");
                }

                config.button2                       = new AlertPopupControl.Button();
                config.button2.name                  = "BuyWithGemsWorkerSlotButton";
                config.button2.mode                  = AlertPopupControl.Button.Mode.GemsAdvanced;
                // Under ForceCanHireWorker the gems button costs nothing and is labelled free,
                // while the command's gemsPrediction is taken from slotData.gems either way.
                config.button2.gemsCost              = Game.instance.user.ForceCanHireWorker? 0 : slotData.gems; 
                // When gold is unavailable, the gems option is titled as an immediate unlock.
                config.button2.title                 = config.button1.interactable ? Game.instance.text.GetText("slot_add") : Game.instance.text.GetText("slot_add_now");
                config.button2.text                  = Game.instance.user.ForceCanHireWorker ? Game.instance.text.GetText("free") : Utils.FormatNumber(slotData.gems);
                config.button2.action                = ()=>{Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);Game.instance.ServerSend("command", "UnlockNextSlot", "useGems", true, "gemsPrediction", slotData.gems, "kind", "employees");};

                AlertPopupControl.Show(config);
            }
        }
    }
}
