/*
 * Contract for a report view that has a title and a Prepare step.
 */
namespace teltaRia.Pages
{
    public interface IVisualReports
    {
        string Title { get; set; }
        void Prepare();
    }
}
