/*
 * Runs a ZModem file transfer, as either sender or receiver, over a Bluetooth link, and is
 * registered as the Xamarin.Forms dependency for IBluetoothCommnucation. Setup builds the
 * BluetoothCommunication service with a Handler, and that handler queues every incoming byte into
 * receivedBytes. DataReceived parses those bytes and moves send_state forward. Send and Recv write
 * frames and poll send_state every 200 ms until it reaches the state they wait for, or until
 * cancel, ZCAN or STATE_NONE ends the wait. The service's _state gates everything: bytes are only
 * parsed and only written while it is STATE_SENDING or STATE_RECEIVING.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Content;
using Android.Net;
using Android.OS;
using Com.Calrera.BluetoothCommunication;
using TSComm.Android;
using TSComm.Interfaces;
using Xamarin.Forms;
using ZModem_Protocol;
using static ZModem_Protocol.ZModem;
using System.Text;
using Android.Util;
using Xamarin.Essentials;

[assembly: Dependency(typeof(IBluetoothCommunication_Android))]
namespace TSComm.Android
{
    /// <summary>
    /// Setup must be called before any other member does real work, because most public methods
    /// return false, null or nothing while commService is null.
    /// </summary>
    public class IBluetoothCommunication_Android : IBluetoothCommnucation
    {
        private const string TAG = "IBluetoothCommunication";
        private const bool Debug = true;
        /// <summary>
        /// Created once in Setup. Its _state field is read and written both here and by the service
        /// itself, so it acts as the shared connection and transfer state.
        /// </summary>
        BluetoothCommunication commService;

        /// <summary>
        /// Exposes the same service instance this class drives. A caller that changes its state
        /// also changes what Send, Recv and IsConnect see.
        /// </summary>
        public BluetoothCommunication GetService()
        {
            return commService;
        }

        /// <summary>
        /// Set only after Connect succeeds and cleared to null by DisConnect.
        /// </summary>
        string _macAddress;

        public string GetMacAddress()
        {
            return _macAddress;
        }

        void SetMacAddress(string macAddress)
        {
            _macAddress = macAddress;
        }

        #region Constants

        // Key names received from the BluetoothCommunication Handler
        public const string DEVICE_NAME = "device_name";
        public const string TOAST = "toast";

        /// <summary>
        /// These must match the msg.What codes the service posts to MyHandler. Only STATE_CHANGE,
        /// READ and CONNECTION_LOST are handled.
        /// </summary>
        public const int MESSAGE_STATE_CHANGE = 1;
        public const int MESSAGE_READ = 2;
        public const int MESSAGE_WRITE = 3;
        public const int MESSAGE_DEVICE_NAME = 4;
        public const int MESSAGE_CONNECTION_LOST = 5;

        /// <summary>
        /// Upper bound on the sender's block size. It is also the buffer size advertised in every
        /// ZRINIT this class sends as receiver.
        /// </summary>
        private const int MAXSIZE = 1024;

        // States of the BluetoothCommunication service
        private const int STATE_NONE = 0;
        /// <summary>
        /// These values are compared directly with commService._state, so they must match the
        /// service's own numbering. Connect treats LISTEN as failure, and ConnectCancel forces
        /// LISTEN to end Connect's wait.
        /// </summary>
        private const int STATE_LISTEN = 1;
        private const int STATE_CONNECTED = 3;
        private const int STATE_SENDING = 4;
        private const int STATE_RECEIVING = 5;

        #endregion Constants

        #region Setup

        /// <summary>
        /// Safe to call more than once: the service, the lock object and the queue are only created
        /// on the first call. The handler is built with the default constructor, so it binds to the
        /// looper of the calling thread.
        /// </summary>
        public void Setup()
        {
            if (commService == null)
            {
                commService = new BluetoothCommunication(Xamarin.Forms.Forms.Context, new MyHandler(this));
                lockAcces = new object();
                receivedBytes = new Queue<byte>();
            }
        }

        /// <summary>
        /// Bridges service messages into this instance. It keeps a reference to the outer object,
        /// so it can reach the queue, the lock and the service state.
        /// </summary>
        private class MyHandler : Handler
        {
            private IBluetoothCommunication_Android bluetoothComm;

            public MyHandler(IBluetoothCommunication_Android comm)
            {
                this.bluetoothComm = comm;
            }

            /// <summary>
            /// MESSAGE_READ carries a byte array in msg.Obj. Parsing runs synchronously on the
            /// handler's thread, inside DataReceived.
            /// </summary>
            public async override void HandleMessage(Message msg)
            {
                switch (msg.What)
                {
                    case MESSAGE_STATE_CHANGE:
                        global::Android.Util.Log.Info(TAG, "MESSAGE_STATE_CHANGE: " + msg.Arg1);
                        break;
                    case MESSAGE_READ:
                        byte[] data = (byte[])msg.Obj;
                        Java.Lang.Thread.Sleep(30);
                        // The lock only guards the enqueue here and the single Dequeue in
                        // DataReceived.
                        lock (bluetoothComm.lockAcces)
                        {
                            for (int i = 0; i < data.Length; i++)
                            {
                                bluetoothComm.receivedBytes.Enqueue(data[i]);
                            }
                        }
                        // Bytes that arrive outside a transfer are thrown away. Without this,
                        // stale data would be parsed as the start of the next Send or Recv.
                        if ((bluetoothComm.commService._state != STATE_SENDING) 
                                                    && (bluetoothComm.commService._state != STATE_RECEIVING))
                        {
                            bluetoothComm.receivedBytes.Clear();
                        }
                        else
                        {
                            bluetoothComm.DataReceived();
                        }
                        break;
                    // Raised on the handler thread, and only if a ConnectionLost delegate has been
                    // assigned.
                    case MESSAGE_CONNECTION_LOST:
                        bluetoothComm.OnConnectionLost(new EventArgs());
                        break;
                }
            }
        }
        #endregion Setup


        #region Event

        /// <summary>
        /// Settable property, not an event, so assigning it replaces any earlier handler.
        /// </summary>
        public EventHandler<EventArgs> ConnectionLost { set; get; }

        protected virtual void OnConnectionLost(EventArgs e)
        {
            ConnectionLost?.Invoke(this, e);
        }

        #endregion Event

        #region Connect

        /// <summary>
        /// Returns true only once the service reports STATE_CONNECTED. Empty address or no service
        /// returns false at once, and the stored MAC changes only on success.
        /// </summary>
        public async Task<bool> Connect(string macAddress)
        {
            if (commService == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(macAddress))
            {
                return false;
            }
    
            var device = commService._adapter.GetRemoteDevice(macAddress);

            // Resetting to NONE first keeps a leftover CONNECTED or LISTEN from ending the wait
            // loop before the new attempt has run.
            commService._state = STATE_NONE;
            commService.Connect(device);

            // Polls every 200 ms with no timeout. The loop ends only when the service or
            // ConnectCancel sets CONNECTED or LISTEN.
            while (true)
            {
                if (commService._state == STATE_CONNECTED || commService._state == STATE_LISTEN)
                {
                    break;
                }

                await Task.Run(() => { Java.Lang.Thread.Sleep(200); });
            }

            if (commService._state == STATE_LISTEN)
            {
                return false;
            }

            SetMacAddress(macAddress);
            return true;
        }


        /// <summary>
        /// Works only while Connect is polling. Forcing LISTEN makes Connect see a failure and
        /// return false.
        /// </summary>
        public void ConnectCancel()
        {
            if (commService == null)
            {
                return;
            }

            commService._state = STATE_LISTEN;
        }
        #endregion Connect

        #region Sending

        /// <summary>
        /// offset holds the four argument bytes of the last ZRPOS or ZACK header, and sendSize
        /// those of the ZRINIT header. DataReceived replaces both arrays, and Send reads them.
        /// </summary>
        byte[] offset = new byte[4];
        byte[] sendSize = new byte[4];

        /// <summary>
        /// Progress of the ZModem handshake as seen by Send, Recv and DataReceived. ZRPOSREQ marks
        /// a ZACK or repeat ZRPOS that arrived while data was flowing, and ZCAN marks a cancel seen
        /// from the peer.
        /// </summary>
        public enum SendStates
        {
            NONE,
            ZRQINIT,
            ZRINIT,
            ZFILE,
            ZRPOS,
            ZRPOSREQ,
            ZDATA,
            ZEOF,
            ZCAN,
            ZFIN
        }

        /// <summary>
        /// Sends one file as a ZModem sender and returns false on bad arguments, cancel, peer
        /// cancel or a dropped link, with GetError telling which. The order is rz command and
        /// ZRQINIT, wait for ZRINIT, send ZFILE, wait for ZRPOS, send the data frames, send ZEOF,
        /// wait for ZRINIT (seen as ZFIN), then send ZFIN.
        /// </summary>
        public async Task<bool> Send(string fileName, byte[] fileData, ProgressBar Progress)
        {
            if (commService == null 
                || string.IsNullOrEmpty(fileName)
                || fileData == null
                || Progress == null)
            {
                return false;
            }

            global::Android.Util.Log.Info(TAG, "SEND Button Push!! ");
            setInitflag();

            error = Error.NONE;
            // Must be set before any SendMessage call, since SendMessage writes nothing unless the
            // state is SENDING or RECEIVING.
            commService._state = STATE_SENDING;

            msZfile = new MemoryStream();
            msfile = new MemoryStream();

            sdata = new SessionReceiver();
            hdata = new HeaderReceiver();


            BuildCancelFrame();

            Progress.Progress = 0;
            cancel = false;
            if (receivedBytes!=null)
            {
                receivedBytes.Clear();
            }

            send_state = SendStates.ZRQINIT;

            var zrq = BuildZRQINITFrame();
            // The text command is sent ahead of ZRQINIT so that a shell on the remote side can
            // start its receiver.
            SendMessage(new Java.Lang.String("rz\r"));
            SendMessage(new Java.Lang.String(zrq));

            bool reached = false;
            // DataReceived moves send_state from ZRQINIT to ZRINIT when the receiver's ZRINIT
            // header arrives, and stores that header's arguments in sendSize.
            do {
                if (send_state == SendStates.ZRINIT) { reached = true; break; }
                await Task.Run(() => { Java.Lang.Thread.Sleep(200); });
            } while (!cancel && ((send_state != SendStates.ZCAN) && (commService._state != STATE_NONE)));

            // Any exit other than reaching ZRINIT goes through commCancel, which only sends the
            // cancel frame when the user cancelled.
            if (!reached)
            {
                error = commCancel(cancel, commService._state);
                return false;
            }

            
            // DataReceived sets send_state to ZRPOS when the receiver answers this with ZRPOS from
            // state ZRINIT.
            byte[] sends = BuildZFILEFrame(fileName, fileData.Length);
            SendMessage(sends);

            reached = false;
            do {
                if (send_state == SendStates.ZRPOS) { reached = true; break; }
                await Task.Run(() => { Java.Lang.Thread.Sleep(200); });
            } while (!cancel && ((send_state != SendStates.ZCAN) && (commService._state != STATE_NONE)));

            if (!reached)
            {
                error = commCancel(cancel, commService._state);
                return false;
            }

            int size = 0;
            var position = 0;
            int maxsize = 0;
            bool withHeader = true;
            bool resync = false;
            var frameEnd = ZDLE_Sequence.ZCRCG;
            byte[] senddata = null;

            // The block size comes from the first two bytes of the ZRINIT arguments, read as a
            // 16-bit value. Zero, negative, 1 or 2, or anything above 1024 falls back to 1024. Two
            // bytes are kept back from each full frame, so a full frame carries maxsize-2 bytes.
            maxsize = BitConverter.ToInt16(sendSize, 0);
            if (maxsize<=2 || maxsize>MAXSIZE)
            {
                maxsize = MAXSIZE;
            }
        do{
                // The first frame always carries a ZDATA header. With 1024 and a 3000-byte file,
                // it sends 1022 bytes ending ZCRCG and then goes on without waiting. A file
                // shorter than the block is sent whole in one ZCRCE frame, and an empty file
                // becomes a single empty ZCRCE frame.
                if (position == 0)
                {
                    if (fileData.Length - position < maxsize)
                    {
                        frameEnd = ZDLE_Sequence.ZCRCE;
                        size = fileData.Length - position;
                    }
                    else
                    {
                        frameEnd = ZDLE_Sequence.ZCRCG;
                        size = maxsize-2;
                    }
                    withHeader = true;
                }
                else
                {
                    // Later frames carry a header only after a resync. Continuing the 3000-byte
                    // example, bytes 1022–2043 go out as ZCRCQ and then wait for an ack. The last
                    // 956 bytes go out as ZCRCE, and position reaches 3000, which ends the loop.
                    if (fileData.Length - position<maxsize)
                    {
                        size = fileData.Length - position;
                        frameEnd = ZDLE_Sequence.ZCRCE;
                        withHeader = resync;
                    }
                    else
                    {
                        size = maxsize-2;
                        frameEnd = ZDLE_Sequence.ZCRCQ;
                        withHeader = resync;
                    }
                }

                byte[] senbuf = new byte[size];
                for (int n = 0; n < size; n++)
            {
                    senbuf[n] = fileData[n + position];
            }

                // The header offset is taken from the offset bytes last stored by DataReceived,
                // not from position.
                senddata = ZModem.BuildZDATAFrame(offset, senbuf, frameEnd, withHeader);

                if (cancel || (send_state == SendStates.ZCAN) || (commService._state == STATE_NONE))
                {
                    error = commCancel(cancel, commService._state);
                    return false;
                }

                SendMessage(senddata);
                await Task.Run(() => { Java.Lang.Thread.Sleep(0); });
                
                position += size;


                // Only ZCRCQ frames wait. ZCRCG and ZCRCE frames fall straight through to the next
                // block or to the end of the loop.
                while (frameEnd == ZDLE_Sequence.ZCRCQ)
                {
                    if (cancel || (send_state == SendStates.ZCAN) || (commService._state == STATE_NONE))
                    {
                        error = commCancel(cancel, commService._state);
                        return false;
                    }

                    if (send_state == SendStates.ZRPOSREQ)
                    {
                        send_state = SendStates.ZRPOS;

                        global::Android.Util.Log.Info(TAG, "position:" + position.ToString() + " offset:" + BitConverter.ToInt32(offset, 0).ToString());
                        // The receiver's requested position must lie within the file, and anything
                        // else cancels the transfer as if the user had cancelled. For example, a
                        // request for 1022 after 2044 bytes were sent rewinds position to 1022 and
                        // sets resync.
                        int requested = BitConverter.ToInt32(offset, 0);
                        if (requested < 0 || requested > fileData.Length)
                        {
                            error = commCancel(true, commService._state);
                            return false;
                        }
                        resync = requested != position;     // the receiver waits for a ZDATA header there
                        position = requested;
                        Progress.Progress = (double)position / fileData.Length;
                        global::Android.Util.Log.Info(TAG, "Progress:" + Progress.Progress.ToString());

                        break;
                    }
                    await Task.Run(() => { Java.Lang.Thread.Sleep(200); });


                    
                }
            } while(position < fileData.Length);

            // After ZEOF, the receiver's ZRINIT reply arrives while send_state is ZRPOS or
            // ZRPOSREQ, and DataReceived turns that into ZFIN.
            sends = ZModem.BuildZEOFHexFrame(fileData.Length);
            SendMessage(sends);

            reached = false;
            do
            {
                if (send_state == SendStates.ZFIN)
                {
                    Progress.Progress = 1;
                    reached = true;
                    break;
                }

                await Task.Run(() => { Java.Lang.Thread.Sleep(200); });
            } while (!cancel && ((send_state != SendStates.ZCAN) && (commService._state != STATE_NONE)));

            if (!reached)
            {
                error = commCancel(cancel, commService._state);
                return false;
            }

            // Both writes must come before the state goes back to CONNECTED, because SendMessage
            // drops writes once the state leaves SENDING.
            var zfin = ZModem.BuildZFINFrame();
            SendMessage(new Java.Lang.String(zfin));
            SendMessage(new Java.Lang.String("OO"));
            
            commService._state = STATE_CONNECTED;
            return true;
        }

        #endregion Sending

        #region Receiving

        /// <summary>
        /// Filled by DataReceived when a ZFILE subpacket ends. Recv reads its fileName and size for
        /// the label, the progress bar and the saved file name.
        /// </summary>
        ZFileInfo zfileInfo;

        /// <summary>
        /// Receives one file as a ZModem receiver, saves it under the Downloads directory and
        /// returns its full path. It returns null on cancel, peer cancel, a dropped link, an empty
        /// file or a missing directory. Progress and label are updated on each 200 ms poll.
        /// </summary>
        public async Task<string> Recv(ProgressBar Progress, Label label)
        {
            if (commService==null)
            {
                return null;
            }

            global::Android.Util.Log.Info(TAG, "RECV Button Push!! ");
            setInitflag();

            // Set before the loop, so incoming bytes are parsed instead of discarded by the
            // handler.
            commService._state = STATE_RECEIVING;

            send_state = SendStates.NONE;

            cancel = false;

            msZfile = new MemoryStream();
            msfile = new MemoryStream();

            sdata = new SessionReceiver();
            hdata = new HeaderReceiver();

            Progress.Progress = 0;

            if (zfileInfo != null)
            {
                zfileInfo = null;
            }

            if (receivedBytes != null)
            {
                receivedBytes.Clear();
            }

            BuildCancelFrame();

            bool finished = false;
            // Ends when DataReceived answers the sender's ZFIN and sets send_state to ZFIN, or on
            // cancel, ZCAN or STATE_NONE.
            do
            {
                if (send_state == SendStates.ZFIN)
                {
                    Progress.Progress = 1;
                    finished = true;
                    break;
                }

                if (zfileInfo!=null && !string.IsNullOrEmpty(zfileInfo.fileName))
                {
                    label.Text = zfileInfo.fileName;

                    Progress.Progress = (double)msfile.Length / zfileInfo.size;

                }

                await Task.Run(() => { Java.Lang.Thread.Sleep(200); });

                // On the first poll send_state is still NONE, so ZRINIT goes out about 200 ms
                // after the call. It is sent again whenever the service state has gone back to
                // CONNECTED.
                if (send_state == SendStates.NONE || commService._state== STATE_CONNECTED)
                {
                    commService._state = STATE_RECEIVING;
                    SendMessage(new Java.Lang.String(BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK, MAXSIZE)));
                    send_state = SendStates.ZRINIT;
                }

            } while (!cancel && ((send_state != SendStates.ZCAN) && (commService._state != STATE_NONE)));

            // As in Send, commCancel restores CONNECTED unless the link dropped, and sends a
            // cancel frame only for a user cancel.
            if (!finished)
            {
                error = commCancel(cancel,commService._state);
                return null;
            }

            commService._state = STATE_CONNECTED;
            if (Progress != null) {
                Progress.Progress = 1;
            }

            // A name is only present if a ZFILE subpacket was parsed. MakeFileName adds a time
            // stamp, so repeated receives of the same name do not overwrite each other.
            if (zfileInfo != null && !string.IsNullOrEmpty(zfileInfo.fileName))
            {
                string filename = MakeFileName(zfileInfo.fileName);
                string dirPath = string.Empty;
                // From Android 10 on, the app's own external Downloads directory is used. Older
                // versions use the shared public Downloads directory.
                if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.Q)
                {
                    dirPath = Xamarin.Forms.Forms.Context.GetExternalFilesDir(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                }
                else
                {
                    dirPath = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                }

                if (Directory.Exists(dirPath))
                {
                    string filePath = Path.Combine(dirPath, filename);
                    // SaveToFile refuses an empty stream, so a zero-length file is never written
                    // and Recv returns null.
                    if (SaveToFile(filePath, msfile))
                    {
                        return filePath; // file full path
                    }
                }

            }
            return null;
        }

        #endregion Receiving

        /// <summary>
        /// Set by Send and Recv from commCancel. NONE is the result of a user cancel while the link
        /// stayed up, and SENDERROR is used when the state had dropped to NONE.
        /// </summary>
        Error error;

        public Error GetError()
        {
            return error;
        }

        /// <summary>
        /// Only raises the flag. The Send and Recv loops see it within one poll or one data frame.
        /// </summary>
        public void Cancel()
        {

            cancel = true;
        }

        /// <summary>
        /// Stops the service and forgets the MAC. commService itself is kept, so Connect can be
        /// called again without Setup.
        /// </summary>
        public void DisConnect()
        {
            if (commService == null)
            {
                return;
            }

            global::Android.Util.Log.Info(TAG, "DisConnect start!! ");
            commService.Stop();
            SetMacAddress(null);

        }

        /// <summary>
        /// Only STATE_CONNECTED counts, so this returns false while a transfer is running.
        /// </summary>
        public bool IsConnect()
        {
            if (commService==null)
            {
                return false;
            }

            if (commService._state == STATE_CONNECTED)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears every parser flag so that a new transfer or an aborted one does not start in the
        /// middle of a header or frame.
        /// </summary>
        private void setInitflag()
        {
            HeaderInProgress = false;
            FrameInProgress = false;
            ErrorInHeader = false;
            ErrorOfTransmission = false;
            NeedAttnSeq = false;
            EndOfFrame = false;
            ZackRequested = false;
            NextByteHeader = false;
            SessionInit = false;
            SessionClose = false;
            ErrorInData = false;
            IsCancel = false;
        }

        /// <summary>
        /// Shared exit path of Send and Recv. The cancel frame is written before the state leaves
        /// SENDING or RECEIVING, since SendMessage would drop it afterwards.
        /// </summary>
        private Error commCancel(bool isCancel,int states)
        {
            var error = Error.NONE;

            if (commService==null)
            {
                return error;
            }

            var cancel = BuildCancelFrame();
            if (isCancel)  SendMessage(cancel);

            // STATE_NONE here means the service lost the link, so the state is left alone and
            // SENDERROR is returned.
            if (states != STATE_NONE)
            {
                commService._state = STATE_CONNECTED;
            }
            else
            {
                    error = Error.SENDERROR;
            }

            setInitflag();
            return error;
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="message">The bytes to send.</param>
        private void SendMessage(byte[] message)
        {
            if (commService == null)
            {
                return;
            }

            // Writes are silently dropped outside a transfer. This is why every shutdown step
            // writes its last frames before setting CONNECTED.
            if (commService.GetState() != STATE_SENDING && commService.GetState() != STATE_RECEIVING)
            {
                return;
            }

            // Check that there's actually something to send
            if (message.Length > 0)
            {
                commService.Write(message);
            }
        }

        /// <summary>
        /// Sends a message.
        /// </summary>
        /// <param name="message">A string of text to send.</param>
        private void SendMessage(Java.Lang.String message)
        {
            if (commService == null)
            {
                return;
            }

            if (commService.GetState() != STATE_SENDING && commService.GetState() != STATE_RECEIVING)
            {
                return;
            }

            // Check that there's actually something to send
            if (message.Length() > 0)
            {
                var data = message.GetBytes();
                commService.Write(data);
            }
        }


        #region Common

        /// <summary>
        /// Filled by MyHandler on each read and drained by DataReceived. Bytes from several reads
        /// can build up between calls.
        /// </summary>
        public Queue<byte> receivedBytes;

        public object lockAcces;

        /// <summary>
        /// These flags carry the ZModem parser's position across DataReceived calls. The ZModem
        /// receiver objects update them through ref arguments.
        /// </summary>
        private bool HeaderInProgress;

        private bool FrameInProgress;

        private bool ErrorInHeader;

        private bool ErrorOfTransmission;

        private bool NeedAttnSeq;

        private bool EndOfFrame;

        private bool ZackRequested;

        private bool NextByteHeader;

        private bool SessionInit;

        private bool SessionClose;

        private bool ErrorInData;

        private bool IsCancel;

        /// <summary>
        /// Created per subpacket, either over msZfile for ZFILE info or over msfile for file data.
        /// </summary>
        private BynaryDataSubPacketReceiver bdata;

        private HeaderReceiver hdata;

        private SessionReceiver sdata;

        private MemoryStream msZfile;

        /// <summary>
        /// Holds the received file data. Its Position is the offset used in every ZRPOS and ZACK
        /// the receiver sends.
        /// </summary>
        private MemoryStream msfile;

        /// <summary>
        /// Written by Send, Recv and DataReceived. It is the only signal the polling loops wait on.
        /// </summary>
        private SendStates send_state;
        public double progress;
        public bool cancel;

        /// <summary>
        /// Drains the queue byte by byte through three layers. Inside a data subpacket, bdata
        /// handles the byte. Inside a header, hdata handles it. Otherwise sdata looks for the next
        /// header, a cancel or the end of the session. A finished header decides the reply frame or
        /// the send_state step, and five CAN bytes in a row end processing with ZCAN.
        /// </summary>
        private void DataReceived()
        {
            byte ch;


            // Local to this call, so the 500 ms header timeout below is measured from the start of
            // this call or from the last header start seen in it.
            DateTime lastReceivedHeaderTime = DateTime.Now;
            var count = 0;
            byte last = 0;

            while (receivedBytes.Count > 0)
            {
                lock (lockAcces)
                {
                    ch = receivedBytes.Dequeue();
                }

                // Counts CAN bytes that follow each other directly. For example, CAN CAN x CAN
                // starts counting again at 1 on the last CAN, and the fifth CAN in a row stops
                // parsing with ZCAN.
                if (ch == CAN)
                {
                    if (count == 0)
                    {
                        count++;
                    }
                    else
                    {
                        if (last == CAN)
                        {
                            count++;
                        }
                        else
                        {
                            count = 0;
                        }
                    }

                    if (count == 5)
                    {
                        send_state = SendStates.ZCAN;
                        return;
                    }
                }

                last = ch;

                if (FrameInProgress)
                {
                    bdata.ReceivedNewByteInDataFrame(ch, ref EndOfFrame, ref ZackRequested, ref ErrorOfTransmission, ref NeedAttnSeq, ref NextByteHeader);


                    // After a CRC error the queue is flushed, and the sender is asked to repeat
                    // either the whole ZFILE subpacket or the data from the last good byte.
                    if (ErrorOfTransmission)
                    {
                        if (NeedAttnSeq) global::Android.Util.Log.Info(TAG, "NeedAttn");
                        global::Android.Util.Log.Info(TAG, "CRC error detected, long pause (to make sure that no data remains in buffer), then try to resume");
                        receivedBytes.Clear();

                        // a broken ZFILE is asked for again (ZNAK), broken data from where it broke
                        SendMessage(new Java.Lang.String(hdata.type == HeaderType.ZFILE ? ZModem.BuildZNACKFrame() : ZModem.BuildZRPOSFrame((int)msfile.Position)));

                        EndOfFrame = true;
                        FrameInProgress = false;
                        // The next session byte must start a header. Anything else triggers the
                        // NextByteHeader branch below.
                        NextByteHeader = true;

                    }
                    else if (EndOfFrame)
                    {
                        FrameInProgress = false;

                        // The ZFILE subpacket is complete, so the file info is parsed and ZRPOS
                        // asks for data from the current position, which is 0 for a new file.
                        if (hdata.type == HeaderType.ZFILE)
                        {
                            receivedBytes.Clear();

                            global::Android.Util.Log.Info(TAG, "ZFILE FRAME: ");
                            zfileInfo = new ZFileInfo(hdata, msZfile);

                            SendMessage(new Java.Lang.String(ZModem.BuildZRPOSFrame((int)msfile.Position)));
                        }
                        else if (ZackRequested)
                        {

                            SendMessage(new Java.Lang.String(ZModem.BuildZACKFrame((int)msfile.Position)));
                        }
                        else if (hdata.type == HeaderType.ZDATA)
                        {
                            // Only logs the outcome. The transfer ends later through ZEOF and
                            // ZFIN, not here.
                            if (zfileInfo.size != msfile.Length)
                            {
                                global::Android.Util.Log.Info(TAG, "File not fully transfered, " + msfile.Length.ToString() + " / " + zfileInfo.size.ToString() + "Bytes transfered");
                            }
                            else
                            {
                                global::Android.Util.Log.Info(TAG, "File successfully transfered, " + msfile.Length.ToString() + " Bytes transfered!");
                            }
                        }
                        else
                        {
                            global::Android.Util.Log.Info(TAG, "An unattempted header had been received: " + hdata.type.ToString());
                        }



                    }
                    else if (ZackRequested)
                    {
                        SendMessage(new Java.Lang.String(ZModem.BuildZACKFrame((int)msfile.Position)));
                    }
                }
                else if (HeaderInProgress)
                {
                    // hdata clears HeaderInProgress when the header is complete. An error instead
                    // makes the sender repeat it through ZNAK.
                    hdata.ReceivedNewByteInHeader(ch, ref ErrorInHeader, ref HeaderInProgress);
                    if (ErrorInHeader)
                    {
                        receivedBytes.Clear();
                        SendMessage(new Java.Lang.String(ZModem.BuildZNACKFrame()));
                        HeaderInProgress = false;
                    }
                    else if (!HeaderInProgress)  // if the header is ended, we can continue
                    {

                        // A ZRQINIT while receiving also moves send_state to ZRINIT, so Recv's
                        // loop stops resending ZRINIT.
                        if (hdata.type == HeaderType.ZRQINIT)
                        {
                            SendMessage(new Java.Lang.String(ZModem.BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK,MAXSIZE)));
                            if (commService.GetState() == STATE_RECEIVING)
                            {
                                send_state = SendStates.ZRINIT;
                            }
                        }

                        else if (hdata.type == HeaderType.ZFILE)
                        {
                            bdata = new BynaryDataSubPacketReceiver(ref msZfile);
                            FrameInProgress = true;
                        }
                        else if (hdata.type == HeaderType.ZDATA)
                        {
                            // A ZDATA header whose offset does not match what has been stored so
                            // far is refused with ZRPOS. This keeps msfile contiguous.
                            if (hdata.GetIntArg() != msfile.Position)
                            {
                                // Stream is not starting from the right place: ask for it from there
                                receivedBytes.Clear();
                                SendMessage(new Java.Lang.String(ZModem.BuildZRPOSFrame((int)msfile.Position)));
                            }
                            else
                            {
                                bdata = new BynaryDataSubPacketReceiver(ref msfile);
                                FrameInProgress = true;
                            }
                        }
                        else if (hdata.type == HeaderType.ZEOF)
                        {
                            global::Android.Util.Log.Info(TAG, "End of file... ");
                            HeaderInProgress = false;
                            SendMessage(new Java.Lang.String(ZModem.BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK,MAXSIZE)));
                        }
                        else if (hdata.type == HeaderType.ZFIN)
                        {
                            if (commService.GetState() == STATE_RECEIVING)
                            {
                                global::Android.Util.Log.Info(TAG, "End of File List...");
                                SendMessage(new Java.Lang.String(ZModem.BuildZFINFrame()));
                                send_state = SendStates.ZFIN;
                            }
                        }
                        else if (hdata.type == HeaderType.ZRINIT)
                        {
                            // When sending, the first ZRINIT completes the handshake and supplies
                            // the block size. A later one, after ZEOF, means the receiver finished
                            // the file.
                            if (commService.GetState() == STATE_SENDING)
                            {
                                switch (send_state)
                                {
                                    case SendStates.ZRQINIT:
                                        send_state = SendStates.ZRINIT;
                                        sendSize = hdata.args;
                                        break;
                                    case SendStates.ZRPOS:
                                    case SendStates.ZRPOSREQ:
                                        send_state = SendStates.ZFIN;
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        else if (hdata.type == HeaderType.ZRPOS)
                        {
                            // A ZRPOS right after ZRINIT starts the data phase, and one during
                            // data makes Send rewind. Either way its arguments become the new
                            // offset.
                            if (commService.GetState() == STATE_SENDING)
                            {
                                if (send_state == SendStates.ZRINIT)
                                {
                                    send_state = SendStates.ZRPOS;
                                }
                                else if (send_state == SendStates.ZRPOS)
                                {
                                    send_state = SendStates.ZRPOSREQ;   // instead of a ZACK: go on from there
                                }
                                offset = hdata.args;
                            }
                        }
                        else if (hdata.type == HeaderType.ZACK)
                        {
                            // offset is updated on every ZACK, but only a ZACK during the data
                            // phase releases Send's ZCRCQ wait.
                            offset = hdata.args;
                            if (commService.GetState() == STATE_SENDING)
                            {
                                if (send_state == SendStates.ZRPOS)
                                {
                                    send_state = SendStates.ZRPOSREQ;
                                }
                            }

                        }

                    }

                }
                else
                {
                    // Outside headers and frames, sdata decides what each byte means and raises
                    // one of these flags.
                    sdata.ReceivedNewByte(ch, ref SessionInit, ref SessionClose, ref HeaderInProgress, ref ErrorInData, ref IsCancel);
                    if (ErrorInData)
                    {
                        receivedBytes.Clear();
                        Java.Lang.Thread.Sleep(100);
                        // SendMessage writes nothing for an empty string, so this step only
                        // flushes, pauses 100 ms and clears the flag.
                        SendMessage(new Java.Lang.String(""));
                        ErrorInData = false;
                    }
                    else if (HeaderInProgress)
                    {
                        hdata = new HeaderReceiver();
                        lastReceivedHeaderTime = DateTime.Now;
                        NextByteHeader = false;
                    }
                    else if (NextByteHeader)
                    {
                        // A header was expected here, but another byte came. The queue is flushed
                        // and the end-of-session sequence from ZModem is sent.
                        global::Android.Util.Log.Info(TAG, "This byte should have been * !!");
                        NeedAttnSeq = true;
                        Java.Lang.Thread.Sleep(0);
                        Java.Lang.Thread.Sleep(100);
                        receivedBytes.Clear();
                        SendMessage(ZModem.EndOfSession);
                    }
                    else if (IsCancel)
                    {
                        send_state = SendStates.ZCAN;
                        return;
                    }
                    else if (SessionClose)
                    {
                        return;
                    }

                }
            }

            // If a header stays incomplete for more than 500 ms, it is dropped, and the sender is
            // asked to resume from the current file position.
            if (HeaderInProgress)
            {
                if ((DateTime.Now - lastReceivedHeaderTime).TotalMilliseconds > 500)
                {
                    global::Android.Util.Log.Info(TAG, "Too much time without an header!");
                    NeedAttnSeq = true;
                    receivedBytes.Clear();
                    Java.Lang.Thread.Sleep(500);
                    SendMessage(new Java.Lang.String(ZModem.BuildZRPOSFrame((int)msfile.Position)));
                    HeaderInProgress = false;
                }
            }
            else
            {
                Java.Lang.Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Returns false for an empty path, a null stream or an empty stream. Otherwise it writes
        /// the whole stream contents, replacing any file already at the path.
        /// </summary>
        bool SaveToFile(string filePath, MemoryStream data)
        {
            if (string.IsNullOrEmpty(filePath) || data == null)
            {
                return false;
            }

            if (data.Length > 0)
            {
                File.WriteAllBytes(filePath, data.ToArray());

            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts the current local time as HHmmss before the extension. For example, "log.txt" at
        /// 14:05:09 becomes "log_140509.txt". Any directory part of the name is dropped.
        /// </summary>
        string MakeFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var filename = Path.GetFileNameWithoutExtension(name);
            var date = DateTime.Now;

            filename = filename + "_" + date.Hour.ToString("00") + date.Minute.ToString("00") + date.Second.ToString("00");
            filename += Path.GetExtension(name);
            return filename;
        }

        #endregion Common
    }
}
