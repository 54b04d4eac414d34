/*
 * Loads the notes for one learning object through a cached-then-refreshed data store call and
 * exposes them as a change-tracked list. Selecting a note that has a resource opens a web view
 * positioned at that note. The constructor wires everything: GetNotes feeds NotesListItemSource, a
 * failed load sets ErrorHandling, and the selected note drives navigation. Refresh re-runs
 * GetNotes. When isFromVendor is true, a selection clears the helper's URL protocol registration
 * flag before the web view is pushed.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;
using FFImageLoading;
using System.IO;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Resources;
using System.Threading.Tasks;
using System.Net.Http;
using HtmlAgilityPack;

namespace CaptivatePrime.ViewModels
{
    public class NotesPageViewModel : BaseViewModel
    {
        ReactiveList<Notes> _notesListItemSource;
        bool _showNotesList;
        Notes _notesSelectedItem;
        IDisposable _notesListChangedSubscription;
        public ReactiveCommand<Unit, ReactiveList<Notes>> GetNotes { get; protected set; }
        public ReactiveCommand<Unit, Unit> BackButton { get; protected set; }


        public NotesPageViewModel(string loid, bool isFromVendor = false)
        {
            // The cache key is the object id plus "_notes", so loid "L1" is stored under
            // "L1_notes", and the fetch function is partially applied with the same loid.
            GetNotes = ReactiveCommand.CreateFromTask(() =>
            DataStore.Instance.GetObjectListAndUpdate<Notes>($"{loid}_notes", FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetNotes, loid), Helper.Instance.TokenSource));

            // Observing ThrownExceptions keeps ReactiveUI from rethrowing a failed load; the
            // failure only raises the ErrorHandling flag.
            GetNotes.ThrownExceptions.Subscribe(ex => { ErrorHandling = true; });

            BackButton = ReactiveCommand.Create(() =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
               
                    _navService.PopAsync(true);
                   
                });
            });

            GetNotes.Subscribe(x =>
            {
                    NotesListItemSource = x;
            });

            // The filter tests the property rather than the emitted value, so a cleared selection
            // is ignored, and a note without an LOResource leads nowhere.
            this.WhenAnyValue(x => x.NotesSelectedItem).
            Where(x => NotesSelectedItem != null).
            Subscribe(x => {
                if(x.LOResource != null)
                {
                    if (isFromVendor)
                    {
                        Helper.Instance.ShouldRegisterUrlProtocol = false;
                    }
                    // Passes the object id, the resource id, false, the note id and the note's
                    // marker, so the web view can open at the note's place.
                    _navService.PushAsync(new WebViewPageViewModel(loid, x.LOResource.Id,false,x.Id,x.Marker));
                }
                          
            });
        }  

        public override void Refresh()
        {
            GetNotes.InvokeCommand(Observable.Return(Unit.Default));

        }

        /// <summary>
        /// Notes list.
        /// </summary>
        public ReactiveList<Notes> NotesListItemSource
        {
            get { return _notesListItemSource; }

            set
            {

                this.RaiseAndSetIfChanged(ref _notesListItemSource, value);

                _notesListChangedSubscription?.Dispose();
                _notesListChangedSubscription = null;

                if (value != null)
                {
                    // Per-item change tracking is turned on for each list as it is assigned.
                    value.ChangeTrackingEnabled = true;

                    // Each new list gets its own subscription; the previous list's subscription
                    // is disposed when the list is replaced.
                    _notesListChangedSubscription = value.Changed.Subscribe(e =>
                    {
                        // RaiseAndSetIfChanged only notifies when the reference changes, so this
                        // re-raises for the same list and bindings re-read it after in-place
                        // edits.
                        this.RaisePropertyChanged(nameof(NotesListItemSource));
                    });
                }
            }
        }


        /// <summary>
        /// Show notes list.
        /// </summary>
        public bool ShowNotesList
        {
            get
            {
                return _showNotesList;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _showNotesList, value);
            }
        }

        /// <summary>
        /// Selected note.
        /// </summary>
        public Notes NotesSelectedItem
        {
            get
            {
                return _notesSelectedItem;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _notesSelectedItem, value);
            }
        }
    }
}
