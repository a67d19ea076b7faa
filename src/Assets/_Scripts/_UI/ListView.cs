using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
#if USE_UNITY_5_2_0 || USE_UNITY_5_2_1
using UnityEngine.Events;
#endif
using UnityEngine.EventSystems;

namespace Bellanor
{
	#region ListView

	[RequireComponent(typeof(ScrollRect))]
	public class ListView : Control, IBeginDragHandler, IEndDragHandler
	{
		#region Enums

		public enum ScrollDirection
		{
			Horizontal, Vertical
		}

		public enum ContentAlignment
		{
			Begin, Middle, End, BeginCenter
		}

		#endregion

		public ContentAlignment contentAlignment;
		public int itemsPerRow = 4;
		public float itemSpacing = 10;
		public bool unloadOffscreenControl = true;
		public float itemHeightRatio = 1.0f;
		public ScrollDirection scrollDirection = ScrollDirection.Vertical;

		private ScrollRect scrollRect;

		private float _verticalNormalizedPosition = -1;

		public SelectableObjectControl itemPrefab;

		public float spacingX;
		public float spacingY;

		public Action onObjectSelected;

		public bool useCustomSizes;
		public float customWidth;
		public float customerHeight;
		public bool autoAdjustHeight;

		private float _itemWidth;
		private float _itemHeight;
		private bool _isDragging = false;

		// Our held list of items
		private List<Item> _visibleItems = new List<Item>();
		private List<Item> _cacheItems = new List<Item>();
		private Vector2 _lastVisibilityContentUpdate = new Vector2();

		#region Master Item Control

		private Dictionary<object, Item> _objects = new Dictionary<object, Item>();
		private List<Item> _items = new List<Item>();

		private Item _selected = null;

		private bool _positionDirty = true;
		private bool _sizesDirty = true;
		private bool _visibleDirty = true;

		private Rect _lastVisibleRect;
		private RectTransform _scrollRectransform;

		public object SelectedObject
		{
			get
			{
				return _selected != null ? _selected.data : null;
			}
			set
			{
				Item obj = null;
				if (value != null)
				{
					_objects.TryGetValue(value, out obj);
				}
				SetSelectedItem(obj);
			}
		}

		public int SelectedIndex
		{
			get
			{
				return _selected != null ? _items.IndexOf(_selected) : -1;
			}
			set
			{
				if (value >= 0 && value < _items.Count)
				{
					SetSelectedItem(_items[value]);
				}
				else
				{
					SetSelectedItem(null);
				}
			}
		}

		public IEnumerable<object> Items
		{
			get
			{
				foreach (var item in _items)
				{
					yield return item.data;
				}
			}
		}

		public int ItemCount
		{
			get
			{
				return _items.Count;
			}
		}

		public int FirstVisibleIndex
		{
			get
			{
				return _visibleItems.Count > 0 ? _items.IndexOf(_visibleItems[0]) : -1;
			}
		}

		public int LastVisibleIndex
		{
			get
			{
				return _visibleItems.Count > 0 ? _items.IndexOf(_visibleItems[_visibleItems.Count - 1]) : -1;
			}
		}

		public float verticalNormalizedPosition
		{
			get
			{
				return _verticalNormalizedPosition;
			}
			set
			{
				_verticalNormalizedPosition = value;
			}
		}

		public float height
		{
			get
			{
				return ItemCount * (customerHeight + spacingY + itemSpacing);
			}
		}

		public float width
		{
			get
			{
				return ItemCount * (customWidth + spacingX + itemSpacing);
			}
		}

		internal class Item
		{
			internal ListView listView;

			internal object data;
			internal SelectableObjectControl control;

			internal Rect rect = new Rect();

			internal bool visible;

			internal Item(ListView listView, object data)
			{
				this.data = data;
				this.listView = listView;
			}

			internal bool selected
			{
				get
				{
					return listView._selected == this;
				}
				set
				{
					listView.SetSelectedItem(value ? this : null);
				}
			}

			internal void CreateUI()
			{
				if (control == null)
				{
					control = Clone<SelectableObjectControl>(listView.itemPrefab, true);
					listView.AddChildControlAndResetTranform(control);
					control.isSilentUpdate = true;
					control.data = data;
					control.selected = selected;
					control.onSelectedChange += OnControlSelected;
				}
			}

			internal void SwapUI(Item other)
			{
				if (control == null && other.control != null)
				{
					other.control.onSelectedChange -= other.OnControlSelected;
					control = other.control;
					other.control = null;
					control.isSilentUpdate = true;
					control.data = data;
					control.selected = selected;
					control.onSelectedChange += OnControlSelected;
				}
			}

			internal void DestroyUI()
			{
				if (control != null)
				{
					control.onSelectedChange -= OnControlSelected;
					Destroy(control);
					control = null;
				}
			}

			internal void UpdateUI()
			{
				if (control != null)
				{
					control.UpdateUI();
				}
			}

			internal void UpdateData(object data, bool forceUpdate = false)
			{
				this.data = data;
				if (control != null)
				{
					bool needsForceUpdate = forceUpdate && control.data == data;
					control.data = data;
					if (needsForceUpdate)
					{
						control.UpdateUI();
					}
				}
			}

			private void OnControlSelected()
			{
				selected = control.selected;
			}
		}

		private void SetSelectedItem(Item item)
		{
			if (_selected != null && _selected != item)
			{
				Item lastSelected = _selected;
				_selected = null;
				if (lastSelected.control != null)
				{
					lastSelected.control.selected = false;
				}
			}
			if (item != null)
			{
				_selected = item;
				if (item.control != null && !item.control.selected)
				{
					item.control.selected = true;
					return; // the control's OnControlSelected has selected it and fired onObjectSelected
				}
				if (onObjectSelected != null)
				{
					onObjectSelected();
				}
			}
		}

		public float normalizedScrollBarPosition
		{
			get
			{
				return scrollDirection == ScrollDirection.Horizontal
					? scrollRect.horizontalNormalizedPosition
					: scrollRect.verticalNormalizedPosition;
			}
			set
			{
				Update();

				if (scrollDirection == ScrollDirection.Horizontal)
				{
					scrollRect.horizontalNormalizedPosition = value;
				}
				else
				{
					scrollRect.verticalNormalizedPosition = value;
				}
			}
		}

		#region API

		public void UpdateCustomSizes()
		{
			_sizesDirty = true;
		}

		public void AddItem(object obj)
		{
			Item item = new Item(this, obj);
			_items.Add(item);
			_objects.Add(obj, item);

			_positionDirty = true;
		}

		public void InsertItem(object obj, int index)
		{
			Item item = new Item(this, obj);
			_items.Insert(index, item);
			_objects.Add(obj, item);

			_positionDirty = true;
		}

		public void UpdateUI(object obj)
		{
			Item item;
			if (_objects.TryGetValue(obj, out item))
			{
				item.UpdateUI();
			}
		}

		public void DeleteItemAt(int index)
		{
			if (index >= 0 && index < _items.Count)
			{
				Item item = _items[index];
				if (item == _selected)
				{
					SetSelectedItem(null);
				}
				item.DestroyUI();
				_objects.Remove(item.data);
				_items.RemoveAt(index);

				_positionDirty = true;
			}
		}

		public void DeleteItem(object obj)
		{
			Item item;
			if (_objects.TryGetValue(obj, out item))
			{
				DeleteItemAt(_items.IndexOf(item));
			}
		}

		public bool HasItem(Func<object, bool> find)
		{
			return _objects.Keys.Any(x => find(x));
		}

		public void SortItems(Func<object, object, int> sort)
		{
			_items.Sort((x, y) => {
				return sort(x.data, y.data);
			});

			_positionDirty = true;
		}

		public object ItemAt(int index)
		{
			if (_items.Count > index)
			{
				return _items[index].data;
			}
			return null;
		}

		public void SwapItems(int index1, int index2)
		{
			if (index1 >= 0 && index1 < _items.Count && index2 >= 0 && index2 < _items.Count)
			{
				Item item1 = _items[index1];
				Item item2 = _items[index2];
				if (item1 == _selected || item2 == _selected)
				{
					SetSelectedItem(null);
				}
				_items[index1] = item2;
				_items[index2] = item1;

				_positionDirty = true;
			}
		}

		public void SwapData(List<object> data, bool forceUpdate = false)
		{
			_objects.Clear();
			if (_items.Count < data.Count)
			{
				for (int i = 0; i < data.Count; i++)
				{
					if (i < _items.Count)
					{
						_items[i].UpdateData(data[i], forceUpdate);
						_objects[_items[i].data] = _items[i];
					}
					else
					{
						Item item2 = new Item(this, data[i]);
						_items.Add(item2);
						_objects[item2.data] = item2;
					}
				}
			}
			else if (_items.Count > data.Count)
			{
				for (int i = 0; i < _items.Count; i++)
				{
					if (i < data.Count)
					{
						_items[i].UpdateData(data[i], forceUpdate);
						_objects[_items[i].data] = _items[i];
					}
					else
					{
						_items[i].DestroyUI();
						_items[i].data = null;
					}
				}
				_items.RemoveRange(data.Count, _items.Count - data.Count);
			}
			else
			{
				for (int i = 0; i < _items.Count; i++)
				{
					_items[i].UpdateData(data[i], forceUpdate);
					_objects[_items[i].data] = _items[i];
				}
			}

			_positionDirty = true;
		}

		#endregion

		#region Universal Control Overrides

		protected override void OnDestroy()
		{
			base.OnDestroy();

			foreach (var control in _items)
			{
				control.DestroyUI();
			}
			SetSelectedItem(null);
		}

		public void DeleteAll()
		{
			SetSelectedItem(null);
			foreach (var control in _items)
			{
				control.DestroyUI();
			}
			_objects.Clear();
			_items.Clear();

			_positionDirty = true;
		}

		public void DisableScroll()
		{
			scrollRect.vertical = false;
			scrollRect.horizontal = false;
		}

		public void EnableVScroll()
		{
			scrollRect.vertical = true;
		}

		public void EnableHScroll()
		{
			scrollRect.horizontal = true;
		}
		#endregion

		#endregion

		#region IBegin/EndDragHandler

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			_isDragging = true;
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{

			_isDragging = false;
		}

		#endregion

		#region Control Overrides

		protected override void Awake()
		{
			base.Awake();

			scrollRect = GetComponent<ScrollRect>();
			_scrollRectransform = scrollRect.GetComponent<RectTransform>();

			scrollRect.vertical = scrollDirection == ScrollDirection.Vertical && scrollRect.vertical;
			scrollRect.horizontal = scrollDirection == ScrollDirection.Horizontal && scrollRect.horizontal;
			scrollRect.content.anchorMin = new Vector2(0, 1);
			scrollRect.content.anchorMax = new Vector2(0, 1);

			UpdateContentAlignment(contentAlignment);
		}

		public void UpdateContentAlignment(ContentAlignment alignment)
		{
			switch (alignment)
			{
				case ContentAlignment.BeginCenter:
				case ContentAlignment.Begin:
					if (scrollDirection == ScrollDirection.Vertical)
					{
						scrollRect.content.pivot = new Vector2(0, 1);
					}
					else
					{
						scrollRect.content.pivot = new Vector2(0, 1);
					}
					break;
				case ContentAlignment.Middle:
					if (scrollDirection == ScrollDirection.Vertical)
					{
						scrollRect.content.pivot = new Vector2(0, 0.5f);
					}
					else
					{
						scrollRect.content.pivot = new Vector2(0.5f, 1);
					}
					break;
				case ContentAlignment.End:
					if (scrollDirection == ScrollDirection.Vertical)
					{
						scrollRect.content.pivot = new Vector2(0, 0);
					}
					else
					{
						scrollRect.content.pivot = new Vector2(1, 1);
					}
					break;
			}
		}

		protected override void Start()
		{
			base.Start();
		}

		public void UpdateList()
		{
			var tt = scrollRect.content.GetComponent<RectTransform>();
			
			if (_sizesDirty)
			{
				_sizesDirty = false;
				UpdateSizes();
				_positionDirty = true;
			}
			if (_positionDirty)
			{
				_positionDirty = false;
				UpdatePositions();
				_visibleDirty = true;
			}

			if (!Utils.InaccurateEquals(_lastVisibilityContentUpdate, tt.anchoredPosition, 0.1f))
			{
				_visibleDirty = true;
				_lastVisibilityContentUpdate = tt.anchoredPosition;
			}
			if (_visibleDirty)
			{
				_visibleDirty = false;
				UpdateVisible();
			}
			UpdateFocus();
		}
		protected virtual void Update()
		{
			UpdateList();
		}

		#endregion

		private void AddChildControlAndResetTranform(Control control)
		{
			control.rectTransform.SetParent(scrollRect.content);
			control.rectTransform.anchorMin = new Vector2(0, 1);
			control.rectTransform.anchorMax = new Vector2(0, 1);
			control.rectTransform.pivot = new Vector2(0, 1);
		}

		private void UpdateSizes()
		{
			var scrollRectRect = gameObject.GetComponent<RectTransform>();
			if (!useCustomSizes)
			{
				if (scrollDirection == ScrollDirection.Vertical)
				{
					_itemWidth = (scrollRectRect.rect.width - (itemsPerRow + 1) * (itemSpacing + spacingX)) / itemsPerRow;
					_itemHeight = _itemWidth / itemHeightRatio;
				}
				else
				{
					_itemHeight = (scrollRectRect.rect.height - (itemsPerRow + 1) * (itemSpacing + spacingY)) / itemsPerRow;
					_itemWidth = _itemHeight * itemHeightRatio;
				}
			}
			else
			{
				_itemWidth = customWidth;
				_itemHeight = customerHeight;
			}
		}

		private void UpdatePositions()
		{
			if (scrollDirection == ScrollDirection.Vertical)
			{
				float controlY = 0, controlX = 0;
				for (int row = 0; row < _items.Count; row += itemsPerRow)
				{
					controlX = itemSpacing + spacingX;
					controlY -= (itemSpacing + spacingY) + _itemHeight;
					for (int i = row; i < _items.Count && i < row + itemsPerRow; i++)
					{
						var item = _items[i];
						item.rect.Set(controlX, controlY, _itemWidth, _itemHeight);
						controlX += _itemWidth + (itemSpacing + spacingX);
					}
				}
				scrollRect.content.sizeDelta = new Vector2(this.rectTransform.rect.width, -controlY + (itemSpacing + spacingY));

				if (verticalNormalizedPosition >= 0)
				{
					var tempVel = scrollRect.velocity;
					scrollRect.content.anchoredPosition = new Vector2(
						scrollRect.content.anchoredPosition.x, // prevent moving the content horizontally
						(controlY * verticalNormalizedPosition) - controlY);
					scrollRect.velocity = tempVel;
					verticalNormalizedPosition = -1;
					if (_isDragging)
					{
						PointerEventData ped = new PointerEventData(EventSystem.current);
						ped.position = Input.mousePosition;
						List<RaycastResult> results = new List<RaycastResult>();
						EventSystem.current.RaycastAll(ped, results);
						if (results.Count > 0)
						{
							ped.pointerPressRaycast = results[0];
							scrollRect.OnBeginDrag(ped);
						}
					}
				}
			}
			else
			{
				float controlY = 0, controlX = 0;
				float vertAdj = autoAdjustHeight ? (rectTransform.rect.height - itemsPerRow * _itemHeight) / itemsPerRow / (itemsPerRow + 1) : 0;
				for (int row = 0; row < _items.Count; row += itemsPerRow)
				{
					controlX += (itemSpacing + spacingX);
					controlY = autoAdjustHeight ? Mathf.Min(0, -vertAdj) : -(itemSpacing + spacingY);
					for (int i = row; i < _items.Count && i < row + itemsPerRow; i++)
					{
						var item = _items[i];
						controlY -= _itemHeight + Mathf.Max(0, vertAdj);
						item.rect.Set(controlX, controlY, _itemWidth, _itemHeight);
						controlY -= autoAdjustHeight ? Mathf.Max(0, vertAdj) : (itemSpacing + spacingY);
					}
					controlX += _itemWidth;
				}
				scrollRect.content.sizeDelta = new Vector2(controlX + (itemSpacing + spacingX), this.rectTransform.rect.height);
			}
		}

		private void UpdateVisible()
		{
			if (unloadOffscreenControl)
			{
				// Calculate which in our list of items is visible with ScrollRect
				Rect r = new Rect();
				switch (contentAlignment)
				{
					case ContentAlignment.Begin:
					case ContentAlignment.Middle:
					case ContentAlignment.BeginCenter:
						r = new Rect(-scrollRect.content.anchoredPosition.x, -scrollRect.content.anchoredPosition.y - _scrollRectransform.rect.height, _scrollRectransform.rect.width, _scrollRectransform.rect.height);
						if (scrollRect.content.rect.height < rectTransform.rect.height)
						{
							scrollRect.content.anchoredPosition = Vector2.zero;
						}
						break;
					case ContentAlignment.End:
						if (scrollDirection == ScrollDirection.Vertical)
						{
							if (scrollRect.content.rect.height < rectTransform.rect.height)
							{
								r = new Rect(-scrollRect.content.anchoredPosition.x, scrollRect.content.anchoredPosition.y, scrollRect.GetComponent<RectTransform>().rect.width, _scrollRectransform.rect.height);
								scrollRect.content.anchoredPosition = new Vector2(0, -rectTransform.rect.height);
							}
							else
							{
								r = new Rect(-scrollRect.content.anchoredPosition.x, -scrollRect.content.rect.height + (-scrollRect.content.anchoredPosition.y - _scrollRectransform.rect.height), _scrollRectransform.rect.width, _scrollRectransform.rect.height);
							}
						}
						else
						{
							r = new Rect(scrollRect.content.rect.width - scrollRect.content.anchoredPosition.x, -scrollRect.content.anchoredPosition.y - _scrollRectransform.rect.height, _scrollRectransform.rect.width, _scrollRectransform.rect.height);
						}
						break;
				}
				_lastVisibleRect = r;
				_visibleItems.Clear();
				_cacheItems.Clear();

				for (int index = 0; index < _items.Count; index++)
				{
					var item = _items[index];
					if (r.Overlaps(item.rect))
					{
						_visibleItems.Add(item);
					}
					else if (item.control != null)
					{
						_cacheItems.Add(item);
					}
				}

				foreach (var item in _visibleItems)
				{
					if (item.control == null)
					{
						if (_cacheItems.Count > 0)
						{
							var swapItem = _cacheItems[_cacheItems.Count - 1];
							_cacheItems.RemoveAt(_cacheItems.Count - 1);
							item.SwapUI(swapItem);
						}
						else
						{
							item.CreateUI();
						}
					}
					item.control.SetRect(new Vector2(item.rect.xMin, item.rect.yMax), new Vector2(_itemWidth, _itemHeight));
				}
				foreach (var item in _cacheItems)
				{
					item.control.SetRect(new Vector2(item.rect.xMin, item.rect.yMax), new Vector2(_itemWidth, _itemHeight));
				}
			}
			else
			{
				for (int index = 0; index < _items.Count; index++)
				{
					var item = _items[index];
					if (item.control == null)
					{
						item.CreateUI();
					}
					item.control.SetRect(new Vector2(item.rect.xMin, item.rect.yMax), new Vector2(_itemWidth, _itemHeight));
				}
			}
		}

		#region Scrolling to items

		private Item _focusItem = null;
		public Action<int> onFocusItem;

		private float _focusToX = 0;
		private float _focusToY = 0;
		private float _focusTime = 0;
		private bool _instantFocus = false;

		public void FocusStop()
		{
			if (_focusItem != null)
			{
				scrollRect.inertia = true;
			}
			_focusItem = null;
			_focusToX = 0;
			_focusToY = 0;
		}

		public void FocusOnMiddleItem()
		{
			if (_visibleItems.Count == 0)
			{
				return;
			}

			Rect centerRect = new Rect(_lastVisibleRect);
			float centerWidth = spacingX + itemSpacing + 2;
			centerRect.xMin += centerRect.width / 2 - centerWidth / 2;
			centerRect.width = centerWidth;

			for (int i = 0; i < _visibleItems.Count; i++)
			{
				Item item = _visibleItems[i];
				if (centerRect.Overlaps(item.rect))
				{
					_focusItem = item;
					break;
				}
			}
			if (_focusItem == null)
			{
				if (_lastVisibleRect.xMin == 0)
				{
					_focusItem = _visibleItems[0];
				}
				else
				{
					_focusItem = _visibleItems[_visibleItems.Count - 1];
				}

			}

			Utils.Fire(onFocusItem, _items.IndexOf(_focusItem));
		}

		public void FocusOnLeftItem()
		{
			if (_visibleItems.Count == 0)
			{
				return;
			}

			_focusItem = _visibleItems[_visibleItems.Count - 1];
			Utils.Fire(onFocusItem, _items.IndexOf(_focusItem));
		}

		public void FocusOnRightItem()
		{
			if (_visibleItems.Count == 0)
			{
				return;
			}

			_focusItem = _visibleItems[0];
			Utils.Fire(onFocusItem, _items.IndexOf(_focusItem));
		}

		public void FocusOnItemObject(object obj, bool instantFocus = false)
		{
			if (_objects.ContainsKey(obj))
			{
				_focusItem = _objects[obj];
			}
			_instantFocus = instantFocus;
		}

		public void FocusOnItemIndex(int index, bool instantFocus = false)
		{
			_focusItem = _items[index];
			_instantFocus = instantFocus;
		}

		void UpdateFocus()
		{
			if (_focusItem != null)
			{
				scrollRect.inertia = false;
				scrollRect.velocity = Vector2.zero;
				var oldMovementType = scrollRect.movementType;
				scrollRect.movementType = ScrollRect.MovementType.Unrestricted;
				if (scrollRect.horizontal)
				{
					if (_focusToX == 0)
					{
						_focusToX = Mathf.Clamp(-(_focusItem.rect.position.x)
							- (_focusItem.rect.width / 2f)
							+ (_scrollRectransform.rect.width / 2), -scrollRect.content.sizeDelta.x, 0);
						scrollRect.velocity = Vector2.zero;
					}
					_focusTime += Time.deltaTime;
					if (!_instantFocus)
					{
						float x = Mathf.Lerp(scrollRect.content.anchoredPosition.x, _focusToX, _focusTime / 1.0f);
						scrollRect.content.anchoredPosition = new Vector2(x, scrollRect.content.anchoredPosition.y);
					}
					else
					{
						scrollRect.content.anchoredPosition = new Vector2(_focusToX, scrollRect.content.anchoredPosition.y);
					}

					if (Utils.InaccurateEquals(scrollRect.content.anchoredPosition, new Vector2(_focusToX, 0), 0.01f))
					{
						_focusItem = null;
						_focusToX = 0;
						scrollRect.inertia = true;
						scrollRect.movementType = oldMovementType;
						scrollRect.StopMovement();
					}
				}
				else
				{
					if (_focusToY == 0)
					{
						_focusToY = Mathf.Clamp(-(_focusItem.rect.position.y)
							- (_focusItem.rect.height / 2f)
							- (_scrollRectransform.rect.height / 2), 0, scrollRect.content.sizeDelta.y);
						scrollRect.velocity = Vector2.zero;
					}
					_focusTime += Time.deltaTime;
					if (!_instantFocus)
					{
						float y = Mathf.Lerp(scrollRect.content.anchoredPosition.y, _focusToY, _focusTime / 1.0f);
						scrollRect.content.anchoredPosition = new Vector2(scrollRect.content.anchoredPosition.x, y);
					}
					else
					{
						scrollRect.content.anchoredPosition = new Vector2(scrollRect.content.anchoredPosition.x, _focusToY);
					}

					if (Utils.InaccurateEquals(scrollRect.content.anchoredPosition, new Vector2(0, _focusToY), 0.01f))
					{
						_focusItem = null;
						_focusToY = 0;
						scrollRect.inertia = true;
						scrollRect.movementType = oldMovementType;
						scrollRect.StopMovement();
					}
				}
				scrollRect.movementType = oldMovementType;
			}
			else
			{
				_focusTime = 0;
			}
		}

		#endregion

	}

	#endregion
}
