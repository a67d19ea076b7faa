/*
 * Pairs one quest's source object, read back through typed accessors, with the party of heroes
 * assigned to it. Adding or removing a hero subscribes to or unsubscribes from that hero's change
 * callbacks. It then rebuilds compiledPowers and fires onQuestersChange, so listeners such as the
 * detail panel redraw. Quester readiness is cached until ResetAllQuestersReady is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
    public class QuestInfo
    {
        public Quest.CompiledPowers compiledPowers;
        public System.Object data;
        public System.Action onQuestLeaderChange;
        public System.Action onBossChanged;
        public System.Action onQuestersChange;
        public List<Customer> questers = new List<Customer>();
        public bool _isBoss;
        bool _AllQuestersReady;

        public QuestInfo(System.Object data)
        {
            this.data = data;
            // Built from a copy of the still-empty list, so compiledPowers is never null before
            // the first quester is added.
            this.compiledPowers = new Quest.CompiledPowers(this.questers.ToList());
        }

        public bool isBoss
        {
            get
            {
                return _isBoss;
            }
            set
            {
                this._isBoss = value;
                onBossChanged.Fire();
            }
        }

        public void AddQuester(Customer quester)
        {
            quester.callbackContext.onChanges += OnQuestersChange;
            this.questers.Add(quester);
            this.OnQuestersChange(null, null);
        }

        public void RemoveQuester(Customer quester)
        {
            quester.callbackContext.onChanges -= OnQuestersChange;
            this.questers.Remove(quester);
            this.OnQuestersChange(null, null);
        }

        public bool AllQuestersReady()
        {
            // Only a true result is cached. Once every quester has the item, later calls skip the
            // check until a reset. A false result is recomputed on each call, and an empty party
            // counts as ready.
            if (!_AllQuestersReady)
            {
                _AllQuestersReady = true;
                foreach (Customer quester in this.questers)
                {
                    // Uses questData, so for other data kinds GetRequiredItem receives null.
                    KeyValuePair<string, long> requiredInfo = quester.GetRequiredItem(this.questData);
                    string requiredKey = requiredInfo.Key;
                    long requiredCount = requiredInfo.Value;
                    if (!quester.HasRequiredItem(requiredKey, requiredCount))
                    {
                        _AllQuestersReady = false;
                        break;
                    }
                }
            }
            return _AllQuestersReady;
        }

        public void ResetAllQuestersReady()
        {
            _AllQuestersReady = false;
        }

        void OnQuestersChange(object sender, CallbackArgs e)
        {
            // Rebuilt from a copy of the current list so heroes stays index-aligned with questers
            // before listeners read it.
            this.compiledPowers = new Quest.CompiledPowers(this.questers.ToList());
            onQuestersChange.Fire();
        }

        public Quest quest { get { return data as Quest; } }
        public QuestData questData { get { return data as QuestData; } }
        public AdventureData adventureData { get { return data as AdventureData; } }
        public PveInfo pveInfo { get { return data as PveInfo; } }
    }
}
