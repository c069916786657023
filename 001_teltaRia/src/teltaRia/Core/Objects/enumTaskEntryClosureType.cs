/*
 * When a task entry closes: only once, on every visit, or on a positive answer.
 */
namespace teltaRia.Core.Objects
{
    public enum enumTaskEntryClosureType
    {
        OnlyOnce = 0,
        OnEveryVisit = 1,
        OnPositiveAnswer = 2
    }
}
