using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Looper = Android.OS.Looper;
using StandIn;
using TSComm.Android;
using Xamarin.Forms;
using Xunit;
using ZModem_Protocol;

namespace TSComm.Tests
{
    public class ZModemTests
    {
        /// <summary>Reads one header from frame at i, as DataReceived does: the session sees the ZPAD, the header the rest.</summary>
        static HeaderReceiver Header(byte[] frame, ref int i, bool expectError = false)
        {
            // Only inHeader and error matter here; the other flags exist because the receivers
            // take them by ref.
            bool init = false, close = false, inHeader = false, dataError = false, cancel = false, error = false;
            new SessionReceiver().ReceivedNewByte(frame[i++], ref init, ref close, ref inHeader, ref dataError, ref cancel);
            Assert.True(inHeader);
            // The loop feeds bytes until the header receiver clears inHeader or sets error, so i
            // ends just past the last byte it consumed.
            var h = new HeaderReceiver();
            while (inHeader && !error) h.ReceivedNewByteInHeader(frame[i++], ref error, ref inHeader);
            Assert.Equal(expectError, error);
            return h;
        }

        [Fact]
        public void HeadersCarryTheirTypeAndPositionAndAHexHeaderTakesItsTrailer()
        {
            // Each case pairs a frame with its expected header type and position argument,
            // covering string-built and byte-built hex headers and a binary ZDATA header.
            foreach (var (frame, type, pos) in new[]
            {
                (Encoding.ASCII.GetBytes(ZModem.BuildZRPOSFrame(0x12345678)), HeaderType.ZRPOS, 0x12345678),
                (Encoding.ASCII.GetBytes(ZModem.BuildZACKFrame(70000)), HeaderType.ZACK, 70000),
                (ZModem.BuildZEOFHexFrame(6000), HeaderType.ZEOF, 6000),
                (ZModem.BuildZDATAFrame(BitConverter.GetBytes(0x13111810), new byte[0], ZDLE_Sequence.ZCRCE, true), HeaderType.ZDATA, 0x13111810),
            })
            {
                int i = 0;
                var h = Header(frame, ref i);
                Assert.Equal(type, h.type);
                Assert.Equal(pos, h.GetIntArg());
                // frame[3] tells hex ('B') from binary headers. For binary, rest is the length of
                // an empty ZCRCE subpacket built without a header, so the header should stop
                // exactly where that subpacket begins.
                var rest = frame[3] == 'B' ? 0 : ZModem.BuildZDATAFrame(null, new byte[0], ZDLE_Sequence.ZCRCE, false).Length;
                Assert.Equal(frame.Length - rest, i);   // hex: up to its XON; binary: up to the subpacket
            }
            var rinit = ZModem.BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK, 1024);
            Assert.Equal("**\u0018B0100040004", rinit.Substring(0, 14));
            // Changing one character of the hex header makes the header receiver raise its error
            // flag.
            var bad = Encoding.ASCII.GetBytes(rinit.Replace("0004000", "0004100"));
            int j = 0;
            Header(bad, ref j, expectError: true);
        }

        [Fact]
        public void SubpacketsAreUnescapedAndABadCrcDropsThatSubpacketsData()
        {
            // Casting 0..299 to byte wraps, so values 0 to 43 appear twice.
            var first = Enumerable.Range(0, 300).Select(n => (byte)n).ToArray();   // every byte value, ZDLE and XON too
            var second = Encoding.ASCII.GetBytes("P1,100.0,200.0\r\n");
            // The first frame carries a header and a ZCRCQ subpacket. The second adds only a ZCRCE
            // subpacket with no header, so both subpackets follow the same header.
            var frame = ZModem.BuildZDATAFrame(new byte[4], first, ZDLE_Sequence.ZCRCQ, true)
                .Concat(ZModem.BuildZDATAFrame(null, second, ZDLE_Sequence.ZCRCE, false)).ToArray();
            frame[frame.Length - 6] ^= 0x01;    // a data byte of the second subpacket
            int i = 0;
            Header(frame, ref i);
            var ms = new MemoryStream();
            // The receiver gets the stream by ref and writes unescaped data into it.
            var data = new BynaryDataSubPacketReceiver(ref ms);
            bool end = false, ack = false, error = false, attn = false, next = false;
            int acks = 0;
            // Feeding stops at the first error, so i shows which byte triggered it.
            while (i < frame.Length && !error)
            {
                data.ReceivedNewByteInDataFrame(frame[i++], ref end, ref ack, ref error, ref attn, ref next);
                if (ack) acks++;
            }
            Assert.True(error);
            Assert.Equal(frame.Length, i);          // caught on the last CRC byte
            Assert.Equal(1, acks);                  // ZCRCQ asked for a ZACK
            // Only the first subpacket's bytes remain. The data of the subpacket whose CRC failed
            // was not kept.
            Assert.Equal(first, ms.ToArray());      // the broken subpacket is gone
            Assert.Equal(first.Length, ms.Position);

            ms = new MemoryStream();
            // A ZFILE frame carries the file name and size in its data subpacket.
            frame = ZModem.BuildZFILEFrame("job.csv", 6000);
            i = 0;
            var h = Header(frame, ref i);
            data = new BynaryDataSubPacketReceiver(ref ms);
            while (!end) data.ReceivedNewByteInDataFrame(frame[i++], ref end, ref ack, ref error, ref attn, ref next);
            Assert.True(ack && !error && !next);    // ZCRCW: a ZACK is due and an XON comes before the next header
            // One byte is left unread: the XON that follows a ZCRCW subpacket.
            Assert.Equal(frame.Length - 1, i);
            // ZFileInfo reads its fields from the header and from the stream the subpacket was
            // written into.
            var info = new ZFileInfo(h, ms);
            Assert.Equal(("job.csv", 6000L), (info.fileName, info.size));
        }

        [Fact]
        public void FiveCansCancelAndOOClosesTheSession()
        {
            var s = new SessionReceiver();
            bool init = false, close = false, header = false, error = false, cancel = false;
            // Each byte of a cancel frame followed by the end-of-session bytes is fed in, and the
            // two flags are recorded after every byte.
            var raised = ZModem.BuildCancelFrame().Concat(ZModem.EndOfSession).Select(b =>
            {
                s.ReceivedNewByte(b, ref init, ref close, ref header, ref error, ref cancel);
                return (cancel, close);
            }).ToArray();
            // Cancel is raised from the fifth byte through the eighth, and close only at byte 17
            // of the combined sequence.
            Assert.Equal(new[] { 4, 5, 6, 7 }, Enumerable.Range(0, raised.Length).Where(n => raised[n].cancel));
            Assert.Equal(new[] { 17 }, Enumerable.Range(0, raised.Length).Where(n => raised[n].close));
        }

        /// <summary>A link to port that flips a bit of byte flipAt of what goes up (to the station) or down, as line noise would.</summary>
        static string Noisy(int port, int flipAt, bool up)
        {
            // Port 0 lets the system choose a free port, which is read back at the end and
            // returned as the address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                using (var phone = await listener.AcceptTcpClientAsync())
                using (var station = new TcpClient("127.0.0.1", port))
                {
                    // The listener stops after the first accept, so the relay serves a single
                    // connection.
                    listener.Stop();
                    async Task Pump(NetworkStream from, NetworkStream to, bool flip)
                    {
                        var buf = new byte[4096];
                        // seen counts the bytes relayed before this read. For example, with flipAt
                        // 1500 and a first read of 4096 bytes, buf[1500] gets its low bit flipped
                        // and later reads pass through unchanged.
                        for (int n, seen = 0; (n = await from.ReadAsync(buf)) > 0; seen += n)
                        {
                            if (flip && flipAt >= seen && flipAt < seen + n) buf[flipAt - seen] ^= 1;
                            await to.WriteAsync(buf, 0, n);
                        }
                    }
                    // The relay stops when either direction reaches end of stream, and then both
                    // connections are disposed.
                    await Task.WhenAny(Pump(phone.GetStream(), station.GetStream(), up), Pump(station.GetStream(), phone.GetStream(), !up));
                }
            });
            return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>A sender that waits for each answer of the phone, then sends its next bytes; it keeps the link up.</summary>
        static string Sender(params (string Answer, byte[] Then)[] steps)
        {
            // The listener is started before returning, so a connection made right away is queued
            // for AcceptTcpClientAsync.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                using (var phone = await listener.AcceptTcpClientAsync())
                {
                    listener.Stop();
                    var got = "";
                    var buf = new byte[4096];
                    foreach (var (answer, then) in steps)
                    {
                        // Latin1 maps every byte to one char, so binary frames survive the
                        // conversion. Reading ends the sender if the phone closes before the
                        // expected answer arrives.
                        for (int n; !got.Contains(answer); got += Encoding.Latin1.GetString(buf, 0, n))
                            if ((n = await phone.GetStream().ReadAsync(buf)) == 0) return;
                        // Text up to and including the matched answer is dropped, so a repeated
                        // answer such as a second ZRPOS must arrive anew.
                        got = got.Substring(got.IndexOf(answer) + answer.Length);
                        await phone.GetStream().WriteAsync(then);
                    }
                    // Draining until end of stream keeps the connection open until the phone
                    // disconnects.
                    while (await phone.GetStream().ReadAsync(buf) > 0) { }   // the phone ends the link
                }
            });
            return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public async Task AppSendsToRzAndReceivesFromSzOverTheBluetoothLink()
        {
            var dir = Directory.CreateTempSubdirectory("zmodem").FullName;
            // The pattern n*31 + n/256 keeps the 6000 bytes from repeating every 256 positions.
            var data = Enumerable.Range(0, 6000).Select(n => (byte)(n * 31 + n / 256)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "job.csv"), data);
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            // The current device list is saved so the finally block can restore it.
            var devices = Environment.GetEnvironmentVariable("ANDROID_BT_DEVICES");
            using (var rz = new TotalStation("receive", Path.Combine(dir, "in")))
            using (var sz = new TotalStation("send", Path.Combine(dir, "job.csv")))
            {
                try
                {
                    // ANDROID_DATA points the phone's storage into the temporary directory.
                    // Received files are later expected under phone/files/Download there.
                    Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(dir, "phone"));
                    Directory.CreateDirectory(Path.Combine(dir, "phone"));
                    // The phone is booted only when no main looper exists yet.
                    if (Looper.MainLooper == null) Phone.Boot();
                    var comm = new IBluetoothCommunication_Android();
                    // The progress bar and label are created on the phone's thread.
                    var (bar, label) = Phone.Invoke(() => (new ProgressBar(), new Label()));
                    async Task<T> Over<T>(string address, Func<Task<T>> transfer)
                    {
                        // Disconnecting first makes each Connect go through Setup again with the
                        // new ANDROID_BT_DEVICES entry for this address.
                        Phone.Invoke(() => comm.DisConnect());
                        Environment.SetEnvironmentVariable("ANDROID_BT_DEVICES", "TS=00:00:00:00:00:01@" + address);
                        Assert.True(await Phone.InvokeAsync(() => { comm.Setup(); return comm.Connect("00:00:00:00:00:01"); }));
                        var done = Phone.InvokeAsync(transfer);
                        // The transfer has 30 seconds to finish; otherwise the assertion fails
                        // instead of the test hanging.
                        Assert.Same(done, await Task.WhenAny(done, Task.Delay(30000)));
                        return await done;
                    }

                    // a clean link, then one whose noise breaks a data subpacket: rz asks for it again with a ZRPOS
                    foreach (var link in new[] { "127.0.0.1:" + rz.Port, Noisy(rz.Port, 1500, true) })
                    {
                        // The previous run's file is deleted, so the comparison below checks this
                        // run's copy.
                        File.Delete(Path.Combine(dir, "in", "points.csv"));
                        Assert.True(await Over(link, () => Task.Run(() => comm.Send("points.csv", data, bar))));
                        Assert.Equal(1.0, bar.Progress);
                        Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "in", "points.csv")));
                    }

                    var path = await Over("127.0.0.1:" + sz.Port, () => comm.Recv(bar, label));
                    Assert.Equal(Path.Combine(dir, "phone", "files", "Download"), Path.GetDirectoryName(path));
                    // The saved name is the sender's base name plus an underscore and six digits,
                    // keeping the extension.
                    Assert.Matches(@"^job_\d{6}\.csv$", Path.GetFileName(path));
                    Assert.Equal(data, File.ReadAllBytes(path));
                    Assert.Equal((1.0, "job.csv"), (bar.Progress, label.Text));
                    // noise in the ZFILE subpacket: the phone asks for the ZFILE again
                    Assert.Equal(data, File.ReadAllBytes(await Over(Noisy(sz.Port, 60, false), () => comm.Recv(bar, label))));

                    // a sender whose data header is not where the stream is gets a ZRPOS to go on from there;
                    // one that has no file to send ends the session with no file
                    var text = Encoding.ASCII.GetBytes(string.Join("\r\n", Enumerable.Range(1, 80).Select(n => $"P{n},{n * 1.5},100.0")));
                    // These are the phone's answers the scripted sender waits for: its ZRINIT and
                    // a ZRPOS at position 0.
                    var zrinit = ZModem.BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK, 1024);
                    var zrpos = ZModem.BuildZRPOSFrame(0);
                    // After ZFILE the phone asks for position 0. The sender answers with data
                    // claimed at position 5, which the phone rejects by sending ZRPOS 0 again. The
                    // full text and a ZEOF follow, and ZFIN answers the next ZRINIT.
                    path = await Over(Sender((zrinit, ZModem.BuildZFILEFrame("job.csv", text.Length)),
                        (zrpos, ZModem.BuildZDATAFrame(BitConverter.GetBytes(5), text.Skip(5).ToArray(), ZDLE_Sequence.ZCRCW, true)),
                        (zrpos, ZModem.BuildZDATAFrame(new byte[4], text, ZDLE_Sequence.ZCRCE, true).Concat(ZModem.BuildZEOFHexFrame(text.Length)).ToArray()),
                        (zrinit, Encoding.ASCII.GetBytes(ZModem.BuildZFINFrame()))), () => comm.Recv(bar, label));
                    Assert.Equal(text, File.ReadAllBytes(path));
                    // A sender that answers ZRINIT with ZFIN makes Recv return null.
                    Assert.Null(await Over(Sender((zrinit, Encoding.ASCII.GetBytes(ZModem.BuildZFINFrame()))), () => comm.Recv(bar, label)));
                    Phone.Invoke(() => comm.DisConnect());
                }
                finally
                {
                    // The device list is restored even when an assertion fails.
                    Environment.SetEnvironmentVariable("ANDROID_BT_DEVICES", devices);
                }
            }
        }
    }
}
