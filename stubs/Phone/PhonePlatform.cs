// Stand-in for the Xamarin.Forms platform of a phone (what Forms.Init sets up on Android): the
// platform services on one UI thread (main-thread queue, timers, ticker, named sizes, native sizes),
// the device info, and the system resources Application needs. Set up once per process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace LanneRex.Phone
{
    public static class PhonePlatform
    {
        private static readonly object Gate = new object();
        private static UiThread _ui;

        /// <summary>Screen size in device-independent units (a common Android phone).</summary>
        public const double ScreenWidth = 360, ScreenHeight = 740, Density = 3;

        /// <summary>The UI thread; set by Init.</summary>
        public static UiThread Ui => _ui ?? throw new InvalidOperationException("PhonePlatform.Init was not called");

        /// <summary>Raised when the app asks the platform to open an address (Device.OpenUri).</summary>
        public static event Action<Uri> UriOpened;

        /// <summary>Raised when the app asks to quit.</summary>
        public static event Action QuitRequested;

        internal static void RaiseUriOpened(Uri uri) => UriOpened?.Invoke(uri);
        internal static void RaiseQuit() => QuitRequested?.Invoke();

        /// <summary>Sets up Xamarin.Forms for this process, once: later calls do nothing.</summary>
        public static void Init()
        {
            lock (Gate)
            {
                if (_ui != null)
                    return;
                // A phone has a documents folder, where the app saves PDFs and photos.
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
                // The phone is set to Italian, the app's language.
                var culture = new CultureInfo("it-IT");
                // Forms.Init leaves the culture alone, but this stub sets it-IT as the default for
                // new threads here and for the UI thread inside the call below.
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
                _ui = new UiThread();
                _ui.Invoke(() =>
                {
                    CultureInfo.CurrentCulture = culture;
                    CultureInfo.CurrentUICulture = culture;
                    Device.PlatformServices = new PlatformServices(_ui);
                    Device.Info = new PhoneDeviceInfo();
                    Device.SetIdiom(TargetIdiom.Phone);
                    Device.SetFlowDirection(FlowDirection.LeftToRight);
                    Device.SetFlags(new List<string>());
                    DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
                });
            }
        }
    }

    internal sealed class PlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly UiThread _ui;

        public PlatformServices(UiThread ui) => _ui = ui;

        public bool IsInvokeRequired => !_ui.IsCurrent;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This is always Light, whereas the Android platform follows the system dark-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _ui.Post(action);

        public Ticker CreateTicker() => new PhoneTicker(_ui);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Default: return targetElementType == typeof(Button) ? 14 : 14;
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage();

        /// <summary>
        /// This only raises UriOpened and nothing opens, unlike Android, which starts an activity
        /// for the address.
        /// </summary>
        public void OpenUriAction(Uri uri) => PhonePlatform.RaiseUriOpened(uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _ui.Post(() =>
            {
                bool again;
                try { again = callback(); }
                catch { timer.Dispose(); throw; }
                if (again)
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => PhonePlatform.RaiseQuit();

        /// <summary>A rough size: text 8 units a character, 20 a line; anything else 40 x 40.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text;
            var size = text != null ? new Size(Math.Min(text.Length * 8, double.IsInfinity(widthConstraint) ? double.MaxValue : widthConstraint), 20) : new Size(40, 40);
            // The rough size serves as both request and minimum, whereas the Android platform
            // measures the native view.
            return new SizeRequest(size, size);
        }
    }

    internal sealed class PhoneTicker : Ticker
    {
        private readonly UiThread _ui;
        private Timer _timer;

        public PhoneTicker(UiThread ui) => _ui = ui;

        protected override void EnableTimer()
        {
            _timer?.Dispose();
            // The ticker fires every 16 ms on a thread-pool timer and always reports a 16 ms step,
            // however late the post runs, whereas Android's ticker follows display frames.
            _timer = new Timer(_ => _ui.Post(() => SendSignals(16)), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 1080 by 2220 pixels from the constants above, while Android reads
        /// the device's display metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(PhonePlatform.ScreenWidth * PhonePlatform.Density, PhonePlatform.ScreenHeight * PhonePlatform.Density);
        public override Size ScaledScreenSize => new Size(PhonePlatform.ScreenWidth, PhonePlatform.ScreenHeight);
        public override double ScalingFactor => PhonePlatform.Density;
    }

    /// <summary>The platform's default styles (Device.Styles), as Android gives them.</summary>
    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// These are fixed sizes whatever font scale the phone has, whereas Android takes them from
        /// its theme's text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            void Add(string key, double size, FontAttributes attributes = FontAttributes.None)
            {
                var style = new Style(typeof(Label));
                style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = size });
                style.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = attributes });
                dictionary[key] = style;
            }
            Add(Device.Styles.TitleStyleKey, 24, FontAttributes.Bold);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.BodyStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return dictionary;
        }
    }

    /// <summary>The app's private storage, a folder in the phone's data folder.</summary>
    internal sealed class FolderStorage : IIsolatedStorageFile
    {
        private static string Root => Path.Combine(Xamarin.Essentials.PhoneStore.DataFolder, "isolated");

        private static string Full(string path) => Path.Combine(Root, path);

        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
