/*
 * Holds two integer values, Field and AddFieldId, as a plain settable data object with no behavior
 * or validation of its own.
 */
using mobileNSCoreLib.Paging;
using teltaRia;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class MandoItem
    {
        public int Field { get; set; }
        public int AddFieldId { get; set; }
    }
}
