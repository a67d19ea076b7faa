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

		private void InternalUpdateStaticSorting()
		{
			this._staticNodes.Clear();
			this._sortDepth = 0;
			foreach (IsoSorting current in Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting))
			{
				if (current.CanSort && current.ForceSortingOrder == 0 && !current.IsAi() && current.CanSort)
				{
					this._staticNodes.Add(current);
				}
			}
			this.FindNodesBehind(this._staticNodes, this._staticNodes, true);
			this._sortedNodes.Clear();
			foreach (IsoSorting current2 in this._staticNodes)
			{
				this.VisitNode(current2, this._sortedNodes, true);
			}
			this._sortedNodes.Reverse();
		}

		private void Update()
		{
			if (this._dirty)
			{
				this.InternalUpdateStaticSorting();
			}
			if (this.isoCamera != null && !this.isoCamera.GetComponent<UnityEngine.Camera>().enabled)
			{
				return;
			}
			if (UnityEngine.Application.isEditor && !UnityEngine.Application.isPlaying)
			{
				this._childsToSort.AddRange(from x in base.GetComponentsInChildren<IsoSorting>()
				where x.CanSort
				select x);
			}
			else
			{
				foreach (IsoSorting current in Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting))
				{
					if (current.CanSort && current.IsAi())
					{
						this._childsToSort.Add(current);
						if (this._dirty)
						{
							current.isoDepth = 0;
						}
					}
				}
			}
			List<IsoSorting> list = new List<IsoSorting>();
			this.FindNodesBehind(this._childsToSort, this._childsToSort, true);
			foreach (IsoSorting current2 in this._childsToSort)
			{
				this.VisitNode(current2, list, false);
			}
			int[] array = new int[this._sortedNodes.Count + 1];
			foreach (IsoSorting current3 in list)
			{
				if (current3.HasMoved() || this._dirty || current3.isoDepth == 0)
				{
					foreach (IsoSorting current4 in this._sortedNodes)
					{
						if (this.IsBehind(current4, current3))
						{
							current3.isoDepth = current4.isoDepth;
							break;
						}
					}
				}
				if (current3.isoDepth < array.Length)
				{
					array[current3.isoDepth] += 5;
					current3.layer = array[current3.isoDepth];
					if (current3.isShopKeeper)
					{
						array[current3.isoDepth] += 20;
					}
					current3.UpdateSorting();
				}
			}
			this._childsToSort.Clear();
			this._dirty = false;
		}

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
				IsoSorting isoSorting = nodesA[i];
				if (clear)
				{
					isoSorting._nodesBehind.Clear();
				}
				for (int j = 0; j < nodesB.Count; j++)
				{
					IsoSorting isoSorting2 = nodesB[j];
					if (!(isoSorting == isoSorting2))
					{
						bool flag = this.IsBehind(isoSorting2, isoSorting);
						if (flag)
						{
							isoSorting._nodesBehind.Add(isoSorting2);
						}
					}
				}
				isoSorting.visited = false;
			}
		}

		public void UpdateStaticSorting()
		{
			this._dirty = true;
		}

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
