namespace teltaRia.Core.Objects
{
    public enum enumMDOType
    {
        General = 0,
        Visit = 10,
        Survey = 0,
    }
}
