/*
 * Reads the learning server's JSON:API documents into the Model classes. "data" holds one resource
 * or a list; each resource's "attributes" fill the properties of the same name, and each property
 * marked [JsApiRel("name")] is filled from the resource's "relationships.name" linkage with the
 * related resources of "data" and "included" (a resource that the document does not hold is made
 * with its id and type only). "links.next" becomes the next-page link of a PaginatedObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using ReactiveUI;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using CaptivatePrime.Model;

namespace CaptivatePrime.Services.Api
{
    /// <summary>
    /// Turns a server response into Model objects: the response methods read the body as text,
    /// parse it, narrow it with Select when a key is given, and hand the result to a new Document
    /// that builds the items. Convert and ConvertNotification keep only the first item of "data",
    /// the list methods keep every item, and ConvertPaginatedObject adds the "next" link from the
    /// document's "links". Each conversion gets its own Document, so built objects are shared only
    /// within one response.
    /// </summary>
    public class JsonApiConverter : IJsonApiConverter
    {
        public async Task<string> getResponse(HttpResponseMessage resp)
        {
            return await resp.Content.ReadAsStringAsync();
        }

        public async Task<string> ExtractJsonAsString(HttpResponseMessage resp)
        {
            return await getResponse(resp);
        }

        public async Task<JToken> ExtractJsonContent(HttpResponseMessage resp)
        {
            return JToken.Parse(await getResponse(resp));
        }

        public async Task<V> Convert<V>(HttpResponseMessage hm, string key = null) where V : PrimeJsonApiResponseBase
        {
            // No token source is passed, so this conversion cannot be cancelled; an empty or
            // absent "data" gives null through FirstOrDefault.
            var document = new Document(Select(await ExtractJsonContent(hm), key), null);
            // Items is lazy, so FirstOrDefault builds only the first resource and whatever it
            // links to.
            return document.Items<V>().FirstOrDefault();
        }

        public Task<V> ConvertNotification<V>(string json) where V : PrimeJsonApiResponseBase
        {
            var document = new Document(JToken.Parse(json), null);
            return Task.FromResult(document.Items<V>().FirstOrDefault());
        }

        public async Task<ReactiveList<V>> ConvertList<V>(HttpResponseMessage hm, string key, CancellationTokenSource tokenSource, bool cancel = true) where V : PrimeJsonApiResponseBase
        {
            return (await ConvertPaginatedList<V>(hm, key, tokenSource, cancel)).Item1;
        }

        public async Task<PaginatedObject<V>> ConvertPaginatedObject<V>(HttpResponseMessage hm, string key, CancellationTokenSource tokenSource, bool cancel = true) where V : PrimeJsonApiResponseBase
        {
            var list = await ConvertPaginatedList<V>(hm, key, tokenSource, cancel);
            // Next is null when the document has no "links" or no "next" in it; otherwise the
            // "next" value is read as a string.
            return new PaginatedObject<V> { Data = list.Item1, Next = list.Item2?.SelectToken("$.next")?.ToObject<string>() };
        }

        public async Task<Tuple<ReactiveList<V>, JToken>> ConvertPaginatedList<V>(HttpResponseMessage hm, string key, CancellationTokenSource tokenSource, bool cancel = true) where V : PrimeJsonApiResponseBase
        {
            var json = Select(await ExtractJsonContent(hm), key);
            // With cancel false the token source is ignored, so conversion runs to the end even
            // after the caller cancels.
            var document = new Document(json, cancel ? tokenSource : null);
            // Filling the list enumerates Items, so Check runs before each resource and a
            // cancellation throws OperationCanceledException out of this method.
            var list = new ReactiveList<V>(document.Items<V>());
            return Tuple.Create(list, json is JObject root ? root["links"] : null);
        }

        public Task<PaginatedObject<V>> ConvertJsonToObject<V>(HttpResponseMessage hm) where V : PrimeJsonApiResponseBase
        {
            return ConvertPaginatedObject<V>(hm, null, null, false);
        }

        /// <summary>
        /// The key names a property of the body that holds the document; without it, or when the
        /// body has no such property, the whole body is the document.
        /// </summary>
        static JToken Select(JToken json, string key)
        {
            // For example, with key "result" and body {"result":{...}} the inner object is used;
            // if "result" is an array or missing, the whole body is used.
            return key != null && json is JObject root && root[key] is JObject inner ? inner : json;
        }

        /// <summary>
        /// One document: its resources by type and id, and the objects already made from them, so
        /// that a resource linked from several places (or from itself) is made once.
        /// </summary>
        sealed class Document
        {
            static readonly JsonSerializer serializer = new JsonSerializer();
            readonly JToken data;
            readonly CancellationTokenSource tokenSource;
            readonly Dictionary<string, JObject> resources = new Dictionary<string, JObject>();
            readonly Dictionary<string, object> made = new Dictionary<string, object>();

            public Document(JToken json, CancellationTokenSource tokenSource)
            {
                this.tokenSource = tokenSource;
                // A body that is not an object, such as a top-level array, has no "data", so Items
                // yields nothing.
                data = json is JObject root ? root["data"] : null;
                var all = Resources(data).Concat(Resources(json is JObject r ? r["included"] : null));
                foreach (var resource in all)
                {
                    var id = ResourceKey(resource);
                    // The first resource with a given type and id is kept, so one in "data" wins
                    // over a duplicate in "included".
                    if (!resources.ContainsKey(id)) resources[id] = resource;
                }
            }

            public IEnumerable<V> Items<V>() where V : PrimeJsonApiResponseBase
            {
                foreach (var resource in Resources(data))
                {
                    Check();
                    yield return (V)Make(resource, typeof(V));
                }
            }

            static IEnumerable<JObject> Resources(JToken token)
            {
                if (token is JObject one) return new[] { one };
                if (token is JArray many) return many.OfType<JObject>();
                return Enumerable.Empty<JObject>();
            }

            static string ResourceKey(JObject resource)
            {
                // Joining type and id keeps equal ids of different types apart, e.g. type "course"
                // with id "7" gives "course_7".
                return (string)resource["type"] + "_" + (string)resource["id"];
            }

            void Check()
            {
                if (tokenSource != null && tokenSource.IsCancellationRequested)
                    throw new OperationCanceledException(tokenSource.Token);
            }

            object Make(JObject resource, Type type)
            {
                // The target type is part of the key, so one resource read into two property types
                // gives two separate objects.
                var key = ResourceKey(resource) + "_" + type.FullName;
                if (made.TryGetValue(key, out var done)) return done;
                var attributes = resource["attributes"] as JObject;
                // A resource without "attributes" is made with the type's parameterless
                // constructor and gets only Id and Type.
                var item = (PrimeJsonApiResponseBase)(attributes != null ? attributes.ToObject(type, serializer) : Activator.CreateInstance(type));
                // The object is cached before its relationships are filled, so a cycle back to it
                // returns this half-built object instead of recursing forever.
                made[key] = item;
                item.Id = (string)resource["id"];
                item.Type = (string)resource["type"];
                foreach (var property in type.GetProperties())
                {
                    var rel = property.GetCustomAttribute<JsApiRelAttribute>();
                    var linkage = rel == null ? null : resource["relationships"]?[rel.Name]?["data"];
                    // Properties without the attribute, with no or null linkage, or without a
                    // setter are left as the attributes set them.
                    if (linkage == null || linkage.Type == JTokenType.Null || !property.CanWrite) continue;
                    // An array linkage fills a list property; a single object linkage fills a
                    // single-valued property.
                    property.SetValue(item, linkage is JArray links ? MakeList(links, property.PropertyType) : Linked((JObject)linkage, property.PropertyType));
                }
                return item;
            }

            object Linked(JObject link, Type type)
            {
                // A target missing from the document is made from the link itself, which holds
                // only type and id, so it has no attribute values.
                return resources.TryGetValue(ResourceKey(link), out var resource) ? Make(resource, type) : Make(link, type);
            }

            object MakeList(JArray links, Type listType)
            {
                var element = listType.GetGenericArguments()[0];
                // An interface such as IList<T> is filled as List<T>; any other list type is
                // created directly and needs a parameterless constructor and IList.
                var concrete = listType.IsInterface ? typeof(List<>).MakeGenericType(element) : listType;
                var list = (IList)Activator.CreateInstance(concrete);
                // Entries of the linkage array that are not objects are skipped.
                foreach (var link in links.OfType<JObject>())
                {
                    list.Add(Linked(link, element));
                }
                return list;
            }
        }
    }
}
