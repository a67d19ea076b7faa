/*
 * Parses roulette streak bonuses and folds them into one set of active modifiers.
 * RouletteStreakData holds a streak count, a type name and an effect string from a binary stream.
 * BuildStreak, called after DeSerialize, turns type and effect into a StreakType with min, max,
 * add or mult. RouletteStreaks starts from baseline values, and AddStreak applies each built
 * streak to them.
 */
using System;
using System.IO;

namespace Bellanor
{
    public class RouletteStreakData
    {
        public enum StreakType
        {
            SpinQuantity,
            GoldMultiplier,
            ItemQuantity,
            ItemQuality,
            SiQuantity,
            GemsAdd,
            KeyQuantity,
            BlueprintFragmentQuantity,
        }

        public StreakType streakType;

        public long min;
        public long max;
        public long add;
        public float mult;
        
        public long streak;
        public string type;
        public string effect;

        /// <summary>
        /// Range effects use 'min-max', so item_quantity '2-4' gives min 2, max 4, and '3' gives
        /// min 3, max 3. Spin, key and blueprint-fragment effects parse the whole string into max.
        /// gold_mult parses a float with the invariant culture into mult, and gems_add goes into
        /// add. An unrecognized type leaves streakType at SpinQuantity, the enum default, with max
        /// 0.
        /// </summary>
        public void BuildStreak()
        {
            string[] vars = effect.Split('-');
            switch (type)
            {
                case "spin_quantity":
                    streakType = StreakType.SpinQuantity;
                    max = Convert.ToInt64(effect);
                    break;
                case "gold_mult":
                    streakType = StreakType.GoldMultiplier;
                    mult = Convert.ToSingle(effect, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "item_quantity":
                    streakType = StreakType.ItemQuantity;
                    min = Convert.ToInt64(vars[0]);
                    max = (vars.Length > 1 ? Convert.ToInt64(vars[1]) : min);
                    break;
                case "item_quality":
                    streakType = StreakType.ItemQuality;
                    min = Convert.ToInt64(vars[0]);
                    max = (vars.Length > 1 ? Convert.ToInt64(vars[1]) : min);
                    break;
                case "si_quantity":
                    streakType = StreakType.SiQuantity;
                    min = Convert.ToInt64(vars[0]);
                    max = (vars.Length > 1 ? Convert.ToInt64(vars[1]) : min);
                    break;
                case "gems_add":
                    streakType = StreakType.GemsAdd;
                    add = Convert.ToInt64(effect);
                    break;
                case "key_quantity":
                    streakType = StreakType.KeyQuantity;
                    max = Convert.ToInt64(effect);
                    break;
                case "bpf_quantity":
                    streakType = StreakType.BlueprintFragmentQuantity;
                    max = Convert.ToInt64(effect);
                    break;
            }
        }

        /// <summary>
        /// Reads only streak, type and effect; BuildStreak must run afterwards to fill the derived
        /// fields.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            streak = reader.ReadInt64();
            type = reader.ReadString();
            effect = reader.ReadString();
        }
    }

    public class RouletteStreaks
    {
        // default values must be declared here due to the way they are initialized
        public long spinQuantity;
        /// <summary>
        /// The initial values are the result with no streaks applied, such as a gold multiplier of
        /// 1 and item quantity 1 to 1.
        /// </summary>
        public float goldMultiplier = 1;

        public long itemMinQuantity = 1;
        public long itemMaxQuantity = 1;

        public long itemMinQuality;
        public long itemMaxQuality;

        public long siMinQuantity = 1;
        public long siMaxQuantity = 1;

        public long gemsAdd;
        public long keyQuantity = 1;
        public long blueprintFragmentQuantity = 1;

        /// <summary>
        /// Every kind but GemsAdd overwrites its values, so the last streak of a kind applied wins.
        /// gemsAdd accumulates, so streaks adding 5 and 10 gems give 15. Call order therefore
        /// matters, and applying one streak twice doubles only its gem bonus.
        /// </summary>
        public void AddStreak(RouletteStreakData sData)
        {
            switch (sData.streakType)
            {
                case RouletteStreakData.StreakType.SpinQuantity:
                    spinQuantity = sData.max;
                    break;
                case RouletteStreakData.StreakType.GoldMultiplier:
                    goldMultiplier = sData.mult;
                    break;
                case RouletteStreakData.StreakType.ItemQuantity:
                    itemMinQuantity = sData.min;
                    itemMaxQuantity = sData.max;
                    break;
                case RouletteStreakData.StreakType.ItemQuality:
                    itemMinQuality = sData.min;
                    itemMaxQuality = sData.max;
                    break;
                case RouletteStreakData.StreakType.SiQuantity:
                    siMinQuantity = sData.min;
                    siMaxQuantity = sData.max;
                    break;
                case RouletteStreakData.StreakType.GemsAdd:
                    gemsAdd += sData.add;
                    break;
                case RouletteStreakData.StreakType.KeyQuantity:
                    keyQuantity = sData.max;
                    break;
                case RouletteStreakData.StreakType.BlueprintFragmentQuantity:
                    blueprintFragmentQuantity = sData.max;
                    break;
            }
        }
    }
}
