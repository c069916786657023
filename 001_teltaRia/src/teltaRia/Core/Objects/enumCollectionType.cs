/*
 * Collection kinds numbered 0 to 7, from cash through note.
 */
namespace teltaRia.Core.Objects
{
    public enum enumCollectionType
    {
        Cash = 0,
        CreditCard = 1,
        Check = 2,
        PNote = 3,
        Bank = 4,
        BankTrn = 5,
        EBank = 6,
        Note = 7,
    }
}
