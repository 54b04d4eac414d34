/*
 * A FlowListView with the same Scrolled pattern: the event fires only when a caller passes
 * ScrolledEventArgs to the public OnScrolled.
 */
using System;
using DLToolkit;
using DLToolkit.Forms.Controls;
using Xamarin.Forms;
using DLToolkit.Forms;

namespace CaptivatePrime
{
    public class CustomFlowListView: FlowListView
    {
        public event EventHandler<ScrolledEventArgs> Scrolled;

        public CustomFlowListView()
        {            
        }

        public void OnScrolled(ScrolledEventArgs args)
        {
            Scrolled?.Invoke(this, args);
        }
    }
}
