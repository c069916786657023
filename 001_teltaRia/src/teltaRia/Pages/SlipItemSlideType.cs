namespace teltaRia.Pages
{
    public enum SlipItemSlideType
    {
        Detail = 0,
        ProductTree = 1,
        ItemDetail = Detail, // the proposal slide menu's name for Detail
        Sort = 3,
        SubItemOC = 4,
        Compare = 5,
        PreviousTransaction = 6,
        ImportFromExcel = 7,
        Conditions = 8,
        ReadAvailableReplenishmentItems = 9
    }
}
