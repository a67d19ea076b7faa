using System;
using System.Collections.Generic;

namespace Bellanor
{
	// Comparer for a SortedList that must hold several entries with the same key: equal keys never compare
	// equal, so each Add keeps its own entry, after the entries with the same key when duplicatesLast
	// (SortedList compares an entry's key with the new key), before them otherwise.
	// Such a list cannot be searched by key.
	public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
	{
		private readonly bool _duplicatesLast;

		public DuplicateKeyComparer(bool duplicatesLast)
		{
			_duplicatesLast = duplicatesLast;
		}

		public int Compare(TKey x, TKey y)
		{
			int result = x.CompareTo(y);
			if (result == 0)
				return _duplicatesLast ? -1 : 1;
			return result;
		}
	}
}
