/*
 * Wraps Collection<T> so that each change is made under one shared lock and then reported through
 * CollectionChanged with its action, affected items and indexes. The protected hooks InsertItem,
 * RemoveItem, SetItem and ClearItems are overridden, so calls made through a Collection<T>
 * reference also take the lock and raise events. The lock covers only the change itself, and
 * OnCollectionChanged runs afterwards on the caller's thread. AddRange inserts a whole batch under
 * one lock hold and raises a single Add event for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mirotix.Platform.Collections
{
    // Supports multi-threaded operation.
    [Serializable]
    public class ObservableCollection<T> : Collection<T>, IObservableCollection<T>
    {
        public ObservableCollection()
            : base()
        { }

        public ObservableCollection(IEnumerable<T> collection)
            : base()
        {
            // This runs before any handler can subscribe, so filling from the source raises no
            // event that anyone sees.
            this.AddRange(collection);
        }

        /// <summary>
        /// Lock object shared by every mutator and by ToArray; SyncRoot exposes it so callers can
        /// hold it across several calls.
        /// </summary>
        private object m_syncRoot = new Object();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public object SyncRoot
        {
            get
            {
                return m_syncRoot;
            }
        }

        public new void Add(T item)
        {
            // Routed through AddRange rather than InsertItem, so an item added this way is
            // reported as a one-item batch starting at the old Count.
            this.AddRange(new T[] { item });
        }

        public void AddRange(IEnumerable<T> collection)
        {
            // Copies the source first, enumerating it once and outside the lock; a null source
            // throws here before anything changes.
            IList newItems = new List<T>(collection);

            // Skip, nothing added, so nothing changed.
            if (newItems.Count == 0)
                return;

            int newStartingIndex;

            lock (SyncRoot)
            {
                // Example: with Count 3 and two new items, newStartingIndex is 3 and the items
                // land at 3 and 4.
                newStartingIndex = this.Count;

                // Calls the base hook directly, bypassing this class's InsertItem override, so no
                // per-item events fire.
                foreach (T item in newItems)
                    base.InsertItem(this.Count, item);
            }

            // Notify of change OUTSIDE lock...
            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Add,
                newItems,
                newStartingIndex, null, -1);
        }

        public new void Clear()
        {
            this.ClearItems();
        }

        protected override void ClearItems()
        {
            lock (SyncRoot)
            {
                base.ClearItems();
            }

            // Raised even when the collection was already empty; a Reset carries no items and -1
            // indexes.
            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Reset, null, -1, null, -1);
        }

        public new void Insert(int index, T item)
        {
            this.InsertItem(index, item);
        }

        /// <summary>
        /// Also reached through Add and Insert on a Collection&lt;T&gt; reference; an index past
        /// Count throws inside the lock, before any event.
        /// </summary>
        protected override void InsertItem(int index, T item)
        {
            IList newItems =
                new List<T>(capacity: 1);

            newItems.Add(item);

            lock (SyncRoot)
            {
                base.InsertItem(index, item);
            }

            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Add,
                newItems, index, null, -1);
        }

        public new bool Remove(T item)
        {
            int index;
            IList oldItems =
                new List<T>(capacity: 1);

            lock (SyncRoot)
            {
                // IndexOf finds the first match, so with duplicates only that one is removed; no
                // match returns false without an event.
                index = base.IndexOf(item);

                if (index >= 0)
                {
                    oldItems.Add(base[index]);
                    base.RemoveItem(index);
                }
            }

            if (index >= 0)
            {
                this.OnCollectionChanged(
                    NotifyCollectionChangedAction.Remove,
                    null, -1, oldItems, index);

                return true;
            }

            return false;
        }

        public new void RemoveAt(int index)
        {
            this.RemoveItem(index);
        }

        protected override void RemoveItem(int index)
        {
            IList oldItems =
                new List<T>(capacity: 1);

            lock (SyncRoot)
            {
                // Read under the lock; an out-of-range index throws here before anything changes.
                oldItems.Add(base[index]);

                base.RemoveItem(index);
            }

            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Remove,
                null, -1, oldItems, index);
        }

        public void Move(int oldIndex, int newIndex)
        {
            this.MoveItem(oldIndex, newIndex);
        }

        public void MoveItem(int oldIndex, int newIndex)
        {
            T item;

            IList oldItems =
                new List<T>(capacity: 1);

            lock (SyncRoot)
            {
                // Read under the lock, so the item reported is the one moved.
                item = base[oldIndex];
                oldItems.Add(item);

                // Removing first shifts later items down, so newIndex counts positions after
                // removal: [a,b,c,d] with oldIndex 0 and newIndex 2 becomes [b,c,a,d].
                base.RemoveItem(oldIndex);
                base.InsertItem(newIndex, item);
            }

            // The moved item travels in oldItems; newItems is null while newIndex gives its
            // destination.
            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Move,
                null, newIndex, oldItems, oldIndex);
        }

        /// <summary>
        /// Reached through the indexer setter; an out-of-range index throws under the lock, so
        /// nothing changes and no event fires. The change is reported as Replace, with one new and
        /// one old item at the same index.
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            IList newItems =
                new List<T>(capacity: 1);

            IList oldItems =
                new List<T>(capacity: 1);

            newItems.Add(item);

            lock (SyncRoot)
            {
                oldItems.Add(base[index]);

                base.SetItem(index, item);
            }

            this.OnCollectionChanged(
                NotifyCollectionChangedAction.Replace,
                newItems, index, oldItems, index);
        }

        public T[] ToArray()
        {
            T[] res;
            lock (SyncRoot)
            {
                // Count and CopyTo share one lock hold, so the array size matches the contents
                // copied, as long as writers take the same lock.
                res = new T[Count];
                CopyTo(res, 0);
            }
            return res;
        }

        protected void OnCollectionChanged(
            NotifyCollectionChangedAction action,
            IList newItems, int newStartingIndex,
            IList oldItems, int oldStartingIndex)
        {
            // Copies the delegate once, so a handler removed on another thread between the null
            // check and the call cannot cause a null invoke.
            NotifyCollectionChangedEventHandler temp = CollectionChanged;
            if (temp != null)
                temp(this, new NotifyCollectionChangedEventArgs(
                    action, newItems, newStartingIndex,
                    oldItems, oldStartingIndex));
        }
    }
}
