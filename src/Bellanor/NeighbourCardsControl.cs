/*
 * Keeps a ListView of the city roster in step with the city: one card per member sorted by level,
 * followed by one invite card per free slot. RefreshItems runs at Start and whenever the member
 * list or the free count changes, after those handlers clear the selection. Selection changes in
 * the list are forwarded through onNeighbourCardSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	// -----------------------------------------------
	// -----------------------------------------------
	public class NeighbourCardsControl : Control
	{
		public ListView listView;
		public NeighbourCardControl neighbourCardPrefab;
		// -----------------------------------------------
		// -----------------------------------------------
		public Action<object>							onNeighbourCardSelected;

		// -----------------------------------------------
		// -----------------------------------------------
		protected override void Start()
		{
			base.Start();
			// the list's rows, as the prefab set them
			listView.itemPrefab = neighbourCardPrefab;

			listView.onObjectSelected += OnSelectedObjectChange;

			Game.instance.user.City.free.onChange += OnCityFreeChange;
			Game.instance.user.City.members.onChange += OnMembersChange;
		
			RefreshItems();
		}

		// -----------------------------------------------
		// -----------------------------------------------
		protected override void OnDestroy()
		{
			base.OnDestroy();
			listView.onObjectSelected -= OnSelectedObjectChange;
			Game.instance.user.City.free.onChange -= OnCityFreeChange;
			Game.instance.user.City.members.onChange -= OnMembersChange;
		}
	
		// -----------------------------------------------
		// -----------------------------------------------
		void RefreshItems()
		{
			City city = Game.instance.user.City;

			// The dictionary is keyed by member id, so duplicate ids would make ToDictionary
			// throw.
			Dictionary<string, CityMember> members = city.members.ToDictionary(x => x.id, x => x);

			object newSelectedObject = listView.SelectedObject;
		
			// Remove items that are not used anymore
			List<object> itemsToDelete = new List<object>();
			foreach (object listItem in listView.Items)
			{
				NeighbourCardControl.CardInfo cardInfo = (NeighbourCardControl.CardInfo)listItem;

				// Invite cards, which have a null member, are always removed here and re-added at
				// the end. After this loop every remaining item has a member, which the HasItem
				// lambda below relies on.
				if (cardInfo.cityMember == null ||  members.ContainsKey(cardInfo.cityMember.id) == false)
				{
					itemsToDelete.Add(cardInfo);

					// A selected member who has left the city must not stay selected after the
					// refresh.
					if (cardInfo.cityMember != null && newSelectedObject != null)
					{
						if (cardInfo.cityMember.id == ((NeighbourCardControl.CardInfo)newSelectedObject).cityMember.id)
						{
							newSelectedObject = null;
						}	
					}
				}
			}

			foreach (object item in itemsToDelete)
			{
				listView.DeleteItem(item);
			}
		
		
			// Add the extra items
			foreach (CityMember cityMember in members.Values)
			{
				NeighbourCardControl.CardInfo newData = new NeighbourCardControl.CardInfo(cityMember);

				if (listView.HasItem(x => newData.cityMember.id == ((NeighbourCardControl.CardInfo)x).cityMember.id) == false)
				{
					listView.AddItem(newData);

					if (newData.cityMember.id == Game.instance.user.Id)
					{
						// The list scrolls to the player's own card only when that card is newly
						// added in this refresh.
						listView.FocusOnItemObject(newData);
					}
				}
			}

			// Members are sorted before the invite cards are added, so invite cards always stay
			// after every member.
			listView.SortItems((a, b) => SortingUtils.SortByCityMemberLevel(((NeighbourCardControl.CardInfo)a).cityMember, ((NeighbourCardControl.CardInfo)b).cityMember));
		
			listView.SelectedObject = newSelectedObject;

			int freeSlotIndex = 0;

			// freeSlotIndex is the index of the first invite card. With 5 members and city.free at
			// 2 it is 5, and the two cards get slotIndex 0 and 1. With no free slots it stays 0.
			for (int i = 0; i < city.free; i++)
			{
				if (i == 0)
				{
					freeSlotIndex = listView.ItemCount;
				}

				listView.AddItem(new NeighbourCardControl.CardInfo(null, i));
			}

			if (Game.instance.user.ForceShowFacebookInvitationRewards == true)
			{
				listView.FocusOnItemIndex(freeSlotIndex);
			}
		}

		// -----------------------------------------------
		// -----------------------------------------------
		void OnMembersChange(object sender, CallbackArg e)
		{
			listView.SelectedObject = null;
			RefreshItems();
		}

		// -----------------------------------------------
		// -----------------------------------------------
		void OnCityFreeChange(object sender, CallbackArg e)
		{
			listView.SelectedObject = null;
			RefreshItems();
		}

		// -----------------------------------------------
		// -----------------------------------------------
		void OnSelectedObjectChange()
		{
			Utils.Fire(onNeighbourCardSelected, listView.SelectedObject);
		}
	}
}
