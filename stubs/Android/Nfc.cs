// Stand-in for Plugin.NFC (not served on NuGet) and the Android.Nfc records it reads: a tag touched
// (the screen's `nfc` command) is an intent to the current activity; CrossNFC.OnNewIntent turns its
// NDEF records into the plugin's record types and raises OnMessageReceived while listening.
using System;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;

namespace Android.Nfc
{
    public class NdefRecord : Java.Lang.Object
    {
        public const short TnfWellKnown = 1;
        public const short TnfMimeMedia = 2;

        /// <summary>
        /// The id argument is dropped and nothing is checked, while Android's NdefRecord keeps the
        /// id and throws when the TNF does not fit the type and payload given.
        /// </summary>
        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            Tnf = tnf;
            Type = type;
            Payload = payload;
        }

        public short Tnf { get; }
        public byte[] Type { get; }
        public byte[] Payload { get; }
    }

    public static class NfcAdapter
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";
    }
}

namespace Plugin.NFC
{
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    public enum NFCNdefTypeFormat { Empty, WellKnown, Mime, Uri, External, Unknown, Unchanged, Reserved }

    public class NFCNdefRecord
    {
        public NFCNdefTypeFormat TypeFormat { get; set; }
        public string MimeType { get; set; }
        public byte[] Payload { get; set; }
        public string Message { get; set; }
    }

    public interface ITagInfo
    {
        bool IsSupported { get; }
        bool IsEmpty { get; }
        NFCNdefRecord[] Records { get; }
    }

    public interface INFC
    {
        event NdefMessageReceivedEventHandler OnMessageReceived;
        void StartListening();
        void StopListening();
    }

    public static class NFCUtils
    {
        public static string ByteArrayToHexString(byte[] bytes, string separator = null)
            => bytes == null ? string.Empty : string.Join(separator ?? string.Empty, bytes.Select(b => b.ToString("X2")));
    }

    public static class CrossNFC
    {
        static readonly NFCImplementation Implementation = new NFCImplementation();

        public static bool IsSupported => true;
        public static INFC Current => Implementation;

        public static void Init(Activity activity) { }

        public static void OnNewIntent(Intent intent) => Implementation.Read(intent);

        sealed class NFCImplementation : INFC
        {
            bool _listening;

            public event NdefMessageReceivedEventHandler OnMessageReceived;
            public void StartListening() => _listening = true;
            public void StopListening() => _listening = false;

            internal void Read(Intent intent)
            {
                if (!_listening || intent.Action != Android.Nfc.NfcAdapter.ActionNdefDiscovered) return;
                // The extra is read as an array of records, where on Android it holds NdefMessage
                // objects that each carry their records.
                var records = intent.GetParcelableExtra<Android.Nfc.NdefRecord[]>(Android.Nfc.NfcAdapter.ExtraNdefMessages);
                OnMessageReceived?.Invoke(new TagInfo
                {
                    Records = records.Select(ToRecord).ToArray(),
                });
            }

            static NFCNdefRecord ToRecord(Android.Nfc.NdefRecord r)
            {
                var record = new NFCNdefRecord { Payload = r.Payload };
                if (r.Tnf == Android.Nfc.NdefRecord.TnfWellKnown && Encoding.ASCII.GetString(r.Type) == "T")
                {
                    // Text record: status byte (language code length), language code, UTF-8 text.
                    var languageLength = r.Payload[0] & 0x3F;
                    record.TypeFormat = NFCNdefTypeFormat.WellKnown;
                    record.Message = Encoding.UTF8.GetString(r.Payload, 1 + languageLength, r.Payload.Length - 1 - languageLength);
                }
                else if (r.Tnf == Android.Nfc.NdefRecord.TnfMimeMedia)
                {
                    record.TypeFormat = NFCNdefTypeFormat.Mime;
                    record.MimeType = Encoding.ASCII.GetString(r.Type);
                }
                else
                {
                    record.TypeFormat = NFCNdefTypeFormat.Unknown;
                }
                return record;
            }
        }

        sealed class TagInfo : ITagInfo
        {
            public bool IsSupported => true;
            public bool IsEmpty => Records.Length == 0;
            public NFCNdefRecord[] Records { get; set; }
        }
    }
}
