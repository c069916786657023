/*
 * Record origin kinds numbered 0 to 5, from System to Outside.
 */
namespace teltaRia.Core.Objects
{
    public enum enumObjectRecordType
    {
        System = 0,
        Manuel = 1,
        Mobile = 2,
        Conversion = 3,
        CM = 4,
        Outside = 5,
    }
}
