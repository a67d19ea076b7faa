/*
 * Tracks modules, workers and customers the player has unlocked but not yet looked at, so other
 * code can show them as new. Init builds three NList queues from the user's owned workers and
 * heroes and their flags. It then subscribes to user level, modifier and per-customer lock
 * changes, and each handler appends newly unlocked data and raises onChange. Callers clear an
 * entry with SetSeen on the matching list, which also raises onChange through OnChange. Init must
 * run before any property is read, because the lists stay null until then; Shutdown removes the
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;

namespace Bellanor
{
    public class RecentUnlockManager
    {
        /// <summary>
        /// Uids of owned workers whose flag was already set at Init, plus every uid
        /// OnModifierChange has since handled; any owned uid not in it is treated as newly
        /// unlocked.
        /// </summary>
        private List<string> _uWorkers;
        private List<string> _uCustomers;
        private bool _isInit;
        /// <summary>
        /// Level at the last check; OnUserLevelChange only reports modules whose requirement lies
        /// above it.
        /// </summary>
        private long _startingUserLevel;

        public RecentUnlockManager()
        {

        }

        public bool hasNotSeenModules { get { return modules.Count > 0; } }
        public RecentUnlockManager.NList<ModuleData> modules { get; set; }
        
        public bool hasNotSeenModuleType(string moduleType)
        {
            return modules.Where(x => x.type == moduleType).Count() > 0;
        }

        public bool hasNotSeenWorkers { get { return workers.Count > 0; } }
        public RecentUnlockManager.NList<WorkerData> workers { get; set; }

        public bool hasNotSeenCustomers { get { return customers.Count > 0; } }
        public RecentUnlockManager.NList<CustomerData> customers { get; set; }

        public Action onChange { get; set; }

        public void Init()
        {
            // Guards against subscribing twice; Shutdown clears the flag so Init can rebuild
            // everything.
            if (_isInit)
            {
                return;
            }
            _isInit = true;

            modules = new RecentUnlockManager.NList<ModuleData>();
            workers = new RecentUnlockManager.NList<WorkerData>();
            customers = new RecentUnlockManager.NList<CustomerData>();

            // Marking an entry seen on any of the three lists raises this manager's onChange.
            modules.onSetSeen += OnChange;
            workers.onSetSeen += OnChange;
            customers.onSetSeen += OnChange;

            _uWorkers = new List<string>();
            _uCustomers = new List<string>();

            _startingUserLevel = Game.instance.user.Level;

            List<object> ownedWorkers = Game.instance.user.Modifier.value["workers"] as List<object>;
            foreach (WorkerData workerData in Game.instance.data.workers.Select(x => x.Value))
            {
                if (ownedWorkers.Contains(workerData.uid))
                {
                    // When the worker's flag is already set, it only joins the known uids; without
                    // the flag, the worker is queued as unseen.
                    if (Game.instance.user.Flags.HasFlag(workerData.flag))
                    {
                        _uWorkers.Add(workerData.uid);
                    }
                    else
                    {
                        workers.AddNotSeen(workerData);
                    }
                }
            }

            List<object> ownedCustomers = Game.instance.user.Modifier.value["heroes"] as List<object>;
            foreach (CustomerData customerData in Game.instance.data.customers.Select(x => x.Value))
            {
                if (ownedCustomers.Contains(customerData.uid))
                {
                    if (Game.instance.user.Flags.HasFlag(customerData.flag))
                    {
                        _uCustomers.Add(customerData.uid);
                    }
                    else
                    {
                        Customer customerInUser = Game.instance.user.FindCustomerByUid(customerData.uid);
                        // Owned customers that are still locked are left out here; OnLockedChange
                        // queues them when their lock changes.
                        if (customerInUser != null && !customerInUser.isLocked)
                        {
                            customers.AddNotSeen(customerData);
                        }
                    }
                }
            }

            Game.instance.user.Level.onChange += OnUserLevelChange;
            Game.instance.user.Modifier.onChange += OnModifierChange;

            for (int i = 0; i < Game.instance.user.Customers.Length; ++i)
            {
                Customer c = Game.instance.user.Customers[i];
                c.Locked.onChange += OnLockedChange;
            }
        }

        private void OnLockedChange(object sender, CallbackArg e)
        {
            // Queues the customer's data whenever its lock value changes, and notifies listeners
            // straight away.
            Customer c = e.obj as Customer;
            customers.AddNotSeen(c.data);
            Utils.Fire(onChange);
        }

        public void Shutdown()
        {
            _isInit = false;

            modules.onSetSeen -= OnChange;
            workers.onSetSeen -= OnChange;
            customers.onSetSeen -= OnChange;

            Game.instance.user.Level.onChange -= OnUserLevelChange;
            Game.instance.user.Modifier.onChange -= OnModifierChange;

            for (int i = 0; i < Game.instance.user.Customers.Length; ++i)
            {
                Customer c = Game.instance.user.Customers[i];
                c.Locked.onChange -= OnLockedChange;
            }
        }

        private void OnChange()
        {
            Utils.Fire(onChange);
        }

        private void OnModifierChange(object sender, CallbackArg e)
        {
            bool change = false;
            List<object> ownedWorkers = Game.instance.user.Modifier.value["workers"] as List<object>;
            // Every owned uid missing from _uWorkers is recorded and queued, and onChange fires
            // once if any was found; AddNotSeen ignores entries already in the list.
            foreach (string wkUid in ownedWorkers)
            {
                if (!_uWorkers.Contains(wkUid))
                {
                    _uWorkers.Add(wkUid);
                    workers.AddNotSeen(Game.instance.data.FindWorker(wkUid));
                    change = true;
                }
            }
            if (change)
            {
                Utils.Fire(onChange);
            }
        }

        private void OnUserLevelChange(object sender, CallbackArg e)
        {
            bool change = false;
            // check recent unlocked modules
            long curLevel = Game.instance.user.Level;

            foreach(KeyValuePair<string, List<ModuleData>> keyvalue in Game.instance.data.Modules)
            {
                // Only the first entry of each module list is checked for its level requirement.
                ModuleData data = keyvalue.Value[0];

                // Example: a last level of 5 and a current level of 7 queue requirements 6 and 7
                // but not 5 or 8; the baseline then becomes 7, so a later rise to 8 only adds
                // requirement-8 modules.
                if(data.levelRequirement > _startingUserLevel && data.levelRequirement <= curLevel)
                {
                    modules.AddNotSeen(data);
                    change = true;
                }
            }

            if (change)
            {
                Utils.Fire(onChange);
            }

            _startingUserLevel = curLevel;
        }

        /// <summary>
        /// Small list wrapper that keeps each unseen item once and raises onSetSeen when an item is
        /// marked seen.
        /// </summary>
        public class NList<T>
        {
            private List<T> _list = new List<T>();

            public NList()
            {
                
            }

            public int Count { get { return _list.Count; } }

            public System.Action onSetSeen { get; set; }

            public void AddNotSeen(T t)
            {
                if (!_list.Contains(t))
                {
                    _list.Add(t);   
                }
            }

            public bool HasNotSeen(T t)
            {
                return _list.Contains(t);
            }

            public void SetSeen(T t)
            {
                // onSetSeen fires even when the item was not in the list.
                _list.Remove(t);
                Utils.Fire(onSetSeen);
            }

            public IEnumerable<T> Where(Func<T, bool> predicate)
            {
                return _list.Where(predicate);
            }

            public List<T> GetList()
            {
                // Returns the inner list itself, so changes made through it bypass AddNotSeen and
                // onSetSeen.
                return _list;
            }
        }
    }
}
