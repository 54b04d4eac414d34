/*
 * Backs a settings menu made of Setting rows, each holding an icon, a label and an optional count
 * badge. The view model exposes a one-row list and watches the selected row. When a row is
 * selected, NavigateToPage matches its label against the privacy-agreement string, records a
 * tracking event and pushes that page's view model.
 */
using System;
using System.Collections.Generic;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using ReactiveUI;
using Xamarin.Forms;
using System.Reactive.Linq;
using CaptivatePrime.Views;

namespace CaptivatePrime.ViewModels
{
	public class Setting
	{
		public ImageSource Icon
		{
			get; set;
		}

		public string Menu
		{
			get; set;
		}

		public string Badge
		{
			get; set;
		}

		public Color BgColor
		{
			get; set;
		}

		public Color BadgeColor
		{
			get; set;
		}

		public bool BadgeVisible
		{
			get; set;
		}

		/// <summary>
		/// A count of zero leaves the badge hidden and Badge and both colours unset. Any other
		/// count, negative included, shows as text on the fixed hex colours; for example, 3 shows
		/// as "3".
		/// </summary>
		public Setting(ImageSource icon, string menu, int count)
		{
			Icon = icon;
			Menu = menu;
			this.BadgeVisible = false;
			if (count != 0)
			{
				this.BadgeVisible = true;
				this.BgColor = Color.FromHex("#e35359");
				this.BadgeColor = Color.FromHex("#ffffff");
				this.Badge = count.ToString();
			}
		}
	}

	public class SettingsListViewModel : BaseViewModel
	{
		private IList<Setting> _settingList;

		private void HandleFunc()
		{}

		public bool BadgeVisible = false;

		public string channels;

		private Setting _settingSelectedItem;

		IPlatformServices _platfromServices = DependencyService.Get<IPlatformServices>();

		public SettingsListViewModel()
		{
			// The string "settings.png" converts implicitly to an ImageSource. A count of 0 keeps
			// this row's badge hidden.
			SettingList = new List<Setting>
				{
					new Setting ("settings.png", Strings.PrivacyAgreement, 0)
				};

			// Where tests the property rather than the emitted value, so clearing the selection to
			// null does not navigate. Picking the row that is already selected raises no change,
			// so it does not navigate again.
			this.WhenAnyValue(x => x.SettingSelectedItem)
						.Where(x => SettingSelectedItem != null)
						.Subscribe(x => {
							NavigateToPage(x);
					});
		}

		public IList<Setting> SettingList
		{
			get => _settingList;
			set => this.RaiseAndSetIfChanged(ref _settingList, value);
		}

		public Setting SettingSelectedItem
		{
			get => _settingSelectedItem;
			set => this.RaiseAndSetIfChanged(ref _settingSelectedItem, value);
		}

		public void NavigateToPage(Setting h)
		{
			// Only the privacy-agreement label has a target; rows with any other label do nothing.
			if (h.Menu.Equals(Strings.PrivacyAgreement))
			{
				_platfromServices.trackState1("PrivacyAgreementPageVisited", null);
				_navService.PushAsync(new PrivacyAgreementPageViewModel());
			}
		}
	}
}
