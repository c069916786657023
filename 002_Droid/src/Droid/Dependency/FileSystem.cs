using System;
using System.IO;
using Android.OS;
using Android.Provider;
using teltaRia.Core.Utils;
using Xamarin.Essentials;
using Application = Android.App.Application;

namespace teltaRia.Droid.Dependency
{
    public class FileSystem : IFileSystem
    {
        string Personal
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); }
        }

        public void SaveToFile(string fileName, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(Personal, fileName), data);
        }

        public string GetDownloadPah(string fileName)
        {
            string download = Path.Combine(Application.DataFolder, "Download");
            Directory.CreateDirectory(download);
            return Path.Combine(download, fileName);
        }

        public void OpenFile(string filePath)
        {
            Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(filePath) });
        }

        public void SaveStringToFile(string fileName, string data)
        {
            File.WriteAllText(Path.Combine(Personal, fileName), data);
        }

        public string LoadStringFromFile(string fileName)
        {
            string path = Path.Combine(Personal, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public string GetDeviceID()
        {
            return Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);
        }

        public void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public string GetDeviceSerial()
        {
            return Build.Serial;
        }
    }
}
