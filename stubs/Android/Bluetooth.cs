// Stand-in for Android.Bluetooth of Mono.Android: the adapter of this "phone". Devices in range come
// from ANDROID_BT_DEVICES (NAME=MAC@HOST:PORT;...); an RFCOMM socket to one of them is a TCP
// connection to its host:port. ANDROID_BLUETOOTH=off: adapter disabled; none: no adapter.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Content;
using StandIn;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

        static BluetoothAdapter _default;
        int _discovery;
        bool _discovering;

        public static BluetoothAdapter DefaultAdapter
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("ANDROID_BLUETOOTH");
                if (setting == "none") return null;
                return _default ?? (_default = new BluetoothAdapter { IsEnabled = setting != "off" });
            }
        }

        public bool IsEnabled { get; internal set; }

        internal static BluetoothDevice[] InRange => (Environment.GetEnvironmentVariable("ANDROID_BT_DEVICES") ?? string.Empty)
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Split('=', '@'))
            .Select(p => new BluetoothDevice(p[0], p[1].ToUpperInvariant(), p[2]))
            .ToArray();

        /// <summary>
        /// Any string is accepted and upper-cased in this stub, unlike Android, which throws
        /// IllegalArgumentException for an address that is not a valid upper-case hardware address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address)
            => InRange.FirstOrDefault(d => d.Address == address.ToUpperInvariant()) ?? new BluetoothDevice(null, address.ToUpperInvariant(), null);

        /// <summary>Broadcasts each device in range, then the end of discovery, as a phone does over a few seconds.</summary>
        public bool StartDiscovery()
        {
            if (!IsEnabled || _discovering) return false;
            _discovering = true;
            var discovery = ++_discovery;
            Task.Run(async () =>
            {
                foreach (var device in InRange)
                {
                    await Task.Delay(300);
                    if (discovery != _discovery) return;
                    Phone.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, device));
                }
                await Task.Delay(300);
                if (discovery != _discovery) return;
                _discovering = false;
                Phone.Broadcast(new Intent(ActionDiscoveryFinished));
            });
            return true;
        }

        public bool CancelDiscovery()
        {
            if (!_discovering) return false;
            _discovering = false;
            _discovery++;
            Phone.Broadcast(new Intent(ActionDiscoveryFinished));
            return true;
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        internal readonly string Endpoint;

        internal BluetoothDevice(string name, string address, string endpoint)
        {
            Name = name;
            Address = address;
            Endpoint = endpoint;
        }

        public string Name { get; }
        public string Address { get; }

        /// <summary>
        /// The UUID is ignored in this stub, and the socket goes to the device's host:port whatever
        /// service is asked for, unlike Android, which uses the UUID to find the service.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice _device;
        readonly TcpClient _client = new TcpClient();

        internal BluetoothSocket(BluetoothDevice device) { _device = device; }

        public Stream InputStream => _client.GetStream();
        public Stream OutputStream => _client.GetStream();

        /// <summary>Throws Java.IO.IOException when the device is out of range or refuses.</summary>
        public void Connect()
        {
            if (_device.Endpoint == null) throw new Java.IO.IOException("read failed, socket might closed or timeout");
            var i = _device.Endpoint.LastIndexOf(':');
            try
            {
                _client.Connect(_device.Endpoint.Substring(0, i), int.Parse(_device.Endpoint.Substring(i + 1)));
            }
            catch (SocketException e)
            {
                throw new Java.IO.IOException(e.Message);
            }
        }

        public void Close() => _client.Close();
    }
}
