/*
 * Task answers, where Positive and Possitive are both zero and Negative is one.
 */
namespace teltaRia.Core.Objects
{
    public enum enumTaskAnswerType //fieldtask
    {
        Possitive = 0,
        Negative = 1,
        Positive = 0,
    }
}
