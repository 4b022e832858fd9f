// Stand-in for the Java types of Mono.Android (Java.Lang, Java.Util, Java.IO, Java.Interop) that the
// app calls; no Android SDK can be had here.
using System.Text;

namespace Java.Lang
{
    public class Object : System.IDisposable
    {
        /// <summary>
        /// Empty in this stub, unlike Mono.Android, where Dispose releases the reference to the
        /// Java peer object.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class String : Object
    {
        readonly string _value;
        public String(string value) { _value = value ?? string.Empty; }
        public int Length() => _value.Length;
        public byte[] GetBytes() => Encoding.UTF8.GetBytes(_value);
        public override string ToString() => _value;
    }

    public static class Thread
    {
        public static void Sleep(long millis) => System.Threading.Thread.Sleep((int)millis);
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly System.Guid _value;
        UUID(System.Guid value) { _value = value; }
        public static UUID FromString(string name) => new UUID(System.Guid.Parse(name));
        public override string ToString() => _value.ToString();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

namespace Java.Interop
{
    class Namespace { }
}

namespace Java.IO
{
    public class IOException : System.IO.IOException
    {
        public IOException(string message) : base(message) { }
    }
}
