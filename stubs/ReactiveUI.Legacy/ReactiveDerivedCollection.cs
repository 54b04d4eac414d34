/*
 * Stand-in for the derived collection of older ReactiveUI: a read-only list computed from a
 * source collection, computed again (and announced as a Reset) after each change of the source,
 * until it is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ReactiveUI.Legacy
{
    public class ReactiveDerivedCollection<T> : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable
    {
        private readonly INotifyCollectionChanged source;
        private readonly Func<List<T>> derive;
        private List<T> items;

        public ReactiveDerivedCollection(INotifyCollectionChanged source, Func<List<T>> derive)
        {
            this.source = source;
            this.derive = derive;
            items = derive();
            source.CollectionChanged += OnSourceChanged;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Count => items.Count;

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
            source.CollectionChanged -= OnSourceChanged;
        }

        /// <summary>
        /// Any change of the source derives the whole list again and raises a single Reset in this
        /// stub, unlike ReactiveUI's derived collection, which reports single adds, removes and
        /// moves.
        /// </summary>
        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            items = derive();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
