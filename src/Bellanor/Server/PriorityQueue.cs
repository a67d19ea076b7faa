using System;
using System.Collections.Generic;

namespace Bellanor {
    /// <summary>
    /// A Priority Queue
    /// </summary>
    /// <typeparam name="T">Any object implementing IIndexedObject.</typeparam>
    internal class PriorityQueue<T> where T : IIndexedObject {
        /// <summary>
        /// This array represents a 0-based array of objects in a heap.  This array automatically grows as needed, but never shrinks.
        /// </summary>
        protected List<T> InnerList = new List<T>();

        //Used to compare two objects in the queue to decide which has higher priority
        protected IComparer<T> mComparer;

        /// <summary>
        /// Instanciate a new Priority Queue
        /// </summary>
        public PriorityQueue() {
            InnerList = new List<T>();
            mComparer = Comparer<T>.Default;
        }

        /// <summary>
        /// Instanciate a new Priority Queue
        /// </summary>
        public PriorityQueue(IComparer<T> comparer) {
            // Uses the list created by the field initializer.
            mComparer = comparer;
        }

        /// <summary>
        /// Instanciate a new Priority Queue
        /// </summary>
        public PriorityQueue(IComparer<T> comparer, int capacity) {
            mComparer = comparer;
            // Capacity only presizes storage; it does not cap the queue size.
            InnerList.Capacity = capacity;
        }

        /// <summary>
        /// Switch the position of two items in the queue
        /// </summary>
        protected void SwitchElements(int i, int j) {
            T SwapTemp = InnerList[i];
            InnerList[i] = InnerList[j];
            InnerList[j] = SwapTemp;

            // Keeps each item's Index equal to its list position, which Update relies on to find
            // it.
            InnerList[i].Index = i;
            InnerList[j].Index = j;
        }

        /// <summary>
        /// Int32 comparison of two items in the queue
        /// </summary>
        protected virtual int OnCompare(int i, int j) {
            return (mComparer.Compare(InnerList[i], InnerList[j]));
        }

        /// <summary>
        /// Push an object onto the PQ
        /// </summary>
        /// <returns>The index in the list where the node is stored</returns>
        public int Push(T item) {
            // store insert position
            int p = InnerList.Count;

            // update the stored item's position
            item.Index = InnerList.Count;

            // add the item to the end of the list
            InnerList.Add(item);

            // if the item is not at the start of the list and our to items are out of order
            while (p != 0 && OnCompare(p, (p - 1) / 2) < 0) {
                // switch the elements to bubble the item up to its correct place
                SwitchElements(p, (p - 1) / 2);

                // p is now the index of the parent node
                p = (p - 1) / 2;

            }

            // return the index at which we finished at
            return p;
        }

        /// <summary>
        /// Pop an item from the PQ. NOTE: This method does NOT do any bounds checking!
        /// </summary>
        /// <returns>the item</returns>
        public T Pop() {
            // list head (this is our return value)
            T RetItem = InnerList[0];
            // Items the comparer orders first have priority. Pop always returns the item with the
            // lowest comparison result.
            int p = 0, p1, p2, pn;

            // replace the start of the queue with the last element
            InnerList[0] = InnerList[InnerList.Count - 1];
            // With one item, the head is copied onto itself and then removed, leaving an empty
            // list with no children to sift.
            InnerList[0].Index = 0;
            InnerList.RemoveAt(InnerList.Count - 1);

            // Set after the head is overwritten, so a lone item, which is both head and last,
            // still ends with Index -1.
            RetItem.Index = -1;

            // fix the queue
            while (true) {
                // initially p0 is your value, p1 is the first child, and p2 is the second child
                pn = p;
                // Children of p are 2p+1 and 2p+2, e.g. 1 gives 3 and 4. p2 is compared against
                // whichever of p and p1 won, so p lands on the smallest of the three.
                p1 = 2 * p + 1;
                p2 = 2 * p + 2;

                // if the p1 value is valid and p is greater than p1
                if (InnerList.Count > p1 && OnCompare(p, p1) > 0) {
                    // p now equals p1, the first child value
                    p = p1;
                }

                // if the p2 value is valid and p is greater than p2
                if (InnerList.Count > p2 && OnCompare(p, p2) > 0) {
                    // the new p is the second child index
                    p = p2;
                }

                // if the index of our new parent (p) did not change from our old one (pn)
                if (p == pn) {
                    // break out of the queue
                    break;


                }
                // if it did change, switch p and pn
                SwitchElements(p, pn);
            }

            return RetItem;
        }

        /// <summary>
        /// Update the priority queue based on a specific item as specified by its Index
        /// </summary>
        public void Update(T item) {
            // Count is read once because Update never changes the list size. The item must still
            // be in the queue, with a valid Index.
            int c = InnerList.Count;
            // bubble item up
            while (item.Index > 0 && OnCompare(item.Index, (item.Index - 1) / 2) < 0) {
                // SwitchElements rewrites item.Index, so the loop condition follows the item as it
                // rises.
                SwitchElements(item.Index, (item.Index - 1) / 2);
            }
            // bubble item down
            while (true) {
                int child = 2 * item.Index + 1;
                if (child >= c) {
                    break;
                }
                // Picks the smaller child so the parent stays no greater than either child.
                if (child + 1 < c && OnCompare(child + 1, child) < 0) {
                    child++;
                }
                // Ties stop the descent, so equal items are not swapped.
                if (OnCompare(child, item.Index) >= 0) {
                    break;
                }
                SwitchElements(child, item.Index);
            }
        }

        /// <summary>
        /// Returns the next item in the queue without removing it
        /// </summary>
        /// <returns>The next item in the queue</returns>
        public T Peek() {
            // An empty queue returns default(T), null for reference types, instead of throwing as
            // Pop does.
            if (InnerList.Count > 0) {
                return InnerList[0];

            }
            return default(T);
        }

        /// <summary>
        /// Clear the priority queue - purging all values and resetting index
        /// </summary>
        public void Clear() {
            // Removed items keep their old Index values.
            InnerList.Clear();
        }

        /// <summary>
        /// Get the count of the PQ
        /// </summary>
        public int Count {
            get {
                return InnerList.Count;
            }
        }
    }
}
