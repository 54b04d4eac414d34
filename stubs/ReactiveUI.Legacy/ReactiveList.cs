/*
 * Stand-in for ReactiveList<T> of older ReactiveUI: a list that raises CollectionChanged and
 * PropertyChanged (Count, IsEmpty, Item[]) and offers its changes as observables. A ranged change
 * of more than 10 items that is also more than 30% of the list afterwards is
 * announced as one Reset, which ShouldReset reports; smaller ones item by item. ItemsAdded and
 * ItemsRemoved report each item that an operation adds or removes (Clear is a reset and reports
 * none). With ChangeTrackingEnabled, a property change of an item is raised through ItemChanged
 * and, as a Replace of that item by itself, through Changed. While SuppressChangeNotifications
 * is held, changes raise nothing, and one Reset follows when it is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ReactiveUI
{
    /// <summary>
    /// Unlike ReactiveUI's ReactiveList, this stub has no BeforeItemsAdded, BeforeItemsRemoved,
    /// ItemsMoved, Changing, CountChanging, CountChanged, IsEmptyChanged or ItemChanging
    /// observables and no Move or Sort methods, so code that needs them will not build against it.
    /// </summary>
    public class ReactiveList<T> : IList<T>, IList, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// ReactiveUI's ReactiveList exposes ResetChangeThreshold as a public settable property
        /// that starts at 0.3. In this stub it is a private constant, so callers cannot change when
        /// a ranged change is announced as a Reset.
        /// </summary>
        private const double ResetChangeThreshold = 0.3;
        private readonly List<T> items = new List<T>();
        private readonly Subject<T> itemsAdded = new Subject<T>();
        private readonly Subject<T> itemsRemoved = new Subject<T>();
        private readonly Subject<NotifyCollectionChangedEventArgs> changed = new Subject<NotifyCollectionChangedEventArgs>();
        private readonly Subject<IReactivePropertyChangedEventArgs<T>> itemChanged = new Subject<IReactivePropertyChangedEventArgs<T>>();
        private readonly Dictionary<object, int> tracked = new Dictionary<object, int>(ReferenceComparer.Instance);
        private bool changeTracking;
        private int suppressed;
        private bool changedWhileSuppressed;

        public ReactiveList()
        {
        }

        public ReactiveList(IEnumerable<T> initialContents)
        {
            if (initialContents != null)
            {
                items.AddRange(initialContents);
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Count => items.Count;

        public bool IsEmpty => items.Count == 0;

        public bool IsReadOnly => false;

        public IObservable<T> ItemsAdded => itemsAdded;

        public IObservable<T> ItemsRemoved => itemsRemoved;

        public IObservable<NotifyCollectionChangedEventArgs> Changed => changed;

        public IObservable<Unit> ShouldReset =>
            changed.Where(e => e.Action == NotifyCollectionChangedAction.Reset).Select(_ => Unit.Default);

        public IObservable<IReactivePropertyChangedEventArgs<T>> ItemChanged => itemChanged;

        public bool ChangeTrackingEnabled
        {
            get { return changeTracking; }
            set
            {
                if (value == changeTracking)
                {
                    return;
                }
                changeTracking = value;
                foreach (var item in items)
                {
                    if (value)
                    {
                        Track(item);
                    }
                    else
                    {
                        Untrack(item);
                    }
                }
            }
        }

        public T this[int index]
        {
            get { return items[index]; }
            set
            {
                var old = items[index];
                items[index] = value;
                Untrack(old);
                Track(value);
                itemsRemoved.OnNext(old);
                itemsAdded.OnNext(value);
                Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old, index), false);
            }
        }

        public void Add(T item)
        {
            Insert(items.Count, item);
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            Track(item);
            itemsAdded.OnNext(item);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
        }

        public void AddRange(IEnumerable<T> collection)
        {
            InsertRange(items.Count, collection);
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            var added = collection.ToList();
            if (added.Count == 0)
            {
                return;
            }
            if (!AboveResetThreshold(added.Count, items.Count + added.Count))
            {
                foreach (var item in added)
                {
                    Insert(index++, item);
                }
                return;
            }
            items.InsertRange(index, added);
            foreach (var item in added)
            {
                Track(item);
                itemsAdded.OnNext(item);
            }
            RaiseReset();
        }

        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = items[index];
            items.RemoveAt(index);
            Untrack(item);
            itemsRemoved.OnNext(item);
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index), true);
        }

        public void RemoveRange(int index, int count)
        {
            var removed = items.GetRange(index, count);
            if (!AboveResetThreshold(count, items.Count - count))
            {
                for (int i = 0; i < count; i++)
                {
                    RemoveAt(index);
                }
                return;
            }
            items.RemoveRange(index, count);
            foreach (var item in removed)
            {
                Untrack(item);
                itemsRemoved.OnNext(item);
            }
            RaiseReset();
        }

        public void Clear()
        {
            foreach (var item in items)
            {
                Untrack(item);
            }
            items.Clear();
            RaiseReset();
        }

        /// <summary>Holds back the change notifications until disposed, then raises one Reset if anything changed.</summary>
        public IDisposable SuppressChangeNotifications()
        {
            suppressed++;
            return System.Reactive.Disposables.Disposable.Create(() =>
            {
                // ReactiveUI's ReactiveList raises a Reset whenever the last suppression is
                // disposed. This stub raises one only if some change was held back while
                // notifications were suppressed.
                if (--suppressed == 0 && changedWhileSuppressed)
                {
                    changedWhileSuppressed = false;
                    RaiseReset();
                }
            });
        }

        public int IndexOf(T item) => items.IndexOf(item);

        public bool Contains(T item) => items.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        bool IList.IsFixedSize => false;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this;

        int IList.Add(object value)
        {
            Add((T)value);
            return items.Count - 1;
        }

        bool IList.Contains(object value) => value is T item && Contains(item);

        int IList.IndexOf(object value) => value is T item ? IndexOf(item) : -1;

        void IList.Insert(int index, object value) => Insert(index, (T)value);

        void IList.Remove(object value)
        {
            if (value is T item)
            {
                Remove(item);
            }
        }

        void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

        private bool AboveResetThreshold(int changing, int countAfter)
        {
            return changing > 10 && changing > ResetChangeThreshold * countAfter;
        }

        private void RaiseReset()
        {
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
        }

        private void Raise(NotifyCollectionChangedEventArgs e, bool countChanged)
        {
            if (suppressed > 0)
            {
                changedWhileSuppressed = true;
                return;
            }
            CollectionChanged?.Invoke(this, e);
            if (countChanged)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEmpty)));
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            changed.OnNext(e);
        }

        private void Track(T item)
        {
            if (!changeTracking || !(item is INotifyPropertyChanged notifier))
            {
                return;
            }
            tracked.TryGetValue(notifier, out int count);
            tracked[notifier] = count + 1;
            if (count == 0)
            {
                notifier.PropertyChanged += OnItemPropertyChanged;
            }
        }

        private void Untrack(T item)
        {
            if (!(item is INotifyPropertyChanged notifier) || !tracked.TryGetValue(notifier, out int count))
            {
                return;
            }
            if (count > 1)
            {
                tracked[notifier] = count - 1;
                return;
            }
            tracked.Remove(notifier);
            notifier.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (T)sender;
            itemChanged.OnNext(new ReactivePropertyChangedEventArgs<T>(item, e.PropertyName));
            int index = items.IndexOf(item);
            if (index >= 0)
            {
                changed.OnNext(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, item, index));
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
