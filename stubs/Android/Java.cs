/*
 * Stand-in for the Java.* namespaces of Mono.Android: the Java base object, files
 * (Java.IO.File over System.IO), URLs (over HttpClient) and the few java.lang types the head names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// The base of every Java-side object. The handle is a number of its own, so that code
    /// that compares or passes handles still gets one per object.
    /// </summary>
    public class Object : IJavaObject
    {
        static long lastHandle;

        public Object()
        {
            // Handle is a number from a counter here, not a JNI reference to a Java object as in
            // Mono.Android.
            Handle = new IntPtr(Interlocked.Increment(ref lastHandle));
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            // The transfer argument is ignored here; Mono.Android uses it to decide who owns the
            // JNI reference.
            Handle = handle == IntPtr.Zero ? new IntPtr(Interlocked.Increment(ref lastHandle)) : handle;
        }

        public IntPtr Handle { get; private set; }

        /// <summary>A boxed .NET value that this object wraps (strings, numbers).</summary>
        internal object Value { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty in this stub; in Mono.Android disposing releases the object's JNI reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public override string ToString()
        {
            return Value != null ? Value.ToString() : base.ToString();
        }

        public static implicit operator Object(string value)
        {
            // Gives a plain Object holding the string, where Mono.Android makes a
            // Java.Lang.String, so a type check for String fails.
            return value == null ? null : new Object { Value = value };
        }

        public static implicit operator Object(bool value)
        {
            // Likewise a plain Object here, not a Java.Lang.Boolean.
            return new Object { Value = value };
        }

        public static explicit operator string(Object value)
        {
            return value?.ToString();
        }
    }

    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }

        public override bool Equals(object obj)
        {
            return obj is Class other && other.Type == Type;
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }
    }

    public interface ICharSequence : IEnumerable<char>
    {
        int Length();
        string ToString();
    }

    /// <summary>java.lang.String: a .NET string seen as a char sequence.</summary>
    public sealed class String : Object, ICharSequence
    {
        readonly string text;

        public String(string text)
        {
            this.text = text ?? "";
            Value = this.text;
        }

        public int Length()
        {
            return text.Length;
        }

        public override string ToString()
        {
            return text;
        }

        public IEnumerator<char> GetEnumerator()
        {
            return text.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return text.GetEnumerator();
        }
    }

    public interface IRunnable : IJavaObject
    {
        void Run();
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message)
        {
        }
    }

    public class Exception : Throwable
    {
        public void PrintStackTrace()
        {
            Console.Error.WriteLine(ToString());
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>
    /// java.io.File: a path, with the file system calls made through System.IO.
    /// </summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path ?? "";
        }

        public File(string parent, string child)
        {
            Path = System.IO.Path.Combine(parent ?? "", child ?? "");
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));

        public bool IsDirectory => Directory.Exists(Path);

        public bool IsFile => System.IO.File.Exists(Path);

        public long Length()
        {
            return IsFile ? new FileInfo(Path).Length : 0;
        }

        public bool Delete()
        {
            if (IsFile)
            {
                System.IO.File.Delete(Path);
                return true;
            }
            if (IsDirectory && Directory.GetFileSystemEntries(Path).Length == 0)
            {
                Directory.Delete(Path);
                return true;
            }
            return false;
        }

        static readonly List<string> deleteOnExit = new List<string>();

        /// <summary>The file is deleted when the process exits.</summary>
        public void DeleteOnExit()
        {
            lock (deleteOnExit)
            {
                if (deleteOnExit.Count == 0)
                {
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                    {
                        // Paths are deleted in the order they were registered, whereas Java
                        // deletes in reverse order, so a folder registered before its files is
                        // left in place because it is not yet empty.
                        foreach (var path in deleteOnExit)
                        {
                            new File(path).Delete();
                        }
                    };
                }
                deleteOnExit.Add(Path);
            }
        }

        /// <summary>Makes an empty file with a fresh name in the app's cache folder.</summary>
        public static File CreateTempFile(string prefix, string suffix)
        {
            return CreateTempFile(prefix, suffix, null);
        }

        public static File CreateTempFile(string prefix, string suffix, File directory)
        {
            var folder = directory?.Path ?? Android.Content.Context.DataFolder("cache");
            Directory.CreateDirectory(folder);
            // Java rejects a prefix shorter than three characters; this stub accepts any prefix,
            // null included.
            var name = prefix + Guid.NewGuid().ToString("N").Substring(0, 12) + (suffix ?? ".tmp");
            var file = new File(folder, name);
            System.IO.File.WriteAllBytes(file.Path, new byte[0]);
            return file;
        }

        public override string ToString()
        {
            return Path;
        }
    }

    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Java.Net
{
    /// <summary>java.net.URL: opens its address over HTTP.</summary>
    public class URL : Java.Lang.Object
    {
        static readonly HttpClient http = new HttpClient();

        public URL(string spec)
        {
            Uri = new Uri(spec);
        }

        internal Uri Uri { get; }

        public Stream OpenStream()
        {
            return http.GetStreamAsync(Uri).GetAwaiter().GetResult();
        }

        public URLConnection OpenConnection()
        {
            return new URLConnection(this);
        }

        public override string ToString()
        {
            return Uri.ToString();
        }
    }

    /// <summary>A connection that sends its GET request when an answer is first asked for.</summary>
    public class URLConnection : Java.Lang.Object
    {
        static readonly HttpClient http = new HttpClient();
        HttpResponseMessage response;

        internal URLConnection(URL url)
        {
            URL = url;
        }

        public URL URL { get; }

        HttpResponseMessage Response => response ?? (response = http.GetAsync(URL.Uri).GetAwaiter().GetResult());

        public string GetHeaderField(string name)
        {
            if (Response.Headers.TryGetValues(name, out var values) || Response.Content.Headers.TryGetValues(name, out values))
            {
                // Repeated headers are joined with commas here; Java returns only the last value.
                return string.Join(",", values);
            }
            return null;
        }

        public Stream InputStream => Response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
    }
}

namespace Java.Interop
{
    /// <summary>Marks a method that Java code (or a web page's JavaScript) may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }
    }
}
