/*
 * Field notification levels, with informational as zero and warning as one.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumFieldNotificationType
    {
        Info = 0,
        Warning = 1,
    }
}
