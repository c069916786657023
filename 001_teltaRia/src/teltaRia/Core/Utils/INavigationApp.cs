/*
 * Contract for opening a navigation app at given coordinates with a name, with an optional title.
 */
namespace teltaRia.Core.Utils
{
    public interface INavigationApp
    { 
        void Open(double latitude, double longitude, string name, bool hasTitle);
    }
}
