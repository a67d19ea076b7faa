/*
 * Builds the worker card list: employed workers first, in employee slot order. After them it adds
 * either only the tutorial carpenter or the unhired workers that are unlocked or tier 2 or lower,
 * depending on the user's hiring flags. Attach subscribes to list selection and to employee
 * changes, so every employee change rebuilds the list through RefreshItems. Detach removes the
 * same handlers, so the two calls must stay paired. Selections are forwarded through
 * onWorkerCardSelected.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	public class WorkerCardsControl : Control
	{
		public ListView listView;
		public WorkerCardControl workerCardPrefab;
		public System.Action<object> onWorkerCardSelected;

		public Worker focusedWorker 
		{
			get; set;
		}

		public override void Attach()
		{
			base.Attach();
			listView.itemPrefab = workerCardPrefab;

			listView.onObjectSelected += OnSelectedObjectChange;
			// Only subscribes when a user exists, and Detach tests the same condition, so removal
			// matches what was added.
			if (Game.instance.user != null) { Game.instance.user.Employees.onChildChange += OnEmployeeChange; }
		}
		
		public override void Detach()
		{
			if (Game.instance.user != null) { Game.instance.user.Employees.onChildChange -= OnEmployeeChange; }
			listView.onObjectSelected -= OnSelectedObjectChange;
			
			base.Detach();
		}
		
		private void OnEmployeeChange(object sender, CallbackArg e)
		{
			RefreshItems();
		}

		public void RefreshItems()
		{
			// The user's CanScrollWorkers result chooses between no scrolling and horizontal
			// scrolling.
			if (!Game.instance.user.CanScrollWorkers())
			{
				listView.DisableScroll();
			}
			else
			listView.EnableHScroll();

			// Recruited
			List<Worker> employedWorkers = new List<Worker>();
			Worker[] workers = new Worker[0];

			// Employees are ordered by Index, and slots with no Worker are skipped, so cards
			// follow slot order without gaps.
			employedWorkers.AddRange((from x in Game.instance.user.Employees.OrderBy(x => x.Index) where x.Worker != null select x.Worker).ToList());

			// Filter out recruited
			workers = Game.instance.user.Workers.Where(x => !employedWorkers.Contains(x)).ToArray();

			// Sort by unlocked/locked
			Utils.Quicksort(workers, filterByUnlocked);

			// Recruited and Unlocked
			List<object> listObjects = new List<object>();
			foreach (var worker in employedWorkers)
			{
				listObjects.Add(worker);
			}

			// When ForceCanHireWorker is true, neither branch runs and the list holds only
			// employed workers.
			if (!Game.instance.user.ForceCanHireWorker)
			{
				// If the player has not unlocked everyone
				if (!Game.instance.user.CanHireAllWorkers())
				{
					// Add carpenter for the tutorial
					string tutorialWorkerUid = "carpenter";
					Worker tutorialWorker = Game.instance.user.FindWorkerByUid(tutorialWorkerUid);

					if (!employedWorkers.Contains(tutorialWorker))
					{
						listObjects.Add(tutorialWorker);
					}
				}
				else
				{
					// Add unlocked trainees
					foreach (Worker worker in workers)
					{
						// Example: a locked tier 3 worker is left out, while a locked tier 2
						// worker is still listed.
						if (worker.isUnlocked || worker.tier <= 2)
						{
							listObjects.Add(worker);
						}
					}
				}
			}

			listView.SwapData(listObjects);

			// New listview will reset selection. Revert it
			if (focusedWorker != null)
				listView.SelectedObject = focusedWorker;
		}
		
		private void OnSelectedObjectChange()
		{
			Utils.Fire(onWorkerCardSelected, listView.SelectedObject);
		}

		/// <summary>
		/// Orders pack-unlocked workers first, then unlocked before locked, then ascending xpScale,
		/// then Uid value. Example: two unlocked workers in unlocked packs with xpScale 1.0 and 1.5
		/// put the 1.0 worker first.
		/// </summary>
		private int filterByUnlocked(object a, object b)
		{
			Worker wA = a as Worker;
			Worker wB = b as Worker;

			bool unlockedA = wA.isPackUnlocked;
			bool unlockedB = wB.isPackUnlocked;
			if (unlockedA && !unlockedB)
				return -1;
			else if (!unlockedA && unlockedB)
				return 1;
			else if (wA.isUnlocked && !wB.isUnlocked)
				return -1;
			else if (!wA.isUnlocked && wB.isUnlocked)
				return 1;
			else
			{
				int result = filterByScale(a, b);
				if (result == 0)
					return wA.Uid.value.CompareTo(wB.Uid.value);
				else
					return result;
			}
		}
		
		// Sort workers by XpScale
		private int filterByScale(object a, object b)
		{
			Worker wA = a as Worker;
			Worker wB = b as Worker;
			
			// Ascending order, so lower xpScale sorts earlier.
			return wA.data.xpScale.CompareTo(wB.data.xpScale);
		}
	}
}
