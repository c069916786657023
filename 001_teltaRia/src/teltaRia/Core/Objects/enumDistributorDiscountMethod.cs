/*
 * Distributor discount methods: main customer only or first, branch only or first, or per line.
 */
namespace teltaRia.Core.Objects
{
    public enum enumDistributorDiscountMethod
    {
        OnlyMainCustomer = 0,
        MainCustomerFirst = 1,
        OnlyBranch = 2,
        BranchFirst = 3,
        DiscountOnEachLine = 4,
    }
}
