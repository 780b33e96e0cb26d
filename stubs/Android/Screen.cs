// Stand-in for the Android renderers of Xamarin.Forms, headless: the page on top is made
// platform-enabled and sent Appearing (the one it covers Disappearing), alerts wait for an
// answer through Phone, web views load their address with HttpClient, and a pop ends a
// turn of the main loop later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;
using Phone = global::Android.App.Phone;

namespace Xamarin.Forms.Platform.Android
{
    static class Screen
    {
        static readonly object subscriber = new();
        static readonly List<global::Android.App.Alert> alerts = new();
        static readonly ConditionalWeakTable<WebView, string> bodies = new();
        static readonly ConditionalWeakTable<NavigationPage, object> navigations = new();
        static Page shown;
        static bool subscribed;

        internal static Page Current
        {
            get
            {
                var main = Application.Current?.MainPage;
                var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
                while (page is IPageContainer<Page> container && container.CurrentPage != null)
                    page = container.CurrentPage;
                return page;
            }
        }

        internal static global::Android.App.Alert Alert
        {
            get { lock (alerts) return alerts.LastOrDefault(); }
        }

        internal static void Reset()
        {
            shown = null;
            lock (alerts)
                alerts.Clear();
        }

        internal static void Load(Application application)
        {
            if (!subscribed)
            {
                subscribed = true;
                Looper.AfterWork += Sync;
                // Only DisplayAlert reaches this stub; action sheets and prompts, sent under other
                // signal names, show nothing, unlike the Android renderer.
                MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (_, a) =>
                {
                    var alert = new global::Android.App.Alert { Title = a.Title, Message = a.Message, Buttons = new[] { a.Accept, a.Cancel }.Where(b => b != null).ToArray(), Answer = button => a.SetResult(button == a.Accept) };
                    lock (alerts)
                        alerts.Add(alert);
                    Phone.Print(alert.ToString());
                });
            }
            Application.SetCurrentApplication(application);
        }

        internal static void Answer(string button)
        {
            var alert = Alert ?? throw new InvalidOperationException("no alert open");
            if (!alert.Buttons.Contains(button))
                throw new ArgumentException("the alert has no button " + button);
            lock (alerts)
                alerts.Remove(alert);
            Phone.Print("answer: " + button);
            Phone.Run(() => alert.Answer(button));
        }

        internal static bool Back()
        {
            var main = Application.Current.MainPage;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            if ((modal ?? main).SendBackButtonPressed())
                return true;
            if (modal == null)
                return false;
            main.Navigation.PopModalAsync();
            return true;
        }

        // After main-thread work: a new page on top appears, enabled, and its web views load.
        static void Sync()
        {
            var top = Current;
            if (top == shown || top == null)
                return;
            shown?.SendDisappearing();
            shown = top;
            var chain = new List<Page>();
            for (Element e = top; e is Page page; e = e.Parent)
                chain.Insert(0, page);
            foreach (var page in chain)
            {
                page.IsPlatformEnabled = true;
                page.SendAppearing();
                // As the Android renderer does, a pop ends on a later turn of the main loop, so a
                // push right after it (not awaited) is queued behind it by the NavigationPage.
                if (page is NavigationPage navigation && !navigations.TryGetValue(navigation, out _))
                {
                    navigations.Add(navigation, null);
                    ((INavigationPageController)navigation).PopRequested += (_, e) => e.Task = Later();
                    ((INavigationPageController)navigation).PopToRootRequested += (_, e) => e.Task = Later();
                }
            }
            foreach (var view in Descendants(top).OfType<WebView>())
                if (!bodies.TryGetValue(view, out _))
                {
                    bodies.Add(view, null);
                    // Answers only the script document.body.innerHTML, as a JSON string of the
                    // loaded body; any other script gets "null", where a real web view would run
                    // it.
                    view.EvaluateJavaScriptRequested += script =>
                        Task.FromResult(script == "document.body.innerHTML" && Body(view) is string body ? JsonSerializer.Serialize(body) : "null");
                    view.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == WebView.SourceProperty.PropertyName)
                            Navigate(view);
                    };
                    Navigate(view);
                }
        }

        static Task<bool> Later()
        {
            var done = new TaskCompletionSource<bool>();
            Looper.Post(() => done.SetResult(true));
            return done.Task;
        }

        static IEnumerable<Element> Descendants(Element element) =>
            ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Append(child));

        internal static string Body(WebView view) => bodies.TryGetValue(view, out var body) ? body : null;

        // Navigating, then the page (an address, or HTML given as source) loads, then Navigated.
        static void Navigate(WebView view)
        {
            var source = view.Source;
            if (source == null)
                return;
            var html = (source as HtmlWebViewSource)?.Html;
            var url = (source as UrlWebViewSource)?.Url ?? (source as HtmlWebViewSource)?.BaseUrl;
            var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            view.SendNavigating(navigating);
            if (navigating.Cancel)
                return;
            var generation = Looper.Generation;
            Looper.Background(() =>
            {
                var result = WebNavigationResult.Success;
                try
                {
                    // Fetched as text without running scripts or loading linked resources, unlike
                    // the Android WebView; any failure makes the result Failure with an empty
                    // page.
                    html ??= PlatformServices.Http.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
                }
                catch (Exception)
                {
                    result = WebNavigationResult.Failure;
                    html = "";
                }
                // Keeps only what lies between the body tags, or the whole text where there are
                // none; Body then serves this instead of a rendered page.
                var body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                Looper.Post(() =>
                {
                    bodies.AddOrUpdate(view, body.Success ? body.Groups[1].Value : html);
                    view.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, result));
                }, generation);
            });
        }
    }
}
