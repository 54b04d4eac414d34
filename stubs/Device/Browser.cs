/*
 * The phone's web. A WebView's page loads as the phone's browser engine loads it: each address on
 * the way goes to the view's Navigating (which may cancel it), HTTP redirects are followed, an
 * address of another scheme (the app's own, with the sign-in code) is handed to the app as a VIEW
 * intent, and Navigated ends a load. A web address opened outside a view goes to the browser app,
 * which loads it the same way over the app. A page shows as its title, else its first text.
 * A web view for which the Android head exports a renderer (the nearest one of its type, as Forms
 * finds it) is drawn through that renderer, whose Android web view loads the page: its client may
 * answer the first request itself (ShouldInterceptRequest) and is asked about each redirect
 * (ShouldOverrideUrlLoading) and told of the page's end (OnPageFinished); the script interfaces
 * that the renderer adds are the page's (Native).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using WebView = Xamarin.Forms.WebView;

namespace Device
{
    sealed class Browser
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        readonly Phone phone;
        readonly ConditionalWeakTable<WebView, WebPage> pages = new ConditionalWeakTable<WebView, WebPage>();
        readonly ConditionalWeakTable<Android.Webkit.WebView, WebView> natives = new ConditionalWeakTable<Android.Webkit.WebView, WebView>();
        WebView attaching;
        int loading;
        int externalLoad;
        string externalUrl;
        string externalText;

        public Browser(Phone phone)
        {
            this.phone = phone;
            Android.Webkit.WebView.PageLoader = LoadNative;
        }

        /// <summary>True while a page loads.</summary>
        public bool Loading => Volatile.Read(ref loading) > 0;

        /// <summary>The browser app's page while it is open over the app, else null.</summary>
        public string External => externalUrl == null ? null : (externalText ?? "(loading)") + " <" + externalUrl + ">";

        /// <summary>What a web view shows.</summary>
        public sealed class WebPage
        {
            public string Url;
            public string Text;
            public bool Loading;
            public int Load;
            public Android.Webkit.WebView Native;
            public readonly List<string> History = new List<string>();

            public string Describe()
            {
                return (Loading ? "(loading) " : Text != null ? Text + " " : "") + (Url == null ? "(blank)" : "<" + Url + ">");
            }
        }

        /// <summary>The page of a web view; the first time, its source starts loading and its changes are followed.</summary>
        public WebPage Watch(WebView view)
        {
            if (pages.TryGetValue(view, out var page))
            {
                return page;
            }
            page = new WebPage();
            pages.Add(view, page);
            var renderer = Registrar.Registered.GetHandlerType(view.GetType());
            if (renderer == null || !typeof(WebViewRenderer).IsAssignableFrom(renderer))
            {
                renderer = null;
                view.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == WebView.SourceProperty.PropertyName)
                    {
                        Show(view, page);
                    }
                };
            }
            var controller = (IWebViewController)view;
            controller.GoBackRequested += (sender, e) =>
            {
                if (page.History.Count > 1)
                {
                    page.History.RemoveAt(page.History.Count - 1);
                    var back = page.History[page.History.Count - 1];
                    page.History.RemoveAt(page.History.Count - 1);
                    Load(view, page, back);
                }
            };
            controller.ReloadRequested += (sender, e) =>
            {
                if (page.History.Count > 0)
                {
                    var url = page.History[page.History.Count - 1];
                    page.History.RemoveAt(page.History.Count - 1);
                    Load(view, page, url);
                }
            };
            if (renderer == null)
            {
                Show(view, page);
                return page;
            }
            attaching = view;
            try
            {
                ((IVisualElementRenderer)Activator.CreateInstance(renderer, Forms.Context)).SetElement(view);
            }
            catch (Exception e)
            {
                phone.Platform.Report(e);
            }
            finally
            {
                attaching = null;
            }
            return page;
        }

        /// <summary>The Android web view that draws a web view, or null.</summary>
        public Android.Webkit.WebView Native(WebView view)
        {
            return pages.TryGetValue(view, out var page) ? page.Native : null;
        }

        /// <summary>An Android web view's LoadUrl: the web view it draws loads the address through it.</summary>
        void LoadNative(Android.Webkit.WebView native, string url)
        {
            if (!natives.TryGetValue(native, out var view))
            {
                if (attaching == null)
                {
                    return;
                }
                natives.Add(native, view = attaching);
            }
            if (pages.TryGetValue(view, out var page))
            {
                page.Native = native;
                Load(view, page, url);
            }
        }

        void Show(WebView view, WebPage page)
        {
            switch (view.Source)
            {
                case UrlWebViewSource source when !string.IsNullOrEmpty(source.Url):
                    Load(view, page, source.Url);
                    break;
                case HtmlWebViewSource html:
                    page.Load++;
                    page.Loading = false;
                    page.Url = html.BaseUrl ?? "(html)";
                    page.Text = TextOf(html.Html);
                    ((IWebViewController)view).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, html, page.Url, WebNavigationResult.Success));
                    break;
            }
        }

        void Load(WebView view, WebPage page, string url)
        {
            var load = ++page.Load;
            page.Loading = true;
            var controller = (IWebViewController)view;
            var native = page.Native;
            Run(async () =>
            {
                var first = true;
                var result = await Follow(url, next => phone.Platform.Run(() =>
                {
                    if (load != page.Load)
                    {
                        return false;
                    }
                    var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = next }, next);
                    controller.SendNavigating(args);
                    // Android asks the client about a redirect, not about the address it was told to load.
                    var redirected = !first && native?.WebViewClient?.ShouldOverrideUrlLoading(native, new WebResourceRequest(next)) == true;
                    first = false;
                    return !args.Cancel && !redirected;
                }), native);
                phone.Platform.Run(() =>
                {
                    if (load != page.Load)
                    {
                        return false;
                    }
                    page.Loading = false;
                    if (result != null)
                    {
                        page.Url = result.Value.Url;
                        page.Text = result.Value.Text;
                        page.History.Add(result.Value.Url);
                        controller.CanGoBack = page.History.Count > 1;
                        native?.WebViewClient?.OnPageFinished(native, result.Value.Url);
                        controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, view.Source, result.Value.Url,
                            result.Value.Ok ? WebNavigationResult.Success : WebNavigationResult.Failure));
                    }
                    return true;
                });
            });
        }

        /// <summary>A web address opened outside a web view: the browser app loads it over the app.</summary>
        public void OpenExternal(string url)
        {
            var load = Interlocked.Increment(ref externalLoad);
            phone.Platform.BeginInvokeOnMainThread(() =>
            {
                externalUrl = url;
                externalText = null;
                phone.ToBrowser();
            });
            Run(async () =>
            {
                var result = await Follow(url, next => load == Volatile.Read(ref externalLoad), null);
                phone.Platform.BeginInvokeOnMainThread(() =>
                {
                    if (result != null && load == externalLoad && externalUrl != null)
                    {
                        externalUrl = result.Value.Url;
                        externalText = result.Value.Text;
                    }
                });
            });
        }

        /// <summary>Closes the browser app (on the main thread); false when it was not open.</summary>
        public bool CloseExternal()
        {
            if (externalUrl == null)
            {
                return false;
            }
            externalUrl = null;
            Interlocked.Increment(ref externalLoad);
            return true;
        }

        void Run(Func<Task> work)
        {
            Interlocked.Increment(ref loading);
            Task.Run(async () =>
            {
                try
                {
                    await work();
                }
                catch (Exception e)
                {
                    phone.Note("! web: " + e.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref loading);
                }
            });
        }

        /// <summary>
        /// Loads an address step by step; null when a step was cancelled or the address went to the
        /// app, else the final address, what the page shows and whether it loaded. An Android web
        /// view's client may answer the first request itself.
        /// </summary>
        async Task<(string Url, string Text, bool Ok)?> Follow(string url, Func<string, bool> allow, Android.Webkit.WebView native)
        {
            for (var step = 0; step < 20; step++)
            {
                if (!allow(url))
                {
                    return null;
                }
                var answer = step == 0 ? native?.WebViewClient?.ShouldInterceptRequest(native, new WebResourceRequest(url)) : null;
                if (answer != null)
                {
                    using var reader = new StreamReader(answer.Data ?? Stream.Null);
                    return (url, Shown(answer.MimeType ?? "", await reader.ReadToEndAsync()), answer.StatusCode >= 200 && answer.StatusCode < 300);
                }
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    return (url, "(not an address)", false);
                }
                switch (uri.Scheme)
                {
                    case "about":
                        return (url, null, true);
                    case "file":
                        return File.Exists(uri.LocalPath) ? (url, TextOf(File.ReadAllText(uri.LocalPath)), true) : (url, "(no such file)", false);
                    case "http":
                    case "https":
                        break;
                    default:
                        phone.Open(url);
                        return null;
                }
                try
                {
                    using var response = await http.GetAsync(uri);
                    var code = (int)response.StatusCode;
                    var location = response.Headers.Location;
                    if (code >= 300 && code < 400 && location != null)
                    {
                        url = location.IsAbsoluteUri ? location.OriginalString : new Uri(uri, location).AbsoluteUri;
                        continue;
                    }
                    var body = await response.Content.ReadAsStringAsync();
                    var text = Shown(response.Content.Headers.ContentType?.MediaType ?? "", body);
                    return (url, (response.IsSuccessStatusCode ? "" : code + " ") + text, response.IsSuccessStatusCode);
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    return (url, "(" + e.Message + ")", false);
                }
            }
            return (url, "(too many redirects)", false);
        }

        /// <summary>What a page of the type shows: an HTML page's title or text, a text, else its type.</summary>
        static string Shown(string type, string body)
        {
            return type.Contains("html") ? TextOf(body) : type.StartsWith("text/") || type.Contains("json") ? Screen.Clean(body) : "(" + type + ")";
        }

        /// <summary>An HTML page's title, else its first text.</summary>
        static string TextOf(string html)
        {
            var title = Regex.Match(html ?? "", "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (title.Success && Screen.Clean(WebUtility.HtmlDecode(title.Groups[1].Value)) is string shown)
            {
                return shown;
            }
            var text = Screen.Clean(Screen.StripTags(html));
            return text == null ? null : text.Length > 80 ? text.Substring(0, 79) + "…" : text;
        }
    }
}
