/*
 * Lets the user scan for Bluetooth devices and connect to one from a grouped list. Scan results
 * arrive through the service's DeviceFound event and are skipped if already listed by name and
 * address. The device matching the saved config goes into a known-devices group shown at the top,
 * and all others go into the available group. Selecting an item stops any scan, drops any open
 * connection, shows a progress dialog through MessagingCenter and connects. On success it saves
 * the device and opens DownloadListPage. OnAppearing subscribes and starts a scan, and
 * OnDisappearing unsubscribes and cancels, so results only update the page while it is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TSComm
{
    public partial class ReceiverConnectPage : ContentPage
    {
        /// <summary>
        /// Scanning service resolved once in the constructor; its DeviceFound event feeds the list
        /// and also reports the end of a scan.
        /// </summary>
        IBluetooth m_BluetoothService;
        /// <summary>
        /// Holds only the saved device; it is placed in m_AllGroups at index 0 once that device
        /// turns up in a scan, and is removed again before each new scan.
        /// </summary>
        BluetoothDeviceCollection m_KnownDeviceGroup;
        BluetoothDeviceCollection m_FoundDeviceGroup;
        /// <summary>
        /// Bound as the list view source; because it is observable, inserting or removing a group
        /// updates the grouped list on screen.
        /// </summary>
        ObservableCollection<BluetoothDeviceCollection> m_AllGroups;
        /// <summary>
        /// When false, the back button is hidden and OnBackButtonPressed swallows the hardware back
        /// key, so the user cannot leave without connecting.
        /// </summary>
        bool m_isBackEnable = false;

        public ReceiverConnectPage(bool isBackEnable)
        {
            InitializeComponent();

            Title = App.ProgramName;

            if (!isBackEnable) { NavigationPage.SetHasBackButton(this, false); }
            m_isBackEnable = isBackEnable;

            m_BluetoothService = DependencyService.Get<IBluetooth>();

            // list 2 group.
            m_KnownDeviceGroup = new BluetoothDeviceCollection(Resx.String.Title_LastDevice);
            m_FoundDeviceGroup = new BluetoothDeviceCollection(Resx.String.Title_AvailableDevices);

            m_AllGroups = new ObservableCollection<BluetoothDeviceCollection>();
            // In first time, m_KnownDeviceGroup is unused.
            m_AllGroups.Add(m_FoundDeviceGroup);

            // bind group
            listView.ItemsSource = m_AllGroups;
        }

        // found the BT device, then update list.
        void BluetoothService_DeviceFound(object sender, DeviceFoundEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // The same event also marks the end of a scan; such an event carries no device, so the
            // indicator is hidden and the search button shown again.
            if (e.IsScanFinished)
            {
                ingScan.IsRunning = false;
                ingScan.IsVisible = false;
                SearchButton.IsVisible = true;
                return;
            }

            bluetoothInfo info = new bluetoothInfo();
            info.Name = e.Name;
            info.Address = e.MacAddress;

            // Is device exist already?
            foreach (bluetoothInfo item in m_FoundDeviceGroup)
            {
                // A device counts as a duplicate only when both name and address match, so a
                // device reported several times in one scan is listed once.
                if (item.Name == info.Name && item.Address == info.Address)
                {
                    // found the device in m_FoundDeviceGroup
                    return;
                }
            }
            foreach (bluetoothInfo item in m_KnownDeviceGroup)
            {
                if (item.Name == info.Name && item.Address == info.Address)
                {
                    // found the device in m_KnownDeviceGroup
                    return;
                }
            }

            // is the device user's receiver?
            IUserconfig config = DependencyService.Get<IUserconfig>();
            // The saved device is what a successful connection stored through saveConfig, so the
            // last used receiver is moved to its own group.
            bluetoothInfo transferInfo = config.getConfig();
            if (transferInfo.Name == info.Name && transferInfo.Address == info.Address)
            {
                // add to know device now.
                m_AllGroups.Insert(0, m_KnownDeviceGroup);
                // The stored config object is added, not the new info, though both match in name
                // and address.
                m_KnownDeviceGroup.Add(transferInfo);
            }
            else
            {
                // Add new device into group.
                m_FoundDeviceGroup.Add(info);
            }
        }

        public async void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            // If you're scanning already, Stop finding your device.
            if (ingScan.IsRunning)
            {
                // Connecting while a scan runs is avoided by cancelling the scan first.
                m_BluetoothService.ScanCancel();
            }

            // if you have trying to connect to device.
            IBluetoothCommnucation commService = DependencyService.Get<IBluetoothCommnucation>();
            if (commService.IsConnect())
            {   // close socket.
                // Only one connection is kept, so any earlier one is closed before the new
                // attempt.
                commService.DisConnect();
            }

            ingScan.IsRunning = false;
            SearchButton.IsVisible = true;

            // do not connect to device again in same time.
            listView.ItemSelected -= OnItemSelected;

            bluetoothInfo device = e.SelectedItem as bluetoothInfo;
            commService.Setup();

            // The message text is for the progress dialog; sending true shows the dialog and false
            // hides it.
            App.ConnectDeviceMsg = string.Format(Resx.String.Titlle_Connect, device.Name);
            MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, true);

            // connecting to selected device..
            bool isConnect = await commService.Connect(device.Address);

            // The dialog is hidden whatever the connect result was.
            MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, false);

            // finished, connect to device again.
            listView.ItemSelected += OnItemSelected;

            if (isConnect)
            {   // connect success. save user's selected device.
                IUserconfig config = DependencyService.Get<IUserconfig>();
                // Saving the device lets the next scan put it in the known-devices group.
                config.saveConfig(device);
                App.DeviceName = device.Name;

                // 從堆疊當中移除頁面
                DeletePage();
                // DeletePage first removes any DownloadListPage already on the stack, so only this
                // new one remains.
                await Navigation.PushAsync(new DownloadListPage());
            }
            else
            {   // connect failed.
                // A failed connect clears the device name so no stale name is shown elsewhere.
                App.DeviceName = string.Empty;
            }

            ((ListView)sender).SelectedItem = null; //de-select
        }

        /// <summary>
        /// Manual rescan; it does the same reset as OnAppearing but does not subscribe again, since
        /// the handler is already attached while the page is shown.
        /// </summary>
        void OnButtonScan(object sender, EventArgs e)
        {
            // If you're scanning already, Stop finding your device.
            m_BluetoothService.ScanCancel();

            // Clear all data, and prepare do scan.
            m_KnownDeviceGroup.Clear();
            // The known group leaves the display until the saved device is found again.
            m_AllGroups.Remove(m_KnownDeviceGroup);
            m_FoundDeviceGroup.Clear();

            SearchButton.IsVisible = false;
            ingScan.IsVisible = true;
            ingScan.IsRunning = true;

            m_BluetoothService.Scan();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            IUserconfig userConfig = DependencyService.Get<IUserconfig>();

            // Without Bluetooth the page cannot work, so the user is told and the app is closed
            // without scanning.
            if (!m_BluetoothService.IsEnable())
            {
                await DisplayAlert(Resx.String.Word_Info, Resx.String.Msg_CannotBT, Resx.String.Word_OK);
                userConfig.CloseApp();
                return;
            }

            // Clear all data, and prepare do scan.
            m_KnownDeviceGroup.Clear();
            m_AllGroups.Remove(m_KnownDeviceGroup);
            m_FoundDeviceGroup.Clear();

            // Subscribed on every appearance and removed in OnDisappearing, so the handler is
            // attached at most once at a time.
            m_BluetoothService.DeviceFound += BluetoothService_DeviceFound;

            SearchButton.IsVisible = false;
            ingScan.IsVisible = true;
            ingScan.IsRunning = true;

            m_BluetoothService.Scan();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            m_BluetoothService.DeviceFound -= BluetoothService_DeviceFound;

            // The indicator state stands in for scan state; a scan is cancelled only while it
            // shows as running.
            if (ingScan.IsRunning)
            {
                m_BluetoothService.ScanCancel();
            }

            ingScan.IsRunning = false;
            SearchButton.IsVisible = true;
        }

        // 從堆疊當中移除某頁面.
        public void DeletePage()
        {
            // Walks the navigation stack and removes each DownloadListPage found.
            for (int i = 0; i < Navigation.NavigationStack.Count; i++)
            {
                var page = Navigation.NavigationStack[i];

                if (page is DownloadListPage)
                {
                    Navigation.RemovePage(page);
                }
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so the page stays.
            if (!m_isBackEnable) { return true; }

            return base.OnBackButtonPressed();
        }

        async void ShowHelpOverlay(object sender, EventArgs e)
        {
            // Detaching the handler during the push and a one second wait stops quick repeated
            // taps from opening several help pages.
            HelpImage.Clicked -= ShowHelpOverlay;

            // show help page.
            await Navigation.PushAsync(new HelpPage("index.html"));
            await System.Threading.Tasks.Task.Delay(1000);

            HelpImage.Clicked += ShowHelpOverlay;
        }

        void HideHelpOverlay(object sender, EventArgs e)
        {
        }
    }
}
