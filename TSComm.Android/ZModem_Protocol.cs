using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// ZMODEM after Chuck Forsberg's description: ZPAD ZDLE headers (hex 'B', binary 'A' with CRC-16,
// binary 'C' with CRC-32), ZDLE-escaped data subpackets ended by ZDLE ZCRCE/G/Q/W and a CRC.
// This side only ever sends CRC-16 (it never advertises CANFC32).
namespace ZModem_Protocol
{
    public enum HeaderType
    {
        ZRQINIT, ZRINIT, ZSINIT, ZACK, ZFILE, ZSKIP, ZNAK, ZABORT, ZFIN, ZRPOS,
        ZDATA, ZEOF, ZFERR, ZCRC, ZCHALLENGE, ZCOMPL, ZCAN, ZFREECNT, ZCOMMAND, ZSTDERR
    }

    public enum ZDLE_Sequence : byte
    {
        ZCRCE = (byte)'h',  // end of frame, header follows
        ZCRCG = (byte)'i',  // frame goes on, no answer
        ZCRCQ = (byte)'j',  // frame goes on, ZACK expected
        ZCRCW = (byte)'k'   // end of frame, ZACK expected
    }

    [Flags]
    public enum ZRINIT_Header_ZF0 : byte
    {
        CANFDX = 1, CANOVIO = 2, CANBREAK = 4, CANCRY = 8, CANLZW = 16, CANFC32 = 32, ESCCTL = 64, ESC8 = 128
    }

    public static class ZModem
    {
        public const byte ZPAD = (byte)'*', ZDLE = 0x18, CAN = 0x18, XON = 0x11, XOFF = 0x13, BS = 0x08;
        public const byte ZCBIN = 1;    // ZFILE ZF0: binary transfer

        public static readonly byte[] EndOfSession = { (byte)'O', (byte)'O' };

        public static string BuildZRQINITFrame() => HexHeader(HeaderType.ZRQINIT, new byte[4]);

        /// <summary>ZP0/ZP1: the receiver's buffer size (0: full streaming), ZF0 (ZP3): its capabilities.</summary>
        public static string BuildZRINITFrame(ZRINIT_Header_ZF0 flags, int bufferSize)
            => HexHeader(HeaderType.ZRINIT, new byte[] { (byte)bufferSize, (byte)(bufferSize >> 8), 0, (byte)flags });

        public static byte[] BuildZFILEFrame(string name, int length)
        {
            var o = new List<byte>();
            BinHeader(o, HeaderType.ZFILE, new byte[] { 0, 0, 0, ZCBIN });
            Subpacket(o, Encoding.UTF8.GetBytes(name + "\0" + length + "\0"), ZDLE_Sequence.ZCRCW);
            return o.ToArray();
        }

        /// <summary>An optional binary ZDATA header at offset (ZP0..ZP3), then one data subpacket.</summary>
        public static byte[] BuildZDATAFrame(byte[] offset, byte[] data, ZDLE_Sequence end, bool withHeader)
        {
            var o = new List<byte>();
            if (withHeader)
            {
                BinHeader(o, HeaderType.ZDATA, offset);
            }
            Subpacket(o, data, end);
            return o.ToArray();
        }

        public static byte[] BuildZEOFHexFrame(int length) => Encoding.ASCII.GetBytes(HexHeader(HeaderType.ZEOF, Pos(length)));

        public static string BuildZFINFrame() => HexHeader(HeaderType.ZFIN, new byte[4]);

        public static string BuildZRPOSFrame(int pos) => HexHeader(HeaderType.ZRPOS, Pos(pos));

        public static string BuildZACKFrame(int pos) => HexHeader(HeaderType.ZACK, Pos(pos));

        public static string BuildZNACKFrame() => HexHeader(HeaderType.ZNAK, new byte[4]);

        /// <summary>Abort: eight CAN, then eight backspaces to erase them from a terminal.</summary>
        public static byte[] BuildCancelFrame()
        {
            var o = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                o[i] = i < 8 ? CAN : BS;
            }
            return o;
        }

        static byte[] Pos(int pos) => new byte[] { (byte)pos, (byte)(pos >> 8), (byte)(pos >> 16), (byte)(pos >> 24) };

        /// <summary>"**" ZDLE 'B', type and ZP0..ZP3 and CRC-16 in hex, CR LF, XON (not after ZFIN, ZACK).</summary>
        static string HexHeader(HeaderType type, byte[] args)
        {
            var h = new byte[] { (byte)type, args[0], args[1], args[2], args[3] };
            var sb = new StringBuilder("**").Append((char)ZDLE).Append('B');
            foreach (var b in h)
            {
                sb.Append(b.ToString("x2"));
            }
            sb.Append(Crc16(h, 5).ToString("x4")).Append("\r\n");
            if (type != HeaderType.ZFIN && type != HeaderType.ZACK)
            {
                sb.Append((char)XON);
            }
            return sb.ToString();
        }

        static void BinHeader(List<byte> o, HeaderType type, byte[] args)
        {
            var h = new byte[] { (byte)type, args[0], args[1], args[2], args[3] };
            o.Add(ZPAD);
            o.Add(ZDLE);
            o.Add((byte)'A');
            foreach (var b in h)
            {
                Put(o, b);
            }
            var crc = Crc16(h, 5);
            Put(o, (byte)(crc >> 8));
            Put(o, (byte)crc);
        }

        static void Subpacket(List<byte> o, byte[] data, ZDLE_Sequence end)
        {
            ushort crc = 0;
            foreach (var b in data)
            {
                Put(o, b);
                crc = Crc16(crc, b);
            }
            crc = Crc16(crc, (byte)end);
            o.Add(ZDLE);
            o.Add((byte)end);
            Put(o, (byte)(crc >> 8));
            Put(o, (byte)crc);
            if (end == ZDLE_Sequence.ZCRCW)
            {
                o.Add(XON);
            }
        }

        /// <summary>Adds b, ZDLE-escaped if it is ZDLE, DLE, XON, XOFF (also with bit 7), or CR after '@'.</summary>
        static void Put(List<byte> o, byte b)
        {
            int low = b & 0x7f;
            bool crAfterAt = low == 0x0d && o.Count > 0 && (o[o.Count - 1] & 0x7f) == '@';
            if (low == ZDLE || low == 0x10 || low == XON || low == XOFF || crAfterAt)
            {
                o.Add(ZDLE);
                b ^= 0x40;
            }
            o.Add(b);
        }

        /// <summary>The byte that ZDLE c stands for, or -1 when c is no escape.</summary>
        internal static int Unescape(byte c)
        {
            if (c == 'l') return 0x7f;   // ZRUB0
            if (c == 'm') return 0xff;   // ZRUB1
            return (c & 0x60) == 0x40 ? c ^ 0x40 : -1;
        }

        internal static bool IsFlowControl(byte c) => (c & 0x7f) == XON || (c & 0x7f) == XOFF;

        /// <summary>CRC-16/XMODEM (poly 0x1021, start 0); run over data and its CRC, it gives 0.</summary>
        public static ushort Crc16(ushort crc, byte b)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc = Crc16(crc, data[i]);
            }
            return crc;
        }

        /// <summary>CRC-32 as in zip (reflected 0xEDB88320, start and final complement).</summary>
        public static uint Crc32(byte[] data, int count)
        {
            uint crc = 0xffffffff;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }

    /// <summary>Bytes between headers and frames: a ZPAD starts a header, five CAN abort, "OO" ends.</summary>
    public class SessionReceiver
    {
        const int MaxGarbage = 1400;
        int cans, garbage;
        byte last, beforeLast;

        public void ReceivedNewByte(byte ch, ref bool SessionInit, ref bool SessionClose, ref bool HeaderInProgress, ref bool ErrorInData, ref bool IsCancel)
        {
            cans = ch == ZModem.CAN ? cans + 1 : 0;
            garbage = ch == ZModem.ZPAD ? 0 : garbage + 1;
            HeaderInProgress = ch == ZModem.ZPAD;
            IsCancel = cans >= 5;
            SessionInit = ch == '\r' && last == 'z' && beforeLast == 'r';   // "rz\r" from a sender
            SessionClose = ch == 'O' && last == 'O';
            ErrorInData = garbage > MaxGarbage;   // no header for too long: drop what is buffered
            if (ErrorInData)
            {
                garbage = 0;
            }
            beforeLast = last;
            last = ch;
        }
    }

    /// <summary>One header, fed from the byte after its first ZPAD; a hex header takes its CR LF (XON) too.</summary>
    public class HeaderReceiver
    {
        public HeaderType type;
        public byte[] args = new byte[4];

        readonly byte[] raw = new byte[9];
        int stage, count, need, nibble = -1;
        byte format;
        bool escaped;

        /// <summary>ZP0..ZP3 as a little-endian number (a file position).</summary>
        public int GetIntArg() => args[0] | args[1] << 8 | args[2] << 16 | args[3] << 24;

        public void ReceivedNewByteInHeader(byte ch, ref bool ErrorInHeader, ref bool HeaderInProgress)
        {
            ErrorInHeader = false;
            HeaderInProgress = true;
            switch (stage)
            {
                case 0:     // more ZPADs, then ZDLE
                    if (ch == ZModem.ZDLE) stage = 1;
                    else if (ch != ZModem.ZPAD) ErrorInHeader = true;
                    break;
                case 1:     // format
                    format = ch;
                    need = ch == 'A' || ch == 'B' ? 7 : ch == 'C' ? 9 : 0;    // type, ZP0..ZP3, CRC
                    if (need == 0) ErrorInHeader = true;
                    stage = 2;
                    break;
                case 2:
                    int b = format == 'B' ? HexByte(ch) : BinByte(ch);
                    if (b == -2) ErrorInHeader = true;
                    else if (b >= 0) raw[count++] = (byte)b;
                    if (count == need) Finish(ref ErrorInHeader, ref HeaderInProgress);
                    break;
                case 3:     // after a hex header: CR, LF (maybe with bit 7), then XON unless ZACK or ZFIN
                    if ((ch & 0x7f) == '\r') break;
                    if ((ch & 0x7f) == '\n' && type != HeaderType.ZACK && type != HeaderType.ZFIN) stage = 4;
                    else HeaderInProgress = false;
                    break;
                default:    // the XON
                    HeaderInProgress = false;
                    break;
            }
        }

        /// <summary>A byte from two hex digits: -1 while the first is held, -2 for no hex digit.</summary>
        int HexByte(byte ch)
        {
            int v = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;
            if (v < 0) return -2;
            if (nibble < 0)
            {
                nibble = v;
                return -1;
            }
            v |= nibble << 4;
            nibble = -1;
            return v;
        }

        /// <summary>An unescaped binary byte: -1 for a ZDLE or flow control byte, -2 for a bad escape.</summary>
        int BinByte(byte ch)
        {
            if (escaped)
            {
                if (ch == ZModem.CAN) return -1;     // part of a cancel: the session counts those
                escaped = false;
                return ZModem.Unescape(ch) < 0 ? -2 : ZModem.Unescape(ch);
            }
            escaped = ch == ZModem.ZDLE;
            return escaped || ZModem.IsFlowControl(ch) ? -1 : ch;
        }

        void Finish(ref bool ErrorInHeader, ref bool HeaderInProgress)
        {
            bool ok = format == 'C'
                ? ZModem.Crc32(raw, 5) == (uint)(raw[5] | raw[6] << 8 | raw[7] << 16 | raw[8] << 24)
                : ZModem.Crc16(raw, 5) == (raw[5] << 8 | raw[6]);
            if (!ok || raw[0] > (byte)HeaderType.ZSTDERR)
            {
                ErrorInHeader = true;
                return;
            }
            type = (HeaderType)raw[0];
            Array.Copy(raw, 1, args, 0, 4);
            if (format == 'B') stage = 3;
            else HeaderInProgress = false;
        }
    }

    /// <summary>
    /// The data subpackets of one ZFILE or ZDATA frame, written to the stream as they come. A subpacket
    /// whose CRC-16 is wrong is taken back out of the stream (truncated to where it began).
    /// </summary>
    public class BynaryDataSubPacketReceiver
    {
        const int MaxSubpacket = 8192;
        readonly MemoryStream ms;
        long start;
        int length, crcLeft;
        ushort crc;
        bool escaped;
        ZDLE_Sequence end;

        public BynaryDataSubPacketReceiver(ref MemoryStream ms)
        {
            this.ms = ms;
            start = ms.Position;
        }

        public void ReceivedNewByteInDataFrame(byte ch, ref bool EndOfFrame, ref bool ZackRequested, ref bool ErrorOfTransmission, ref bool NeedAttnSeq, ref bool NextByteHeader)
        {
            EndOfFrame = ZackRequested = ErrorOfTransmission = NeedAttnSeq = NextByteHeader = false;
            int b = ch;
            if (escaped)
            {
                if (ch == ZModem.CAN) return;       // part of a cancel: the session counts those
                escaped = false;
                if (crcLeft == 0 && ch >= (byte)ZDLE_Sequence.ZCRCE && ch <= (byte)ZDLE_Sequence.ZCRCW)
                {
                    end = (ZDLE_Sequence)ch;
                    crc = ZModem.Crc16(crc, ch);
                    crcLeft = 2;
                    return;
                }
                b = ZModem.Unescape(ch);
            }
            else if (ch == ZModem.ZDLE)
            {
                escaped = true;
                return;
            }
            else if (ZModem.IsFlowControl(ch))
            {
                return;
            }

            if (b < 0 || (crcLeft == 0 && ++length > MaxSubpacket))
            {
                Drop(ref ErrorOfTransmission, ref NeedAttnSeq);
                return;
            }
            crc = ZModem.Crc16(crc, (byte)b);
            if (crcLeft == 0)
            {
                ms.WriteByte((byte)b);
                return;
            }
            if (--crcLeft > 0)
            {
                return;
            }
            if (crc != 0)
            {
                Drop(ref ErrorOfTransmission, ref NeedAttnSeq);
                return;
            }
            start = ms.Position;
            length = 0;
            EndOfFrame = end == ZDLE_Sequence.ZCRCE || end == ZDLE_Sequence.ZCRCW;
            ZackRequested = end == ZDLE_Sequence.ZCRCQ || end == ZDLE_Sequence.ZCRCW;
            NextByteHeader = end == ZDLE_Sequence.ZCRCE;     // after ZCRCW an XON comes first
            end = 0;
        }

        /// <summary>A broken subpacket: its bytes leave the stream; a sender that does not wait must be stopped.</summary>
        void Drop(ref bool ErrorOfTransmission, ref bool NeedAttnSeq)
        {
            ms.SetLength(start);
            ms.Position = start;
            ErrorOfTransmission = true;
            NeedAttnSeq = end != ZDLE_Sequence.ZCRCW;
            crc = 0;
            crcLeft = length = 0;
            end = 0;
        }
    }

    /// <summary>The ZFILE subpacket: "name\0length [modtime mode ...]\0".</summary>
    public class ZFileInfo
    {
        public string fileName;
        public long size;
        public byte conversion;     // ZF0 of the ZFILE header

        public ZFileInfo(HeaderReceiver h, MemoryStream zfileData)
        {
            conversion = h.args[3];
            var b = zfileData.ToArray();
            int z = Array.IndexOf(b, (byte)0);
            if (z < 0) z = b.Length;
            fileName = Encoding.UTF8.GetString(b, 0, z);
            var rest = z < b.Length ? Encoding.ASCII.GetString(b, z + 1, b.Length - z - 1).Split('\0', ' ') : new string[0];
            if (rest.Length > 0) long.TryParse(rest[0], out size);
        }
    }
}
