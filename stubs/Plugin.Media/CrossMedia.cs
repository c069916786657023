// Stand-in for Plugin.Media (not served): photos and videos come from MediaHost and are copied into its folder.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class MediaHost
    {
        // Asks for a photo or video ("TakePhoto", "PickPhoto", "TakeVideo"); answers its full path, null = cancelled.
        public static Func<string, Task<string>> GetFile { get; set; } = kind => Task.FromResult<string>(null);

        // Where the taken or picked files are copied (the app deletes them when done).
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "teltaRia-media");
    }

    public static class CrossMedia
    {
        public static IMedia Current { get; } = new HostMedia();
    }

    internal class HostMedia : IMedia
    {
        public bool IsCameraAvailable
        {
            get { return true; }
        }

        public bool IsTakePhotoSupported
        {
            get { return true; }
        }

        public bool IsPickPhotoSupported
        {
            get { return true; }
        }

        public bool IsTakeVideoSupported
        {
            get { return true; }
        }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default(CancellationToken))
        {
            return Get("TakePhoto", options);
        }

        public Task<MediaFile> PickPhotoAsync()
        {
            return Get("PickPhoto", null);
        }

        public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options, CancellationToken token = default(CancellationToken))
        {
            return Get("TakeVideo", options);
        }

        private static async Task<MediaFile> Get(string kind, StoreMediaOptions options)
        {
            string source = await MediaHost.GetFile(kind);
            if (source == null)
            {
                return null;
            }
            string folder = Path.Combine(MediaHost.Folder, options?.Directory ?? "");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, options?.Name ?? Guid.NewGuid() + Path.GetExtension(source));
            File.Copy(source, path, true);
            return new MediaFile(path);
        }
    }
}
