using System;
using System.Collections.Generic;

namespace Bellanor
{
	// List helpers.
	public static class Collections
	{
		// Grows (with fill) or shrinks the list to the given size.
		public static void Resize<T>(List<T> list, int size, T fill)
		{
			if (size < list.Count)
			{
				list.RemoveRange(size, list.Count - size);
			}
			else
			{
				while (list.Count < size)
					list.Add(fill);
			}
		}

		// Inserts the item into a list sorted in increasing order, after the items equal to it.
		public static void SortedInsert<T>(List<T> list, T item) where T : IComparable<T>
		{
			int low = 0;
			int high = list.Count;
			while (low < high)
			{
				int mid = (low + high) / 2;
				if (list[mid].CompareTo(item) <= 0)
					low = mid + 1;
				else
					high = mid;
			}
			list.Insert(low, item);
		}
	}
}
