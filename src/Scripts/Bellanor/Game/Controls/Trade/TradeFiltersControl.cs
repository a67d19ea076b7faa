/*
 * Fills a list view with the trade category filters and restores the last one chosen by this user
 * for the current trade mode from the game cookie. When the selection changes, it writes the
 * choice back to the cookie, flushes it, and asks the linked TradeItemsControl to fetch items
 * again. tradeControl must be set before Start, because the cookie key and the refresh both reach
 * tradeControl.tradeItems through it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	public class TradeFiltersControl : Control
	{
		public ListView listView;

		private List<TradeFilterControl.Filter> _itemTypes = new List<TradeFilterControl.Filter>() {
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Recent, "recent"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Popular, "fav"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ws"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wd"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wa"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wp"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wm"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wb"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wt"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "wg"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ah"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "am"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "al"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "hh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "hl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "gh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "gl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "bh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "bl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "s"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "uh"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "up"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "us"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "uw"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xl"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xp"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "xr"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "si"),
			new TradeFilterControl.Filter(TradeFilterControl.Mode.Item, "ch"),
		};

		public TradeControl tradeControl {
			get;set;
		}

		/// <summary>
		/// With nothing selected, this returns a fresh Filter rather than null: mode Recent (the
		/// enum's zero value), type null, isEnabled true. Callers never get null, but they may get
		/// a type that matches no entry.
		/// </summary>
		public TradeFilterControl.Filter currentFilter {
			get {
				if (listView.SelectedObject != null) {
					return (TradeFilterControl.Filter)listView.SelectedObject;
				}

				return new TradeFilterControl.Filter();
			}
		}

		private TradeItemsControl tradeItems {
			get {
				return tradeControl.tradeItems;
			}
		}

		protected override void Start ()
		{
			base.Start ();

			// The handler is subscribed before the list is filled and selected. So if setting
			// SelectedObject raises the selection event, that first choice is saved and triggers a
			// fetch straight away.
			listView.onObjectSelected += OnSelectedFilterChange;

			foreach (var filter in _itemTypes) {
				listView.AddItem(filter);
			}

			// The key joins the user id, the fixed ":TradeFilter:" part and the trade mode name.
			// For example, user id 42 in Request mode reads "42:TradeFilter:Request", so each user
			// and mode keeps its own choice.
			string cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":TradeFilter:" + tradeItems.mode.ToString(), string.Empty);

			if (!string.IsNullOrEmpty(cookieFilter)) {
				// If the stored type matches no entry, SingleOrDefault gives null, and the
				// selection is cleared rather than falling back to the first entry. Duplicate
				// types in the list would make it throw.
				listView.SelectedObject = _itemTypes.SingleOrDefault(x => x.type == cookieFilter );
			} else {
				listView.SelectedObject = (TradeFilterControl.Filter)_itemTypes[0];
			}


		}

		protected override void OnDestroy ()
		{
			base.OnDestroy();

			listView.onObjectSelected -= OnSelectedFilterChange;
		}

		/// <summary>
		/// The cast assumes a Filter is selected. The cookie is flushed on every change so the
		/// choice survives a restart, and then the item list is requested again under the new
		/// filter.
		/// </summary>
		private void OnSelectedFilterChange() {
			Game.instance.gameCookie.SetString(Game.instance.user.Id + ":TradeFilter:" + tradeItems.mode.ToString(), ((TradeFilterControl.Filter)listView.SelectedObject).type);
			Game.instance.gameCookie.Flush();
			tradeItems.RefreshItems();
		}
	}
}
