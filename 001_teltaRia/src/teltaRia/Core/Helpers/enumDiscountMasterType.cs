/*
 * Discount master kinds numbered 0 to 7: account, categories, specification, custom group,
 * additional field and groups.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumDiscountMasterType
    {
        Account = 0,
        Category = 1,
        AlternativeCategory = 2,
        Specification = 3,
        CustomGroup = 4,
        AdditionalField = 5,
        AddGroup1 = 6,
        AddGroup2 = 7
    }
}
