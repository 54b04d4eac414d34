using System;
using CaptivatePrime.Repos;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Akavache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Services;
using Xamarin.Forms;
using CaptivatePrime;
using CaptivatePrime.Model;
using Plugin.Connectivity;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        /// <summary>
        /// Checks if there is any change to LO since its downloaded.
        /// </summary>
        /// <returns>list of LO that are updated since they are downloaded.</returns>
        /// <param name="loList">LO List</param>
        public async Task<List<LoLEntry>> CheckForLatestLOs(System.Collections.Generic.List<string> loList)
        {
            
            var lolist = new List<LoLEntry>();
            var keys = await BlobCache.UserAccount.GetAllKeys();
            // Only cache keys that contain the "_downloaded" marker count as downloaded items.
            // Entries in loList are compared with these full keys, so each entry must include the
            // type prefix and the marker.
            var downloadedKeys = keys.Where(x => x.Contains("_downloaded")).ToList();
            var jaKeys = downloadedKeys.Where(x => x.StartsWith("jobAid:")).ToList();
            List<string> jobAidios;
            jobAidios = new List<string>();
            // All is used here only as a loop. Its predicate always returns true, so every key is
            // copied.
            jaKeys.All(x => { jobAidios.Add(x); return true; });
            foreach (var item in jobAidios)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.jobAid);
                    // A null result means the item has not changed since it was downloaded.
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }
            var courseKeys = downloadedKeys.Where(x => x.StartsWith("course:")).ToList();

            List<String> courseIds;
            courseIds = new List<string>();
            courseKeys.All(x => { courseIds.Add(x); return true; });


            foreach (var item in courseIds)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.course);
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }
            // Any downloaded key without the course or job aid prefix is checked as a learning
            // program.
            var loKeys = downloadedKeys.Where(x => !x.StartsWith("course:") && !x.StartsWith("jobAid:")).ToList();

            List<string> loIds;
            loIds = new List<string>();
            loKeys.All(x => { loIds.Add(x); return true; });


            foreach (var item in loIds)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.learningProgram);
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }

            return lolist;


        }
        /// <summary>
        /// Geting the Key from Blob storage return the Value or make a Service call.
        /// </summary>
        /// <returns>(Task<string>)If data is present in Blob Storage, data is returned. 
        ///         If data is not present in Blob Storage, Service call is made and data from Service is returned.
        /// </returns>
        /// <param name="key">Key. when searched in Blob Storage, return Value of the key</param>
        /// <param name="fetchFunc">when force=False, <parmref name="fetchFunc"/>Service Call</paramref></param>
        /// <param name="force">If force = true, <parmref name="fetchFunc"/>Service Call</paramref> is made and data is returned. 
        ///                     If force = false, <parmref name="key"/>key</paramref> is searched and corresponding Value is returned.
        /// </param>
        public async Task<string> GetContents(string key, Func<Task<HttpResponseMessage>> fetchFunc, bool force = false)
        {
            try
            {
                // Forcing a refresh jumps straight to the catch block, so the fetch runs and its
                // result overwrites the cached value. Any failure while reading the cache or
                // fetching through it also ends up on that path.
                if (force) throw new Exception();

                var contentResponse = await BlobCache.UserAccount.GetOrFetchObject(
                key,
                async () =>
                {
                    return await GetStringResponse(fetchFunc);
                });

                return contentResponse;
            }
            catch (Exception)
            {
                var contentResponse = await GetStringResponse(fetchFunc);

                await BlobCache.UserAccount.InsertObject(key, contentResponse);

                return contentResponse;
            }
        }



        public async Task<string> GetStringResponse(Func<Task<HttpResponseMessage>> fetchFunc)
        {
            // The body is read whatever the HTTP status is, so an error page is returned and
            // cached like any other content. If fetchFunc itself faults, fetchTask.Result rethrows
            // the failure wrapped in an AggregateException.
            return await fetchFunc.Invoke().ContinueWith(fetchTask =>
              {
                  return fetchTask.Result.Content.ReadAsStringAsync();
              }).Unwrap();
        }

        /// <summary>
        /// Saves a string value in Blob storage under the given key.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="val">Value.</param>
        public async Task<Unit> SaveStringData(string key, string val)
        {
            return await BlobCache.UserAccount.InsertObject(key, val);
        }

        /// <summary>
        /// Queues the LRS call and schedules the sync job.
        /// </summary>
        /// <param name="lrspost">Item1:URL </param>
        /// <param name="lrspost">Item2:Data </param>
        /// <param name="lrspost">Item3:Token </param>
        /// <param name="lrspost">Item4:Method Type (Post,Put,Patch).</param>
        public async void InjectLRSCall(Tuple<string, string, string, string> lrspost)
        {
            IPlatformServices platformservices = DependencyService.Get<IPlatformServices>();
            bool hasItem = false;
            try
            {
                // Akavache throws KeyNotFoundException when "LRSPost" has never been written. That
                // case is handled below by starting a new queue that holds only this call.
                var alllrsPost = BlobCache.UserAccount.GetObject<List<Tuple<string, string, string, string>>>("LRSPost").GetAwaiter().GetResult();
                // Calls on offline notes are merged into the queue instead of being appended
                // blindly, so that a note created offline is sent once with its latest content.
                if (lrspost.Item1.Contains("/note") && lrspost.Item1.Contains("offlineNoteID"))
                {
                    if (lrspost.Item4.Equals("PATCH"))
                    {
                        // Only the first queued entry with the same URL is changed. It keeps its
                        // original method and token, and only its data is swapped for the new one.
                        for (int i = 0; i < alllrsPost.Count; i++)
                        {
                            if (alllrsPost[i].Item1.Equals(lrspost.Item1))
                            {
                                // The old Item2 of the queued entry is handed to DeleteFile before
                                // it is replaced.
                                platformservices.DeleteFile(alllrsPost[i].Item2);
                                alllrsPost[i] = Tuple.Create(alllrsPost[i].Item1, lrspost.Item2, alllrsPost[i].Item3, alllrsPost[i].Item4);
                                break;
                            }
                        }
                    }
                    else if (lrspost.Item4.Equals("DELETE")) {
                        // A DELETE on an offline note drops every queued call for that URL and
                        // does not queue the DELETE itself.
                        alllrsPost.RemoveAll(x => x.Item1.Equals(lrspost.Item1));
                    }
                    else {
                        alllrsPost.Add(lrspost);
                    }
                }
                else {
                    alllrsPost.Add(lrspost);
                }

                await BlobCache.UserAccount.InsertObject("LRSPost", alllrsPost);
                platformservices.ScheduleJob();
            }
            catch (KeyNotFoundException)
            {
                // The call cannot be added here because the queue does not exist yet; the block
                // below creates it.
                hasItem = true;
            }
            if (hasItem)
            {
                var alluserLRS = new List<Tuple<string, string, string, string>>();
                alluserLRS.Add(lrspost);
                await BlobCache.UserAccount.InsertObject("LRSPost", alluserLRS);
            }
            // Flush writes pending cache changes to storage, so that the queue is kept if the app
            // is closed before the sync job runs.
            await BlobCache.UserAccount.Flush();
        }

        /// <summary>
        /// Update Local Note from offline to Server
        /// </summary>
        /// <returns>The local note offline to server.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="keyurl">Key has Course SEQID as Prefix.</param>
        /// <note> Update Local Note from offline to Server</note>
        public async Task UpdateLocalNoteOfflineToServer(string courseId, string keyurl)
        {
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            // The note entry is cleared to an empty string rather than removed, so the key stays
            // in the course's dictionary.
            if (t != null && t.ContainsKey(keyurl))
            {
                t[keyurl] = "";
                await SaveLODataForPlayer(courseId, t);
            }
        }
        /// <summary>
        /// Gets the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        public async Task<Dictionary<string,string>> GetCourseDataForPlayer(string courseId) {
            // Akavache throws KeyNotFoundException for a course with no stored data; it does not
            // return null.
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            return t;
        }

        /// <summary>
        /// Creates the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note.</param>
        /// <param name="data">Data.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        public async Task CreateLOObjectDataForPayer(string courseId, string noteKey, string data, string currentNoteId)
        {
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            // A note is added only when an entry for noteKey already exists. Parse or cast
            // failures are swallowed, and nothing is saved when they happen.
            if (t != null && t.ContainsKey(noteKey))
            {
                try
                {
                    var outerJson = JObject.Parse(t[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var json1 = JObject.Parse(data);
                    // The id inside the incoming payload is replaced with currentNoteId, so later
                    // updates and deletes can find the note by that id. The payload's "data" must
                    // be a JSON object.
                    json1["data"]["id"] = currentNoteId;
                    dataArray.Add(json1["data"]);
                    outerJson["data"] = dataArray;
                    t[noteKey] = JsonConvert.SerializeObject(outerJson);
                    await SaveLODataForPlayer(courseId, t);
                }
                catch (Exception) {
                }
            }
         }

        /// <summary>
        /// Updates the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note key.</param>
        /// <param name="data">Data.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        public async Task UpdateLOObjectDataForPlayer(string courseId, string noteKey, string data, string currentNoteId)
        {
            var courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);

            if (courseData != null && courseData.ContainsKey(noteKey))
            {
                try
                {
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    // The note is matched on its id field compared with a quoted string. If no
                    // note matches, IndexOf returns -1, the indexer below throws, and the catch
                    // leaves the stored data unchanged.
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    var json1 = JObject.Parse(data);
                    var updateIndex = dataArray.IndexOf(jobject);
                    dataArray[updateIndex] = json1["data"];
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                    await SaveLODataForPlayer(courseId, courseData);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the course data for player.
        /// </summary>
        /// <returns>The course data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note identifier.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        /// <param name="note">Note.</param>
        /// <param name="notesList">Notes list.</param>
        public async Task DeleteOfflineObjectDataForPlayer(string courseId, string noteKey, string currentNoteId, Notes note,List<Notes> notesList)
        {
            var courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            if (courseData != null && courseData.ContainsKey(noteKey))
            {
                // currentNoteId must contain an underscore. A second segment of "offline" marks a
                // note that was created offline.
                if (currentNoteId.Split('_')[1].Equals("offline"))
                {
                    // Offline notes are removed from the list by reference, while other notes are
                    // removed by the first entry whose Node matches the id.
                    notesList.Remove(note);
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    var updateIndex = dataArray.IndexOf(jobject);
                    dataArray.RemoveAt(updateIndex);
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                }
                else
                {
                    notesList.Remove(notesList.FirstOrDefault(e => e.Node.Equals(currentNoteId)));
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    dataArray.Remove(jobject);
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                }
                // Both branches change only the in-memory dictionary; this single save writes the
                // result back under the course id.
                await SaveLODataForPlayer(courseId, courseData);
            }
        }

        /// <summary>
        /// Saves the data from player.
        /// </summary>
        /// <returns>The LO data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="LoData">Lo data.</param>
        public async Task<Unit> SaveLODataForPlayer(string courseId, Dictionary<string,string> LoData) {
            // The whole dictionary for the course replaces whatever is stored under courseId.
            return await BlobCache.UserAccount.InsertObject(courseId, LoData);
        }

    }


}
