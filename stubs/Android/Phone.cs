// Stand-in for the phone that runs the app: the main thread and its message loop, the activity
// lifecycle, the permission and Bluetooth prompts, dialogs and broadcasts, and the data folder
// (ANDROID_DATA). What it shows is read by StandIn.Screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIn
{
    public sealed class Dialog
    {
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string[] Buttons { get; internal set; }
        internal Action<string> OnAnswer;
    }

    public static class Phone
    {
        static Assembly _app;

        public static string DataDir => Directory.CreateDirectory(System.Environment.GetEnvironmentVariable("ANDROID_DATA") ?? "android-data").FullName;
        internal static string AppFolder => Path.GetDirectoryName(_app?.Location ?? typeof(Phone).Assembly.Location);
        static string PermissionsFile => Path.Combine(DataDir, "permissions.txt");
        static string DenialsFile => Path.Combine(DataDir, "denials.txt");

        public static Context Context { get; } = new Context();
        public static bool IsClosed { get; private set; }

        internal static readonly List<Activity> Activities = new List<Activity>();
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        internal static readonly List<string> Notices = new List<string>();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        internal static Application App;
        internal static Activity Top => Activities.LastOrDefault();

        internal static Java.IO.File Folder(string relative)
        {
            var path = Path.Combine(DataDir, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        /// <summary>Starts the main thread with Xamarin.Forms initialised, without an activity.</summary>
        public static void Boot()
        {
            StartMainThread();
            Invoke(() => Forms.Init(Context, null));
        }

        /// <summary>Starts the app: its MainLauncher activity, as the launcher icon does.</summary>
        public static void Start(Assembly app)
        {
            _app = app;
            StartMainThread();
            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Looper.MainLooper.Post(() => Launch(launcher, null, null));
        }

        static void StartMainThread()
        {
            if (Looper.MainLooper == null) Looper.StartMain(Fatal);
        }

        public static T Invoke<T>(Func<T> f)
        {
            if (Looper.MainLooper.IsCurrentThread) return f();
            var result = new TaskCompletionSource<T>();
            Looper.MainLooper.PostAtFront(() => { try { result.SetResult(f()); } catch (Exception e) { result.SetException(e); } });
            return result.Task.GetAwaiter().GetResult();
        }

        public static void Invoke(Action a) => Invoke(() => { a(); return true; });

        public static Task<T> InvokeAsync<T>(Func<Task<T>> f) => Invoke(f);

        static void Launch(Type type, Intent intent, Activity from)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            from?.Pause();
            Activities.Add(activity);
            activity.Create(null);
            activity.Start();
            activity.Resume();
            if (from == null) return;
            from.Stop();
            if (from.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
            {
                Activities.Remove(from);
                from.Destroy();
            }
        }

        internal static void StartActivity(Activity from, Intent intent, int? requestCode)
        {
            var label = Context.PackageManager.GetApplicationLabel(null);
            // Only these two actions and explicit components are handled; any other intent is
            // dropped silently, where Android starts a matching activity or throws
            // ActivityNotFoundException.
            if (intent.Action == BluetoothAdapter.ActionRequestEnable)
            {
                Prompt(from, label + " wants to turn on Bluetooth.", answer =>
                {
                    if (answer == "Allow") BluetoothAdapter.DefaultAdapter.IsEnabled = true;
                    from.ActivityResult(requestCode.Value, answer == "Allow" ? Result.Ok : Result.Canceled, null);
                });
            }
            else if (intent.Action == Intent.ActionChooser)
            {
                var target = intent.GetParcelableExtra<Intent>(Intent.ExtraIntent);
                ShowDialog(intent.GetParcelableExtra<string>(Intent.ExtraTitle), target.Action + " " + target.GetParcelableExtra<Android.Net.Uri>(Intent.ExtraStream) + " (" + target.Type + ")", new[] { "Cancel" }, answer => { });
            }
            else if (intent.Component != null)
            {
                Launch(intent.Component, intent, from ?? Top);
            }
        }

        internal static void Finish(Activity activity)
        {
            if (!Activities.Contains(activity)) return;
            var top = activity == Top;
            if (top)
            {
                // The finished top is stopped and destroyed before the one below starts and
                // resumes, and OnRestart is never called; Android resumes the one below before
                // stopping and destroying the finished one.
                activity.Pause();
                activity.Stop();
            }
            Activities.Remove(activity);
            activity.Destroy();
            if (!top) return;
            if (Activities.Count == 0)
            {
                Close();
                return;
            }
            Top.Start();
            Top.Resume();
        }

        /// <summary>An exception that nothing caught on the main thread ends the app, as on a phone.</summary>
        internal static void Fatal(Exception e)
        {
            // After the report only the closed flag is set and the main loop keeps running, where
            // Android ends the process.
            Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
            Close();
        }

        internal static void Close()
        {
            IsClosed = true;
        }

        internal static bool IsGranted(string permission) => File.Exists(PermissionsFile) && File.ReadAllLines(PermissionsFile).Contains(permission);

        internal static int Denials(string permission) => File.Exists(DenialsFile) ? File.ReadAllLines(DenialsFile).Count(p => p == permission) : 0;

        /// <summary>Asks on the screen; Allow grants those of the permissions that the manifest declares.
        /// As on Android 11, a permission denied twice is denied for good: with nothing else to ask, the
        /// request is answered at once, with no dialog.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var ask = permissions.Where(p => !IsGranted(p) && Denials(p) < 2).ToArray();
            Prompt(activity, "Allow " + Context.PackageManager.GetApplicationLabel(null) + " to use storage, location and Bluetooth?", answer =>
            {
                // Allow overwrites the granted list with this request's declared permissions, so
                // grants from an earlier request that are not asked again drop off; Android keeps
                // earlier grants.
                if (answer == "Allow") File.WriteAllLines(PermissionsFile, permissions.Intersect(Context.PackageManager.Permissions));
                else File.AppendAllLines(DenialsFile, ask);
                activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => IsGranted(p) ? Permission.Granted : Permission.Denied).ToArray());
            }, ask.Length == 0);
        }

        /// <summary>A prompt over the activity, as an activity of its own: the one that asked is resumed, with its results, only when the last of its prompts has closed.</summary>
        static void Prompt(Activity activity, string message, Action<string> onResult, bool answeredAtOnce = false)
        {
            if (activity.Prompts++ == 0) activity.Pause();
            Action<string> close = answer =>
            {
                onResult(answer);
                if (--activity.Prompts == 0) activity.Resume();
            };
            if (answeredAtOnce) Looper.MainLooper.Post(() => close("Deny"));
            else ShowDialog(null, message, new[] { "Deny", "Allow" }, close);
        }

        internal static Dialog ShowDialog(string title, string message, string[] buttons, Action<string> onAnswer)
        {
            var dialog = new Dialog { Title = title, Message = message, Buttons = buttons, OnAnswer = onAnswer };
            Invoke(() => Dialogs.Add(dialog));
            return dialog;
        }

        internal static void Dismiss(Dialog dialog) => Invoke(() => Dialogs.Remove(dialog));

        internal static void Notice(string text) => Invoke(() => Notices.Add(text));

        internal static void Broadcast(Intent intent) => Looper.MainLooper.Post(() =>
        {
            foreach (var r in Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList()) r.Receiver.OnReceive(r.Context, intent);
        });

        /// <summary>Shows the app's main page and turns its alerts, action sheets and navigation into what the phone shows.</summary>
        internal static void Show(Application app)
        {
            App = app;
            MessagingCenter.Subscribe<Page, AlertArguments>(Context, Page.AlertSignalName, (page, a) =>
                ShowDialog(a.Title, a.Message, new[] { a.Cancel, a.Accept }.Where(b => b != null).ToArray(), answer => a.SetResult(answer != null && answer == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Context, Page.ActionSheetSignalName, (page, a) =>
                ShowDialog(a.Title, null, a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).Where(b => b != null).ToArray(), answer => a.SetResult(answer ?? a.Cancel)));
            if (app.MainPage is NavigationPage nav)
            {
                nav.Pushed += (s, e) =>
                {
                    var stack = nav.Navigation.NavigationStack;
                    if (stack.Count > 1) stack[stack.Count - 2].SendDisappearing();
                    Appear(e.Page);
                };
                nav.Popped += (s, e) =>
                {
                    e.Page.SendDisappearing();
                    Appear(nav.CurrentPage);
                };
                ((INavigationPageController)nav).RemovePageRequested += (s, e) => e.Page.SendDisappearing();
            }
            app.SendStart();
        }

        /// <summary>A page on the screen: its alerts are shown from now on, and it gets Appearing.</summary>
        internal static void Appear(Page page)
        {
            page.IsPlatformEnabled = true;
            if (page is NavigationPage nav) nav.CurrentPage.IsPlatformEnabled = true;
            page.SendAppearing();
        }
    }
}
