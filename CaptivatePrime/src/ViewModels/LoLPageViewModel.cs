using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using ReactiveUI;
using Splat;

namespace CaptivatePrime.ViewModels
{
	/// <summary>
	/// Holds the list of learning objects and tracks whether each one is kept on the device
	/// (ticked) or removed (unticked). A master switch stays ticked only while every entry is
	/// ticked.
	/// </summary>
	public class LoLPageViewModel:BaseViewModel
	{		
		private IList<LoLEntry> _lolList;

		/// <summary>
		/// Gets or sets the LODetails list.
		/// </summary>
		/// <value>The LO list.</value>
		public IList<LoLEntry> LoLList {
			get {
				return _lolList;
			}
			set {
				this.RaiseAndSetIfChanged (ref _lolList, value);
			}
		}

		public bool _showUpdateContentPopup;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.LoLPageViewModel"/> show update content popup.
		/// </summary>
		/// <value><c>true</c> if show update content popup; otherwise, <c>false</c>.</value>
		public bool ShowUpdateContentPopup {
			get {
				return _showUpdateContentPopup;
			}
			set {
				this.RaiseAndSetIfChanged (ref _showUpdateContentPopup, value);
			}
		}

		private string _switchUpdateIcon;

		/// <summary>
		/// Gets or sets the switch update icon.
		/// </summary>
		/// <value>The switch update icon.</value>
		public string SwitchUpdateIcon {
			get {
				return _switchUpdateIcon;
			}
			set {
				this.RaiseAndSetIfChanged (ref _switchUpdateIcon, value);
			}
		}

		/// <summary>
		/// Gets the update content popup.
		/// </summary>
		/// <value>The update content popup.</value>
		public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> UpdateContentPopup {
			get;
			protected set;
		}

        /// <summary>
        /// Gets the switch download options.
        /// </summary>
        /// <value>The switch download options.</value>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SwitchDownloadOptions {
			get;
			protected set;
		}

        /// <summary>
        /// Gets the switch lo download option.
        /// </summary>
        /// <value>The switch lo download option.</value>
        public ReactiveCommand<LoLEntry, System.Reactive.Unit> SwitchLODownloadOption {
			get;
			protected set;
		}

        /// <summary>
        /// When a null list is passed, the constructor returns early, so every command stays null
        /// and SwitchUpdateIcon stays unset.
        /// </summary>
        public LoLPageViewModel(List<LoLEntry> lolEntryList)
		{
			if (lolEntryList == null)
				return;
			_lolList = lolEntryList;
			// The master switch starts ticked without checking the entries, so it only matches the
			// list if every entry also starts ticked.
			SwitchUpdateIcon = Strings.CheckBoxTicked;
			_navService = Locator.CurrentMutable.GetService<INavigationService>();
			UpdateContentPopup = ReactiveCommand.Create(() => {
				ShowUpdateContentPopup = true;  
			});

			SwitchDownloadOptions = ReactiveCommand.Create(() => {
				// A tap on the master switch flips its icon and then copies the new icon to every
				// entry, so individual choices are overwritten.
				var newIcon = SwitchUpdateIcon.Equals(Strings.CheckBoxUnticked) ? Strings.CheckBoxTicked : Strings.CheckBoxUnticked;
				SwitchUpdateIcon = newIcon;

				foreach (var lo in LoLList) {
					lo.DownloadIcon = newIcon;		
				}
			});

			SwitchLODownloadOption = ReactiveCommand.CreateFromTask((LoLEntry lolEntryParam) => {
				// IndexOf finds the first entry equal to the argument, so the entry must be in
				// LoLList. An entry not in the list gives -1, and the indexer in LOTileSelected
				// then throws.
				var itemIndex = LoLList.IndexOf(lolEntryParam);
				LOTileSelected(itemIndex);
				// The work is already done at this point; this only completes the command with a
				// Unit.
				return Task.Run(() => {
					return System.Reactive.Unit.Default;
				});
			});
		}	

		/// <summary>
		/// Method to handle the LO tile selection
		/// and update the switch icon accordingly
		/// </summary>
		/// <param name="loIndex">Lo index.</param>
		public void LOTileSelected(int loIndex)
		{
            // Any icon other than unticked, including a ticked one, is treated as ticked and flips
            // to unticked.
            var newIcon = LoLList[loIndex].DownloadIcon.Equals(Strings.CheckBoxUnticked) ? Strings.CheckBoxTicked : Strings.CheckBoxUnticked;			
			LoLList[loIndex].DownloadIcon = newIcon;
			#region Update icon in accordance
			CheckAndUpdateSwitchUpdateIcon(newIcon);
			#endregion
		}

		/// <summary>
		/// Update Content based on the selection
		/// </summary>
		public void UpdateContent()
		{
			// Each entry is sorted by its type label, compared against the localized terminology.
			// An entry that matches none of course, job aid or certification is treated as an
			// announcement, so a type string that changes with the locale can send items to the
			// wrong list.
			var newCourseIds = new List<string> ();
			var deleteCourseIds = new List<string> ();

			var newJobAidIds = new List<string> ();
			var deleteJobAidIds = new List<string> ();

			var newAnnouncementIds = new List<string> ();
			var deleteAnnouncementIds = new List<string> ();

			var newCertificationIds = new List<string> ();
			var deleteCertificationIds = new List<string> ();

			foreach (var item in LoLList) {
				// Unticked means the entry is to be deleted; every other icon value means it is to
				// be downloaded.
				if (item.DownloadIcon.Equals (Strings.CheckBoxUnticked)) {
					//delete LO
					if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.Course)))
						deleteCourseIds.Add (item.Id);
					else if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.JobAids)))
						deleteJobAidIds.Add (item.Id);
					else if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.Certificaion)))
						deleteCertificationIds.Add (item.Id);
					else deleteAnnouncementIds.Add (item.Id);
				} else {
					//Download LO
					if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.Course)))
						newCourseIds.Add (item.Id);
					else if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.JobAids)))
						newJobAidIds.Add (item.Id);
					else if (item.Type.Equals(Helper.Instance.GetTerminology(Strings.Certificaion)))
						newCertificationIds.Add (item.Id);
					else newAnnouncementIds.Add (item.Id);
				}
			}

			Helper.Instance.UpdateLoLContent (newCourseIds, deleteCourseIds, newAnnouncementIds,
				deleteAnnouncementIds, newCertificationIds, deleteCertificationIds, newJobAidIds, deleteJobAidIds);
		}

        #region Private methods

        /// <summary>
        /// Method to set the update icon based on new switch state.
        /// </summary>
        /// <param name="newIcon">New icon.</param>
        private void CheckAndUpdateSwitchUpdateIcon(string newIcon)
		{
			// All stops at the first unticked entry and only the side effect on shouldIconBeFilled
			// is used. For an empty list the flag stays true, so the switch becomes ticked.
			var shouldIconBeFilled = true;
			var oldIcon = SwitchUpdateIcon;
			LoLList.All ((x) => {
				if (x.DownloadIcon.Equals(Strings.CheckBoxTicked))
					return true;
				else
					shouldIconBeFilled = false;
				return false;
			});
			// The icon is only assigned when the state actually changes, which avoids extra change
			// notifications.
			if (!shouldIconBeFilled && oldIcon.Equals(Strings.CheckBoxTicked)) {
				SwitchUpdateIcon = Strings.CheckBoxUnticked;
			}

			if (shouldIconBeFilled && !oldIcon.Equals(Strings.CheckBoxTicked))
				SwitchUpdateIcon = Strings.CheckBoxTicked;

		}
		#endregion
	}
}
