using UnityEngine;
#if USE_UNITY_5_2_0 || USE_UNITY_5_2_1
using UnityEngine.Events;
#endif
#if USE_UNITY_5_3
using UnityEngine.UI;
#endif
using UnityEngine.EventSystems;

namespace Bellanor
{
	public class ListViewScroller : Control, IDropHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
	{
		public ListView listView;
		private ListViewDots listViewDots;

		public void OnBeginDrag(PointerEventData eventData)
		{
			if (listViewDots != null)
			{
				listViewDots.mode = ListViewDots.Mode.Normal;
			}
			listView.FocusStop();
		}

		public void OnDrag(PointerEventData data)
		{
			listView.FocusStop();
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			if (eventData != null)
			{
				Vector3 dragVector = (Vector3)(eventData.position - eventData.pressPosition).normalized;
				if (GetDragDirection(dragVector) == DraggedDirection.Left)
				{
					listView.FocusOnLeftItem();
				}
				else
				if (GetDragDirection(dragVector) == DraggedDirection.Right)
				{
					listView.FocusOnRightItem();
				}
			}
		}

		public void OnDrop(PointerEventData data)
		{
			if (listViewDots != null)
			{
				listViewDots.mode = ListViewDots.Mode.Cycle;
			}
		}

		private DraggedDirection GetDragDirection(Vector3 dragVector)
		{
			float positiveX = Mathf.Abs(dragVector.x);
			float positiveY = Mathf.Abs(dragVector.y);
			DraggedDirection draggedDir;
			if (positiveX > positiveY)
			{
				draggedDir = (dragVector.x > 0) ? DraggedDirection.Right : DraggedDirection.Left;
			}
			else
			{
				draggedDir = (dragVector.y > 0) ? DraggedDirection.Up : DraggedDirection.Down;
			}
			return draggedDir;
		}

		private enum DraggedDirection
		{
			Up, Down, Right, Left
		}
	}
}
