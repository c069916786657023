using System.IO;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Utils
{
    // Files of the app (reports, photos, settings backup) live in the app's data folder, beside the db3.
    public class PathService : IPathService
    {
        public string GetAbsolutePath(string path)
        {
            return Path.IsPathRooted(path) ? path : Path.Combine(SqliteDatabase.DataFolder ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), path);
        }

        public void EnsurePathExists(string filePath)
        {
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
        }
    }
}
