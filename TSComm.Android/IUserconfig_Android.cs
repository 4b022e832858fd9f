/*
 * Stores app settings in one private SharedPreferences file named "TSComm". IBrimetoID_Android
 * reaches the same file through GetPreferences for its session key. Getters return a default when
 * a key is absent: null for strings and the login time, true for the two first-run flags. Setters
 * save with Apply, which writes to disk in the background. The class also reads the app label and
 * version from the package manager and can finish the current activity.
 */
using System;
using Android.App;
using Android.Content;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(IUserconfig_Android))]
namespace TSComm.Android
{
    public class IUserconfig_Android : IUserconfig
    {
        private const string PREFERENCES = "TSComm";

        /// <summary>
        /// Internal and static so other classes in the assembly share the same preferences file;
        /// each call looks it up again.
        /// </summary>
        internal static ISharedPreferences GetPreferences()
        {
            return Xamarin.Forms.Forms.Context.GetSharedPreferences(PREFERENCES, FileCreationMode.Private);
        }

        public string getProgramName()
        {
            return Xamarin.Forms.Forms.Context.PackageManager.GetApplicationLabel(Xamarin.Forms.Forms.Context.ApplicationInfo);
        }

        public string getVersion()
        {
            var context = Xamarin.Forms.Forms.Context;
            // VersionName is the display version string, while getBuildVersion below returns the
            // integer VersionCode as text.
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

        public string getBuildVersion()
        {
            var context = Xamarin.Forms.Forms.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString();
        }

        // the last connected device
        public bluetoothInfo getConfig()
        {
            var prefs = GetPreferences();
            // Either field is null if saveConfig was never called.
            return new bluetoothInfo { Name = prefs.GetString("Name", null), Address = prefs.GetString("Address", null) };
        }

        public void saveConfig(bluetoothInfo info)
        {
            // Name and address go in one edit, so they are saved together.
            GetPreferences().Edit().PutString("Name", info.Name).PutString("Address", info.Address).Apply();
        }

        /// <summary>
        /// Finish closes the current activity, not necessarily the whole process.
        /// </summary>
        public void CloseApp()
        {
            ((Activity)Xamarin.Forms.Forms.Context).Finish();
        }

        public DateTime? GetTIDLoginTime()
        {
            // Stored as DateTime.Ticks with 0 meaning unset, so DateTime.MinValue reads back as
            // null; the DateTimeKind is not stored.
            long ticks = GetPreferences().GetLong("TIDLoginTime", 0);
            if (ticks == 0)
            {
                return null;
            }
            return new DateTime(ticks);
        }

        public void SetTIDLoginTime(DateTime? time)
        {
            if (time == null)
            {
                // Null removes the key instead of storing a value.
                GetPreferences().Edit().Remove("TIDLoginTime").Apply();
            }
            else
            {
                GetPreferences().Edit().PutLong("TIDLoginTime", time.Value.Ticks).Apply();
            }
        }

        // true until the first sign-in
        public bool GetTIDInit()
        {
            return GetPreferences().GetBoolean("TIDInit", true);
        }

        public void SetTIDInit(bool isInit)
        {
            GetPreferences().Edit().PutBoolean("TIDInit", isInit).Apply();
        }

        // true until the help page has been shown once
        public bool GetInit()
        {
            return GetPreferences().GetBoolean("Init", true);
        }

        public void SetInit(bool isInit)
        {
            GetPreferences().Edit().PutBoolean("Init", isInit).Apply();
        }

        public void saveTIDEmailConfig(string email)
        {
            GetPreferences().Edit().PutString("TIDEmail", email).Apply();
        }

        public string getTIDEmailConfig()
        {
            return GetPreferences().GetString("TIDEmail", null);
        }
    }
}
