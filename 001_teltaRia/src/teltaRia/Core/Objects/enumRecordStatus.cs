/*
 * Record status, with Active as one and Inactive as zero, the default value.
 */
namespace teltaRia.Core.Objects
{
    public enum enumRecordStatus
    {
        Active = 1,
        Inactive = 0
    }
}
