using System;
using System.IO;
using System.Linq;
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
            bool init = false, close = false, inHeader = false, dataError = false, cancel = false, error = false;
            new SessionReceiver().ReceivedNewByte(frame[i++], ref init, ref close, ref inHeader, ref dataError, ref cancel);
            Assert.True(inHeader);
            var h = new HeaderReceiver();
            while (inHeader && !error) h.ReceivedNewByteInHeader(frame[i++], ref error, ref inHeader);
            Assert.Equal(expectError, error);
            return h;
        }

        [Fact]
        public void HeadersCarryTheirTypeAndPositionAndAHexHeaderTakesItsTrailer()
        {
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
                var rest = frame[3] == 'B' ? 0 : ZModem.BuildZDATAFrame(null, new byte[0], ZDLE_Sequence.ZCRCE, false).Length;
                Assert.Equal(frame.Length - rest, i);   // hex: up to its XON; binary: up to the subpacket
            }
            var rinit = ZModem.BuildZRINITFrame(ZRINIT_Header_ZF0.CANBREAK, 1024);
            Assert.Equal("**\u0018B0100040004", rinit.Substring(0, 14));
            var bad = Encoding.ASCII.GetBytes(rinit.Replace("0004000", "0004100"));
            int j = 0;
            Header(bad, ref j, expectError: true);
        }

        [Fact]
        public void SubpacketsAreUnescapedAndABadCrcDropsThatSubpacketsData()
        {
            var first = Enumerable.Range(0, 300).Select(n => (byte)n).ToArray();   // every byte value, ZDLE and XON too
            var second = Encoding.ASCII.GetBytes("P1,100.0,200.0\r\n");
            var frame = ZModem.BuildZDATAFrame(new byte[4], first, ZDLE_Sequence.ZCRCQ, true)
                .Concat(ZModem.BuildZDATAFrame(null, second, ZDLE_Sequence.ZCRCE, false)).ToArray();
            frame[frame.Length - 6] ^= 0x01;    // a data byte of the second subpacket
            int i = 0;
            Header(frame, ref i);
            var ms = new MemoryStream();
            var data = new BynaryDataSubPacketReceiver(ref ms);
            bool end = false, ack = false, error = false, attn = false, next = false;
            int acks = 0;
            while (i < frame.Length && !error)
            {
                data.ReceivedNewByteInDataFrame(frame[i++], ref end, ref ack, ref error, ref attn, ref next);
                if (ack) acks++;
            }
            Assert.True(error);
            Assert.Equal(frame.Length, i);          // caught on the last CRC byte
            Assert.Equal(1, acks);                  // ZCRCQ asked for a ZACK
            Assert.Equal(first, ms.ToArray());      // the broken subpacket is gone
            Assert.Equal(first.Length, ms.Position);

            ms = new MemoryStream();
            frame = ZModem.BuildZFILEFrame("job.csv", 6000);
            i = 0;
            var h = Header(frame, ref i);
            data = new BynaryDataSubPacketReceiver(ref ms);
            while (!end) data.ReceivedNewByteInDataFrame(frame[i++], ref end, ref ack, ref error, ref attn, ref next);
            Assert.True(ack && !error && !next);    // ZCRCW: a ZACK is due and an XON comes before the next header
            Assert.Equal(frame.Length - 1, i);
            var info = new ZFileInfo(h, ms);
            Assert.Equal(("job.csv", 6000L), (info.fileName, info.size));
        }

        [Fact]
        public void FiveCansCancelAndOOClosesTheSession()
        {
            var s = new SessionReceiver();
            bool init = false, close = false, header = false, error = false, cancel = false;
            var raised = ZModem.BuildCancelFrame().Concat(ZModem.EndOfSession).Select(b =>
            {
                s.ReceivedNewByte(b, ref init, ref close, ref header, ref error, ref cancel);
                return (cancel, close);
            }).ToArray();
            Assert.Equal(new[] { 4, 5, 6, 7 }, Enumerable.Range(0, raised.Length).Where(n => raised[n].cancel));
            Assert.Equal(new[] { 17 }, Enumerable.Range(0, raised.Length).Where(n => raised[n].close));
        }

        [Fact]
        public async Task AppSendsToRzAndReceivesFromSzOverTheBluetoothLink()
        {
            var dir = Directory.CreateTempSubdirectory("zmodem").FullName;
            var data = Enumerable.Range(0, 6000).Select(n => (byte)(n * 31 + n / 256)).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "job.csv"), data);
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            var devices = Environment.GetEnvironmentVariable("ANDROID_BT_DEVICES");
            using (var rz = new TotalStation("receive", Path.Combine(dir, "in")))
            using (var sz = new TotalStation("send", Path.Combine(dir, "job.csv")))
            {
                try
                {
                    Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(dir, "phone"));
                    Directory.CreateDirectory(Path.Combine(dir, "phone"));
                    Environment.SetEnvironmentVariable("ANDROID_BT_DEVICES", rz.Device("RZ", "00:00:00:00:00:01") + ";" + sz.Device("SZ", "00:00:00:00:00:02"));
                    if (Looper.MainLooper == null) Phone.Boot();
                    var comm = new IBluetoothCommunication_Android();
                    var (bar, label) = Phone.Invoke(() => (new ProgressBar(), new Label()));

                    Assert.True(await Phone.InvokeAsync(() => { comm.Setup(); return comm.Connect("00:00:00:00:00:01"); }));
                    Assert.True(await Phone.InvokeAsync(() => Task.Run(() => comm.Send("points.csv", data, bar))));
                    Assert.Equal(1.0, bar.Progress);
                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "in", "points.csv")));

                    Phone.Invoke(() => comm.DisConnect());
                    Assert.True(await Phone.InvokeAsync(() => comm.Connect("00:00:00:00:00:02")));
                    var path = await Phone.InvokeAsync(() => comm.Recv(bar, label));
                    Assert.Equal(Path.Combine(dir, "phone", "files", "Download"), Path.GetDirectoryName(path));
                    Assert.Matches(@"^job_\d{6}\.csv$", Path.GetFileName(path));
                    Assert.Equal(data, File.ReadAllBytes(path));
                    Assert.Equal((1.0, "job.csv"), (bar.Progress, label.Text));
                    Phone.Invoke(() => comm.DisConnect());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ANDROID_BT_DEVICES", devices);
                }
            }
        }
    }
}
