/*
 * Login web view with a bindable Url and a single string callback that other code registers and
 * fires. A back press raises GoBackRequested when CustomCanGoBack is set.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public class LoginWebView : WebView{
        public static readonly BindableProperty UrlProperty = BindableProperty.Create ("Url", typeof(string), typeof(LoginWebView), null, BindingMode.OneWay);
        public bool CustomCanGoBack, CustomCanGoForward;

        public LoginWebView(){
            CustomCanGoBack = CustomCanGoForward = false;
        }

        public string Url{
            get{ return (string)GetValue (UrlProperty);}
            set {
                SetValue (UrlProperty, value);
            }
        }

        private Action<string> action;

        /// <summary>
        /// Only one callback is held; a new registration replaces the previous one, and Cleanup
        /// drops it.
        /// </summary>
        public void RegisterAction(Action<string> callback){
            action = callback;
        }

        public void Cleanup(){
            action = null;
        }

        public void InvokeAction(string data){
            if (action == null || data == null) {
                return;
            }
            action.Invoke (data);
        }
            
        /// <summary>
        /// Returns true only when it raised GoBackRequested, so a false result leaves the back
        /// press for the caller to handle.
        /// </summary>
        public bool handleBackPress(){
            if (CustomCanGoBack) {
                if (GoBackRequested != null) {
                    GoBackRequested (this, EventArgs.Empty);
                    return true;
                }
            }
            return false;
        }

        public event EventHandler GoBackRequested;
    }
}
