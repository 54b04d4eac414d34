/*
 * Runs a WorkManager background job that asks DataStore to check the system status. The
 * constructor starts Xamarin.Forms and registers the API service and the JSON converter as lazy
 * Splat singletons before any work runs. StartWork hands WorkManager a future that AttachCompleter
 * resolves. AttachCompleter starts the status check on a thread-pool task and marks the work
 * successful once CheckSystemStatus returns.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.Work;
using AndroidX.Concurrent.Futures;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Google.Common.Util.Concurrent;
using Newtonsoft.Json;
using Splat;
using Xamarin.Forms;
using FormsApp = Xamarin.Forms.Forms;
using Android.OS;
using Java.Interop;
using Android.Util;

namespace CaptivatePrime.Droid
{
    [Service(Exported = true, Permission = "android.permission.BIND_JOB_SERVICE")]
    public class InvalidateUserDataService : ListenableWorker, CallbackToFutureAdapter.IResolver
    {
        public InvalidateUserDataService(Context appContext, WorkerParameters @params) : base(appContext, @params)
        {
            FormsApp.Init(appContext, new Bundle());

            Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<IAuthPrimeApi>(),
              typeof(IPrimeApiService<IAuthPrimeApi>));
            Locator.CurrentMutable.RegisterLazySingleton(() => new JsonApiConverter(), typeof(IJsonApiConverter));

        }

        public override Google.Common.Util.Concurrent.IListenableFuture StartWork()
        {
            return CallbackToFutureAdapter.GetFuture(this);
        }

        public Java.Lang.Object AttachCompleter(CallbackToFutureAdapter.Completer p0)
        {
            Task.Run(async () =>
             {
                 DataStore.Instance.CheckSystemStatus(() => FetchFunctions.GetSystemStatus());
                 return p0.Set(ListenableWorker.Result.InvokeSuccess());
             });

            // The returned string only labels the future; the work result comes from p0.Set.
            return "InvalidateUserDataService";
        }

        public override void OnStopped()
        {
        }



    }
}
