/*
 * Defines tutorial objectives that the tutorial code polls. Each objective reports completion
 * through Update and gives its display text through GetDescription. The worker objective tracks
 * one worker's level and XP. The player objective compares the user's level with a target. The
 * unlock objective tracks how many times an item has been crafted towards one of its recipe
 * unlocks. The text is rebuilt only when the watched count changes.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// Base for the objective types below: Update returns true once the goal is reached, and
    /// GetDescription returns the text shown for it.
    /// </summary>
    internal abstract class IObjective
    {
        public abstract bool Update();
        public abstract string GetDescription();
    }
    class LevelUpWorkerObjective : IObjective
    {
        /// <summary>
        /// Cached description; rebuilt only when the worker's XP changes, so polling GetDescription
        /// does not reformat the string every call.
        /// </summary>
        string _text;

        string _workerUid; Worker _worker;
        long _levelTarget = -1;
        /// <summary>
        /// Starts at -1, which no real XP value matches, so the first GetDescription call always
        /// builds the text.
        /// </summary>
        long _lastXp = -1;
        long _startXp = -1;

        /// <summary>
        /// The argument has the form "uid=level": for example "abc=5" gives worker uid "abc" and a
        /// level target of 5. The worker is looked up once here, so it must already exist on the
        /// user.
        /// </summary>
        public LevelUpWorkerObjective(string workerNameAndLevel)
        {
            string[] strs = workerNameAndLevel.Split('=');
            Debug.Assert(strs.Length == 2);
            _workerUid = strs[0];
            bool success = long.TryParse(strs[1], out _levelTarget);
            Debug.Assert(success);

            _worker = Game.instance.user.FindWorkerByUid(_workerUid);
            // Recorded so that GetDescription skips XP values lower than the starting value, which
            // would give a larger remaining amount than at the start.
            _startXp = _worker.Xp;
        }

        override public string GetDescription()
        {
            if (_lastXp != _worker.Xp && _worker.Xp >= _startXp)
            {
                _text = string.Format(Game.instance.text.GetText("tutorial_levelup_worker_desc"),
                    _worker.data.name,
                    _levelTarget,
                    _worker.nextLevelXp - _worker.Xp
                    );
                _lastXp = _worker.Xp;
            }
            return _text;
        }

        override public bool Update()
        {
            return _worker.Level >= _levelTarget;
        }
    }

    class LevelUpPlayerObjective : IObjective
    {
        string _text;

        long _levelTarget = -1;

        public LevelUpPlayerObjective(string level, string description)
        {
            bool success = long.TryParse(level, out _levelTarget);
            Debug.Assert(success);
            // The description key is resolved once, so the text never changes afterwards.
            _text = Game.instance.text.GetText(description);
        }

        override public string GetDescription()
        {
            return _text;
        }

        override public bool Update()
        {
            return Game.instance.user.Level >= _levelTarget;
        }
    }

    class UnlockItemObjective : IObjective
    {
        string _text;
        string _desc;

        InventoryItem _ii;
        ItemUnlockData _unlockData;

        /// <summary>
        /// Starts at -1, which no craft count matches, so the first Update builds the text.
        /// </summary>
        long _lastCrafted = -1;

        /// <summary>
        /// Searches unlock levels 1 to 5 of every inventory item for an unlock whose bonus is
        /// itemUid. The break leaves only the level loop, so when several items match, the last one
        /// in inventory order is kept.
        /// </summary>
        public UnlockItemObjective(string itemUid, string description)
        {
            foreach (InventoryItem ii in Game.instance.user.Inventory) {
                for (long i = 1; i < 6; ++i)
                {
                    ItemUnlockData unlockData = ii.GetUnlock(i);
                    if (unlockData != null && unlockData.bonus == itemUid)
                    {
                        _ii = ii;
                        _unlockData = unlockData;
                        break;
                    }
                }
            }
            // This is a format string, filled in by Update with the unlocked item's name, the
            // crafts left and the crafted item's name.
            _desc = Game.instance.text.GetText(description);
        }

        /// <summary>
        /// Returns null until Update has run once, because only Update sets _text.
        /// </summary>
        override public string GetDescription()
        {
            return _text;
        }

        override public bool Update()
        {
            if (_unlockData != null && _unlockData.type == ItemUnlockData.Type.Recipe)
            {
                // Worked example: required 10 with 7 crafted leaves 3, so the objective is still
                // open. At 10 or more crafted, the value is 0 or below and Update returns true.
                long amountLeft = _unlockData.required - _ii.Crafted;
                if (_ii.Crafted != _lastCrafted)
                {
                    string name    = _ii.itemData.name;
                    string unlocks = Game.instance.data.items[_unlockData.bonus].name;
                    _text = string.Format(_desc, unlocks, amountLeft, name);
                    _lastCrafted = _ii.Crafted;
                }
                return amountLeft < 1;
            }
            else
            {
                // When no recipe unlock was found, the objective reports itself complete at once,
                // so the tutorial is not blocked.
                _text = "wrong objective, see a programmer";
                return true;
            }
        }
    }
}
