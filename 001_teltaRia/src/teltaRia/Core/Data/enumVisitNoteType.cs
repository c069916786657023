/*
 * Kinds of visit note: plain note, warning or problem.
 */
namespace teltaRia.Core.Data
{
    public enum enumVisitNoteType
    {
        Note = 0,
        Warn = 1,
        Problem = 2,
    }
}
