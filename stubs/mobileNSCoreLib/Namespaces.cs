// Stand-in for mobileNSCoreLib (the maker's core library, not served): namespaces that app files import but use nothing from;
// each holds one internal placeholder so that the using directives compile.

namespace mobileNSCoreLib.Activities
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Actors
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Api
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.ApplicationParameter
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Authentication
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.BaseObject
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Checker
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Communication
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Constants
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.ContactInfo
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Controls
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Core.Data.AccessControlSystem
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Core.Extentions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Crypt
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Curl
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Data
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Doc
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Exceptions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Extensions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Extentions
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.FastReport.DataObjects
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Grid
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Helpers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Interface
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Location
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Logic
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Model
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Models
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Msg
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Odata
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Pages
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Paging.Objects
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.PagingHost.EntryFilter
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.PagingHost.WebPageInterfaces
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.PrintObject
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Printing
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Requesting
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Rest
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Routing
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.ServiceHelpers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Shared
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.UI.FormElements
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.UI.KeyboardAwareController
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Utility
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.Validator
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.ViewPort
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.eTrans.Core
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace mobileNSCoreLib.eTrans.Helpers
{
    internal static class NamespacePlaceholder
    {
    }
}
