/*
 * Supplies the five localized rating choices and tracks which one is selected, raising
 * PropertyChanged itself rather than through ReactiveUI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CaptivatePrime.Resources;

namespace CaptivatePrime
{
    public class RadioGroupDemoViewModel : INotifyPropertyChanged
    {
        private Dictionary<int, string> myList;
        int selectedIndex;
        public RadioGroupDemoViewModel()
        {
            myList = new Dictionary<int, string>();
            // -1 means no choice is selected yet.
            selectedIndex = -1;
            LoadData();
        }

        private void LoadData()
        {
            // Keys 0 to 4 run from strongly disagree to strongly agree; calling this again would
            // throw because Dictionary.Add rejects duplicate keys.
            MyList.Add(0, Strings.StronglyDisagree);
            MyList.Add(1, Strings.Disagree);
            MyList.Add(2, Strings.Ok);
            MyList.Add(3, Strings.Agree);
            MyList.Add(4, Strings.StronglyAgree);
           
        }

        public Dictionary<int, string> MyList
        {
            get
            {
                return myList;
            }
            set 
            {
                myList = value;
                // Raises a notification on every assignment, even of the same dictionary, unlike
                // SelectedIndex.
                NotifyPropertyChanged("MyList");
            }
        }

        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }
            set
            {
                if (value != selectedIndex)
                {
                    selectedIndex = value;
                    NotifyPropertyChanged("SelectedIndex");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(String propertyName)
        {
            // Copies the handler so one removed after the null check is not invoked as null.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
