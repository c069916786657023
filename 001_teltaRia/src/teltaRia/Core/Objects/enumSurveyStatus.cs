/*
 * Survey state, with waiting as zero and completed as one.
 */
namespace teltaRia.Core.Objects
{
    public enum enumSurveyStatus
    {
        Waiting = 0,
        Completed = 1
    }
}
