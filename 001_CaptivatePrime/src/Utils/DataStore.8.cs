using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Reactive;
using System.Collections.Concurrent;

using Refit;
using Newtonsoft.Json;
using System.Reactive.Linq;
using Akavache;

using Newtonsoft.Json.Linq;
using System.Reactive.Subjects;
using System.Text.RegularExpressions;
using CaptivatePrime.Views;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        public async Task SaveResponseOffline(string key, string data, string httpmethod)
        {
            string courseId = Helper.Instance.getCurrentRunningOfflineLOId();

            // An empty offline course id means no course is playing offline, so nothing is stored.
            if (Enumerable.Count(courseId).Equals(0))
                return;

            int lastIndexOf = key.IndexOf(':') + 3;
            string prefix = key.Substring(0, lastIndexOf);
            string suffix = key.Substring(lastIndexOf);
            suffix = suffix.Replace("//", "/");
            key = prefix + suffix;

            if (key.Contains("note"))
            {
                Dictionary<string, string> courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
                // The last path segment is taken as the note id and removed from the key, so the
                // key then names the note collection that is looked up in the course data.
                string currentNoteId = key.Substring(key.LastIndexOf('/') + 1);
                key = key.Replace("/" + currentNoteId, "");
                Notes note = null;

                void RemoveNoteFromCourseData(string noteKey)
                {
                    if (courseData.ContainsKey(noteKey))
                    {
                        try
                        {
                            JObject json = JObject.Parse(courseData[noteKey]);
                            JArray jsonData = (JArray)json["data"];
                            // Finds the note by id with a JSONPath filter. If no note matches,
                            // IndexOf returns -1 and RemoveAt throws; the catch then leaves this
                            // entry unchanged.
                            JToken JTokenTodelete = ((JToken)jsonData).SelectToken("$.[?(@.id == '" + currentNoteId + "')]");
                            jsonData.RemoveAt(jsonData.IndexOf(JTokenTodelete));
                            json["data"] = jsonData;
                            courseData[noteKey] = JsonConvert.SerializeObject(json);
                        }
                        catch (Exception) { }
                    }
                }

                async Task RemoveNoteFromNotesList()
                {
                    try
                    {
                        List<Notes> notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                        int index = notesList.FindIndex(x => x.Id == currentNoteId);
                        notesList.RemoveAt(index);
                        // An emptied list is invalidated rather than stored as empty, so a later
                        // read of the notes key finds no entry at all.
                        if (notesList.Count.Equals(0))
                            await BlobCache.UserAccount.InvalidateObject<List<Notes>>(courseId + "_notes");
                        else
                            await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                        object nullObject;
                        // Drops the in-memory copy of the notes list so the next read loads the
                        // updated cached version.
                        Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                    }
                    catch (Exception) { }
                }

                void UpdateNoteInCourseData(string noteKey)
                {
                    try
                    {
                        JObject noteInDatastore = JObject.Parse(courseData[noteKey]);
                        // Only the text attribute is copied from the request body; the other
                        // fields of the cached note stay as they are.
                        noteInDatastore["data"]["attributes"]["text"] = JObject.Parse(data)["data"]["attributes"]["text"];
                        courseData[noteKey] = JsonConvert.SerializeObject(noteInDatastore);
                    }
                    catch (Exception) { }
                }

                async Task UpdateNoteInNotesList()
                {
                    try
                    {
                        JObject json = JObject.Parse(data);
                        List<Notes> notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                        int index = notesList.FindIndex(x => x.Id == currentNoteId);
                        notesList[index].Text = json["data"]["attributes"]["text"].ToString();
                        await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                        object nullObject;
                        Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                    }
                    catch (Exception) { }
                }

                void AddNoteToCourseData(string noteKey)
                {
                    if (courseData.ContainsKey(noteKey))
                    {
                        try
                        {
                            JObject json = JObject.Parse(courseData[noteKey]);
                            JArray jsonData = (JArray)json["data"];
                            JObject newNote = (JObject)JObject.Parse(data)["data"];
                            // The id from the URL replaces any id in the posted body, so the
                            // course data and the notes list share one id.
                            newNote["id"] = currentNoteId;
                            jsonData.Add(newNote);
                            json["data"] = jsonData;
                            courseData[noteKey] = JsonConvert.SerializeObject(json);
                        }
                        catch (Exception) { }
                    }
                }

                async Task AddNoteToNotesList()
                {
                    HttpResponseMessage mockResponse = new HttpResponseMessage();
                    mockResponse.Content = new StringContent(data);
                    List<Notes> notesList = new List<Notes>();
                    // If conversion or the cache read fails, the list stays empty; when conversion
                    // failed, note is still null, and a null entry is then stored.
                    try
                    {
                        note = await jsonApiConverter.Convert<Notes>(mockResponse, null);
                        note.Id = currentNoteId;
                        notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                    }
                    catch (Exception)
                    {
                    }
                    // Runs even after a failed read, so a missing notes list is created holding
                    // just this note.
                    notesList.Add(note);
                    await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                    object nullObject;
                    Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                }

                // DELETE and PATCH go ahead only if the collection key is already cached. Any
                // other method is handled as an add, with no such check.
                if (httpmethod.Equals("DELETE"))
                {
                    if (courseData.ContainsKey(key))
                    {
                        // The notes list is updated before the course data. The course data is
                        // written back only once, after both of its key variants are edited.
                        await RemoveNoteFromNotesList();
                        RemoveNoteFromCourseData(key);
                        // Also edits the same collection under the key with its "resources/.../"
                        // segment removed, because the course data can hold both forms. The
                        // pattern is greedy, so it removes everything from the first "resources/"
                        // up to the last slash.
                        RemoveNoteFromCourseData(Regex.Replace(key, "resources/.*/", ""));

                        await SaveLODataForPlayer(courseId, courseData);
                    }

                }
                else if (httpmethod.Equals("PATCH"))
                {
                    if (courseData.ContainsKey(key))
                    {
                        await UpdateNoteInNotesList();
                        UpdateNoteInCourseData(key);
                        UpdateNoteInCourseData(Regex.Replace(key, "resources/.*/", ""));

                        await SaveLODataForPlayer(courseId, courseData);
                    }
                }
                else
                {
                    await AddNoteToNotesList();
                    AddNoteToCourseData(key);
                    AddNoteToCourseData(Regex.Replace(key, "resources/.*/", ""));

                    await SaveLODataForPlayer(courseId, courseData);
                }

            }
            else if (key.Contains("State"))
            {
                Dictionary<string, string> courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);

                // A state update only overwrites a key that already exists. Unknown state keys are
                // dropped, not added.
                if (courseData.ContainsKey(key))
                {
                    courseData[key] = data;
                    await SaveLODataForPlayer(courseId, courseData);
                }
            }
        }


        public async Task<Dictionary<string, string>> getLODataForPlayer(string loid)
        {
            try
            {
                Dictionary<string, string> loData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(loid);

                return loData;
            }
            catch (Exception e)
            {
                // Any read failure, including a missing entry, gives an empty dictionary instead
                // of an exception.
                return new Dictionary<string, string>();
            }
        }

        public async Task<List<Tuple<string, string, string, string>>> getLRSObject()
        {
            try
            {
                List<Tuple<string, string, string, string>> loData = await BlobCache.UserAccount.GetObject<List<Tuple<string, string, string, string>>>("LRSPost");
                return loData;
            }
            catch (KeyNotFoundException e)
            {
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }
}
