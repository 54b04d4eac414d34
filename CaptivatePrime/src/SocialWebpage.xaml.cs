/*
 * Hosts a SocialWebpageViewModel on a SocialWebContentPage. The view model lives in a two-way
 * bindable property, so ReactiveUI's IViewFor access and XAML bindings read the same instance.
 * Each assigned view model also becomes the BindingContext that the XAML bindings resolve against.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public partial class SocialWebpage : SocialWebContentPage, IViewFor<SocialWebpageViewModel>, IViewFor, IActivatable
    {
        public SocialWebpage()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Registered with a null default, so ViewModel reads null until something assigns it.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(SocialWebpageViewModel), typeof(SocialWebpage),null, BindingMode.TwoWay,null,null,null,null);
        public SocialWebpageViewModel ViewModel
        {
            get
            {
                return (SocialWebpageViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
                try
                {
                    SetValue(ViewModelProperty, value);
                    BindingContext = ViewModel;
                }
                catch (Exception ex)
                {
                }
            }
        }
        object IViewFor.ViewModel
        {
            get
            {
                return ViewModel;
            }
            set
            {
                // A null value passes the cast unchanged; an object of any other type makes it
                // throw InvalidCastException.
                ViewModel = (SocialWebpageViewModel)value;
            }
        }
    }
}
