namespace teltaRia.Core.Utils
{
    public interface IPathService
    {
        string GetAbsolutePath(string path);
        void EnsurePathExists(string filePath);
    }
}
