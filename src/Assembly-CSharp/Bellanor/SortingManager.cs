/*
 * Computes isometric draw order for sortable objects. When marked dirty, it orders the static
 * (non-AI) sortable objects and gives each one an isoDepth. Every frame, it orders the AI objects
 * among themselves, gives each AI the depth of a static node it lies behind, and spreads AIs that
 * share a depth across separate layers. Both passes build per-node `_nodesBehind` lists from
 * pairwise `IsBehind` tests, then walk those lists depth-first with `VisitNode`.
 * `UpdateStaticSorting` only sets the dirty flag, which the next `Update` consumes and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class SortingManager : MonoBehaviour
	{
		private int _sortDepth;

		private bool _dirty;

		private List<IsoSorting> _childsToSort = new List<IsoSorting>();

		private List<IsoSorting> _staticNodes = new List<IsoSorting>();

		private List<IsoSorting> _sortedNodes = new List<IsoSorting>();

		public IsoCamera isoCamera;

		public void OnEnable()
		{
			Bootstrap.RegisterSingleObject(Bootstrap.ObjectCacheType.SortingManager, this);
		}

		public void OnDisable()
		{
			Bootstrap.UnRegisterObject(Bootstrap.ObjectCacheType.SortingManager, this, false);
		}

		/// <summary>
		/// Collects sortable non-AI nodes with no forced order, links each to every node behind it,
		/// then visits them depth-first so nodes further back get lower isoDepth values (0, 1, 2…).
		/// Reversing leaves `_sortedNodes` ordered from the highest depth down.
		/// </summary>
		private void InternalUpdateStaticSorting()
		{
			this._staticNodes.Clear();
			this._sortDepth = 0;
			foreach (IsoSorting isoSorting in Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting))
			{
				if (isoSorting.CanSort && isoSorting.ForceSortingOrder == 0 && !isoSorting.IsAi() && isoSorting.CanSort)
				{
					this._staticNodes.Add(isoSorting);
				}
			}
			// Besides building the links, this resets every node's visited flag, which `VisitNode`
			// needs before a new traversal.
			this.FindNodesBehind(this._staticNodes, this._staticNodes, true);
			this._sortedNodes.Clear();
			foreach (IsoSorting node in this._staticNodes)
			{
				this.VisitNode(node, this._sortedNodes, true);
			}
			this._sortedNodes.Reverse();
		}

		private void Update()
		{
			if (this._dirty)
			{
				this.InternalUpdateStaticSorting();
			}
			// When the camera component is disabled, AI sorting is skipped, but any pending static
			// rebuild has already run above.
			if (this.isoCamera != null && !this.isoCamera.GetComponent<UnityEngine.Camera>().enabled)
			{
				return;
			}
			// In the editor outside play mode, nodes come from this object's children instead of
			// the Bootstrap cache.
			if (UnityEngine.Application.isEditor && !UnityEngine.Application.isPlaying)
			{
				this._childsToSort.AddRange(from x in base.GetComponentsInChildren<IsoSorting>()
				where x.CanSort
				select x);
			}
			else
			{
				foreach (IsoSorting isoSorting in Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting))
				{
					if (isoSorting.CanSort && isoSorting.IsAi())
					{
						this._childsToSort.Add(isoSorting);
						if (this._dirty)
						{
							isoSorting.isoDepth = 0;
						}
					}
				}
			}
			List<IsoSorting> sortedAis = new List<IsoSorting>();
			this.FindNodesBehind(this._childsToSort, this._childsToSort, true);
			foreach (IsoSorting ai in this._childsToSort)
			{
				this.VisitNode(ai, sortedAis, false);
			}
			// Holds one slot per possible static depth plus one extra. Each slot tracks the last
			// layer handed to an AI at that depth.
			int[] layerByDepth = new int[this._sortedNodes.Count + 1];
			foreach (IsoSorting ai in sortedAis)
			{
				// Depth is looked up again only for AIs that moved, after a static rebuild, or
				// that still sit at depth 0. The first static node behind the AI in `_sortedNodes`
				// supplies the depth.
				if (ai.HasMoved() || this._dirty || ai.isoDepth == 0)
				{
					foreach (IsoSorting staticNode in this._sortedNodes)
					{
						if (this.IsBehind(staticNode, ai))
						{
							ai.isoDepth = staticNode.isoDepth;
							break;
						}
					}
				}
				if (ai.isoDepth < layerByDepth.Length)
				{
					// Example: two AIs at depth 3 get layers 5 and 10. If the first is a
					// shopkeeper, it gets 5 and the next AI gets 30.
					layerByDepth[ai.isoDepth] += 5;
					ai.layer = layerByDepth[ai.isoDepth];
					if (ai.isShopKeeper)
					{
						layerByDepth[ai.isoDepth] += 20;
					}
					ai.UpdateSorting();
				}
			}
			this._childsToSort.Clear();
			this._dirty = false;
		}

		/// <summary>
		/// Returns true when b should be drawn behind a. Two single points compare y positions, and
		/// a higher b is behind. A point a whose max lies strictly inside b's box is behind b's
		/// box. Otherwise b is behind if it starts at or past a's max x and b's max y reaches a's
		/// min y, or the same test holds with the axes swapped, unless both edges touch exactly.
		/// </summary>
		private bool IsBehind(IsoSorting b, IsoSorting a)
		{
			if (a.isSinglePoint)
			{
				if (b.isSinglePoint)
				{
					if (b.transform.position.y > a.transform.position.y)
					{
						return true;
					}
				}
				else if (a.max.x > b.min.x && a.max.x < b.max.x && a.max.y > b.min.y && a.max.y < b.max.y)
				{
					return true;
				}
			}
			return (b.min.x >= a.max.x && b.max.y >= a.min.y) || (b.min.y >= a.max.y && b.max.x >= a.min.x && (b.min.y != a.max.y || b.max.x != a.min.x));
		}

		private void FindNodesBehind(List<IsoSorting> nodesA, List<IsoSorting> nodesB, bool clear)
		{
			for (int i = 0; i < nodesA.Count; i++)
			{
				IsoSorting node = nodesA[i];
				if (clear)
				{
					node._nodesBehind.Clear();
				}
				for (int j = 0; j < nodesB.Count; j++)
				{
					IsoSorting other = nodesB[j];
					if (node != other)
					{
						if (this.IsBehind(other, node))
						{
							node._nodesBehind.Add(other);
						}
					}
				}
				node.visited = false;
			}
		}

		public void UpdateStaticSorting()
		{
			this._dirty = true;
		}

		/// <summary>
		/// Post-order traversal: all nodes behind n are added before n, so sortingList runs back to
		/// front. The visited flag keeps a node from being added twice and ends loops in the behind
		/// links.
		/// </summary>
		private void VisitNode(IsoSorting n, List<IsoSorting> sortingList, bool updateIsoDepth)
		{
			if (!n.visited)
			{
				n.visited = true;
				int count = n._nodesBehind.Count;
				for (int i = 0; i < count; i++)
				{
					this.VisitNode(n._nodesBehind[i], sortingList, updateIsoDepth);
				}
				if (updateIsoDepth)
				{
					n.isoDepth = this._sortDepth++;
					n.UpdateSorting();
				}
				sortingList.Add(n);
			}
		}
	}
}
