// Stand-in for Plugin.FilePicker (not served): the picked file comes from FilePickerHost.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker
{
    public static class FilePickerHost
    {
        // Asks for a file ("PickFile"); answers its full path, null = cancelled.
        public static Func<string, Task<string>> GetFile { get; set; } = kind => Task.FromResult<string>(null);
    }

    public static class CrossFilePicker
    {
        public static IFilePicker Current { get; } = new HostFilePicker();
    }

    internal class HostFilePicker : IFilePicker
    {
        public async Task<FileData> PickFile()
        {
            string path = await FilePickerHost.GetFile("PickFile");
            return path == null ? null : new FileData(path, Path.GetFileName(path), File.ReadAllBytes(path));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public interface IFilePicker
    {
        Task<FileData> PickFile();
    }

    public class FileData
    {
        internal FileData(string filePath, string fileName, byte[] dataArray)
        {
            FilePath = filePath;
            FileName = fileName;
            DataArray = dataArray;
        }

        public byte[] DataArray { get; }

        public string FileName { get; set; }

        public string FilePath { get; set; }
    }
}
