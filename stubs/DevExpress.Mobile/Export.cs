// Stand-in for DevExpress.Mobile (not served): export options, the export file stream, and the namespaces the app imports.
namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True,
        False
    }
}

namespace DevExpress.Export
{
    public enum ExportTarget
    {
        Xlsx
    }

    public enum GroupState
    {
        ExpandAll,
        CollapseAll
    }
}

namespace DevExpress.Mobile.Core
{
    public enum VisibilityState
    {
        Default,
        Always
    }
}

namespace DevExpress.Mobile.Export
{
    using DevExpress.Export;
    using DevExpress.Utils;

    public class XlsxExportOptions
    {
        public DefaultBoolean AllowGrouping { get; set; }
        public DefaultBoolean AllowSortingAndFiltering { get; set; }
        public DefaultBoolean ShowTotalSummaries { get; set; }
        public DefaultBoolean ShowGroupSummaries { get; set; }
        public GroupState GroupState { get; set; }
        public bool RawDataMode { get; set; }
    }
}

namespace DevExpress.Mobile.IO
{
    public enum FileMode
    {
        Create
    }

    public enum FileAccess
    {
        Write
    }

    public enum FileShare
    {
        Read
    }

    public class FileStream : System.IO.FileStream
    {
        public FileStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read)
        {
        }
    }
}

namespace DevExpress.Mobile.Grid
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace DevExpress.Mobile.Grid.Model
{
    internal static class NamespacePlaceholder
    {
    }
}
