using System;

namespace Bellanor
{
    // Trade search filter data. Level buckets are each 10 levels.
	public class TradeFilterData
    {
		public TradeItemsFilterControl.FilterType filterType;
		public int index;
		public bool isSelected;
		public Action onFilterChange;

		/// <summary>
		/// Initializes a new instance of the <see cref="Bellanor.TradeFilterData"/> class.
		/// </summary>
		/// <param name="filterType">Filter type.</param>
		/// <param name="index">Value index.</param>
		/// <param name="isSelected">Is filter seleted by user.</param>
		public TradeFilterData(TradeItemsFilterControl.FilterType filterType, int index, bool isSelected = false)
		{
			this.filterType = filterType;
			this.index = index;
			this.isSelected = isSelected;
		}

		// Largest level in this range.
		public int maxRange
		{
			get
			{
				if (filterType == TradeItemsFilterControl.FilterType.Level)
				{
					// Index 3 gives levels 21 to 30.
					return index * 10;
				}

                return 6;
			}
		}

		// Smallest level in this range.
		public int minRange
		{
			get
			{
				if (filterType == TradeItemsFilterControl.FilterType.Level)
				{
					return maxRange - 9;
				}

                return 0;
			}
		}

		// Checks if his filter applies to user's level
		public bool isUserInTradeRange
		{
			// At user level 16, index 3 has minRange 21, which is 5 above, so it is in range. At
			// level 15 it is not.
			get
			{
                // First bucket is always in range.
                if (index == 0)
                    return true;

				// The range may start at most 5 levels above the user's level.
				return minRange - Game.instance.user.Level <= 5;
			}
		}

		/// <summary>
		/// Quality value for the search: the filter index shifted down by one.
		/// Returns 0 for filters that are not quality filters.
		/// </summary>
		/// <value>The quality.</value>
		public long quality
		{
			get
			{
				if (filterType == TradeItemsFilterControl.FilterType.Quality)
				{
					// Index 1 maps to quality 0 and index 2 to quality 1.
					return index - 1;
				}

				return 0;
			}
		}
    }
}
