/*
 * Contract for device file access. It saves bytes or strings to named files, loads strings and
 * opens or deletes files. It also resolves download paths and reads the device ID and serial.
 */
namespace teltaRia.Core.Utils
{
    public interface IFileSystem
    {
        void SaveToFile(string fileName, byte[] data);
        string GetDownloadPah(string fileName);
        void OpenFile(string filePath);
        void SaveStringToFile(string fileName, string data);
        string LoadStringFromFile(string fileName);
        string GetDeviceID();
        void DeleteFile(string path);
        string GetDeviceSerial();
    }
}
