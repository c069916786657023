// Stand-in for Mono.Android (Android.*/Java.*) (not served): Java.IO.File and FileDescriptor as plain paths.
namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class FileDescriptor
    {
        internal FileDescriptor(string path)
        {
            Path = path;
        }

        internal string Path { get; private set; }
    }
}
