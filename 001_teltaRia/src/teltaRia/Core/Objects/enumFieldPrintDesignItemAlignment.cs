namespace teltaRia.Core.Objects
{
    /// <summary>
    /// Left is zero, so unset alignment defaults to Left.
    /// </summary>
    public enum enumFieldPrintDesignItemAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
