/*
 * Lock levels, where NotLocked aliases Open at zero and LockAllOperations is three.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCurrAccLockType
    {
        Open = 0,
        LockInvoceOperations = 1,
        LockCollectionOperations = 2,
        LockAllOperations = 3,
        NotLocked = 0,
    }
}
