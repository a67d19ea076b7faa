/*
 * Pairs a module speciality kind with a uid string; the enum runs from None through the
 * showroom-only multipliers.
 */
using UnityEngine;

namespace Bellanor
{
    public class ModuleSpecialityData
    {
        public enum Speciality
        {
            None,
            Resource, 
            Discipline,
            Storage,
            Appeal,
            EnergyBonus, 
            EnergyCapacity, 

            // Showroom only
            Fusion,
            CraftMultiplier,
            QuestMultiplier,
            FusionMultiplier,
            FusionSuccessMultiplier,
            HealMultiplier,
            MasteryMultiplier,
        }

        public Speciality speciality;
        public string specialityUid;
	    /// <summary>
	    /// Stores both arguments as given, with no checks.
	    /// </summary>
	    public ModuleSpecialityData(Speciality speciality, string specialityUid)
        {
            this.speciality = speciality;
            this.specialityUid = specialityUid;
        }

    }

}
