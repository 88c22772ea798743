// Stand-in for the Java side of the Android host (Java.Lang, Java.Util, Java.IO), as the app's C# code
// sees it: only the types and members that src/ calls. No registry here serves the real binding.
using System;
using System.IO;
using System.Text;

namespace Java.Lang
{
    /// <summary>
    /// Base of the host's objects; Dispose releases the object.
    /// </summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Thread : Object
    {
        public static void Sleep(long millis)
        {
            System.Threading.Thread.Sleep((int)millis);
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        /// <summary>
        /// Parses the 8-4-4-4-12 hex form; anything else throws, as Java's IllegalArgumentException.
        /// </summary>
        public static UUID FromString(string name)
        {
            return new UUID(Guid.ParseExact(name, "D"));
        }

        public override string ToString()
        {
            return value.ToString("D");
        }
    }
}

namespace Java.IO
{
    public class IOException : Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }

    public abstract class Reader : Java.Lang.Object
    {
    }

    public class InputStreamReader : Reader
    {
        public InputStreamReader(Stream stream)
        {
        }
    }

    public class BufferedReader : Reader
    {
        public BufferedReader(Reader reader)
        {
        }
    }

    /// <summary>
    /// Collects characters until Flush, which sends them as UTF-8 to the underlying stream.
    /// </summary>
    public abstract class Writer : Java.Lang.Object
    {
        protected readonly StringBuilder pending = new StringBuilder();

        public void Write(string text)
        {
            pending.Append(text);
        }

        public abstract void Flush();
    }

    public class OutputStreamWriter : Writer
    {
        readonly Stream stream;

        public OutputStreamWriter(Stream stream)
        {
            this.stream = stream;
        }

        public override void Flush()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(pending.ToString());
            pending.Clear();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }

    public class BufferedWriter : Writer
    {
        readonly Writer inner;

        public BufferedWriter(Writer writer)
        {
            inner = writer;
        }

        /// <summary>
        /// Writes the platform line separator, which is "\n" on Android.
        /// </summary>
        public void NewLine()
        {
            Write("\n");
        }

        public override void Flush()
        {
            inner.Write(pending.ToString());
            pending.Clear();
            inner.Flush();
        }
    }
}
