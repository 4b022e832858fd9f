// Stand-in for Xamarin.Essentials: its netstandard build lacks the Android calls and throws for
// FilePicker. The file picker is a dialog on the phone's screen, answered by the `file PATH` command.
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using StandIn;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }

        /// <summary>
        /// Empty in this stub, unlike Xamarin.Essentials, where this call completes its pending
        /// permission requests.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }

    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        public static Task<FileResult> PickAsync()
        {
            var picked = new TaskCompletionSource<FileResult>();
            Phone.ShowDialog("Choose a file", "file PATH", new[] { "Cancel" }, answer => picked.SetResult(answer == null || answer == "Cancel" ? null : new FileResult(answer)));
            return picked.Task;
        }
    }
}

namespace Android.Media
{
    public interface IOnScanCompletedListener { }

    public static class MediaScannerConnection
    {
        public static void ScanFile(Android.Content.Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            foreach (var path in paths) Android.Util.Log.Info("MediaScanner", "scanned " + path);
        }
    }
}
