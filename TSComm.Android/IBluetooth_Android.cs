/*
 * Xamarin.Forms dependency-service implementation of IBluetooth for device discovery. The first
 * Scan registers a broadcast receiver for found-device and discovery-finished intents, then every
 * Scan starts discovery. The receiver reports each found device through DeviceFound, and reports
 * the end of discovery as one last event with null name and address.
 */
using System;
using Android.Bluetooth;
using Android.Content;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(IBluetooth_Android))]
namespace TSComm.Android
{
    public class IBluetooth_Android : IBluetooth
    {
        /// <summary>
        /// Null on a device without a Bluetooth adapter, a case IsEnable checks for.
        /// </summary>
        BluetoothAdapter _adapter = BluetoothAdapter.DefaultAdapter;
        DiscoveryReceiver _receiver;

        public event EventHandler<DeviceFoundEventArgs> DeviceFound;

        public bool IsEnable()
        {
            return _adapter != null && _adapter.IsEnabled;
        }

        public void Scan()
        {
            // Registering only once keeps repeated scans from adding receivers that would raise
            // each event more than once.
            if (_receiver == null)
            {
                _receiver = new DiscoveryReceiver(this);
                IntentFilter filter = new IntentFilter(BluetoothDevice.ActionFound);
                filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);
                Xamarin.Forms.Forms.Context.RegisterReceiver(_receiver, filter);
            }
            _adapter.StartDiscovery();
        }

        public void ScanCancel()
        {
            _adapter?.CancelDiscovery();
        }

        private class DiscoveryReceiver : BroadcastReceiver
        {
            private IBluetooth_Android bluetooth;

            public DiscoveryReceiver(IBluetooth_Android bluetooth)
            {
                this.bluetooth = bluetooth;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == BluetoothDevice.ActionFound)
                {
                    BluetoothDevice device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // False here and true below tell a found device apart from the end of
                    // discovery.
                    bluetooth.DeviceFound?.Invoke(bluetooth, new DeviceFoundEventArgs(device.Name, device.Address, false));
                }
                else if (intent.Action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    bluetooth.DeviceFound?.Invoke(bluetooth, new DeviceFoundEventArgs(null, null, true));
                }
            }
        }
    }
}
