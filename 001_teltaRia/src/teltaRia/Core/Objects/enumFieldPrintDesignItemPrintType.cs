namespace teltaRia.Core.Objects
{
    /// <summary>
    /// EveryPage is zero; other values restrict printing by first or last page.
    /// </summary>
    public enum enumFieldPrintDesignItemPrintType
    {
        EveryPage = 0,
        ExceptFirstPage = 1,
        OnlyFirstPage = 2,
        ExceptLastPage = 3,
        OnlyLastPage = 4,
    }
}
