/*
 * RecvFile holds a received file's name, path, modified time and storage type, and picks an icon
 * image name from the type. RecvFileCollection is an observable, titled list of these files for
 * grouped display, with AddRange helpers that add files one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace TSComm
{
    public class RecvFile
    {
        public string Name { get; private set; }
        public string FilePath { get; private set; }
        public string LastModified { get; private set; }
        public FileType FileType { get; private set; }
        public string Icon { private set; get; }

        public RecvFile(string name, string filePath, string lastModified, FileType fileType)
        {
            Name = name;
            FilePath = filePath;
            LastModified = lastModified;
            FileType = fileType;
            // Any type not listed falls back to the local file icon.
            switch (fileType)
            {
                case FileType.Local:  Icon = "FileLocal.png";       break;
                case FileType.Dropbox: Icon = "FileDropbox.png";    break;
                case FileType.GoogleDrive: Icon = "FileGoogleDrive.png"; break;
                default: Icon = "FileLocal.png";                         break;
            }
        }
    }

    public class RecvFileCollection : ObservableCollection<RecvFile>
    {
        public string Title { get; private set; }

        public RecvFileCollection(string title)
        {
            Title = title;
        }

        public void AddRange(IList<RecvFile> fileList)
        {
            // The list is copied to an array and passed to the params overload; each Add raises
            // its own change notification.
            this.AddRange(fileList.ToArray());
        }

        public void AddRange(params RecvFile[] files)
        {
            foreach (RecvFile file in files)
            {
                this.Add(file);
            }
        }
    }
}
