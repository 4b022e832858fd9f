/*
 * Lists the files kept in local storage and lets the user send one to a connected device over
 * Bluetooth, receive a file from that device, and share, delete, import or rename files. The
 * constructor resolves platform services through DependencyService. On the first page creation of
 * the app run, it also starts an automatic reconnect to the last saved device. OnAppearing and
 * OnDisappearing attach and detach the ConnectionLost and NFC tag handlers as the page shows and
 * hides. Most actions reload _fileList from storage, rebind listView, and show InitMsg when the
 * list is empty. A scanned NFC tag carrying a device name and Bluetooth address can switch the
 * link to that device, and a web login is requested when the stored login time is missing or older
 * than _LoginSpan days.
 */
using Plugin.NFC;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Collections.Generic;
using String = TSComm.Resx.String;


namespace TSComm
{
	public partial class DownloadListPage : ContentPage
	{
        /// <summary>
        /// Longest device name shown on the receive button before GetAddString cuts it with "..";
        /// narrow screens lower this limit by 2.
        /// </summary>
        readonly int MAXLENGTH = 22;
        /// <summary>
        /// Screen width, compared with _display.GetWidth(), at or below which GetAddString uses the
        /// shorter name limit.
        /// </summary>
        readonly int MINWIDTH = 320;

        IStorage _iStorage;
        IDisplay _display;
        IBluetoothCommnucation _bluetooth;
        ISendEmail _email;
        /// <summary>
        /// List bound to listView. Refreshes replace it rather than edit it, so every handler that
        /// reloads it must also reassign listView.ItemsSource.
        /// </summary>
        IList<RecvFile> _fileList;
        IWebview _webview;

        /// <summary>
        /// Gates the Dropbox button, the resume handler and the Dropbox session logout; the
        /// constructor sets it to false.
        /// </summary>
        bool _existDropbox;
        /// <summary>
        /// Path of the last file received over Bluetooth; OnButtonRenameOK either renames it or
        /// keeps it.
        /// </summary>
        string _filepath;
        /// <summary>
        /// False while the startup BluetoothConnect runs. If a send or receive is tapped while it
        /// is still false, the link is disconnected before the connect page opens.
        /// </summary>
        bool _isConnectFinsh = true;

        /// <summary>
        /// Set by OnBackButtonPressed when it closes the auth overlay. The cloud branches of
        /// RefreshListMain reset it before loading and check it afterwards.
        /// </summary>
        bool _isOnBackPress = false;

        /// <summary>
        /// Caption of the selected folder button; only the value String.Word_Local makes a refresh
        /// load local files.
        /// </summary>
        string _currentFolderText = String.Word_Local;
        /// <summary>
        /// True when the device folder is selected. It adds the send option to the item action
        /// sheet and shows the upload and receive controls.
        /// </summary>
        bool _isSend = true;

        /// <summary>
        /// Compared in OnAppearing with the TotalDays elapsed since the stored login time.
        /// </summary>
        readonly int _LoginSpan = 30;   // the unit is days

        /// <summary>
        /// Limits the login check in OnAppearing to the first appearance of this page instance.
        /// </summary>
        bool _isFirst = true;

        /// <summary>
        /// On the first creation in the app run (App.IsInitConnect false), marks the connect as
        /// unfinished, starts BluetoothConnect and subscribes to NFC. Pages created later in the
        /// run skip the auto-connect.
        /// </summary>
        public DownloadListPage()
		{
            InitializeComponent();

            Title = App.ProgramName;

            NavigationPage.SetHasBackButton(this, false);

            _iStorage = DependencyService.Get<IStorage>();
            _display = DependencyService.Get<IDisplay>();
            _bluetooth = DependencyService.Get<IBluetoothCommnucation>();
            _email = DependencyService.Get<ISendEmail>();
            _webview = DependencyService.Get<IWebview>();

            // a hack to check for Dropbox App, if not available the app crashed!
            _existDropbox = false;

            _bluetooth.ConnectionLost += OnConnectionLost;

            if (_existDropbox)
            {
                DropboxButton.IsEnabled = true;
                DropboxButton.TextColor = Color.FromRgb(63, 81, 181);
                DropboxButton.BorderColor = Color.FromRgb(63, 81, 181);

                App.OnResumeEvent += OnResume;
            }
            

            // The toolbar and connection icon show the state at construction time;
            // BluetoothConnect updates them again if its connect succeeds.
            ToolbarSetup(_bluetooth.IsConnect());

            // Passing DeviceButton as sender selects the local folder, styles both buttons and
            // loads the local list before the page first appears.
            OnClickedFolderButton(DeviceButton, null);

            if (!App.IsInitConnect)
            {
                if (_existDropbox)
                {
                    IDropbox dropbox;
                    dropbox = DependencyService.Get<IDropbox>();

                    if (dropbox.CheckSession())
                    {
                        dropbox.Logout();
                    }
                }
                // Cleared before BluetoothConnect starts, so a send or receive tapped in the
                // meantime sees that the connect has not finished.
                _isConnectFinsh = false;

                // The returned Task is not awaited, so the constructor returns while the connect
                // is still running; BluetoothConnect sets _isConnectFinsh back to true when it
                // ends.
                BluetoothConnect();

                // Static flag, so pages created later in the same run do not reconnect again.
                App.IsInitConnect = true;

                SubscribeEvents();
            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // OnDisappearing let go of both: take them back
            _bluetooth.ConnectionLost -= OnConnectionLost;
            _bluetooth.ConnectionLost += OnConnectionLost;
            SubscribeEvents();

            // Reloads the list each time the page shows, so files changed while another page was
            // pushed appear on return.
            await RefreshListMain();

            // Rebuilt because App.DeviceName may have changed on the connect page.
            btnReceive.Text = GetAddString();


            IUserconfig userconfig = DependencyService.Get<IUserconfig>();

            if (_isFirst)
            {
                _isFirst = false;
                // Null means no login time is stored.
                DateTime? t = userconfig.GetTIDLoginTime();




                // Example: a stored time 31 days ago gives TotalDays of about 31, which is above
                // 30, so a login is needed; 29 days gives no prompt.
                bool isNeedLogin = false;
                if (t == null)
                {
                    isNeedLogin = true;
                }
                else if ((DateTime.Now - t.Value).TotalDays > _LoginSpan)
                {
                    isNeedLogin = true;
                }

                if (isNeedLogin)
                {
                    _isFirst = false;    // avoid showing web login view repeatedly
                    IBrimetoID tid = DependencyService.Get<IBrimetoID>();

                    // An empty or null result counts as success here, the same test TIDSignin
                    // uses.
                    string result = await tid.WebLogin();
                    if (userconfig.GetTIDInit())
                    {
                        // While the init flag is set, the login is retried every 500 ms until it
                        // succeeds. Only then is the flag cleared and the time stored, so the
                        // first login cannot be skipped.
                        while (!string.IsNullOrEmpty(result))
                        {
                            
                            await Task.Delay(500);
                            result = await tid.WebLogin();
                        }

                        userconfig.SetTIDInit(false);
                        userconfig.SetTIDLoginTime(DateTime.Now);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(result))
                        {
                            userconfig.SetTIDLoginTime(null);   // something wrong, need to login again
                        }
                        else
                        {
                            userconfig.SetTIDLoginTime(DateTime.Now);
                        }
                    }



                    // Rebuilds the toolbar so it offers sign-in or sign-out according to the newly
                    // stored time.
                    ToolbarSetup(_bluetooth.IsConnect());
                }
                


            }

            if (userconfig.GetInit())
            {
                // first lunch display the help page
                userconfig.SetInit(false);
                ShowHelpOverlayAction();
            }


            // For French, Portuguese and Spanish UI cultures, the two folder buttons use the small
            // named font size.
            string langStr = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            if (langStr.StartsWith("fr") || langStr.StartsWith("pt") || langStr.StartsWith("es"))
            { 
                DeviceButton.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button));
                DropboxButton.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button));
            }

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Detached before the disconnect below, so this page no longer handles ConnectionLost
            // while hidden.
            _bluetooth.ConnectionLost -= OnConnectionLost;
            // a page pushed over this one keeps the connection
            if (_bluetooth.IsConnect() && Navigation.NavigationStack.LastOrDefault() == this)
            {
                _bluetooth.DisConnect();
            }

            // if statck is clear the event can not be trigger
            UnsubscribeEvents();
        }

        /// <summary>
        /// Shows an action sheet for the tapped file with send (device folder only), share and
        /// delete. The branch is chosen by comparing the returned button text. The selection is
        /// cleared on each exit path, so tapping the same item again raises the event again.
        /// </summary>
        public async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // FileList selected item
            if (e.SelectedItem == null)
            {
                // invalid file no display
                return;
            }
            else
            {
                RecvFile item = e.SelectedItem as RecvFile;

                string result = null;

                // Built once and reused, because the comparison below needs exactly the string
                // shown in the sheet.
                string sendStr = GetSendString();
                if (_isSend)
                {
                    result = await DisplayActionSheet(item.Name, String.Word_Cancel, null, sendStr, String.Word_Share, String.Word_Delete);
                }
                else
                {
                    result = await DisplayActionSheet(item.Name, String.Word_Cancel, null, String.Word_Share, String.Word_Delete);
                }


                // A dismissed sheet or Cancel matches none of the branches, so only the selection
                // is cleared.
                if (result != null)
                {
                    if (result == sendStr)
                    {
                        // Send File
                        if (!_bluetooth.IsConnect())
                        {
                            if (!_isConnectFinsh)
                            {

                                _bluetooth.DisConnect();
                            }

                            // Without a connection, the user is taken to the connect page instead
                            // of sending.
                            await MoveBluetoothPageMain();

                            return;
                        }

                        string extension = Path.GetExtension(item.FilePath);
                        extension = extension.ToLower();

                        // Only .txt and .csv files may be sent. The extension is lower-cased
                        // first, so "DATA.CSV" passes.
                        if (extension != ".txt" && extension != ".csv")
                        {
                            await DisplayAlert(String.Word_Info, String.Msg_ErrorInvaildFormat, String.Word_OK);
                            ((ListView)sender).SelectedItem = null;

                            return;
                        }

                            // Waits for OK so the receiving device can be made ready before data
                            // is sent.
                            await DisplayAlert(String.Word_Info, String.Msg_PrepareReceive, String.Word_OK);
                            progressMsg.IsVisible = true;
                            // Keeps the screen awake during the transfer; each exit path below
                            // re-enables sleep.
                            _display.DisableSleepMode();

                            string filePath = string.Empty;

                            // local file
                            switch (item.FileType)
                            {
                                case FileType.Local:

                                    filePath = item.FilePath;
                                    break;

                                case FileType.Dropbox:
                                    // dropbox file
                                    labelProgress.Text = String.Word_Prepare;
                                    btnCancel.IsEnabled = false;
                                    IDropbox dropbox;
                                    dropbox = DependencyService.Get<IDropbox>();

                                    // Downloads the cloud file to a local path on a worker thread.
                                    // Cancel is disabled meanwhile because OnButtonCancel only
                                    // cancels the Bluetooth transfer.
                                    await Task.Run(() => { return filePath = dropbox.GetFileData(item.FilePath); });

                                    btnCancel.IsEnabled = true;
                                    break;

                                case FileType.GoogleDrive:

                                    labelProgress.Text = String.Word_Prepare;
                                    btnCancel.IsEnabled = false;
                                    IGoogleDrive drive;
                                    drive = DependencyService.Get<IGoogleDrive>();

                                    filePath = await drive.GetFileData(item.Name, item.FilePath);

                                    btnCancel.IsEnabled = true;
                                    break;

                            }

                            labelProgress.Text = string.Format(String.Msg_Sending, item.Name);
                            // Reads the whole file into memory; a null result is reported as no
                            // data.
                            byte[] fileData = _iStorage.ReadAllByte(filePath);

                            if (fileData == null)
                            {
                                await DisplayAlert(String.Word_Info, String.Msg_Nodata, String.Word_OK);
                                _display.EnableSleepMode();
                                progressMsg.IsVisible = false;
                                ((ListView)sender).SelectedItem = null;
                                return;
                            }


                            // Runs the send on a worker thread and passes progressBar for
                            // progress. Once it returns, the local copy of a cloud file is
                            // deleted, while local originals stay.
                            await Task.Run(() => { return _bluetooth.Send(item.Name, fileData, progressBar); });
                            // Delete temp file
                            switch (item.FileType)
                            {
                                case FileType.Local:
                                   // local not to delete
                                    break;

                                case FileType.Dropbox:
                                    _iStorage.DeleteFile(filePath);
                                    break;

                                case FileType.GoogleDrive:
                                    _iStorage.DeleteFile(filePath);
                                    break;
                            }

                            _display.EnableSleepMode();

                            progressMsg.IsVisible = false;
                    }
                    else if (result == String.Word_Share)
                    {
                        // Share File
                        string path = string.Empty;
                        switch (item.FileType)
                        {
                            case FileType.Local:

                                path = item.FilePath;
                                break;

                            case FileType.Dropbox:

                                // dropbox file
                                IDropbox dropbox = DependencyService.Get<IDropbox>();

                                await Task.Run(() => { return path = dropbox.GetFileData(item.FilePath); });
                                break;

                            case FileType.GoogleDrive:

                                IGoogleDrive drive = DependencyService.Get<IGoogleDrive>();

                                path = await drive.GetFileData(item.Name, item.FilePath);
                                break;

                        }

                        // An empty path means nothing was fetched, so nothing is shared.
                        if (!string.IsNullOrEmpty(path))
                        {
                            _email.EmailSend(path);
                        }
                        else
                        {
                            // in no data case none reaction
                        }
                        
                    }
                    else if (result == String.Word_Delete)
                    {
                        // Delete File
                        string path = string.Empty;

                        switch (item.FileType)
                        {
                            case FileType.Local:
                                
                                path = item.FilePath;

                                // Only local files can be deleted, and only after the user
                                // confirms; the cloud cases do nothing.
                                var result2 = await DisplayAlert(Path.GetFileName(path), String.Msg_DeleteFile, String.Word_OK, String.Word_Cancel);
                                if (result2 == false)
                                {
                                    ((ListView)sender).SelectedItem = null;
                                    return;
                                }

                                _iStorage.DeleteFile(path);

                                // After the delete, the list is reloaded from storage and rebound,
                                // and InitMsg shows if no files remain.
                                _fileList.Clear();
                                _fileList = _iStorage.GetFiles();
                                listView.ItemsSource = _fileList;

                                InitMsg.IsVisible = _fileList.Count == 0;
                                break;

                            case FileType.Dropbox:
                                break;

                            case FileType.GoogleDrive:
                                break;

                        }
                    }
                }

                ((ListView)sender).SelectedItem = null;
            }
        }

        /// <summary>
        /// Waits for a file from the connected device. On success it shows the ChoiceMsg rename
        /// panel with the received name, and screen sleep stays disabled until OnButtonRenameOK
        /// re-enables it.
        /// </summary>
        private async void OnButtonReceive(object sender, EventArgs e)
        {
            
            

            if (!_bluetooth.IsConnect())
            {
                if (!_isConnectFinsh)
                {

                    _bluetooth.DisConnect();
                }

                // Can not just ask to move another form (.net not support)
                await MoveBluetoothPageMain();
                return;
            }

            _display.DisableSleepMode();

            progressMsg.IsVisible = true;
            labelProgress.Text = string.Format(Resx.String.Msg_Waiting, App.DeviceName);

            // Recv reports progress on progressBar and labelProgress; an empty or null path is
            // treated as nothing received.
            _filepath = await _bluetooth.Recv(progressBar, labelProgress);

            progressMsg.IsVisible = false;

            if (string.IsNullOrEmpty(_filepath))
            {
                _display.EnableSleepMode();
            }
            else
            {

                ChoiceMsg.IsVisible = true;
                string title = Path.GetFileName(_filepath);
                entryFileName.Text = title;
            }
        }


        /// <summary>
        /// Copies a file chosen in the system file picker into local storage, then reloads the
        /// list; any exception is shown to the user as an alert.
        /// </summary>
        private async void AddFileClicked(object sender, System.EventArgs e)
        {
            try
            {
                var res = await FilePicker.PickAsync();

                if (res != null)
                {
                    var stream = await res.OpenReadAsync();

                   _iStorage.SaveToFile(res.FileName, stream);

                    _fileList.Clear();
                    _fileList = _iStorage.GetFiles();
                    listView.ItemsSource = _fileList;

                    InitMsg.IsVisible = _fileList.Count == 0;
                }
            }
            catch (System.Exception ex)
            {
                // Something went wrong (a canceled pick returns null).
                await DisplayAlert(String.Word_Info, ex.Message, String.Word_OK);
            }

        }

        /// <summary>
        /// Confirms the name of the received file. An empty entry restores the original name and
        /// keeps the panel open. A different name is passed to RenameFile, whose null result means
        /// the name is taken, so the original is restored and the panel stays. Otherwise it ends
        /// the sleep-disabled state begun in OnButtonReceive and reloads the list.
        /// </summary>
        private async void OnButtonRenameOK(object sender, EventArgs e)
        {
            string fileName = Path.GetFileName(_filepath);
            string filePath = _filepath;

            // Deal with entry none input
            if (string.IsNullOrEmpty(entryFileName.Text))
            {
                await DisplayAlert(String.Word_Info, String.Msg_FileNameEmpty, String.Word_OK);
                entryFileName.Text = fileName;
                return;
            }

            if (fileName != entryFileName.Text)
            {
                // Isn't same name
                // Check filename
                filePath = _iStorage.RenameFile(_filepath, entryFileName.Text);
                if (filePath == null)
                {
                    //display file exists
                    await DisplayAlert(String.Word_Info, String.Msg_FileAlreadyExists, String.Word_OK);
                    entryFileName.Text = fileName;
                    return;
                }
            }

            // refresh android drop file list

            _iStorage.ScanFile(filePath);

            _display.EnableSleepMode();

            ChoiceMsg.IsVisible = false;

            _fileList.Clear();
            _fileList = _iStorage.GetFiles();
            listView.ItemsSource = _fileList;

            if(_fileList.Count == 0)
            {
                InitMsg.IsVisible = true;
            }
            else
            {
                InitMsg.IsVisible = false;   // may be hided in delete file
            }

        }

        /// <summary>
        /// Selects the folder that belongs to the tapped button; a sender that is not a Button is
        /// ignored.
        /// </summary>
        private void OnClickedFolderButton(object sender, EventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                _currentFolderText = button.Text;   // use for refresh
                ChangeButtonStyle(DeviceButton, button.Equals(DeviceButton));
                ChangeButtonStyle(DropboxButton, button.Equals(DropboxButton));

                // Only the device folder allows sending, uploading and receiving.
                _isSend = button.Equals(DeviceButton);
                UploadLayout.IsVisible = _isSend;
                btnReceive.IsVisible = _isSend;
                // The import icon is hidden for both folders.
                imgAddFile.IsVisible = false;

                OnSelectedIndexChanged();
            }

        }

        /// <summary>
        /// Gives the selected button the accent background and the other one grey; text is white in
        /// both cases.
        /// </summary>
        private void ChangeButtonStyle(Button button, bool isAccent)
        {
            if (isAccent)
            {
                button.BackgroundColor = Color.FromHex("002984");
                button.TextColor = Color.White;
            }
            else
            {
                button.BackgroundColor = Color.FromHex("808080");
                button.TextColor = Color.White;

            }
        }

        /// <summary>
        /// Reloads the list only when the local folder is selected.
        /// </summary>
        async void OnSelectedIndexChanged()
        {
            if (_currentFolderText == String.Word_Local)
            {
                await RefreshListMain();
            }
        }


        private async void OnRefreshList(object sender, EventArgs e)
        {
            // long press make tabel is empty (seen many refresh log)
            // Trick: first clear list and refresh
            listView.ItemsSource = null;


            // Shows the pull-to-refresh spinner until the reload finishes.
            listView.IsRefreshing = true;
            await RefreshListMain();

            listView.IsRefreshing = false;
        }


        /// <summary>
        /// Loads the list for the selected folder. The local branch reads storage, binds the result
        /// and toggles InitMsg.
        /// </summary>
        private async Task RefreshListMain()
        {
            FileType result = FileType.Local;
            if(_currentFolderText == String.Word_Local)
            {
                result = FileType.Local;
            }

            switch (result)
            {
                case FileType.Local:

                    _fileList = _iStorage.GetFiles();

                   
                    listView.ItemsSource = _fileList;

                    InitMsg.IsVisible = _fileList.Count == 0;

                    break;

                case FileType.Dropbox:


                    // Reset before loading, so a back press during the awaits below stops the
                    // stale listing from being bound.
                    _isOnBackPress = false;


                    IDropbox dropbox;
                    dropbox = DependencyService.Get<IDropbox>();

                    // Creates the app folder, then fetches the listing, each on a worker thread.
                    await Task.Run(() => { return dropbox.CreateFolder(); });
                    await Task.Run(() => { return _fileList = dropbox.GetFileList(); });


                    if (!_isOnBackPress)
                    {
                        listView.ItemsSource = _fileList;
                    }

                    
                    break;

                case FileType.GoogleDrive:
                    // google drive folder not check

                    _isOnBackPress = false;

                    IGoogleDrive drive;
                    drive = DependencyService.Get<IGoogleDrive>();

                    _fileList = await drive.GetFileList();

                    if (_isOnBackPress)
                    {
                        listView.ItemsSource = _fileList;
                    }

                    break;

            }
        }

        /// <summary>
        /// Reconnects to the saved device only if the stored config has both a name and an address.
        /// On success it updates the toolbar, App.DeviceName and the receive label. _isConnectFinsh
        /// becomes true whether or not a connect was attempted or succeeded.
        /// </summary>
        private async Task BluetoothConnect()
        {
            IUserconfig usrconfig = DependencyService.Get<IUserconfig>();
            var info = usrconfig.getConfig();
            if (info.Name != null && info.Address != null)
            {
                _bluetooth.Setup();

                if (await _bluetooth.Connect(info.Address))
                {
                    ToolbarSetup(true);
                    App.DeviceName = info.Name;
                    btnReceive.Text = GetAddString();
                }
            }
            _isConnectFinsh = true;
        }

        /// <summary>
        /// Rebuilds the secondary toolbar from scratch, so repeated calls add no duplicates, and
        /// sets the connection icon. Sign-in or sign-out is shown depending on whether a login time
        /// is stored.
        /// </summary>
        private void ToolbarSetup(bool isConnect)
        {
            ToolbarItems.Clear();

            if (isConnect)
            {
                BtConnectedImage.Source = "BtConnected.png";
            }
            else
            {
                BtConnectedImage.Source = "BtNotConnected.png";
            }

            // BtSetting Need Show 1st 
            ToolbarItems.Add(new ToolbarItem { Text = String.Title_BluetoothConnection, Order = ToolbarItemOrder.Secondary, Command = new Command(MoveBluetoothPageAction)});

            ToolbarItems.Add(new ToolbarItem { Text = String.Word_Help, Order = ToolbarItemOrder.Secondary, Command = new Command(ShowHelpOverlayAction) });

            ToolbarItems.Add(new ToolbarItem { Text = String.Word_Feedback, Order = ToolbarItemOrder.Secondary, Command = new Command(MoveFeedbackPage) });

            IUserconfig usrconfig = DependencyService.Get<IUserconfig>();
            if (usrconfig.GetTIDLoginTime() != null)
            {
                ToolbarItems.Add(new ToolbarItem { Text = String.Word_BrimetoIDSignout, Order = ToolbarItemOrder.Secondary, Command = new Command(TIDSignout) });
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem { Text = String.Word_BrimetoIDSignin, Order = ToolbarItemOrder.Secondary, Command = new Command(TIDSignin) });
            }

            ToolbarItems.Add(new ToolbarItem { Text = String.Word_About, Order = ToolbarItemOrder.Secondary, Command = new Command(MoveAboutPage) });

        }

        /// <summary>
        /// Builds the receive button label. Example: a 25-character name at width 320 gives a limit
        /// of 20, so Substring(0, 18) plus ".." makes 20 characters. At width 400 the limit is 22,
        /// giving 20 characters plus "..". With no device name, String.Word_Totalstation is used.
        /// </summary>
        private string GetAddString()
        {
            string result = string.Empty;

            if (string.IsNullOrEmpty(App.DeviceName))
            {
                result = string.Format(String.Word_Add, String.Word_Totalstation);
            }
            else
            {
                string subStr = string.Empty;

                int maxlength = MAXLENGTH;

                if (_display.GetWidth() <= MINWIDTH)
                {
                    maxlength = maxlength - 2;
                }

                if (App.DeviceName.Length > maxlength)
                {
                    subStr = App.DeviceName.Substring(0, maxlength - 2);
                    subStr += "..";
                }
                else
                {
                    subStr = App.DeviceName;
                }

                result = string.Format(String.Word_Add, subStr);
            }

            return result;
        }

        /// <summary>
        /// Builds the send label for the action sheet. Unlike GetAddString, it does not shorten the
        /// device name.
        /// </summary>
        private string GetSendString()
        {
            string result = string.Empty;
            if (string.IsNullOrEmpty(App.DeviceName))
            {
                result = string.Format(String.Title_SendFile, String.Word_Totalstation);
            }
            else
            {
                result = string.Format(String.Title_SendFile, App.DeviceName);
            }


            return result;
        }

        /// <summary>
        /// Returns true only when the name is non-empty, the list is not null and no entry's Name
        /// matches it exactly (case-sensitive).
        /// </summary>
        private bool CheckFileName(string fileName, IList<RecvFile> fileList)
        {
            if (string.IsNullOrEmpty(fileName) || fileList == null)
            {
                return false;
            }

            foreach (RecvFile file in fileList)
            {
                if (fileName == file.Name)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels the Bluetooth transfer, hides the progress overlay and re-enables screen sleep.
        /// </summary>
        private void OnButtonCancel(object sender, EventArgs e)
        {
            _bluetooth.Cancel();

            progressMsg.IsVisible = false;

            _display.EnableSleepMode();
        }

        /// <summary>
        /// Cancels a transfer if the progress overlay is showing, marks the toolbar disconnected
        /// and clears App.DeviceName so the receive label reverts to the generic text.
        /// </summary>
        private async void OnConnectionLost(object sender, EventArgs e)
        {
            // re-call when app is into the backgroud
            if (progressMsg.IsVisible && _bluetooth != null)
            {
                _bluetooth.Cancel();
            }

            ToolbarSetup(false);

            App.DeviceName = string.Empty;
            btnReceive.Text = GetAddString();

            await DisplayAlert(String.Word_Info, String.Msg_ConnectionLost, String.Word_OK);

        }


        private async void OnResume(object sender, EventArgs e)
        {

            // long press make tabel is empty (seen many refresh log)
            // Trick: first clear list and refresh
            listView.ItemsSource = null;

            // On resume, only the local folder is reloaded.
            if (_currentFolderText == String.Word_Local)
            {
                _fileList = _iStorage.GetFiles();
                listView.ItemsSource = _fileList;

                InitMsg.IsVisible = _fileList.Count == 0;
            }
        }

        /// <summary>
        /// Detaches ConnectionLost and the resume handler before pushing the connect page;
        /// OnAppearing reattaches ConnectionLost when this page shows again.
        /// </summary>
        private async Task MoveBluetoothPageMain()
        {
            _bluetooth.ConnectionLost -= OnConnectionLost;

            if (_existDropbox)
            {
                App.OnResumeEvent -= OnResume;
            }

            await Navigation.PushAsync(new ReceiverConnectPage(true));

            // When click backbutton than refresh local file
            await RefreshListMain();
        }


        // Prevent MessageDialog Cannot display when Screen Touch quickly
        async void MoveBluetoothPage(object sender, EventArgs e)
        {
            // Detaches itself while navigating and for one second more, then reattaches, so quick
            // repeated taps push only one connect page.
            BtConnectedImage.Clicked -= MoveBluetoothPage;

            await MoveBluetoothPageMain();

            await Task.Delay(1000);

            BtConnectedImage.Clicked += MoveBluetoothPage;
        }

        /// <summary>
        /// Command target for the Bluetooth toolbar item, which has no debounce.
        /// </summary>
        async void MoveBluetoothPageAction()
        {
            await MoveBluetoothPageMain();
        }


        async void MoveAboutPage()
        {
            await Navigation.PushAsync(new AboutPage());
        }

        async void MoveFeedbackPage()
        {
            await Navigation.PushAsync(new UserRequestPage());
        }

        /// <summary>
        /// Clears the stored login time first, so the rebuilt toolbar offers sign-in, then logs out
        /// locally and on the web.
        /// </summary>
        async void TIDSignout()
        {
            IUserconfig config = DependencyService.Get<IUserconfig>();
            config.SetTIDLoginTime(null);


            IBrimetoID tid = DependencyService.Get<IBrimetoID>();
            tid.Logout();
            await tid.WebLogout();

            ToolbarSetup(_bluetooth.IsConnect());
        }

        /// <summary>
        /// Stores the login time only when the login result is empty; the toolbar is rebuilt either
        /// way.
        /// </summary>
        async void TIDSignin()
        {
            IBrimetoID tid = DependencyService.Get<IBrimetoID>();

            string result = await tid.WebLogin();
            if (string.IsNullOrEmpty(result))
            {
                IUserconfig config = DependencyService.Get<IUserconfig>();
                config.SetTIDLoginTime(DateTime.Now);
            }

            ToolbarSetup(_bluetooth.IsConnect());
        }

        /// <summary>
        /// Shows the auth overlay, ends any existing Dropbox session and starts OAuth2; the back
        /// button closes the overlay.
        /// </summary>
        void MoveDropboxPage()
        {
            AuthLayout.IsVisible = true;

            IDropbox dropbox;
            dropbox = DependencyService.Get<IDropbox>();
            if (dropbox.CheckSession())
            {
                dropbox.Logout();
            }

            dropbox.StartOAuth2Authentication();
        }

        /// <summary>
        /// Shows AuthLayout while the drive service is resolved, then hides it again.
        /// </summary>
        async void MoveGoogleDrivePage()
        {
            AuthLayout.IsVisible = true;

            IGoogleDrive drvie;
            drvie = DependencyService.Get<IGoogleDrive>();

            AuthLayout.IsVisible = false;
        }

        /// <summary>
        /// While the auth overlay is visible, back closes it, returns to the device folder and sets
        /// _isOnBackPress so a pending cloud listing is not bound. Returning true stops the
        /// navigation; otherwise the default back behaviour runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (AuthLayout.IsVisible)
            {
                AuthLayout.IsVisible = false;

                OnClickedFolderButton(DeviceButton, null);  // return dropbox func for focus on device button

                _isOnBackPress = true;

                return true;
            }

            return base.OnBackButtonPressed();
        }

        public async void ShowHelpOverlay(object sender, EventArgs e)
        {
            // Same one-second self-detach as MoveBluetoothPage, so rapid taps open only one help
            // page.
            HelpImage.Clicked -= ShowHelpOverlay;

            ShowHelpOverlayAction();

            await Task.Delay(1000);

            HelpImage.Clicked += ShowHelpOverlay;
        }

        async void ShowHelpOverlayAction()
        {
            // Opens the help page at index.html; also called on the first launch.
            await Navigation.PushAsync(new HelpPage("index.html"));
        }


        private void SubscribeEvents()
        {
            //Register to receive tag updates, once
            if (CrossNFC.IsSupported)
            {
                // Removing before adding keeps a single subscription, however often this runs from
                // the constructor, OnAppearing and the tag handler.
                CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
                CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;
            }
        }

        void UnsubscribeEvents()
        {
            //unsubscribe from Update Event on MainPage destruct
            if (CrossNFC.IsSupported)
            {
                CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
            }
        }

        /// <summary>
        /// Ignores tags while a transfer or the rename panel is showing. Otherwise it unsubscribes
        /// so further tags are not handled during the dialog and connect. The finally block
        /// resubscribes on every path, including early returns and swallowed exceptions.
        /// </summary>
        async void Current_OnMessageReceived(Plugin.NFC.ITagInfo tagInfo)
        {
            try
            {
                if (progressMsg.IsVisible || ChoiceMsg.IsVisible)
                {
                    return;
                }

                UnsubscribeEvents();

                if (tagInfo == null)
                {
                    return;
                }

                if (tagInfo.IsSupported && !tagInfo.IsEmpty)
                {
                    var response = AnalysisNfcTag(tagInfo.Records);

                    if (response != null)
                    {
                        // Asks the user to confirm switching to the device named on the tag.
                        var result = await DisplayAlert(Resx.String.Word_Info, string.Format(Resx.String.Msg_NFCTag, response.Name), Resx.String.Word_OK, Resx.String.Word_Cancel);
                        if (result == true)
                        {
                            // Detached while the old link is dropped and the new one made;
                            // reattached at the end of this block.
                            _bluetooth.ConnectionLost -= OnConnectionLost;

                            if (_bluetooth.IsConnect())
                            {
                                _bluetooth.DisConnect();
                            }

                            _bluetooth.Setup();

                            App.ConnectDeviceMsg = string.Format(Resx.String.Titlle_Connect, response.Name);
                            // App.ProgressDialogMessage is sent with true before the connect and
                            // false after it, bracketing the wait.
                            MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, true);

                            var connectResult = await _bluetooth.Connect(response.Address);

                            MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, false);


                            if (connectResult)
                            {
                                IUserconfig usrconfig = DependencyService.Get<IUserconfig>();
                                // The device is saved only after a successful connect, so
                                // BluetoothConnect reconnects to it on the next launch.
                                usrconfig.saveConfig(response);

                                App.DeviceName = response.Name;
                            }
                            else
                            {
                                App.DeviceName = string.Empty;
                            }

                            ToolbarSetup(_bluetooth.IsConnect());
                            btnReceive.Text = GetAddString();

                            _bluetooth.ConnectionLost += OnConnectionLost;

                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                SubscribeEvents();
            }

        }

        /// <summary>
        /// Scans every record: a WellKnown record gives the name through AnalyesBTName, and a MIME
        /// record whose type contains "bluetooth" gives the address. Later records overwrite
        /// earlier ones, and a result is returned only if both values are non-empty.
        /// </summary>
        bluetoothInfo AnalysisNfcTag(Plugin.NFC.NFCNdefRecord[] records)
        {
            if (records == null)
                return null;

			string name = string.Empty, address = string.Empty;
            foreach (var record in records)
            {
                switch (record.TypeFormat)
                {
                    // User Defined: E-SERIES
                    // Text: T & PPS
                    case Plugin.NFC.NFCNdefTypeFormat.WellKnown:

                        name = AnalyesBTName(record.Message);

                        break;

                    // WellKnown: GNSS-Base
                    // MimeMedia: Survey-Can
                    case Plugin.NFC.NFCNdefTypeFormat.Mime:

                        if (record.MimeType.Contains("bluetooth"))
                        {
                            // The address is the payload's last six bytes in reverse order, joined
                            // with ":". Example: a payload ending 11 22 33 44 55 66 yields
                            // 66:55:44:33:22:11.
                            var payload = record.Payload.ToList();
                            payload.Reverse();
                            address = Plugin.NFC.NFCUtils.ByteArrayToHexString(payload.Take(6).ToArray(), ":");
                        }
                        break;

                    default:
                        break;
                }
            }

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(address))
            {
                return new bluetoothInfo { Name = name, Address = address };
            }

            return null;
        }

		/// <summary>
		/// Needs exactly four comma-separated fields. The first is the serial, kept to its last 7
		/// characters. The second must start with one of two accepted maker prefixes and is cut to
		/// that prefix. Returns "maker:serial", otherwise an empty string. Example: serial
		/// "SN0012345678" becomes "2345678".
		/// </summary>
		string AnalyesBTName(string mes)
        {
            if (string.IsNullOrEmpty(mes))
            {
                return string.Empty;
            }

            string[] arr = mes.Split(',');

            if (arr.Length == 4)
            {
                string sn = arr[0];
                // A serial of 7 characters or fewer is kept whole.
                if (sn.Length > 7)
                {
                    sn = sn.Substring(sn.Length - 7);
                }

                string maker = arr[1];
                // The first prefix is cut to its first five characters; the second is kept as its
                // seven.
                if (maker.StartsWith("Bellerio"))
                {
                    maker = maker.Substring(0, 5);
                }
                else if (maker.StartsWith("Brimeto"))
                {
                    maker = maker.Substring(0, 7);
                }
                else
                {
                    return string.Empty;
                }


                return string.Format("{0}:{1}", maker, sn);
            }

            return string.Empty;
        }

	}
}
