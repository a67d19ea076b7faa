/*
 * Streams a long list into a ListView in fixed-size blocks, keeping at most maxBlocks blocks of
 * rows alive. Each frame, Update looks at the visible index range. Near either end it calls
 * AddBlock, which asks the subclass for the next block's key and has it create placeholder rows.
 * AddBlock then evicts the block at the opposite end if the limit is passed and starts an
 * asynchronous fetch, whose callback fills the rows through ParseData. isWaitingForBlock is shared
 * by these steps so that only one block is requested at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  [RequireComponent (typeof (ListView))]
  public abstract class ListViewStreamer : Control
  {
    /// <summary>
    /// One row's payload; assigning data always fires onUpdate, even when the same value is
    /// assigned again, so a bound row can redraw.
    /// </summary>
    public class Item
    {
      public object blockIdentifier;
      public int blockIndex;

      private object _data;
      public object data
      {
        get
        {
          return _data;
        }

        set
        {
          _data = value;
          Utils.Fire (onUpdate);
        }
      }

      public Action onUpdate;
    }

    /// <summary>
    /// Pairs the rows created for a block with the raw objects fetched for it; data starts empty
    /// and is replaced when the fetch answers.
    /// </summary>
    protected class DataBlock
    {
      public List<object> data;
      public List<Item> items;

      public DataBlock (List<object> data, List<Item> items)
      {
        this.data = data;
        this.items = items;
      }
    }

    protected enum Direction
    {
      Forward,
      Backward
    }

    /// <summary>
    /// How many rows from either end of the list the visible range may come within before the next
    /// block is requested.
    /// </summary>
    public int fetchThreshold;
    /// <summary>
    /// Rows per block; eviction and EndBlock delete exactly this many rows from the ListView, so it
    /// has to match what AddItems creates.
    /// </summary>
    public int dataBlockSize;
    protected Dictionary<object, DataBlock> blocks = new Dictionary<object, DataBlock> ();
    public ListView listView { get; set; }
    protected ScrollRect scrollRect;
    public int maxBlocks = 2;
    /// <summary>
    /// Set while a fetch is outstanding; AddBlock does nothing until the fetch callback, EndBlock
    /// or ResetData clears it.
    /// </summary>
    protected bool isWaitingForBlock;

    private int _currentBlocks;
    protected int currentBlocks
    {
      get { return _currentBlocks; }
    }

    private Vector2 _previousVelocity = new Vector2 ();

    protected abstract object GetBlockIdentifier (Direction dir);
    protected abstract List<Item> AddItems (Direction dir);

    protected abstract void RemoveItems (object identifier);
    protected abstract void GetItems (object identifier, Action<List<object>> callback);
    protected abstract object ParseData (Item item, object obj);

    protected override void Awake ()
    {
      base.Awake ();
      listView = GetComponent<ListView> ();
      scrollRect = GetComponent<ScrollRect> ();
    }

    protected virtual void ResetData ()
    {
      blocks.Clear ();
      _currentBlocks = 0;
      listView.DeleteAll ();

      isWaitingForBlock = false;
    }

    protected void AddBlock (Direction dir)
    {
      object blockIdentifier = GetBlockIdentifier (dir);

      if (blockIdentifier == null) // No more to get
      {
        return;
      }

      // A block already held, or any fetch still pending, stops the request, so lingering near an
      // edge over several frames creates one block, not one per frame.
      if (!blocks.ContainsKey (blockIdentifier) && !isWaitingForBlock)
      {
        DataBlock db = new DataBlock (new List<object>(), AddItems (dir));
        // Casting 1 gives Backward and 0 gives Forward, so this asks for the key of the block at
        // the other end, which is the one evicted if adding this block passes maxBlocks. Eviction
        // runs after AddItems, so the new rows already exist when the old ones are deleted.
        int i = dir == Direction.Forward ? 1 : 0;
        CheckBlocks (GetBlockIdentifier ((Direction)i), 1, dir);

        blocks.Add (blockIdentifier, db);

        FetchBlock (blockIdentifier, GetItems);
      }
    }

    protected void EndBlock (object identifier)
    {
      if (identifier == null)
      {
        return;
      }

      if (blocks.ContainsKey (identifier))
      {
        for (int i = 0; i < dataBlockSize; i++)
        {
          // Trims the block's rows from the end of the list; like eviction, it removes
          // dataBlockSize rows whatever the block actually holds.
          listView.DeleteItemAt (listView.ItemCount - 1);
        }

        // f = 1 - y / height; with y = 200 and height = 1000 it is 0.8, clamped into 0..1 before
        // being applied.
        float f = -((scrollRect.content.anchoredPosition.y / listView.height) - 1f);
        listView.verticalNormalizedPosition = Mathf.Max (0f, Mathf.Min (1f, f));
        listView.UpdateList ();

        _currentBlocks--;
        blocks.Remove (identifier);
        RemoveItems (identifier);

        isWaitingForBlock = false;
      }
    }

    protected void FetchBlock (object identifier, Action<object, Action<List<object>>> fetch)
    {
      if (!blocks.ContainsKey (identifier))
      {
        return;
      }

      DataBlock db = blocks[identifier];
      isWaitingForBlock = true;

      Utils.Fire (fetch, identifier, delegate (List<object> data)
      {
        db.data = data;

        // Each fetched object is paired with the row at the same index, so the callback needs at
        // least as many rows as objects; rows beyond the fetched count keep their old data.
        for (int i = 0; i < db.data.Count; i++)
        {
          db.items[i].data = ParseData (db.items[i], db.data[i]);
        }

        isWaitingForBlock = false;
      });
    }

    /// <summary>
    /// Counts the block being added. Once the count exceeds maxBlocks, it deletes one block's rows
    /// from the far end and forgets the block given by identifier; otherwise it only recomputes the
    /// scroll position.
    /// </summary>
    private void CheckBlocks (object identifier, int increments, Direction dir)
    {
      _currentBlocks++;

      if (currentBlocks > maxBlocks)
      {
        if (dir == Direction.Forward)
        {
          for (int i = 0; i < dataBlockSize; i++)
          {
            listView.DeleteItemAt (0);
          }

          float f = -((scrollRect.content.anchoredPosition.y / listView.height) - 1f);
          // Removing rows from the top shifts the view, so the position moves by one block's
          // share: y = 200, height = 1000 and a count of 3 give 0.8 + 1 / 2, which clamps to 1.
          listView.verticalNormalizedPosition = Mathf.Max (0f, Mathf.Min (1f, f + (1f / (_currentBlocks - 1f))));
        }
        else
        {
          for (int i = 0; i < dataBlockSize; i++)
          {
            listView.DeleteItemAt (listView.ItemCount - 1);
          }

          float f = -((scrollRect.content.anchoredPosition.y / listView.height) - 1f);
          // Removing rows from the bottom moves the other way: with the same numbers, 0.8 - 0.5 =
          // 0.3.
          listView.verticalNormalizedPosition = Mathf.Max (0f, Mathf.Min (1f, f - (1f / (_currentBlocks - 1f))));
        }

        listView.UpdateList ();

        // The count drops back to maxBlocks, since the new block takes the evicted one's place.
        _currentBlocks--;
        blocks.Remove (identifier);
        RemoveItems (identifier);
      }
      else if (_currentBlocks > 0)
      {
        float f = -((scrollRect.content.anchoredPosition.y / listView.height) - 1f);

        if (dir == Direction.Forward)
        {
          listView.verticalNormalizedPosition = Mathf.Max (0f, Mathf.Min (1f, f));
        }
        else
        {
          // Rows added at the top push the view down by one block's share; with two blocks and f =
          // 0.8 this gives 0.3.
          listView.verticalNormalizedPosition = Mathf.Max (0f, Mathf.Min (1f, f - 1f / _currentBlocks));
        }
      }
    }

    protected virtual void Update ()
    {
      if (scrollRect.vertical)
      {
        // A jump past 5000 against the direction of the last recorded velocity is undone by
        // restoring the velocity stored when the last block was requested.
        if ((_previousVelocity.y <= 0f && scrollRect.velocity.y > 5000f) ||
           (_previousVelocity.y >= 0f && scrollRect.velocity.y < -5000f))
        {
          scrollRect.velocity.normalized.Set (0f, -1f);
          scrollRect.velocity = _previousVelocity;
        }

        int firstIdx = listView.FirstVisibleIndex;
        int lastIdx = listView.LastVisibleIndex;

        // A lastIdx of -1 also requests a forward block. Example: 40 rows, last visible index 37
        // and threshold 5 give 40 - 37 - 5 = -2, so the next block is requested.
        if (lastIdx == -1 || (((listView.ItemCount - lastIdx) - fetchThreshold) <= 0))
        {
          _previousVelocity = scrollRect.velocity;
          AddBlock (Direction.Forward);
        }
        else if (firstIdx - fetchThreshold <= 0)
        {
          _previousVelocity = scrollRect.velocity;
          AddBlock (Direction.Backward);
        }
      }
    }
  }
}
