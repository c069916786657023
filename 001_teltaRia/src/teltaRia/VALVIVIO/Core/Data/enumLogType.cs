namespace teltaRia.Core.Data
{
    public enum enumLogType
    {
        Open = 0,
        Insert = 1,
        Update = 2,
        Delete = 3,
        Error = 10,
        Warn = 11
    }
}
