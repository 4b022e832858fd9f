// Stand-in for Android.Content, Android.Content.PM, Android.Content.Res, Android.Net and
// Android.Util of Mono.Android: the members the app calls, doing on this machine what a phone does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Android.Content.PM;
using StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";

        public Resources Resources { get; } = new Resources();
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => PackageManager.Manifest.Attribute("package")?.Value;
        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();
        public AssetManager Assets { get; } = new AssetManager();

        public Java.IO.File GetExternalFilesDir(string type) => Phone.Folder(Path.Combine("files", type ?? string.Empty));

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(Path.Combine(Phone.Folder("shared_prefs").AbsolutePath, name + ".txt"));

        /// <summary>
        /// Every name other than the connectivity service gives null in this stub, unlike Android,
        /// which also returns its other system services.
        /// </summary>
        public object GetSystemService(string name) => name == ConnectivityService ? new Android.Net.ConnectivityManager() : null;

        public virtual void StartActivity(Intent intent) => Phone.StartActivity(this as Android.App.Activity, intent, null);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.Receivers.Add((receiver, filter, this));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => Phone.Receivers.RemoveAll(r => r.Receiver == receiver);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();
        internal Type Component;

        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; set; }
        public string Type { get; private set; }

        public Intent SetType(string type) { Type = type; return this; }
        public Intent PutExtra(string name, object value) { Extras[name] = value; return this; }
        public T GetParcelableExtra<T>(string name) where T : class => Extras.TryGetValue(name, out var v) ? v as T : null;
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;

        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public IntentFilter(string action) { Actions.Add(action); }
        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs { }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        long GetLong(string key, long defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
    }

    /// <summary>Preferences kept as key=value lines in a file of the data folder.</summary>
    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string _file;
        readonly Dictionary<string, string> _values;

        public SharedPreferences(string file)
        {
            _file = file;
            _values = File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
        }

        public string GetString(string key, string defValue) => _values.TryGetValue(key, out var v) ? v : defValue;
        public bool GetBoolean(string key, bool defValue) => _values.TryGetValue(key, out var v) ? bool.Parse(v) : defValue;
        public long GetLong(string key, long defValue) => _values.TryGetValue(key, out var v) ? long.Parse(v) : defValue;
        /// <summary>
        /// The editor is this same object in this stub, so each Put or Remove is seen by Get at
        /// once, even before Apply, unlike Android, where editor changes show only after apply or
        /// commit.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public ISharedPreferencesEditor PutString(string key, string value) { _values[key] = value; return this; }
        public ISharedPreferencesEditor PutBoolean(string key, bool value) { _values[key] = value.ToString(); return this; }
        public ISharedPreferencesEditor PutLong(string key, long value) { _values[key] = value.ToString(); return this; }
        public ISharedPreferencesEditor Remove(string key) { _values.Remove(key); return this; }
        /// <summary>
        /// The file is written at once on the calling thread in this stub, unlike Android, where
        /// apply updates memory and writes to disk in the background.
        /// </summary>
        public void Apply() => File.WriteAllLines(_file, _values.Select(p => p.Key + "=" + p.Value));
    }

    public class Resources : Java.Lang.Object
    {
        /// <summary>
        /// These metrics are fixed at density 2 and width 720 pixels in this stub, unlike Android,
        /// which reports the real screen.
        /// </summary>
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }

    /// <summary>Opens the files of the app's Assets folder, copied beside the app's assembly.</summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Phone.AppFolder, "Assets", fileName));
    }

    public class ApplicationInfo : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum ScreenOrientation { Portrait = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    /// <summary>Reads the app's Properties/AndroidManifest.xml, copied beside the app's assembly.</summary>
    public class PackageManager : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal XElement Manifest => XElement.Load(Path.Combine(Phone.AppFolder, "Properties", "AndroidManifest.xml"));

        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo
        {
            VersionName = (string)Manifest.Attribute(AndroidNs + "versionName"),
            VersionCode = (int)Manifest.Attribute(AndroidNs + "versionCode"),
        };

        public string GetApplicationLabel(Android.Content.ApplicationInfo info) => (string)Manifest.Element("application").Attribute(AndroidNs + "label");

        internal IEnumerable<string> Permissions => Manifest.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name"));
    }
}

namespace Android.Net
{
    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>This machine's network; ANDROID_NETWORK=off: none.</summary>
        public NetworkInfo ActiveNetworkInfo =>
            Environment.GetEnvironmentVariable("ANDROID_NETWORK") == "off" || !NetworkInterface.GetIsNetworkAvailable() ? null : new NetworkInfo();
    }

    public class NetworkInfo : Java.Lang.Object
    {
        /// <summary>
        /// Always true in this stub once a network is found, unlike Android, where it reflects the
        /// current connection state.
        /// </summary>
        public bool IsConnected => true;
    }

    public class Uri : Java.Lang.Object
    {
        readonly string _value;
        Uri(string value) { _value = value; }
        public static Uri Parse(string value) => new Uri(value);
        public override string ToString() => _value;
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density => 2f;
        public int WidthPixels => 720;
    }

    public static class Log
    {
        static readonly object Lock = new object();

        /// <summary>Appends to logcat.txt in the data folder.</summary>
        public static int Info(string tag, string msg)
        {
            lock (Lock) File.AppendAllText(Path.Combine(Phone.DataDir, "logcat.txt"), "I/" + tag + ": " + msg + "\n");
            // Gives 0 in this stub, unlike Android, where Log.i returns the number of bytes
            // written.
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}
