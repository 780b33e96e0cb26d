// Stand-in for the rest of Mono.Android the app calls (Android.OS, Util, Widget, Graphics, Net,
// Runtime, Java.IO) and for Play Services' availability check, which always finds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;

namespace Android.OS
{
    public class Bundle
    {
        internal readonly Dictionary<string, object> Values;

        public Bundle() => Values = new();

        internal Bundle(Dictionary<string, object> values) => Values = new(values);

        public void PutString(string key, string value) => Values[key] = value;

        public string GetString(string key) => Values.GetValueOrDefault(key) as string;

        public bool ContainsKey(string key) => Values.ContainsKey(key);
    }

    public enum BuildVersionCodes
    {
        O = 26
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API level 26 in this stub, where Android reports the device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.O;
        }
    }

    public enum WakeLockFlags
    {
        Partial = 1
    }

    public class PowerManager
    {
        public static PowerManager FromContext(Context context) => new();

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new(tag);

        /// <summary>Reference counted, as on Android: releasing one not held throws.</summary>
        public class WakeLock
        {
            internal static int Held, Acquired;
            readonly string tag;
            int count;

            internal WakeLock(string tag) => this.tag = tag;

            public void Acquire()
            {
                Interlocked.Increment(ref count);
                Interlocked.Increment(ref Held);
                Interlocked.Increment(ref Acquired);
            }

            public void Release()
            {
                // Throws InvalidOperationException here, where Android throws a Java
                // RuntimeException.
                if (Interlocked.Decrement(ref count) < 0)
                {
                    Interlocked.Increment(ref count);
                    throw new InvalidOperationException("WakeLock under-locked " + tag);
                }
                Interlocked.Decrement(ref Held);
            }
        }
    }

    /// <summary>The phone's folders, real folders under Phone.Home.</summary>
    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public const string DirectoryDocuments = "Documents";

        public static Java.IO.File DataDirectory => Folder("data");

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Folder(type);

        /// <summary>
        /// Creates the folder under Phone.Home on each call, where Android only returns the path
        /// and makes no folder.
        /// </summary>
        static Java.IO.File Folder(string name) => new(Directory.CreateDirectory(Path.Combine(Phone.Home, name)).FullName);
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Debug(string tag, string msg) => Console.Error.WriteLine("D/" + tag + ": " + msg);

        public static void Error(string tag, string msg) => Console.Error.WriteLine("E/" + tag + ": " + msg);
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short,
        Long
    }

    /// <summary>Shown (printed and recorded) only by Show.</summary>
    public class Toast
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new() { text = text };

        public void Show() => Phone.Toast(text);
    }
}

namespace Android.Graphics
{
    public class Bitmap
    {
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Ignores both arguments and returns an empty Bitmap, where Android decodes the image
        /// resource.
        /// </summary>
        public static Bitmap DecodeResource(Resources res, int id) => new();
    }
}

namespace Android.Net
{
    public class Uri
    {
        string text;

        public static Uri Parse(string uriString) => new() { text = uriString };

        public static Uri FromFile(Java.IO.File file) => Parse(new System.Uri(file.AbsolutePath).AbsoluteUri);

        public override string ToString() => text;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new();

        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

        public bool IsUserResolvableError(int errorCode) => false;

        public string GetErrorString(int errorCode) => "";
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = path;

        public string AbsolutePath { get; }

        /// <summary>
        /// At a root this gives a File with a null path, where Java gives null; AbsolutePath
        /// likewise keeps a relative path unresolved.
        /// </summary>
        public File ParentFile => new(Path.GetDirectoryName(AbsolutePath));
    }
}
