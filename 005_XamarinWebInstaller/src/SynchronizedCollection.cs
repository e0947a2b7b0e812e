/*
 * Wraps an IList<T> so that every read and write goes through one lock object, and exposes both
 * the generic and non-generic list interfaces. Public members take the lock and then delegate to
 * the list. The protected virtual InsertItem, RemoveItem, SetItem and ClearItems hooks let a
 * subclass change how the list is modified, and each hook that takes the lock calls a matching
 * NoLock method that does the raw list operation. The non-generic IList members check an item's
 * type with IsValidItem and ConvertItem before they reach the same hooks. Callers who need several
 * operations to be atomic can lock the object returned by ICollection.SyncRoot.
 */
using System.Diagnostics;

namespace Xamarin.Web.Installer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    [DebuggerDisplay("Count={Count}")]
    [Serializable]
    public class SynchronizedCollection<T> : IList<T>, IList, ICollection<T>, IEnumerable<T>, IEnumerable, ICollection
    {
        /// <summary>
        /// The wrapped list holds all the storage and is never replaced after construction.
        /// </summary>
        IList<T> list;
        /// <summary>
        /// The object that every member locks on; it is the wrapped list's own SyncRoot when the
        /// list exposes one.
        /// </summary>
        Object syncRoot;

        public SynchronizedCollection()
        {
            List<T> l = new List<T>();
            // Using the new List's own SyncRoot means that code locking
            // ((ICollection)list).SyncRoot directly and this wrapper contend for the same monitor.
            syncRoot = ((IList)l).SyncRoot;
            list = l;
        }

        public SynchronizedCollection(IList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            this.list = list;

            // A list that is not an ICollection has no SyncRoot to share, so a private object is
            // used and only this wrapper's members are serialized.
            ICollection collection = list as ICollection;
            syncRoot = collection == null ? new Object() : collection.SyncRoot;
        }

        public void Add(T item)
        {
            // Count is read under the same lock as the insert, so no other writer can move the end
            // index in between. The nested lock inside InsertItem does not block because Monitor
            // locks are re-entrant on the same thread.
            lock (syncRoot)
            {
                int index = list.Count;
                InsertItem(index, item);
            }
        }

        public void Clear()
        {
            ClearItems();
        }

        protected virtual void ClearItems()
        {
            lock (syncRoot)
            {
                list.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (syncRoot)
            {
                return list.Contains(item);
            }
        }

        public void CopyTo(T[] array, int index)
        {
            lock (syncRoot)
            {
                list.CopyTo(array, index);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The lock is held only while the enumerator is obtained and is released when it is
            // returned.
            lock (syncRoot)
            {
                return list.GetEnumerator();
            }
        }

        public int IndexOf(T item)
        {
            lock (syncRoot)
            {
                return list.IndexOf(item);
            }
        }

        public void Insert(int index, T item)
        {
            InsertItem(index, item);
        }

        protected virtual void InsertItem(int index, T item)
        {
            lock (syncRoot)
            {
                InsertItemNoLock(index, item);
            }
        }

        /// <summary>
        /// Performs the raw insert; InsertItem calls it while it already holds syncRoot.
        /// </summary>
        protected virtual void InsertItemNoLock(int index, T item)
        {
            list.Insert(index, item);
        }

        protected IList<T> Items
        {
            get { return list; }
        }

        public bool Remove(T item)
        {
            // Returns false without touching the list when IndexOf yields -1; otherwise it removes
            // only the first match. Both steps run under one lock, so the index cannot go stale.
            lock (syncRoot)
            {
                int index = IndexOf(item);
                if (index == -1)
                {
                    return false;
                }
                RemoveItem(index);
                return true;
            }
        }

        public void RemoveAt(int index)
        {
            RemoveItem(index);
        }

        protected virtual void RemoveItem(int index)
        {
            lock (syncRoot)
            {
                RemoveItemNoLock(index);
            }
        }

        protected virtual void RemoveItemNoLock(int index)
        {
            list.RemoveAt(index);
        }

        public int Count
        {
            get
            {
                lock (syncRoot)
                {
                    return list.Count;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (syncRoot)
                {
                    return list[index];
                }
            }
            set
            {
                SetItem(index, value);
            }
        }

        // All other members proxy to list.
        bool ICollection<T>.IsReadOnly
        {
            get
            {
                lock (syncRoot)
                {
                    return list.IsReadOnly;
                }
            }
        }

        protected virtual void SetItem(int index, T item)
        {
            lock (syncRoot)
            {
                SetItemNoLock(index, item);
            }
        }

        protected virtual void SetItemNoLock(int index, T item)
        {
            list[index] = item;
        }

        /// <summary>
        /// Copies under the lock into a new array sized to the current Count, so a three-item list
        /// gives a fresh array of length 3. An empty list yields a new zero-length array rather
        /// than null.
        /// </summary>
        public virtual T[] ToArray()
        {
            lock (syncRoot)
            {
                var count = list.Count;
                if (count == 0)
                {
                    return new T[0];
                }
                T[] array = new T[count];
                list.CopyTo(array, 0);
                return array;
            }
        }

        // returns true when value is a valid Item value
        internal static bool IsValidItem(object item)
        {
            // Example: with T as string, null passes because string is a reference type; with T as
            // int, null fails, and so does a boxed long, because "is int" matches only a boxed
            // int.
            return (item is T) || (item == null && !typeof(T).IsValueType);
        }

        // throws an ArgumentException if the item cannot be cast to the collection type.
        internal static T ConvertItem(object item)
        {
            if (IsValidItem(item))
            {
                return (T)item;
            }

            throw new ArgumentException("item");
        }

        // checks if the underlying collection is read-only.
        internal static void CheckWritable(IList<T> list)
        {
            if (list.IsReadOnly)
            {
                throw new NotSupportedException();
            }
        }

        // Helper to determine if the underlying collection is synchronized.
        internal static bool IsSynchronized(IList<T> list)
        {
            ICollection collection = list as ICollection;
            return collection != null ? collection.IsSynchronized : false;
        }

        // Helper to determine if the underlying collection has a fixed size.
        internal static bool IsFixedSize(IList<T> list)
        {
            IList ilist = list as IList;
            return ilist != null ? ilist.IsFixedSize : false;
        }

        void ICollection.CopyTo(Array array, int index)
        {
            lock (syncRoot)
            {
                ((ICollection)list).CopyTo(array, index);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (syncRoot)
            {
                return list.GetEnumerator();
            }
        }

        /// <summary>
        /// Like Add, this goes through InsertItem inside its own lock, so an overriding InsertItem
        /// is reached on this path too. It returns the index where the item landed, which is the
        /// old Count.
        /// </summary>
        int IList.Add(Object value)
        {
            lock (syncRoot)
            {
                int index = list.Count;
                InsertItem(index, ConvertItem(value));
                return index;
            }
        }

        bool IList.Contains(Object value)
        {
            // A value of the wrong type cannot be in the list, so Contains answers false and
            // IndexOf answers -1 without taking the lock or throwing.
            if (IsValidItem(value))
            {
                lock (syncRoot)
                {
                    return list.Contains((T)value);
                }
            }
            return false;
        }

        int IList.IndexOf(Object value)
        {
            if (IsValidItem(value))
            {
                lock (syncRoot)
                {
                    return list.IndexOf((T)value);
                }
            }
            return -1;
        }

        void IList.Insert(int index, Object value)
        {
            InsertItem(index, ConvertItem(value));
        }

        void IList.Remove(Object value)
        {
            // Throws NotSupportedException for a read-only list before anything else, then
            // ArgumentException for a value of the wrong type. A valid value that is not found is
            // ignored silently.
            CheckWritable(list);

            lock (syncRoot)
            {
                int index = IndexOf(ConvertItem(value));
                if (index == -1)
                {
                    return;
                }
                RemoveItem(index);
            }
        }

        bool ICollection.IsSynchronized
        {
            // Always reports true because every member goes through the lock, whatever the wrapped
            // list itself reports.
            get { return true; }
        }

        Object ICollection.SyncRoot
        {
            get { return syncRoot; }
        }

        bool IList.IsFixedSize
        {
            get { return IsFixedSize(list); }
        }

        bool IList.IsReadOnly
        {
            get
            {
                lock (syncRoot)
                {
                    return list.IsReadOnly;
                }
            }
        }

        Object IList.this[int index]
        {
            get
            {
                lock (syncRoot)
                {
                    return list[index];
                }
            }
            set
            {
                // ConvertItem rejects a value of the wrong type with ArgumentException before
                // SetItem takes the lock.
                SetItem(index, ConvertItem(value));
            }
        }
    }
}
