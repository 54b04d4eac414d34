/*
 * Keeps an ObservableCollection in step with the ReactiveList by mirroring each added and removed
 * item into it.
 */
using System;
using System.Collections.ObjectModel;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class ReactiveObservableCollection<T> : ReactiveList<T>
    {
        public ObservableCollection<T> ObservableCollection { get; private set; }
        public ReactiveObservableCollection ()
        {
            ObservableCollection = new ObservableCollection<T>();

            // Added items are appended at the end of the mirror, whatever their index in the list.
            ItemsAdded.Subscribe(ObservableCollection.Add);

            ItemsRemoved.Subscribe(x => {

                ObservableCollection.Remove(x);
            });
        }

        /// <summary>
        /// Empties only the mirror; the ReactiveList keeps its own items.
        /// </summary>
        public void checkClear(){
            if(ObservableCollection.Count != 0){
                ObservableCollection.Clear();
            }
        }
    }
}
