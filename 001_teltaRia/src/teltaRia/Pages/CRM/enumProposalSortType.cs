/*
 * Proposal sort choices: open, won, lost, or All at ten.
 */
namespace teltaRia.Pages.CRM
{
    public enum enumProposalSortType
    {
        Open = 0,
        Win = 1,
        Lost = 2,
        All = 10
    }
}
