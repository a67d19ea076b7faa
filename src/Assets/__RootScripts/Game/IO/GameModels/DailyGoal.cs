/*
 * Holds one daily goal record read from the network: each field is bound to a short wire alias,
 * and `type` holds one of the two-letter codes below. `data` looks up the goal's entry in the
 * game's daily goal table on every read, keyed by `uid`.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class DailyGoal : NetworkObject
    {
        public const string TYPE_SELL_ITEM = "si";
        public const string TYPE_SELL_TYPE = "st";
        public const string TYPE_CRAFT_ITEM = "ci";
        public const string TYPE_CRAFT_TYPE = "ct";
        public const string TYPE_QUEST_START = "qt";
        public const string TYPE_QUEST_SI = "qs";
        public const string TYPE_CITY_INVEST = "cv";
        public const string TYPE_TRADE_BUY = "tb";
        public const string TYPE_TRADE_FILL = "tf";

        // returns the dailygoals dictionary key-value
        // if uid == null returns null
        public DailyGoalData data { get
                                    {
                                        // An empty uid also returns null, not only a null one, so
                                        // callers need only one null check on the result.
                                        if (uid != null && !string.IsNullOrEmpty(uid))
                                        {
                                            // Nothing is cached, so each read of `data` repeats
                                            // this lookup in the game's table.
                                            return Game.instance.data.dailygoals[uid];
                                        }
                                        else
                                            return null;
                                    } }

        [NetworkObjectAttributeAlias("uid")]
        public string uid;

        [NetworkObjectAttributeAlias("type")]
        public string type;

        [NetworkObjectAttributeAlias("what")]
        public string what;

        [NetworkObjectAttributeAlias("quan")]
        public long quantity;

        [NetworkObjectAttributeAlias("ext")]
        public long extra;

        [NetworkObjectAttributeAlias("curr")]
        public long current;

        [NetworkObjectAttributeAlias("streak")]
        public long streak;

        [NetworkObjectAttributeAlias("start")]
        public long start;

        /// <summary>
        /// The wire alias differs from the field name, so matching the two needs this attribute,
        /// not the name.
        /// </summary>
        [NetworkObjectAttributeAlias("secondsEndsIn")]
        public FieldTime localFinishAt;
    }
}
