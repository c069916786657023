// Stand-in for Mono.Android (Android.*/Java.*) (not served): Resources (display density, drawable ids) and the assets folder.
using System.Collections.Generic;
using System.IO;
using Android.Util;

namespace Android.Content.Res
{
    public class Resources
    {
        private static readonly Dictionary<string, int> identifiers = new Dictionary<string, int>();
        private readonly DisplayMetrics displayMetrics = new DisplayMetrics();

        public DisplayMetrics DisplayMetrics
        {
            get { return displayMetrics; }
        }

        /// <summary>Every name has a drawable: ids are handed out on first ask, the same id for the same name.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            string key = defPackage + ":" + defType + "/" + name;
            lock (identifiers)
            {
                int id;
                if (!identifiers.TryGetValue(key, out id))
                {
                    id = 0x7f020000 + identifiers.Count;
                    identifiers[key] = id;
                }
                return id;
            }
        }
    }

    public class AssetManager
    {
        private static string folder;

        /// <summary>The folder that holds the app's assets; by default "assets" in the device's data folder.</summary>
        public static string Folder
        {
            get { return folder ?? Path.Combine(Android.App.Application.DataFolder, "assets"); }
            set { folder = value; }
        }

        /// <summary>A missing asset gives a descriptor of length 0 (the media player then plays nothing).</summary>
        public AssetFileDescriptor OpenFd(string fileName)
        {
            string path = Path.Combine(Folder, fileName);
            long length = File.Exists(path) ? new FileInfo(path).Length : 0;
            return new AssetFileDescriptor(new Java.IO.FileDescriptor(path), 0, length);
        }
    }

    public class AssetFileDescriptor
    {
        internal AssetFileDescriptor(Java.IO.FileDescriptor fileDescriptor, long startOffset, long length)
        {
            FileDescriptor = fileDescriptor;
            StartOffset = startOffset;
            Length = length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; private set; }
        public long StartOffset { get; private set; }
        public long Length { get; private set; }

        public void Close()
        {
        }
    }
}
