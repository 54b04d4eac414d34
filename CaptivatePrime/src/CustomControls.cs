/*
 * The page, cell, behavior and web view that the XAML names with the local: prefix and no other
 * file defines: the content page base many pages derive from, the recycling cell base of the home
 * lists, the behavior that turns a list event into a command, and the player's web view.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reflection;
using System.Windows.Input;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// Page base whose Android renderer colours the action bar from accountInfo (or the stored
    /// account when it is null). Subclasses set themselves up in PreInit, Init and
    /// AttachUiEvents, which run once, in that order, when the page first appears.
    /// </summary>
    public class CustomContentPage : ContentPage
    {
        bool _initialized;

        public AccountInfo accountInfo { get; set; }

        protected virtual void PreInit()
        {
        }

        protected virtual void Init()
        {
        }

        protected virtual void AttachUiEvents()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!_initialized)
            {
                _initialized = true;
                PreInit();
                Init();
                AttachUiEvents();
            }
        }
    }

    /// <summary>
    /// A list cell that builds its view once (InitializeCell) and only rebinds it afterwards
    /// (SetupCell), so that recycled rows skip the layout work.
    /// </summary>
    public abstract class FastCell : ViewCell
    {
        object _firstContext;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Builds the view if it is not built yet; the renderer calls it before it needs the view.
        /// </summary>
        public void PrepareCell()
        {
            if (IsInitialized)
            {
                return;
            }
            InitializeCell();
            IsInitialized = true;
            if (BindingContext != null)
            {
                _firstContext = BindingContext;
                SetupCell(false);
            }
        }

        protected abstract void InitializeCell();

        protected abstract void SetupCell(bool isRecycled);

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (!IsInitialized)
            {
                PrepareCell();
                return;
            }
            if (_firstContext == null)
            {
                _firstContext = BindingContext;
            }
            SetupCell(!ReferenceEquals(_firstContext, BindingContext));
        }
    }

    /// <summary>
    /// Runs Command whenever the attached view raises the event named EventName. The command's
    /// parameter is CommandParameter if set, else the event arguments passed through Converter
    /// (e.g. ItemAppearing to the item that appeared).
    /// </summary>
    public class EventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(
            nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null, propertyChanged: OnEventNameChanged);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        public static readonly BindableProperty ConverterProperty = BindableProperty.Create(
            nameof(Converter), typeof(IValueConverter), typeof(EventToCommandBehavior));

        View _view;
        EventInfo _event;
        Delegate _handler;

        public string EventName
        {
            get { return (string)GetValue(EventNameProperty); }
            set { SetValue(EventNameProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public IValueConverter Converter
        {
            get { return (IValueConverter)GetValue(ConverterProperty); }
            set { SetValue(ConverterProperty, value); }
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            _view = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnViewBindingContextChanged;
            Subscribe(EventName);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            Unsubscribe();
            bindable.BindingContextChanged -= OnViewBindingContextChanged;
            _view = null;
            base.OnDetachingFrom(bindable);
        }

        void OnViewBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = _view?.BindingContext;
        }

        static void OnEventNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var behavior = (EventToCommandBehavior)bindable;
            behavior.Unsubscribe();
            behavior.Subscribe(newValue as string);
        }

        void Subscribe(string eventName)
        {
            if (_view == null || string.IsNullOrEmpty(eventName))
            {
                return;
            }
            _event = _view.GetType().GetRuntimeEvent(eventName);
            if (_event == null)
            {
                throw new ArgumentException($"{_view.GetType().Name} has no event named {eventName}", nameof(EventName));
            }
            var method = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            _handler = method.CreateDelegate(_event.EventHandlerType, this);
            _event.AddEventHandler(_view, _handler);
        }

        void Unsubscribe()
        {
            if (_view != null && _event != null && _handler != null)
            {
                _event.RemoveEventHandler(_view, _handler);
            }
            _event = null;
            _handler = null;
        }

        void OnEvent(object sender, object eventArgs)
        {
            var command = Command;
            if (command == null)
            {
                return;
            }
            var parameter = CommandParameter;
            if (parameter == null)
            {
                parameter = Converter == null
                    ? eventArgs
                    : Converter.Convert(eventArgs, typeof(object), null, CultureInfo.CurrentUICulture);
            }
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}

namespace CaptivatePrime.Views
{
    /// <summary>
    /// The player page's web view; the Android renderer of WebView does its platform work.
    /// </summary>
    public class CustomWebView : WebView
    {
    }
}
