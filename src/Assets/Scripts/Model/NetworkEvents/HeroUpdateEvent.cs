/*
 * Applies a server update to one customer hero, found by uid. An equipment key in the payload
 * whose dictionary is empty means that slot was emptied. The slot's uid, quality and broken flag
 * are then reset, and for PvP slots the copy flag too. Because the checks form an else-if chain,
 * only the first emptied slot in that order is reset here. Before the payload is applied, the
 * current level and xp are saved into oldLevel and oldXp.
 */
using System.Collections.Generic;

namespace Bellanor
{
    [NetworkEventMetaData]
    public class HeroUpdateEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="uid")]
        public string uid;

        public HeroUpdateEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            // There is no null check after this lookup, so the uid must belong to a customer the
            // user has.
            Customer customer = Game.instance.user.FindCustomerByUid(this.uid);
            
            // The as cast gives null for a non-dictionary value, and Count on null throws, so each
            // of these keys must hold a dictionary. For example, {"wp":{}} resets the weapon here,
            // while a non-empty wp entry skips this branch and is left to UpdateFrom.
            if(data.ContainsKey("wp") && (data["wp"] as Dictionary<string,object>).Count == 0)
            {
                customer.Weapon.uid.value = null;
                customer.Weapon.quality.value = 0;
                customer.Weapon.broken.value = false;
            }
            else if(data.ContainsKey("bd") && (data["bd"] as Dictionary<string,object>).Count == 0)
            {
                customer.BodyArmor.uid.value = null;
                customer.BodyArmor.quality.value = 0;
                customer.BodyArmor.broken.value = false;
            }
            else if(data.ContainsKey("ht") && (data["ht"] as Dictionary<string,object>).Count == 0)
            {
                customer.HelmetArmor.uid.value = null;
                customer.HelmetArmor.quality.value = 0;
                customer.HelmetArmor.broken.value = false;
            }
            else if(data.ContainsKey("gv") && (data["gv"] as Dictionary<string,object>).Count == 0)
            {
                customer.GloveArmor.uid.value = null;
                customer.GloveArmor.quality.value = 0;
                customer.GloveArmor.broken.value = false;
            }
            else if(data.ContainsKey("bt") && (data["bt"] as Dictionary<string,object>).Count == 0)
            {
                customer.BootArmor.uid.value = null;
                customer.BootArmor.quality.value = 0;
                customer.BootArmor.broken.value = false;
            }
            else if(data.ContainsKey("us") && (data["us"] as Dictionary<string,object>).Count == 0)
            {
                customer.Usable.uid.value = null;
                customer.Usable.quality.value = 0;
                customer.Usable.broken.value = false;
            }
            else if(data.ContainsKey("jw") && (data["jw"] as Dictionary<string,object>).Count == 0)
            {
                customer.Jewel.uid.value = null;
                customer.Jewel.quality.value = 0;
                customer.Jewel.broken.value = false;
            }
            else if(data.ContainsKey("p_wp") && (data["p_wp"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpWeapon.uid.value = null;
                customer.PvpWeapon.quality.value = 0;
                customer.PvpWeapon.broken.value = false;
                customer.PvpWeapon.copy.value = false;
            }
            else if(data.ContainsKey("p_bd") && (data["p_bd"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpBodyArmor.uid.value = null;
                customer.PvpBodyArmor.quality.value = 0;
                customer.PvpBodyArmor.broken.value = false;
                customer.PvpBodyArmor.copy.value = false;
            }
            else if(data.ContainsKey("p_ht") && (data["p_ht"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpHelmetArmor.uid.value = null;
                customer.PvpHelmetArmor.quality.value = 0;
                customer.PvpHelmetArmor.broken.value = false;
                customer.PvpHelmetArmor.copy.value = false;
            }
            else if(data.ContainsKey("p_gv") && (data["p_gv"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpGloveArmor.uid.value = null;
                customer.PvpGloveArmor.quality.value = 0;
                customer.PvpGloveArmor.broken.value = false;
                customer.PvpGloveArmor.copy.value = false;
            }
            else if(data.ContainsKey("p_bt") && (data["p_bt"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpBootArmor.uid.value = null;
                customer.PvpBootArmor.quality.value = 0;
                customer.PvpBootArmor.broken.value = false;
                customer.PvpBootArmor.copy.value = false;
            }
            else if(data.ContainsKey("p_us") && (data["p_us"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpUsable.uid.value = null;
                customer.PvpUsable.quality.value = 0;
                customer.PvpUsable.broken.value = false;
                customer.PvpUsable.copy.value = false;
            }
            else if(data.ContainsKey("p_jw") && (data["p_jw"] as Dictionary<string,object>).Count == 0)
            {
                customer.PvpJewel.uid.value = null;
                customer.PvpJewel.quality.value = 0;
                customer.PvpJewel.broken.value = false;
                customer.PvpJewel.copy.value = false;
            }
            
            // Saved before UpdateFrom, so oldLevel keeps the pre-update level: a customer at level
            // 4 with level 5 in the payload ends with oldLevel 4 and Level 5.
            if(this.data.ContainsKey("level"))
                customer.oldLevel = (long)customer.Level;
            
            if(this.data.ContainsKey("xp"))
                customer.oldXp = (long)customer.Xp;
            
            // A zero old value is filled from the current one, so even an update without level or
            // xp keys leaves a baseline equal to the pre-update value.
            if(customer.oldLevel == 0)
                customer.oldLevel = (long)customer.Level;
            if(customer.oldXp == 0)
                customer.oldXp = (long)customer.Xp;
            
            // The payload is applied after the manual resets, so any field it also carries
            // overrides them.
            customer.UpdateFrom(this.data);
            
            
            return base.Execute();
        }
    }
}
