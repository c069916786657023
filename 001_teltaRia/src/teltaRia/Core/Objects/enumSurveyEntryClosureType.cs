/*
 * When a survey entry closes: only once, on every visit, or multiple times.
 */
namespace teltaRia.Core.Objects
{
    public enum enumSurveyEntryClosureType
    {
        OnlyOnce = 0,
        OnEveryVisit = 1,
        Multiple = 2
    }
}
