using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;
using AndroidX.Work;
using AndroidX.Concurrent.Futures;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Splat;
using Xamarin.Forms;
using FormsApp = Xamarin.Forms.Forms;
using Android.OS;
using System.Collections.Generic;
using Java.Interop;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Declared as a job service bound only by the system scheduler; the work itself runs through
    /// WorkManager.
    /// </summary>
    [Service(Exported = true, Permission = "android.permission.BIND_JOB_SERVICE")]
    public class DataSyncService : ListenableWorker, CallbackToFutureAdapter.IResolver
    {
        /// <summary>
        /// Workers can start without the app UI, so Forms and the API services are set up here
        /// before any DataStore call.
        /// </summary>
        public DataSyncService(Context appContext, WorkerParameters @params) : base(appContext, @params)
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

        /// <summary>
        /// The completer is set by the upload task once it finishes, with success or failure.
        /// </summary>
        public Java.Lang.Object AttachCompleter(CallbackToFutureAdapter.Completer p0)
        {
            bool success = true;
            Task.Run(async () =>
            {
                try
                {
                    // Uploads queued records first, then refreshes offline status after a one
                    // second pause, then re-enables deep links.
                    await DelayActionAsync(0).ConfigureAwait(false);
                    await updateOfflineStatus(1000).ConfigureAwait(false);
                    DependencyService.Get<IPlatformServices>().EnableDeepLink();

                    return p0.Set(ListenableWorker.Result.InvokeSuccess());
                }
                catch (Exception)
                {
                    // A failed pass ends at once, so that the next one is not dropped, and deep
                    // links are re-enabled all the same.
                    success = false;
                    DependencyService.Get<IPlatformServices>().EnableDeepLink();
                    return p0.Set(ListenableWorker.Result.InvokeFailure());
                }

            });

            return new Java.Lang.String("DataSyncService");
        }

        public override void OnStopped()
        {
        }

        public async Task<int> updateOfflineStatus(int delay)
        {
            await Task.Delay(delay);
            return await DataStore.Instance.updateOfflineStatus(false);
        }

        /// <summary>
        /// Each queued tuple is (url, file path of the body, content type, HTTP method). Returns 0
        /// when the pass completes; a failure is thrown to the caller.
        /// </summary>
        public async Task<int> DelayActionAsync(int delay)
        {
            await Task.Delay(delay);

            try
            {
                List<Tuple<string, string, string, string>> uploads = await DataStore.Instance.GetLRSPostAsync();
                if (uploads == null)
                {
                   return 0;
                }

                foreach (var upload in uploads)
                {
                    string url = upload.Item1;

                    // An offline note marker and everything after it is removed from the URL
                    // before sending, and the trimmed URL is also the cache key.
                    if (url.Contains("offlineNoteID:"))
                    {
                        url = Regex.Replace(url, "/offlineNoteID.*", "");
                    }

                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Method = upload.Item4;
                    httpWebRequest.ContentType = upload.Item3;

                    string resourcePath = upload.Item2;
                    // Entries whose body file is missing are skipped without a request.
                    if (File.Exists(resourcePath))
                    {
                        var auth = Authorize.Instance.getAuthForHeader();
                        httpWebRequest.Headers.Add("Authorization", auth);
                        byte[] data = File.ReadAllBytes(resourcePath);

                        if (!httpWebRequest.Method.Equals("GET"))
                        {
                            httpWebRequest.ContentLength = data.Length;
                            // Unbuffered, the request is sent as its stream opens, so without a
                            // network it fails here and the outer catch keeps the queue.
                            httpWebRequest.AllowWriteStreamBuffering = false;


                            using (Stream requestStream = httpWebRequest.GetRequestStream())
                            {
                                requestStream.Write(data, 0, data.Length);
                                requestStream.Flush();
                                requestStream.Close();
                            }
                        }

                        try
                        {
                            using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                            {
                                String responseString = "";

                                // Falls back to UTF-8 if the server sends no charset; an unknown
                                // charset still throws.
                                Encoding encoding = string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);
                                using (Stream streamResponse = response.GetResponseStream())
                                using (StreamReader streamReader = new StreamReader(streamResponse, encoding))
                                {
                                    responseString = streamReader.ReadToEnd();
                                }

                                if (responseString.Length > 0)
                                {
                                    DataStore.Instance.SaveAsCache(url, responseString);
                                }
                                else
                                {

                                    // An empty response caches the sent body instead, read as
                                    // UTF-8.
                                    DataStore.Instance.SaveAsCache(url, Encoding.UTF8.GetString(data));

                                }
                            }
                        }
                        catch (WebException e) when (e.Response != null)
                        {
                            // The server answered and refused the record, which it would refuse
                            // again: it is dropped. Without an answer the failure is thrown.
                        }



                        // The file is removed once the server has answered.
                        File.Delete(resourcePath);
                    }

                }
                // The whole queue is cleared after one pass, including skipped entries; an
                // exception earlier leaves it intact.
                DataStore.Instance.ClearLRSPost();
            }
            catch (Exception e)
            {
                throw;
            }


            return 0;
        }
    }
}
