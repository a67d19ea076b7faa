// Game server stand-in: the item/module facts the commands need (craft times, prices, costs).
// Plain flat values, no game balance; a "facts" object in world.json may override any of them:
// {"craftTime":{"<item uid>":ms}, "price":{"<item uid>":gold}, "itemType":{"<item uid>":"w..."},
//  "moduleCost":{"<family>":gold}, "moduleTime":{"<family>":ms}, "xpPerLevel":n, ...}.
using System.Collections.Generic;

namespace GameServer
{
    public partial class Server
    {
        Dictionary<string, object> facts;

        void LoadFacts()
        {
            facts = Get(World, "facts") as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        long Fact(string table, string key, long flat)
        {
            var t = Get(facts, table) as Dictionary<string, object>;
            object v = Get(t, key);
            if (v != null) return L(v);
            v = Get(facts, table);
            return v != null && !(v is Dictionary<string, object>) ? L(v) : flat;
        }

        long CraftTimeMs(string item) { return Fact("craftTime", item, 30000); }
        long ItemPrice(string item) { return Fact("price", item, 10); }
        long CraftXp(string item) { return Fact("craftXp", item, 10); }
        long SellXp(string item) { return Fact("sellXp", item, 10); }
        long ModuleCost(string family) { return Fact("moduleCost", family, 100); }
        long ModuleTimeMs(string family) { return Fact("moduleTime", family, 60000); }
        long SlotCost(string kind) { return Fact("slotCost", kind, 100); }
        long HeroCost(string hero) { return Fact("heroCost", hero, 100); }
        long WorkerCost(string worker) { return Fact("workerCost", worker, 100); }
        long RepairCost(string item) { return Fact("repairCost", item, 10); }
        long ShopUpgradeCost(long level) { return Fact("shopUpgradeCost", level.ToString(), 100); }
        long CustomizationCost(string uid) { return Fact("customizationCost", uid, 0); }
        long BlueprintCost(string uid) { return Fact("blueprintCost", uid, 1); }
        long MaxEnergy() { return Fact("maxEnergy", "", 100); }
        long XpForLevel(long level) { return Fact("xpForLevel", level.ToString(), 1000 * level); }
        long QuestTimeMs(string quest) { return Fact("questTime", quest, 60000); }
        long QuestXp(string quest) { return Fact("questXp", quest, 10); }
        long SpinGems() { return Fact("spinGems", "", 10); }

        string ItemType(string item)
        {
            return S(Get(Get(facts, "itemType") as Dictionary<string, object>, item)) ?? "";
        }

        /// <summary>What crafting one item takes: {"<resource uid>":amount} (none by default).</summary>
        Dictionary<string, object> CraftResources(string item)
        {
            return Get(Get(facts, "craftResources") as Dictionary<string, object>, item) as Dictionary<string, object>
                   ?? new Dictionary<string, object>();
        }
    }
}
