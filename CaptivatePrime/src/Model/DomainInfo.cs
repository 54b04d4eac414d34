/*
 * Holds the settings of one account domain: its id, name, host, login value and logo, whether
 * login happens in a browser, and a list of disabled app names. It derives directly from
 * ReactiveObject. Every property except Logo stores its value through RaiseAndSetIfChanged.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class DomainInfo : ReactiveObject
    {
        private string _id;
        [DataMember]
        public string Id
        {
            get { return _id; }
            set { this.RaiseAndSetIfChanged(ref _id, value); }
        }

        private string _name;
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { this.RaiseAndSetIfChanged(ref _name, value); }
        }

        private string _host;
        [DataMember]
        public string Host
        {
            get { return _host; }
            set { this.RaiseAndSetIfChanged(ref _host, value); }
        }

        private string _login;
        [DataMember]
        public string Login
        {
            get { return _login; }
            set { this.RaiseAndSetIfChanged(ref _login, value); }
        }

        private string _logo;
        [DataMember]
        public string Logo
        {
            get { return _logo; }
            set { if (string.IsNullOrEmpty(value) || value.Contains(".svg")) { _logo = "accountlogo.png"; } else { _logo = value; } this.RaisePropertyChanged("Logo"); }
        }

        private bool _loginInBrowser;
        [DataMember]
        public bool LoginInBrowser
        {
            get { return _loginInBrowser; }
            set { this.RaiseAndSetIfChanged(ref _loginInBrowser, value); }
        }

        private List<string> _disabledApps;
        [DataMember]
        public List<string> DisabledApps
        {
            get { return _disabledApps; }
            set { this.RaiseAndSetIfChanged(ref _disabledApps, value); }
        }
    }
}
