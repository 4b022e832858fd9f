/*
 * Holds one RFCOMM socket to a Bluetooth device and hands incoming bytes to an Android Handler.
 * Three threads share _socket and _state: the caller's, the connect thread and the read thread.
 * Connect and Stop clear _socket before closing the old socket. A reader whose socket is no longer
 * the current one then ends without reporting a lost link. Write serialises output under
 * _writeLock and does nothing while no socket is set.
 */
using System;
using System.IO;
using System.Threading;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Java.Util;

namespace Com.Calrera.BluetoothCommunication
{
    /// <summary>
    /// The serial-port (SPP) link to a total station: connects on its own thread, then a read thread
    /// posts what arrives to the handler (MESSAGE_READ, the bytes in Obj) and a lost link as MESSAGE_CONNECTION_LOST.
    /// </summary>
    public class BluetoothCommunication
    {
        private const string TAG = "BluetoothCommunication";
        /// <summary>
        /// The standard Serial Port Profile service class UUID, which SPP devices advertise.
        /// </summary>
        private static readonly UUID SerialPortUuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        private const int STATE_NONE = 0;
        private const int STATE_LISTEN = 1;
        private const int STATE_CONNECTED = 3;
        /// <summary>
        /// The receiving handler tells incoming data from a lost link by these Message.What values.
        /// </summary>
        private const int MESSAGE_READ = 2;
        private const int MESSAGE_CONNECTION_LOST = 5;

        public BluetoothAdapter _adapter;
        /// <summary>
        /// Volatile because the connect and read threads write it while GetState may read it from
        /// any thread.
        /// </summary>
        public volatile int _state;

        private readonly Handler _handler;
        private readonly object _writeLock = new object();
        private BluetoothSocket _socket;

        public BluetoothCommunication(Context context, Handler handler)
        {
            _adapter = BluetoothAdapter.DefaultAdapter;
            _state = STATE_NONE;
            _handler = handler;
        }

        public int GetState()
        {
            return _state;
        }

        public void Connect(BluetoothDevice device)
        {
            // Closing first clears _socket, so the old reader sees a different socket and stays
            // quiet.
            CloseSocket();
            new Thread(() =>
            {
                BluetoothSocket socket = null;
                try
                {
                    socket = device.CreateRfcommSocketToServiceRecord(SerialPortUuid);
                    // Blocks this background thread until the link is up or fails.
                    socket.Connect();
                }
                catch (Exception e)
                {
                    global::Android.Util.Log.Info(TAG, "Connect failed: " + e.Message);
                    try { socket?.Close(); } catch (Exception) { }
                    // A failed attempt leaves STATE_LISTEN and posts no message, so callers see
                    // the failure only through GetState.
                    _state = STATE_LISTEN;
                    return;
                }
                // The socket is published only after a successful connect, so a Write before this
                // point finds null and sends nothing.
                _socket = socket;
                _state = STATE_CONNECTED;
                // The reader gets its own socket reference so it can later check whether that
                // socket is still the current one.
                new Thread(() => Read(socket)) { IsBackground = true, Name = "BluetoothRead" }.Start();
            }) { IsBackground = true, Name = "BluetoothConnect" }.Start();
        }

        public void Write(byte[] bytes)
        {
            try
            {
                // The lock keeps concurrent writes from interleaving their bytes on the stream.
                // Errors are logged and swallowed.
                lock (_writeLock)
                {
                    var stream = _socket?.OutputStream;
                    stream?.Write(bytes, 0, bytes.Length);
                    stream?.Flush();
                }
            }
            catch (Exception e)
            {
                global::Android.Util.Log.Info(TAG, "Write failed: " + e.Message);
            }
        }

        public void Stop()
        {
            // Setting STATE_NONE before closing makes the reader skip its lost-link report when
            // the closed socket ends its read.
            _state = STATE_NONE;
            CloseSocket();
        }

        private void CloseSocket()
        {
            var socket = _socket;
            // Cleared before Close so that a reader waking on the close fails its socket ==
            // _socket check.
            _socket = null;
            try { socket?.Close(); } catch (Exception) { }
        }

        private void Read(BluetoothSocket socket)
        {
            // The buffer is reused across reads, so each chunk is copied into a new array of
            // exactly n bytes before it is posted.
            var buffer = new byte[1024];
            try
            {
                var stream = socket.InputStream;
                int n;
                // A count of 0 or less ends the loop, as at end of stream. For example, 37 bytes
                // arrive as one message with arg1 = 37.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var bytes = new byte[n];
                    Array.Copy(buffer, bytes, n);
                    _handler.ObtainMessage(MESSAGE_READ, n, -1, bytes).SendToTarget();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                global::Android.Util.Log.Info(TAG, "Read ended: " + e.Message);
            }

            // Lost, unless Stop() or a new Connect() closed this socket on purpose.
            if (socket == _socket && _state != STATE_NONE)
            {
                _socket = null;
                // State is reset before the message is posted, so a handler calling GetState
                // already sees STATE_NONE.
                _state = STATE_NONE;
                try { socket.Close(); } catch (Exception) { }
                _handler.ObtainMessage(MESSAGE_CONNECTION_LOST).SendToTarget();
            }
        }
    }
}
