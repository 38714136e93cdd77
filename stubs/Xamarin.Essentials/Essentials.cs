// Stand-in for the platform half of Xamarin.Essentials (the phone's browser and file viewer,
// main thread, preferences and secure storage) on this machine. Only the members the app calls,
// with the package's exact signatures so the app's compiled calls bind here at run time.
// Preferences and secure storage live in a JSON file in the phone's data folder
// (LANNEREX_PHONE_DATA, default ~/.lannerex-phone), so they survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>The phone's browser and file viewer: records what was opened and tells the host.</summary>
    public static class Launcher
    {
        private static readonly object Gate = new object();
        private static readonly List<string> _opened = new List<string>();

        /// <summary>Raised with the address or file path each time something is opened.</summary>
        public static event Action<string> Opened;

        /// <summary>Addresses and file paths opened so far, oldest first.</summary>
        public static IReadOnlyList<string> OpenedItems
        {
            get { lock (Gate) return _opened.ToArray(); }
        }

        /// <summary>Forgets what was opened (a fresh phone).</summary>
        public static void ClearOpened()
        {
            lock (Gate) _opened.Clear();
        }

        private static void Open(string what)
        {
            lock (Gate) _opened.Add(what);
            Opened?.Invoke(what);
        }

        public static Task<bool> TryOpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                return Task.FromResult(false);
            Open(uri);
            return Task.FromResult(true);
        }

        public static Task OpenAsync(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                throw new ArgumentNullException(nameof(uri));
            Open(uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(OpenFileRequest request)
        {
            if (request?.File?.FullPath == null)
                throw new ArgumentNullException(nameof(request));
            Open(request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public class OpenFileRequest
    {
        public OpenFileRequest() { }

        public OpenFileRequest(string title, ReadOnlyFile file)
        {
            Title = title;
            File = file;
        }

        public string Title { get; set; }

        public ReadOnlyFile File { get; set; }
    }

    public class FileBase
    {
        internal FileBase(string fullPath)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
            FileName = Path.GetFileName(fullPath);
        }

        public FileBase(FileBase file)
        {
            FullPath = file.FullPath;
            ContentType = file.ContentType;
            FileName = file.FileName;
        }

        public string FullPath { get; internal set; }

        public string ContentType { get; set; }

        public string FileName { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }

        public ReadOnlyFile(string fullPath, string contentType) : base(fullPath)
        {
            ContentType = contentType;
        }

        public ReadOnlyFile(FileBase file) : base(file) { }
    }

    public static class MainThread
    {
        /// <summary>Runs the action on the phone's UI thread, through Xamarin.Forms.</summary>
        public static void BeginInvokeOnMainThread(Action action) =>
            global::Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
    }


    public static class Preferences
    {
        public static string Get(string key, string defaultValue) =>
            PhoneStore.Get("preferences", key, out var value) ? value : defaultValue;

        public static long Get(string key, long defaultValue) =>
            PhoneStore.Get("preferences", key, out var value) && long.TryParse(value, out var number) ? number : defaultValue;

        public static void Set(string key, string value)
        {
            if (value == null)
                PhoneStore.Remove("preferences", key);
            else
                PhoneStore.Set("preferences", key, value);
        }

        public static void Set(string key, long value) =>
            PhoneStore.Set("preferences", key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public static void Remove(string key) => PhoneStore.Remove("preferences", key);

        public static bool ContainsKey(string key) => PhoneStore.Get("preferences", key, out _);

        public static void Clear() => PhoneStore.Clear("preferences");
    }

    public static class SecureStorage
    {
        public static Task<string> GetAsync(string key) =>
            Task.FromResult(PhoneStore.Get("secure", key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            PhoneStore.Set("secure", key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => PhoneStore.Remove("secure", key);

        public static void RemoveAll() => PhoneStore.Clear("secure");
    }

    /// <summary>
    /// The phone's data folder: one JSON file (store.json) with a section per store.
    /// The folder is LANNEREX_PHONE_DATA, else ~/.lannerex-phone; read on every call, so a
    /// test can point a fresh phone at another folder.
    /// </summary>
    public static class PhoneStore
    {
        private static readonly object Gate = new object();

        public static string DataFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("LANNEREX_PHONE_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lannerex-phone");
                return folder;
            }
        }

        public static string FilePath => Path.Combine(DataFolder, "store.json");

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new Dictionary<string, Dictionary<string, string>>();
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                ?? new Dictionary<string, Dictionary<string, string>>();
        }

        private static void Save(Dictionary<string, Dictionary<string, string>> data)
        {
            Directory.CreateDirectory(DataFolder);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(data, Formatting.Indented));
            if (File.Exists(FilePath))
                File.Replace(temp, FilePath, null);
            else
                File.Move(temp, FilePath);
        }

        internal static bool Get(string store, string key, out string value)
        {
            lock (Gate)
            {
                value = null;
                return Load().TryGetValue(store, out var section) && section.TryGetValue(key, out value);
            }
        }

        internal static void Set(string store, string key, string value)
        {
            lock (Gate)
            {
                var data = Load();
                if (!data.TryGetValue(store, out var section))
                    data[store] = section = new Dictionary<string, string>();
                section[key] = value;
                Save(data);
            }
        }

        internal static bool Remove(string store, string key)
        {
            lock (Gate)
            {
                var data = Load();
                if (!data.TryGetValue(store, out var section) || !section.Remove(key))
                    return false;
                Save(data);
                return true;
            }
        }

        internal static void Clear(string store)
        {
            lock (Gate)
            {
                var data = Load();
                if (data.Remove(store))
                    Save(data);
            }
        }

        /// <summary>Deletes every saved preference and secret (a phone with a fresh install).</summary>
        public static void ClearAll()
        {
            lock (Gate)
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
        }
    }
}
