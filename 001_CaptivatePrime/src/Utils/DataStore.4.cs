using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Akavache;
using CaptivatePrime.Model;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        /// <summary>
        /// Picks the cache key from the type: job aids go to "MyOfflineJobAid" and everything else
        /// to "MyOfflineLearning". The in-memory store is checked before the Akavache cache.
        /// </summary>
        public async Task<Unit> StoreOfflineJobAidMetadata(string loid, LearningObjectType lotype)
        {
            PaginatedObject<LearningObject> myJobAidList = null;
            string userJobAidKey = "";
            if(lotype == LearningObjectType.jobAid)
            {
                userJobAidKey = "MyOfflineJobAid"; 
            }
            else
            {
                userJobAidKey = "MyOfflineLearning";
            }
            
            try
            {
                if(Helper.Instance.objectStore.ContainsKey(userJobAidKey))
                {
                    myJobAidList = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userJobAidKey);
                }
                else
                {
                    // Akavache raises KeyNotFoundException for a key it has never stored. The
                    // catch below treats that as having nothing to trim.
                    var pulledObject = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userJobAidKey).FirstOrDefaultAsync();
                    if (pulledObject != null && pulledObject.Data != null)
                    {
                        // A list read from disk with non-null Data is copied into the in-memory
                        // store, so later calls find it there without another disk read.
                        myJobAidList = CopyOfflineLearningToStore(userJobAidKey, pulledObject);
                    }
                    else
                    {
                        myJobAidList = pulledObject;
                    }
                }

                if(myJobAidList != null)
                {
                    // Only entries whose Key equals loid are kept. The three branches below depend
                    // on how many matched.
                    List<LearningObject> newJobAidsToUpdate = myJobAidList.Data.Where((arg) => arg.Key == loid).ToList();
                    int updatedJobAidsCount = newJobAidsToUpdate.Count;
                    // When every entry matches loid, the list would come out unchanged, so nothing
                    // is written.
                    if (myJobAidList.Data.ToList().Count == updatedJobAidsCount)
                    {
                        return await Task.Run(() => { return Unit.Default; });
                    }
                    else
                    {
                        // When no entry matches, the key is dropped from both the in-memory store
                        // and the Akavache cache, rather than storing an empty list.
                        if(updatedJobAidsCount == 0)
                        {
                            Helper.Instance.RemoveKeyFromStore(userJobAidKey);
                            await Akavache.BlobCache.UserAccount.Invalidate(userJobAidKey);
                            return await Task.Run(() => { return Unit.Default; });
                        }
                        // Otherwise the stored list is replaced by the matching entries only and
                        // written back under the same key.
                        myJobAidList.Data = new ReactiveList<LearningObject>(newJobAidsToUpdate);
                        await FlushObject(userJobAidKey, myJobAidList);
                    }
                }
            }
            catch (KeyNotFoundException)
            {

            }

            return await Task.Run(() => { return Unit.Default; });
        }

        public async Task<Unit> StoreMyLearningMetaInformation(LearningObject loObject)
        {
            // An entry whose Id is already listed is updated in place, so the same Id is never
            // appended twice.
            if(await checkIfLOEntryExistsInMyLearning(loObject.Id))
            {
                return await UpdateMyLearningObject(loObject);
            }
            ReactiveList<LearningObject> myLearningList = new ReactiveList<LearningObject>();
            myLearningList.Add(loObject);
            PaginatedObject<LearningObject> pulledObject = null;
            string userAssignmentKey = "MyOfflineLearning";
            try
            {
                if (Helper.Instance.objectStore.ContainsKey(userAssignmentKey))
                {
                    pulledObject = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userAssignmentKey);
                }
                else
                {
                    var dataPresent = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userAssignmentKey).FirstOrDefaultAsync();
                    if (dataPresent != null && dataPresent.Data != null)
                    {
                        pulledObject = CopyOfflineLearningToStore(userAssignmentKey, dataPresent);
                    }
                    else
                    {
                        pulledObject = dataPresent;
                    }
                
                }
                
                // With no list in memory or on disk, a new single-item list is created. Next is
                // null because the local list has no further page.
                if (pulledObject == null)
                {
                    pulledObject = new PaginatedObject<LearningObject>();
                    pulledObject.Data = myLearningList;
                    pulledObject.Next = null;
                }
                else
                {
                    
                    // Appends the new item to the list already in memory or on disk. That list
                    // object is then flushed as a whole.
                    pulledObject.Data.AddRange(myLearningList);
                }
                await FlushObject(userAssignmentKey, pulledObject);
            }
            catch (KeyNotFoundException)
            {
                // A missing cache key starts the list fresh with only this item.
                PaginatedObject<LearningObject> newObj = new PaginatedObject<LearningObject>();
                newObj.Data = myLearningList;
                newObj.Next = null;
                Helper.Instance.SetObjectInStore(userAssignmentKey, newObj);
                await FlushObject(userAssignmentKey, newObj);
            }

            return await Task.Run(() => { return Unit.Default; });
        }

        public async Task<Unit> StoreOfflineLearningMetaInformation(LearningObject loObject)
        {
            // A null item leaves the cache untouched.
            if (loObject == null)
            {
                return await Task.Run(() => { return Unit.Default; });
            }
            
            ReactiveList<LearningObject> myLearningList = new ReactiveList<LearningObject>();
            myLearningList.Add(loObject);
            PaginatedObject<LearningObject> pulledObject = null;
            string userAssignmentKey = "MyOfflineLearning";
            try
            {
                if (Helper.Instance.objectStore.ContainsKey(userAssignmentKey))
                {
                    pulledObject = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userAssignmentKey);
                }
                else
                {
                    var dataPresent = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userAssignmentKey).FirstOrDefaultAsync();
                    if (dataPresent != null && dataPresent.Data != null)
                    {
                        pulledObject = CopyOfflineLearningToStore(userAssignmentKey, dataPresent);
                    }
                    else
                    {
                        pulledObject = dataPresent;
                    }

                }

                if (pulledObject == null)
                {
                    pulledObject = new PaginatedObject<LearningObject>();
                    pulledObject.Data = myLearningList;
                    pulledObject.Next = null;
                    Helper.Instance.SetObjectInStore(userAssignmentKey, pulledObject);
                }
                else
                {
                    // For an existing list, the item is not added to Data. It is copied into the
                    // object store under its own Key, and the list is flushed as it was found.
                    Helper.Instance.CopyToObjectStore(loObject.Key, loObject);
                }
                await FlushObject(userAssignmentKey, pulledObject);
            }
            catch (KeyNotFoundException)
            {
                PaginatedObject<LearningObject> newObj = new PaginatedObject<LearningObject>();
                newObj.Data = myLearningList;
                newObj.Next = null;
                Helper.Instance.SetObjectInStore(userAssignmentKey, newObj);
                await FlushObject(userAssignmentKey, newObj);
            }
            catch (Exception)
            {
                // Any other failure replaces the stored list with a list that holds only this
                // item. Entries that were there before are not carried over.
                pulledObject = new PaginatedObject<LearningObject>();
                pulledObject.Data = myLearningList;
                pulledObject.Next = null;
                Helper.Instance.SetObjectInStore(userAssignmentKey, pulledObject);
                await FlushObject(userAssignmentKey, pulledObject);
            }

            return await Task.Run(() => { return Unit.Default; });
        }

    }
}
