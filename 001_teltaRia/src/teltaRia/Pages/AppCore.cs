namespace teltaRia.Pages
{
    public static class AppCore
    {
        // Time stamps of the pages' debug traces.
        public static string DateTimeFormat
        {
            get { return "yyyy-MM-dd HH:mm:ss.fff"; }
        }
    }
}
