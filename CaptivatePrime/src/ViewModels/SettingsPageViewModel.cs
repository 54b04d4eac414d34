/*
 * Loads the account's available content and UI locales and the user's current choices, and shows
 * them through two pickers. A PATCH goes out whenever the user picks a different locale. Control
 * runs as a chain: GetAccountInfo fills both picker lists and then invokes GetUserInfo, whose
 * result sets both selected indexes. The index watchers compare the picked locale with the user
 * record and invoke UpdateSettings only when they differ. The cached account and user records are
 * shared state that gates those watchers, and a failure in any of the three commands sets
 * ErrorHandling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
	public class SettingsPageViewModel : BaseViewModel
	{
		private IList<string> _contentPickerItemSource;
		private IList<string> _uiPickerItemSource;
		private int _uiSelectedIndex;
		private int _contentSelectedIndex;
		UserInfo _localUserInfo;
		AccountInfo _localAccountInfo;

		public ReactiveCommand<Unit, AccountInfo> GetAccountInfo { get; protected set; }

		public ReactiveCommand<Unit, UserInfo> GetUserInfo { get; protected set; }

		public ReactiveCommand<Dictionary<string, Object>, UserInfo> UpdateSettings { get; protected set; }

		public SettingsPageViewModel()
		{
			// Sends the given body as a patch on the current user, with the auth header, and
			// converts the response back to a UserInfo.
			UpdateSettings = ReactiveCommand.CreateFromTask(async (Dictionary<string, Object> patchdata) =>
			{
				var api = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
				var convertService = Locator.CurrentMutable.GetService<IJsonApiConverter>();
				var response = await api.UserInitiated.PatchUser(Authorize.Instance.getUserID(), patchdata, Authorize.Instance.getAuthForHeader(false));
				return await convertService.Convert<UserInfo>(response, null);
			});

			// This fires only once both records are loaded and the index points at a locale other
			// than the user's stored one. So the index that GetUserInfo sets, which matches the
			// stored locale, sends nothing.
			this.WhenAnyValue(x => x.ContentSelectedIndex)
												.Where(x => ContentSelectedIndex != -1 && _localUserInfo != null && _localAccountInfo != null && _localAccountInfo?.ContentLocales?[ContentSelectedIndex]?.Locale != _localUserInfo?.ContentLocale)
												.Subscribe(y =>
											  {
												  // Builds {data: {id, type: "user", attributes:
												  // {contentLocale: code}}}; for example, picking an
												  // entry whose Locale is "fr" sends contentLocale
												  // "fr".
												  var dict1 = new Dictionary<string, object> {
												  {"id", Authorize.Instance.getUserID() },
												  {"type","user" },
												  {"attributes",new Dictionary<string,string>{{"contentLocale",_localAccountInfo?.ContentLocales?[ContentSelectedIndex]?.Locale }}}
												  };
												  var dict2 = new Dictionary<string, Object>();
												  dict2.Add("data", dict1);
												  Observable.Return(dict2).InvokeCommand(UpdateSettings);
											  });

			this.WhenAnyValue(x => x.UISelectedIndex)
												.Where(x => UISelectedIndex != -1 && _localUserInfo != null && _localAccountInfo != null && _localAccountInfo?.UILocales?[UISelectedIndex]?.Locale != _localUserInfo?.UILocale)
												.Subscribe(y =>
											  {
												  // Same body shape as the content watcher, but the
												  // attribute is uiLocale, taken from UILocales at the
												  // UI index.
												  var dict1 = new Dictionary<string, object> {
												  {"id", Authorize.Instance.getUserID() },
												  {"type","user" },
												  {"attributes",new Dictionary<string,string>{{"uiLocale",_localAccountInfo?.UILocales?[UISelectedIndex]?.Locale  }}}
												  };
												  var dict2 = new Dictionary<string, Object>();
												  dict2.Add("data", dict1);
												  Observable.Return(dict2).InvokeCommand(UpdateSettings);
											  });

			GetAccountInfo = ReactiveCommand.CreateFromTask(() =>
			{
				return DataStore.Instance.GetObjectAndUpdate<AccountInfo>(Authorize.Instance.getUserID()
																										 + "_user", FetchFunctions.GetAccountInfo, true, false);
			});

			GetUserInfo = ReactiveCommand.CreateFromTask(() =>
			{
				return DataStore.Instance.GetObjectAndUpdate<UserInfo>("accountInfo", FetchFunctions.GetUserInfo, true, true);
			});

			// Each picker list is replaced only when it is null, the new names are null, or the
			// names differ. An unchanged refresh therefore raises no property change and keeps the
			// picker's current selection.
			GetAccountInfo.Subscribe(x =>
									{
										_localAccountInfo = x;
										var tempContentSource = x.ContentLocales?.Select(y => y.Name)?.ToList();
										var tempUISource = x.UILocales?.Select(y => y.Name)?.ToList();
										if (ContentPickerItemSource == null)
											ContentPickerItemSource = tempContentSource;
										else if (tempContentSource == null || !ContentPickerItemSource.SequenceEqual(tempContentSource))
											ContentPickerItemSource = tempContentSource;
										if (UIPickerItemSource == null)
											UIPickerItemSource = tempUISource;
										else if (tempUISource == null || !UIPickerItemSource.SequenceEqual(tempUISource))
											UIPickerItemSource = tempUISource;
                                        // Invoking this here means the user record arrives after
                                        // _localAccountInfo is set, and the handler below
                                        // dereferences _localAccountInfo.
                                        Observable.Return(Unit.Default).InvokeCommand(GetUserInfo);
									});

			GetUserInfo.Subscribe(z =>
			{
				_localUserInfo = z;
                // Resetting both indexes to -1 first means the next assignment raises a change
                // even if the index is the same, and the watchers' filters reject the -1 values.
                ContentSelectedIndex = UISelectedIndex = -1;
				// Takes the first locale whose code matches the user's. With no match,
				// FirstOrDefault gives null and IndexOf returns -1; a null list short-circuits to
				// -1 through ??.
				ContentSelectedIndex = _localAccountInfo.ContentLocales?.IndexOf(_localAccountInfo.ContentLocales.Where(l => l.Locale == z.ContentLocale).FirstOrDefault()) ?? -1;
				UISelectedIndex = _localAccountInfo.UILocales?.IndexOf(_localAccountInfo.UILocales.Where(l => l.Locale == z.UILocale).FirstOrDefault()) ?? -1;
			});

			// Errors from all three commands collapse into one flag. Observing ThrownExceptions
			// also stops ReactiveUI from sending them to its default exception handler.
			Observable.Merge(UpdateSettings.ThrownExceptions)
										 .Merge(GetAccountInfo.ThrownExceptions)
										 .Merge(GetUserInfo.ThrownExceptions)
										 .Subscribe(ex =>
										 {
											 ErrorHandling = true;
										 });
		}

		public IList<string> ContentPickerItemSource
		{
			get => _contentPickerItemSource;
			set => this.RaiseAndSetIfChanged(ref _contentPickerItemSource, value);
		}
		public IList<string> UIPickerItemSource
		{
			get => _uiPickerItemSource;
			set => this.RaiseAndSetIfChanged(ref _uiPickerItemSource, value);
		}
		public int ContentSelectedIndex
		{
			get => _contentSelectedIndex;
			set => this.RaiseAndSetIfChanged(ref _contentSelectedIndex, value);
		}
		public int UISelectedIndex
		{
			get => _uiSelectedIndex;
			set => this.RaiseAndSetIfChanged(ref _uiSelectedIndex, value);
		}
	}
}
