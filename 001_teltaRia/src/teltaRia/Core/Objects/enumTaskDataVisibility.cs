/*
 * When task data is shown: on a positive answer, on a negative one, or always.
 */
namespace teltaRia.Core.Objects
{
    public enum enumTaskDataVisibility
    {
        OnPossitiveAnswer = 0,
        OnNegativeAnswer = 1,
        Always = 2
    }
}
