// Stands in for the Xamarin.Forms platform a phone runs under the app: what Android's
// Forms.Init + MainActivity and the page renderers do for the shared code (the main thread, the
// platform services, IsPlatformEnabled, Appearing/Disappearing). Shared by the Phone host and tests/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ZALVEBEX.Phone
{
    /// <summary>One main thread: runs posted work in order on the thread that calls Run().</summary>
    public sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        volatile Thread thread;
        volatile bool stopRequested;

        /// <summary>An exception thrown by posted work (e.g. from an async void handler); the loop goes on.</summary>
        public event Action<Exception> Error;

        /// <summary>Runs on the loop thread after each piece of posted work (the platform's page check).</summary>
        internal Action AfterWork;

        public bool OnLoopThread => Thread.CurrentThread == thread;

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (OnLoopThread) { d(state); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Installs itself as SynchronizationContext.Current and runs posted work until Stop().</summary>
        public void Run()
        {
            var previous = Current;
            SetSynchronizationContext(this);
            thread = Thread.CurrentThread;
            try
            {
                while (!stopRequested)
                {
                    var (d, state) = queue.Take();
                    try { d(state); } catch (Exception e) { Report(e); }
                    try { AfterWork?.Invoke(); } catch (Exception e) { Report(e); }
                }
            }
            finally
            {
                stopRequested = false; // a later Run() starts afresh
                thread = null;
                SetSynchronizationContext(previous);
            }
        }

        public void Stop()
        {
            stopRequested = true;
            Post(_ => { }, null); // wakes Take()
        }

        void Report(Exception e)
        {
            var handler = Error;
            if (handler != null) handler(e); else Console.Error.WriteLine(e);
        }
    }

    public static class PhonePlatform
    {
        static MainLoop loop;
        static Application app;
        static List<Page> shown = new List<Page>();
        static bool registered;

        /// <summary>Raised on the loop thread when the page a person sees changes (after Appearing was sent).</summary>
        public static event Action<Page> VisiblePageChanged;

        /// <summary>pt-BR, Device.PlatformServices (Android), system resources, deserializer, Device.Info. Idempotent.</summary>
        public static void Init(MainLoop mainLoop)
        {
            var ptBR = CultureInfo.GetCultureInfo("pt-BR");
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = ptBR;
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = ptBR;

            loop = mainLoop;
            loop.AfterWork = CheckVisiblePage;
            if (!registered)
            {
                Device.PlatformServices = new Services(); // Device's getters throw until these are set
                Device.Info = new Screen();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                DependencyService.Register<IDeserializer, MemoryDeserializer>();
                registered = true;
            }
        }

        /// <summary>Platform-enables the app's pages and views as they appear and sends Appearing/Disappearing.</summary>
        public static void Attach(Application application)
        {
            app = application;
            shown = new List<Page>();
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Enable(application.MainPage); };
            application.DescendantAdded += (s, e) => Enable(e.Element);
            application.ModalPushing += (s, e) => Enable(e.Modal);
            Enable(application.MainPage);
        }

        /// <summary>The page a person sees: modal on top, else MainPage through NavigationPage/TabbedPage.</summary>
        public static Page VisiblePage(Application application) => Chain(application).LastOrDefault();

        /// <summary>The pages on screen, outermost first (e.g. NavigationPage, TabbedPage, its current tab).</summary>
        public static List<Page> Chain(Application application)
        {
            var chain = new List<Page>();
            Page page = application?.MainPage;
            var modals = page?.Navigation.ModalStack;
            if (modals != null && modals.Count > 0) page = modals[modals.Count - 1];
            while (page != null)
            {
                chain.Add(page);
                if (page is FlyoutPage f) page = f.IsPresented ? f.Flyout : f.Detail;
                else page = (page as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        /// <summary>Sets IsPlatformEnabled on an element and all it holds (content, title view, realized cells).</summary>
        internal static void Enable(Element element)
        {
            if (element == null) return;
            if (element is VisualElement v) v.IsPlatformEnabled = true;
            if (element is Page page && NavigationPage.GetTitleView(page) is View title) Enable(title);
            if (element is ViewCell cell) Enable(cell.View);
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Enable(child);
        }

        // After each piece of posted work: when the visible page changed, send what a renderer sends.
        internal static void CheckVisiblePage()
        {
            if (app == null) return;
            var now = Chain(app);
            if (now.SequenceEqual(shown)) return;
            var before = shown;
            shown = now;
            foreach (var page in Enumerable.Reverse(before).Where(p => !now.Contains(p))) page.SendDisappearing();
            foreach (var page in now) { Enable(page); if (!before.Contains(page)) page.SendAppearing(); }
            if (now.LastOrDefault() != before.LastOrDefault()) VisiblePageChanged?.Invoke(now.LastOrDefault());
        }

        // Animations finish at once: while the ticker is on, signals follow each other without waiting.
        sealed class InstantTicker : Ticker
        {
            bool running;
            protected override void EnableTimer() { running = true; while (running) SendSignals(16); }
            protected override void DisableTimer() => running = false;
        }

        sealed class Screen : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        // Application.Properties, kept in memory; synchronous because XF reads it with .Result.
        sealed class MemoryDeserializer : IDeserializer
        {
            static IDictionary<string, object> saved = new Dictionary<string, object>();
            public Task<IDictionary<string, object>> DeserializePropertiesAsync() =>
                Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(saved));
            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                saved = new Dictionary<string, object>(properties);
                return Task.CompletedTask;
            }
        }

        sealed class Services : IPlatformServices
        {
            public bool IsInvokeRequired => !loop.OnLoopThread;
            public OSAppTheme RequestedTheme =>
                (Environment.GetEnvironmentVariable("ZALVEBEX_THEME") ?? "").ToLowerInvariant() switch
                { "dark" => OSAppTheme.Dark, "light" => OSAppTheme.Light, _ => OSAppTheme.Unspecified };
            public string RuntimePlatform => Device.Android;
            public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);
            public Ticker CreateTicker() => new InstantTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) =>
                string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            public Color GetNamedColor(string name) => Color.Default;
            // Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption (Android's sizes)
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
                new double[] { 14, 10, 14, 17, 22, 16, 96, 24, 16, 12 }[(int)size];
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
                new SizeRequest(new Size(100, 40));
            // No network for images here: an image address gives an empty picture.
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                Task.FromResult<Stream>(new MemoryStream());
            // Only renderers use it (to cache downloaded images); none runs here.
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no image cache on the stand-in phone");
            public void OpenUriAction(Uri uri) => Console.WriteLine($"[phone] opens {uri}");
            public void QuitApplication() { Console.WriteLine("[phone] the app quits"); loop.Stop(); }
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => loop.Post(__ =>
                {
                    if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else lock (Timers) { Timers.Remove(timer); timer.Dispose(); }
                }, null));
                lock (Timers) Timers.Add(timer);
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }

        static readonly HashSet<Timer> Timers = new HashSet<Timer>(); // keeps running timers from being collected
    }
}
