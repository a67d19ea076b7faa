/*
 * A slot control bound to one equipment slot of a hero. The type property picks which of the
 * hero's equipment objects the slot watches. Assigning a hero moves the change subscription from
 * the old hero's slot to the new one and refreshes the UI, and destroying the control clears the
 * hero to drop that subscription.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    public class HeroCardEquipmentControl : Control
    {
        public ImageLoader image;
        /// <summary>
        /// Should be set before hero, because the equipment getter reads type to choose which slot
        /// to subscribe to.
        /// </summary>
        public Customer.EquipmentType type { get; set; }
        private Customer _hero;
        public Customer hero
        {
            get
            {
                return _hero;
            }
            set
            {
                if(_hero != null)
                {
                    equipment.callbackContext.onChanges -= OnEquipmentChanges;
                }

                _hero = value;

                if(_hero != null)
                {
                    equipment.callbackContext.onChanges += OnEquipmentChanges;
                    UpdateUI();
                }
            }
        }

        /// <summary>
        /// Maps the slot type to the hero's matching equipment object. An unlisted type yields
        /// null.
        /// </summary>
        private CustomerEquipment equipment
        {
            get
            {
                switch(type)
                {
                    case Customer.EquipmentType.Weapon: return hero.Weapon;
                    case Customer.EquipmentType.BodyArmor: return hero.BodyArmor;
                    case Customer.EquipmentType.HelmetArmor: return hero.HelmetArmor;
                    case Customer.EquipmentType.GloveArmor: return hero.GloveArmor;
                    case Customer.EquipmentType.BootArmor: return hero.BootArmor;
                    case Customer.EquipmentType.Usable: return hero.Usable;
                    case Customer.EquipmentType.Jewelry: return hero.Jewel;
                }
                return null;
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Going through the setter unsubscribes from the equipment's change callback.
            hero = null;
        }
        
        private void OnEquipmentChanges(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
        }
    }
}
