/*
 * Contract for showing a share action for a file with a title and message, awaited as a task.
 */
using System.Threading.Tasks;

namespace teltaRia.Core.Utils
{
    public interface IShare
    {
        Task Show(string title, string message, string filePath);
    }
}
