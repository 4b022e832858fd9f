/*
 * Manages received files in one Downloads folder, chosen by Android version. On API 29 (Q) and
 * later it is the app-specific external Downloads directory; earlier it is the shared public one.
 * GetFiles and SaveToFile work inside that folder. ReadAllByte, DeleteFile, RenameFile and
 * ScanFile take full paths instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Media;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(IStorage_Android))]
namespace TSComm.Android
{
    public class IStorage_Android : IStorage
    {
        /// <summary>
        /// The folder that IBluetoothCommunication_Android.Recv saves into.
        /// </summary>
        string GetFolder()
        {
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Q)
            {
                return Xamarin.Forms.Forms.Context.GetExternalFilesDir(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
            }
            return global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
        }

        // newest first
        public IList<RecvFile> GetFiles()
        {
            // Lists only files in the folder itself, not subfolders. In the custom date format,
            // '/' becomes the current culture's date separator.
            return new DirectoryInfo(GetFolder()).GetFiles()
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new RecvFile(f.Name, f.FullName, f.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss"), FileType.Local))
                .ToList();
        }

        public byte[] ReadAllByte(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            var data = File.ReadAllBytes(filePath);
            // An empty file returns null just like a missing one, so callers cannot tell the two
            // apart.
            return data.Length == 0 ? null : data;
        }

        public void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        public void SaveToFile(string fileName, Stream stream)
        {
            // File.Create overwrites any existing file of that name, and the copy starts at the
            // stream's current position.
            using (var file = File.Create(Path.Combine(GetFolder(), fileName)))
            {
                stream.CopyTo(file);
            }
        }

        // returns null when the name is taken
        public string RenameFile(string filePath, string newName)
        {
            // The renamed file stays in the same folder as the original.
            string newPath = Path.Combine(Path.GetDirectoryName(filePath), newName);
            if (File.Exists(newPath))
            {
                return null;
            }
            File.Move(filePath, newPath);
            return newPath;
        }

        public void ScanFile(string filePath)
        {
            // Asks the media scanner to index the file so other apps and USB file browsers can see
            // it.
            MediaScannerConnection.ScanFile(Xamarin.Forms.Forms.Context, new[] { filePath }, null, null);
        }
    }
}
