// Stand-in for Xamarin.Essentials (not served): files handed over by pickers or opened by the launcher.
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public abstract class FileBase
    {
        internal FileBase(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        internal string FullPath { get; }

        public string FileName { get; set; }

        public Task<Stream> OpenReadAsync()
        {
            return Task.FromResult<Stream>(File.OpenRead(FullPath));
        }
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath)
            : base(fullPath)
        {
        }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath)
            : base(fullPath)
        {
        }
    }

    public static class FilePicker
    {
        public static Task<FileResult> PickAsync()
        {
            return Pick("PickFile");
        }

        internal static async Task<FileResult> Pick(string kind)
        {
            string path = await EssentialsHost.GetFile(kind);
            return path == null ? null : new FileResult(path);
        }
    }

    public static class MediaPicker
    {
        public static Task<FileResult> CapturePhotoAsync()
        {
            return FilePicker.Pick("CapturePhoto");
        }

        public static Task<FileResult> PickPhotoAsync()
        {
            return FilePicker.Pick("PickPhoto");
        }
    }
}
