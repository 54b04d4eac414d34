using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Akavache;
using System.Reactive.Subjects;
using CaptivatePrime.Model;
using ReactiveUI;
using CaptivatePrime.Utils;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime.Helpers;

namespace CaptivatePrime.Utils
{       
  public sealed partial class DataStore
	{
		public async Task<Unit> SaveToDBOffline (LearningObject loObject)
		{
            var userdata = new ReactiveList<LearningObject> { loObject };
            string keyid = "MyOfflineJobAid";
            try
            {
                // The in-memory store is checked first; the cache lookup only runs when the key is
                // not held in memory, and a missing cache key throws KeyNotFoundException rather
                // than returning null.
                var jobsinfo = Helper.Instance.objectStore.ContainsKey(keyid) ? Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(keyid) : await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(keyid).FirstOrDefaultAsync();
                // Only a list with non-null Data is passed through CopyOfflineLearningToStore; a
                // list whose Data is null is kept as is, and a null list falls through to creating
                // a new one below.
                var jobs = jobsinfo != null && jobsinfo.Data != null ? CopyOfflineLearningToStore(keyid, jobsinfo) : jobsinfo;
                if (jobs == null)
                {
                    jobs = new PaginatedObject<LearningObject>();
                    jobs.Data = userdata;
                    jobs.Next = null;
                }
                else
                {
                    // Appending does not check for an item already saved, so saving the same
                    // learning object twice stores it twice.
                    jobs.Data.AddRange(userdata);
                }
                await FlushObject(keyid, jobs);
            }
            catch (KeyNotFoundException ex)
            {
                // Store this for sync purposes
                var newjobs = new PaginatedObject<LearningObject>();
                // A first save on this key ends here: the new single-item list is put in the
                // in-memory store as well as flushed, so later saves find it there.
                newjobs.Data = userdata;
                newjobs.Next = null;
                Helper.Instance.SetObjectInStore(keyid, newjobs);
                await FlushObject(keyid, newjobs);
            }
			return await Task.Run(() => Unit.Default); // background
		}

        public async Task MigrateUserOfflineData()
        {
            bool keyupdated = false;
            try
            {
                // A missing flag means migration has never run, so the exception is swallowed and
                // keyupdated stays false.
                keyupdated = await BlobCache.UserAccount.GetObject<bool>("UpdatedKeys");
            }
            catch (KeyNotFoundException ex) { }
            if (!keyupdated)
            {
                var migrater = new KeymappingForOffline();
                migrater.courseKey = "MyLOPageDetails_";
                migrater.lpCertKey = "MySubLOPageDetails_";
                migrater.notesKey = "MyLOPageNotesDetails_";
                // The key list is read once, up front; keys written during migration are not in
                // it.
                migrater.allKeys = await BlobCache.UserAccount.GetAllKeys();
                if (migrater.allKeys.Contains("MyOfflineLearning"))
                {
                    var myLearning = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>("MyOfflineLearning");
                    if (myLearning != null)
                    {
                        await migrater.updateUserKeys(myLearning);
                    }
                }

                if (migrater.allKeys.Contains("MyOfflineJobAid"))
                {
                    var myJobAids = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>("MyOfflineJobAid");
                    if (myJobAids != null)
                    {
                        await migrater.updateUserKeys(myJobAids);
                    }
                }

                if (migrater.allKeys.Contains(Authorize.Instance.getUserID() + "_user"))
                {
                    var userInfo = await BlobCache.UserAccount.GetObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                    // The profile is rewritten under its own Key before the old user-id key is
                    // removed, so a failure between the two leaves a copy rather than none.
                    await BlobCache.UserAccount.InsertObject(userInfo.Key, userInfo);
                    await BlobCache.UserAccount.InvalidateObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                }
                // Set last, so an exception earlier in migration leaves the flag unset and
                // migration runs again on the next call.
                await BlobCache.UserAccount.InsertObject("UpdatedKeys", true);
            }
        }

        sealed class KeymappingForOffline
        {
            public string courseKey;
            public string lpCertKey;
            public IEnumerable<string> allKeys;
            public string notesKey;
                   
            internal async Task updateUserKeys (PaginatedObject<LearningObject> pobject)
            {
                foreach (var lo in pobject.Data)
                {
                    try
                    {                        
                        // Courses and job aids were cached under courseKey; every other type under
                        // lpCertKey.
                        var key = lo.LoType.Equals(LearningObjectType.course) || lo.LoType.Equals(LearningObjectType.jobAid) ? courseKey : lpCertKey;
                        if (allKeys.Contains(key + lo.Id))
                        {
                            var newLO = await BlobCache.UserAccount.GetObject<LearningObject>(key + lo.Id);
                            await BlobCache.UserAccount.InsertObject(lo.Key, newLO);
                            await BlobCache.UserAccount.InvalidateObject<LearningObject>(key + lo.Id);
                        }
                        // Job aids carry no notes, so only other types have notes moved to the
                        // "<Id>_notes" key.
                        if (!lo.LoType.Equals(LearningObjectType.jobAid) && allKeys.Contains(notesKey + lo.Id))
                        {
                            var newNotes = await BlobCache.UserAccount.GetObject<IEnumerable<Notes>>(notesKey + lo.Id);
                            await BlobCache.UserAccount.InsertObject(lo.Id + "_notes", newNotes);
                            await BlobCache.UserAccount.InvalidateObject<IEnumerable<Notes>>(notesKey + lo.Id);
                        }
                    }
                    catch (KeyNotFoundException ex)
                    {

                    }
                }
            }
        }

		async Task<Unit> FlushToDisk ()
		{
			return await BlobCache.UserAccount.Flush();
		}
	}
}
