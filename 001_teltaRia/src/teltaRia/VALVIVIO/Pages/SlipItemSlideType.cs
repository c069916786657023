namespace teltaRia.Pages
{
    public enum SlipItemSlideType
    {
        Detail = 0,
        ProductTree = 1
    }
}
