/*
 * Declares the contracts through which the shared Xamarin.Forms code reaches platform services:
 * file storage, screen sleep and width, Bluetooth scanning and file transfer, email, web view
 * sources, stored settings, login, Dropbox and Google Drive. It also declares the small enums
 * these uses share. Only declarations are here, so every behaviour comes from the classes that
 * implement these interfaces on each platform, and callers see just these signatures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TSComm
{
    public enum FileType
    {
        Local,
        Dropbox,
        GoogleDrive
    }

    public enum ButtonStyle
    {
        Default,
        Raised,
        Flat
    }

    public interface IStorage
    {
        IList<RecvFile> GetFiles();
        byte[] ReadAllByte(string filePath);
        void DeleteFile(string filePath);
        void SaveToFile(string fileName, Stream stream);
        string RenameFile(string filePath, string newName);
        void ScanFile(string filePath);
    }

    public interface IDisplay
    {
        void DisableSleepMode();
        void EnableSleepMode();
        int GetWidth();
    }

    public interface IBluetoothCommnucation
    {
        /// <summary>
        /// This is a settable property of delegate type, not an event, so assigning it replaces any
        /// handler set before, and outside code can also read it and invoke it directly.
        /// </summary>
        EventHandler<EventArgs> ConnectionLost { set; get; }
        void Setup();
        Task<bool> Connect(string macAddress);
        bool IsConnect();
        void DisConnect();
        Task<bool> Send(string fileName, byte[] fileData, ProgressBar Progress);
        Task<string> Recv(ProgressBar Progress, Label label);
        void Cancel();
    }

    public interface ISendEmail
    {
        void EmailSend(string filePath);
        bool IsConnectedToInternet();
        Task<string> SendUserFeedbackbyMailkit(string destEmail, string name, string company, string type, string totalStation, string request);
    }

    public interface IWebview
    {
        WebViewSource GetSource(string url);
    }

    public interface IUserconfig
    {
        string getProgramName();
        string getVersion();
        string getBuildVersion();
        bluetoothInfo getConfig();
        void saveConfig(bluetoothInfo info);
        void CloseApp();
        DateTime? GetTIDLoginTime();
        void SetTIDLoginTime(DateTime? time);
        bool GetTIDInit();
        void SetTIDInit(bool isInit);
        bool GetInit();
        void SetInit(bool isInit);
        void saveTIDEmailConfig(string email);
        string getTIDEmailConfig();
    }

    public interface IBrimetoID
    {
        Task<string> Login(string email, string password);
        Task<string> WebLogin();
        void Logout();
        Task WebLogout();
    }

    public interface IBluetooth
    {
        event EventHandler<DeviceFoundEventArgs> DeviceFound;
        bool IsEnable();
        void Scan();
        void ScanCancel();
    }

    public interface IDropbox
    {
        bool CheckSession();
        void Logout();
        void StartOAuth2Authentication();
        bool CreateFolder();
        IList<RecvFile> GetFileList();
        string GetFileData(string filePath);
    }

    public interface IGoogleDrive
    {
        Task<IList<RecvFile>> GetFileList();
        Task<string> GetFileData(string fileName, string filePath);
    }
}

namespace TSComm.Interfaces
{
    /// <summary>
    /// This enum is declared in the TSComm.Interfaces namespace rather than TSComm, so code using
    /// it must import or qualify that namespace even when it already uses TSComm.
    /// </summary>
    public enum Error
    {
        NONE,
        SENDERROR
    }
}
