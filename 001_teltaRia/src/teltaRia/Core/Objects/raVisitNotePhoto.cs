/*
 * Holds one visit note photo as a single settable string.
 */
namespace teltaRia.Core.Objects
{
    public class raVisitNotePhoto
    {
        public string Data { get; set; }
    }
}
