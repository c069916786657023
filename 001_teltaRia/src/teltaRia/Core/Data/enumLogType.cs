/*
 * Log entry kinds, where Warn and Warning share 11 and Info and info share 12.
 */
namespace teltaRia.Core.Data
{
    public enum enumLogType
    {
        Open = 0,
        Insert = 1,
        Update = 2,
        Delete = 3,
        Error = 10,
        Warn = 11,
        Warning = 11,
        Info = 12,
        info = 12,
        Message = 13,
        Print = 14,
        Skip = 15,
        KeepVisitProcess = 16
    }
}
