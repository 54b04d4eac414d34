using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Linq;
using ReactiveUI;
using Xamarin.Forms;
using CaptivatePrime.Services.Api;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using CaptivatePrime.Resources;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using Plugin.Connectivity;
using ICSharpCode.SharpZipLib.Zip;
using Splat;
using ApiFuncType = System.Func<string, System.Collections.Generic.Dictionary<string, string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>>;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CaptivatePrime.Utils
{
  public partial class Helper
  {
    /// <summary>
    /// Updates the attempt counters of one module resource and mirrors them onto the matching
    /// resource under the learning object instance, then saves the whole learning object offline.
    /// Nothing happens unless the resource exists, has multiple attempts enabled and has attempt
    /// settings.
    /// </summary>
    public void updateModuleInfo(string loID, string loResourceId, bool close, bool i_qp_reset, bool canlaunch)
    {
      string key = CreateKey(loID);
      LearningObject lo = GetObjectFromStore<LearningObject>(key);
      var loRes = lo.EnrolledLO.EnrolledLOInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
      // The parent instance is the one whose Id is contained in loResourceId, and it must hold a
      // resource with that exact Id; SingleOrDefault throws if more than one instance matches.
      var parentLO = lo.LearningObjInstance.SingleOrDefault(y => loResourceId.Contains(y.Id)).LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));

      if (loRes == null || !loRes.MultipleAttemptEnabled || loRes.MultipleAttempt == null)
      {
        return;
      }
      //attemptinfo is null
      if (loRes.LearnerAttemptInfo == null)
      {

        //total attempt=1 and close and player close
        if (close && loRes.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE") )
        {
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.AttemptsFinishedCount = 1;
          loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 1;
          parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

        }

        //ifattemptstatus is pass/completion and close an d criteria is pass/completion
        else if (close&& loRes.MultipleAttempt.AttemptEndCriteria.Equals("COMPLETION") )
        {
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.AttemptsFinishedCount = 0;
          loRes.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 0;
          parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;
        }
        else if (close && loRes.MultipleAttempt.AttemptEndCriteria.Equals("NONE"))
        {
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;
           
          if (loRes.IsCompleted)
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount = 1;
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;

            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 1;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          }
          else
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount =0;
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = 1;

            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 0;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          }
        }
        else
          return;
        // The server is told about the new attempt info only when the player closed and the
        // resource can be launched; the local save below still happens either way.
        if (close & canlaunch)
          UpdateLOINFOAsync(loID, loResourceId,loRes);
      }
      else
      {
        if (close & canlaunch)
        { 
          // Closing with current attempt 0 means no attempt is running, so the counters are left
          // as they are.
          if (loRes.LearnerAttemptInfo.CurrentAttemptNumber != 0)
          {
            if (loRes.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE"))
            {
              // A running attempt ends on close: with current 3 this gives finished 3, current 0.
              // Under the other criteria it ends only if the resource is completed, but the end
              // time is always refreshed.
              loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
              loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

              parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.AttemptsFinishedCount;
              parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              parentLO.LearnerAttemptInfo.LastAttemptEndTime = loRes.LearnerAttemptInfo.LastAttemptEndTime;
            }
            else
            {
              if (loRes.IsCompleted)
              {
                loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
                loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;

                parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.AttemptsFinishedCount;
                parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              }
              loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

              parentLO.LearnerAttemptInfo.LastAttemptEndTime = loRes.LearnerAttemptInfo.LastAttemptEndTime;
            }
          }
          //update lo info here

          if (canlaunch)
            UpdateLOINFOAsync(loID, loResourceId,loRes);

        }

        else if (canlaunch)
        {
          // Opening with no running attempt starts the next one: finished 2 gives current 3.
          if (loRes.LearnerAttemptInfo.CurrentAttemptNumber == 0)
          {
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;

            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;
          }
          // For criteria NONE a reset finishes the running attempt and opens the next, e.g.
          // current 3 becomes finished 3, current 4.
          if (loRes.MultipleAttempt.AttemptEndCriteria.Equals("NONE") && i_qp_reset)
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;

            loRes.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;

          }
        }
      }
      //save module info here

      Task.Run(async () => await (new CourseDownloader()).saveLoObject(lo, true));
    }

    /// <summary>
    /// Reports which page the learner returns to when the player closes, by looking at the page
    /// just below the top of the navigation stack. Any page not in the list counts as a module page
    /// and reports where the player was launched from.
    /// </summary>
    public void closePlayer()
    {
      int listLength = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.ToList().Count;
      if (listLength > 1)
      {
        IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
        Page pageType = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack[listLength - 2];
        if (pageType.GetType() == typeof(LearnerPage))
        {
          platformServices.trackState1("MyJobAidPageVisited", null);
        }
        else if (pageType.GetType() == typeof(CatalogPage))
        {
          platformServices.trackState1("CatalogPageVisited", null);
        }
        else if (pageType.GetType() == typeof(SearchPage))
        {
          platformServices.trackState1("SearchPageVisited", null);
        }
        else if (pageType.GetType() == typeof(HomeScreen))
        {
          platformServices.trackState1("HomePageVisited", null);

        }
        else if (pageType.GetType() == typeof(HomeScreenImmersive))
        {
          platformServices.trackState1("HomePageVisited", null);
        }
        else
        {
          Dictionary<string, string> eventProperties = new Dictionary<string, string>
            {
              { "PlayerLaunchedFrom",  _playerLaunchedFrom}
              };
          platformServices.trackState1("LOPageVisited", eventProperties);
        }
      }
      // Sent even when the stack holds only one page, so the player is always told to close.
      MessagingCenter.Send("", "ClosePlayer");
      ShouldHideStatus = false;
    }

    public void closeLoader()
    {
        MessagingCenter.Send("", "CloseLoader");
    }

    public void stopLoadingActivity()
    {
      // Sent on the main thread because the listeners update the UI.
      Device.BeginInvokeOnMainThread(() =>
      {
        MessagingCenter.Send("", "StopLoadingActivity");
      });
      
      }

    /// <summary>
    /// Extracts every file entry of the zip under directory, skipping directory entries and any
    /// entry whose resolved path falls outside directory. Runs under lockObject, so two extractions
    /// never write at the same time. Any failure is rethrown to the caller.
    /// </summary>
    public void UnzipFromStream(string directory, Stream stream)
    {
      lock (lockObject)
      {
        try
        {
          using (var zf = new ZipFile(stream))
          {
            foreach (ZipEntry zipEntry in zf)
            {
              if (!zipEntry.IsDirectory)
              {
                var entryPath = Path.Combine(directory, zipEntry.Name);
                // Entry names can contain "..", so an entry is written only if its full path still
                // starts with the target folder; other entries are skipped silently.
                if (!IsPathInsideDirectory(directory, entryPath))
                {
                  continue;
                }
                using (var s = zf.GetInputStream(zipEntry))
                {
                  platformServices.saveToFile(entryPath, s);
                }
              }
            }
          }
        }
        catch (Exception e)
        {
          throw e;
        }
      }
    }

    /// <summary>
    /// The separator is appended before the prefix test so that a sibling folder such as "content2"
    /// does not count as inside "content". An empty directory means the current folder.
    /// </summary>
    private static bool IsPathInsideDirectory(string directory, string path)
    {
      var basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        basePath += Path.DirectorySeparatorChar;
      }
      return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
    }


    /// <summary>
    /// Puts a fresh home screen under the current top page, then pops the top page without
    /// animation, so the user lands on the home screen. CheckIfImmersiveAsync is waited on
    /// synchronously, which blocks the calling thread until it finishes.
    /// </summary>
    public void PushHomePage()
    {
      INavigationService navigationService = Locator.CurrentMutable.GetService<INavigationService>();
      var firstPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
      Page pageView;
      // The immersive and the regular home screen are cached under their own view model type
      // names.
      if (CheckIfImmersiveAsync().GetAwaiter().GetResult())
      {
        pageView = new HomeScreenImmersive(true);
        SetCachedPages(typeof(HomeScreenImmersiveViewModel).ToString(), (IViewFor)pageView);
      }
      else
      {
        pageView = new HomeScreen(true);
        SetCachedPages(typeof(HomeScreenViewModel).ToString(), (IViewFor)pageView);
      }
      navigationService.InsertPageBefore(pageView as Page, firstPage as Page);
      navigationService.PopAsync(false);
    }
    /// <summary>
    /// Creates the learner and catalog views ahead of time and starts loading their data in the
    /// background.
    /// </summary>
    public void CachePages()
    {
      INavigationService navigationService = Locator.CurrentMutable.GetService<INavigationService>();
      SetCachedPages(typeof(LearnerPageViewModel).ToString(),navigationService.InstantiateView(new LearnerPageViewModel()));
      SetCachedPages(typeof(CatalogPageViewModel).ToString(), navigationService.InstantiateView(new CatalogPageViewModel()));
      FetchDataFromServer();

    }
    private void FetchDataFromServer()
    {
      string learnerFilterParam = "filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started,completed&sort=dueDate&filter.ignoreEnhancedLP=false";
      string filterParam = "&filter.loTypes=course,learningProgram,certification,jobAid&sort=-date&filter.ignoreEnhancedLP=false";
      CancellationTokenSource tokenSource = new CancellationTokenSource();
      Task.Run(()=> DataStore.Instance.UpdateAccountInfo(false));
      // Cache keys are the list name plus the filter plus "_0"; the learner filter has no leading
      // "&", while the catalog filter starts with "&".
      Task.Run(() => DataStore.Instance.GetPaginatedObjectFromServer<LearningObject>("mylearning" + learnerFilterParam + "_0", learnerFilterParam, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetMyLearning).Partial(learnerFilterParam, tokenSource.Token), null, tokenSource, false));
      Task.Run(() => DataStore.Instance.GetPaginatedObjectFromServer<LearningObject>("catalog" + filterParam + "_0", filterParam, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetCatalogObjects).Partial(filterParam, tokenSource.Token), null, tokenSource, false));
    }
   
    public void InitializeMainThreadId(int id)
    {
      MainThreadId = id;
    }
    /// <summary>
    /// True only after InitializeMainThreadId was called with the main thread's managed id.
    /// </summary>
    public bool IsOnMainThread => Environment.CurrentManagedThreadId == MainThreadId;

    /// <summary>
    /// Loads the user's info and applies its UI locale to the string resources, the default thread
    /// cultures and the platform, then stores the culture name. With no locale in the info, or if
    /// loading fails, the device culture is used; the failure path leaves the default thread
    /// cultures unchanged.
    /// </summary>
    public void setUserLocale()
    {
      var securedDataProvider = DependencyService.Get<ISecuredDataProvider>();
      SetUserLocale = ReactiveCommand.CreateFromTask(async () => await DataStore.Instance.GetObjectAndUpdate<UserInfo>(
        Authorize.Instance.getUserID() + "_user",
        FetchFunctions.GetUserInfo, false,true));
        Observable.Return(Unit.Default).InvokeCommand(SetUserLocale);
        SetUserLocale.Subscribe(x=>{

        CultureInfo cultureInfo = null;
        if (x != null && !string.IsNullOrEmpty(x.UILocale))
        {
          cultureInfo = DependencyService.Get<ILocalize>().GetCultureInfo(x.UILocale);
        }
        else
        {
          cultureInfo = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
        }

        Strings.Culture = cultureInfo;
        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        DependencyService.Get<ILocalize>().SetLocale(cultureInfo);
        securedDataProvider.StoreRecord(EXTENSION_LOCALE, cultureInfo?.Name);
      }, (ex)=> {
        CultureInfo cultureInfo = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
        Strings.Culture = cultureInfo;
        DependencyService.Get<ILocalize>().SetLocale(cultureInfo);
        securedDataProvider.StoreRecord(EXTENSION_LOCALE, cultureInfo?.Name);
        
      });
    }

    public void updateModuleCompletion(string msgSubId)
    {
      MessagingCenter.Send("", "UpdateModuleDownloaded" + msgSubId);
   }


    /// <summary>
    /// Replaces each "{key}" placeholder with its value; for example "users/{id}" with id=5 gives
    /// "users/5". Placeholders without a matching entry stay as they are.
    /// </summary>
    public string BuildUri(string uri, Dictionary<string, string> components)
    {
      foreach (KeyValuePair<string, string> item in components)
        uri = uri.Replace("{" + item.Key + "}", item.Value);
      return uri;
    }

    public string NormalizeUri(string uri)
    {
      var normalizedUri = uri;
      try
      {
        normalizedUri = Regex.Replace(uri, "(?<!https:)\\/\\/", "/");
      }
      catch (Exception e)
      {
      }
      return normalizedUri;
    }

    /// <summary>
    /// Drops every parameter starting with "cp_oauth_jwt" and rebuilds the query with a leading
    /// "?"; for "?a=1&amp;cp_oauth_jwt=x" the result is "?a=1". An empty or null input gives an
    /// empty string.
    /// </summary>
    public string RemoveJwtTokenFromQueryParams(string qs)
    {
      var newQs = "";
      if (!string.IsNullOrEmpty(qs))
      {
        var queryParams = qs.TrimStart('?').Split('&').Where(qp => !qp.StartsWith("cp_oauth_jwt")).ToArray();
        if (queryParams.Length != 0)
        {
          newQs = "?" + string.Join("&", queryParams);
        }
      }

      return newQs;
    }

    public string RemoveJwtToken(string uri)
    {
      try
      {
        var tmpUri = new Uri(NormalizeUri(uri));
        // The rebuilt address keeps only scheme, host, path and the filtered query, so the port
        // and fragment are dropped. If the string cannot be parsed, the original is returned.
        return tmpUri.Scheme + "://" + tmpUri.Host + tmpUri.AbsolutePath + RemoveJwtTokenFromQueryParams(tmpUri.Query);
      }
      catch (Exception e)
      {
        return uri;
      }
    }
    /// <summary>
    /// Sums the offline content size of all resources of the enrolled instance; resources with no
    /// offline content address add nothing.
    /// </summary>
    public async Task<long> getCourseSize(LearningObject lo)
    {
      ReactiveList<LearningObjectResource> loRes = lo.EnrolledLO.EnrolledLOInstance.LOResources;
      List<OfflineModule> modulelist = await getOfflineModuleDetails(loRes);
      return getTotalModuleSize(modulelist);
    }

    async Task<List<OfflineModule>> getOfflineModuleDetails(IList<LearningObjectResource> loRes)
    {
      List<OfflineModule> listOfModules = new List<OfflineModule>();
      foreach (var lores in loRes)
      {
        if (lores.Resources != null)
        {
          foreach (var res in lores.Resources)
          {
            OfflineModule om = new OfflineModule();
            om.ResourceId = res.Id;
            om.InternalResourceId = res.InternalResourceId;
            om.LoResourceId = lores.Id;
            om.ContentType = res.ContentType;
            om.Location = res.Location;
            om.ContentStructureInfo = res.ContentStructureInfoUrl;
            // Each resource is looked up one after another, so the total time grows with the
            // number of resources.
            var offlineContent = await getOfflineResourceAndSize(res).ConfigureAwait(false);
            om.ContentSize = offlineContent.Item2;
            om.ContentUrl = offlineContent.Item1;
            om.IsZip = offlineContent.Item3;
            om.IsBoxContent = offlineContent.Item4;
            listOfModules.Add(om);
          }
        }
      }
      return listOfModules;
    }

    long getTotalModuleSize(IList<OfflineModule> modules)
    {
      long moduleSize = 0;
      foreach (var module in modules)
      {
        if (module.ContentUrl != null)
        {
          moduleSize += module.ContentSize;
        }
      }
      return moduleSize;
    }

    public void SetHamburgerMenuOpened(bool val)
    {
      hamburgerMenuOpened = val;
    }

    public bool IsHamburgerMenuOpened()
    {
      return hamburgerMenuOpened;
    }

    public void setCurrentRunningOfflineLOId(string s)
    {
      currentRunningOfflineLOId = s;
    }

    public string getCurrentRunningOfflineLOId()
    {
      return currentRunningOfflineLOId;
    }

    public void SetIsAppOpenedFromDeepLink(bool val)
    {
      isAppOpenedFromDeepLink = val;
    }

    public bool IsAppOpenedFromDeepLink()
    {
      return isAppOpenedFromDeepLink;
    }

    public void AnnouncementsCountInSession(int val)
    {
      _announcementsCountInSession = val;
    }

    public int AnnouncementsCountInSession()
    {
      return _announcementsCountInSession;
    }

    public void SetIsAnnouncementPageOpened(bool val)
    {
      isAnnouncementPageOpened = val;
    }

    public bool IsAnnouncementPageOpened()
    {
      return isAnnouncementPageOpened;
    }

    public void SetDeepLinkUrl(string url)
    {
      deepLinkUrl = url;
    }

    public string GetDeepLinkUrl()
    {
      return deepLinkUrl;
    }

    public void SetIsAlreadyCheckngForLOL(bool val)
    {
      isAlreadyCheckngForLOL = val;
    }

    public bool IsAlreadyCheckngForLOL()
    {
      return isAlreadyCheckngForLOL;
    }

    public void setCheckForLOLLater(bool val)
    {
      checkForLOLLater = val;
    }
    public bool CheckForLOLLater()
    {
      return checkForLOLLater;
    }

    public void ShowNextCard(bool val)
    {
      _showNextCard = val;
    }

    public bool ShowNextCard()
    {
      return _showNextCard;
    }

    public async Task<Unit> FetchAndSetPlayerPath()
    {
      _latestPlayerPath = await platformServices.playerLatestPathAsync();
      return Unit.Default;
    }

    public void ParseAndSetContentServer(string playerPath)
    {
      try
      {
        Uri uriResult = new Uri(playerPath);
        platformServices.setContentServerHostname(uriResult.Scheme + "://" + uriResult.Host);
      }
      catch (Exception e)
      {
        var hostnameIndex = playerPath.IndexOf("//");
        if (hostnameIndex != -1)
        {
          var portionAfterHostname = playerPath.Substring(hostnameIndex + 2);
          var scheme = playerPath.Substring(0, hostnameIndex + 2);
          hostnameIndex = portionAfterHostname.IndexOf("/");
          if (hostnameIndex != -1)
          {
            var hostName = portionAfterHostname.Substring(0, hostnameIndex);
            var contentServerHostname = scheme + hostName;
            platformServices.setContentServerHostname(contentServerHostname);
          }
        }
      }
    }

    /// <summary>
    /// The offline player is used only when its file exists and a latest path was fetched;
    /// otherwise the online player directory with a trailing "?" is returned, ready for query
    /// parameters.
    /// </summary>
    public string GetPlayerPath()
    {
      var offlinePath = Paths.getOfflinePlayerFilePath();
      if (offlinePath != null && _latestPlayerPath != null && platformServices.fileExists(offlinePath)) {
        return _latestPlayerPath;
      }
      return Paths.getOnlinePlayerDirectory() + "?";
    }

    /// <summary>
    /// Sends one launch record only when the network is up; any error from the call is ignored.
    /// </summary>
    public async Task RecordLaunch()
    {
      IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
      if (!platformServices.CheckNetworkConnection())
      {
        return;
      }
      Dictionary<string, object> launchDevice = new Dictionary<string, object>();
      launchDevice.Add("launch", true);
      launchDevice.Add("deviceType", Device.RuntimePlatform);
      launchDevice.Add("deviceOs", platformServices.GetOsVersion());
      launchDevice.Add("appVersion", platformServices.GetAppVersion());
      launchDevice.Add("accountId", Authorize.Instance.getAccountId());
      IPrimeApiService<IAuthPrimeApi> authorizedApiService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
      try
      {
        await authorizedApiService.UserInitiated.postMobileAppFeedback(launchDevice, Authorize.Instance.getAuthForHeader(false));
      }
      catch (Exception e)
      {
      }
    }

    public void SetShouldShowEffectivenessIndex(bool showEffectiveness)
    {
      _shouldShowEffectiveness = showEffectiveness;
    }
    public bool ShouldShowEffectivenessIndex()
    {
      return _shouldShowEffectiveness;
    }

    public string GetBrowseByCatalogId()
    {
      return _browseBycatalogID;
    }

    public void SetBrowseByCatalogId(string catalogName)
    {
      _browseBycatalogID = catalogName;
    }

    /// <summary>
    /// The home screen setters save in the background and set their flag right away, so the flag
    /// can be true before the save is done. Save keys differ from the keys the getters are given.
    /// </summary>
    public void SetCatalogData(ReactiveList<Catalog> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Catalog>>("homescreen_catalog", data));
        hasCatalogList = true;
    }
    public ReactiveList<Catalog> GetCatalogData(string key)
    {
      return GetObjectFromStore<ReactiveList<Catalog>>(key);
    }
    public void SetUserInfo(UserInfo data)
    {
      hasUserInfo = true;
    }
    public UserInfo GetUserInfo(string key)
    {
      return GetObjectFromStore<UserInfo>(key);
    }
    public void SetMastheadData(ReactiveList<MastheadAnnouncementData> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<MastheadAnnouncementData>>("homescreen_mashead", data));
      hasMastHeadData = true;
    }

    /// <summary>
    /// Masthead, calendar and social data are stored as paginated objects, so their getters return
    /// only the Data list, or null if nothing is stored.
    /// </summary>
    public ReactiveList<MastheadAnnouncementData> GetMastheadData(string key)
    {
      return GetObjectFromStore<PaginatedObject<MastheadAnnouncementData>>(key)?.Data;
    }

    public void SetCalendarData(ReactiveList<UserCalendar> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<UserCalendar>>("homescreen_calendar", data));
      hasCalendarData = true;
    }
    public ReactiveList<UserCalendar> GetCalendarData(string key)
    {
      return GetObjectFromStore<PaginatedObject<UserCalendar>>(key)?.Data;
    }
    /// <summary>
    /// Social posts are kept only in memory and never saved, while their getter reads from the
    /// store.
    /// </summary>
    public void SetSocialPosts(ReactiveList<Post> data)
    {
      socialPostData = data;
      hasSocialPostData = true;
    }

    public ReactiveList<Post> GetSocialPosts(string key)
    {
      return GetObjectFromStore<PaginatedObject<Post>>(key)?.Data;
    }
    public void SetLeaderboardData(ReactiveList<Leaderboard> data)
    {
      leaderboardData = data;
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Leaderboard>>("homescreen_leaderboard", data));
      hasLeaderboardData = true;
    }
    /// <summary>
    /// The key is ignored; the list last set in memory is returned, which is null after a restart
    /// even though it was saved.
    /// </summary>
    public ReactiveList<Leaderboard> GetLeaderboardData(string key)
    {
      return leaderboardData;
    }

    public void SetUserRankEntry(ReactiveList<Leaderboard> data)
    {
      userRankEntry = data;
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Leaderboard>>("homescreen_userRank", data));
      hasUserRankEntry = true;
    }
    public ReactiveList<Leaderboard> GetUserRankEntry()
    {
      return userRankEntry;
    }
    public void SetRecoPeerData(PaginatedObject<Recommendation> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoPeer", data));
      hasRecoPeer = true;
    }
    public PaginatedObject<Recommendation> GetRecoPeerData(string key)
    {
      return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
    }

  }
}
