using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;

namespace teltaRia.Pages
{
    // The actions that BuildLayout's controls run: they hand the tapped row (or the page) to the current MDO view's Take* methods.
    public partial class pgMDOContentPage
    {
        BindableObject bindableObject;

        static pgMDOContentPage GetCurrentView(BindableObject source)
        {
            pgMDOContentPage page = ((IDictionary<string, Object>)Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage;
            if (page != null)
                page.bindableObject = source;
            return page;
        }

        static async Task ShowSignatureDialog(npMDOLayoutViewItem mLayout)
        {
            pgMDOContentPage page = ((IDictionary<string, Object>)Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage;
            if (page == null || page.record == null)
                return;
            if (page.record.SignList == null)
                page.record.SignList = new ObservableCollection<MDODataSign>();
            MDODataSign sign = page.record.SignList.FirstOrDefault(s => s.ControlID == mLayout.Property.OID);
            if (sign == null)
            {
                sign = new MDODataSign { ControlID = mLayout.Property.OID };
                page.record.SignList.Add(sign);
            }
            await page.Navigation.PushAsync(new ppSignature(sign.Photo, sign));
        }

        static Task PickPhoto(npMDOLayoutViewItem mLayout, BindableObject source)
        {
            GetCurrentView(source)?.TakePictureLibrary(mLayout);
            return Task.CompletedTask;
        }

        static Task TakePhoto(npMDOLayoutViewItem mLayout, BindableObject source)
        {
            GetCurrentView(source)?.TakePictureCamera(mLayout);
            return Task.CompletedTask;
        }

        static Task CalcDecimal(npMDOLayoutViewItem mLayout, BindableObject source)
        {
            GetCurrentView(source)?.TakePictureDecimal(mLayout);
            return Task.CompletedTask;
        }

        static Task CalcInt(npMDOLayoutViewItem mLayout, BindableObject source)
        {
            GetCurrentView(source)?.TakePictureInt(mLayout);
            return Task.CompletedTask;
        }

        static Task PickLookUp(npMDOLayoutViewItem mLayout, BindableObject source)
        {
            GetCurrentView(source)?.TakeSearchItem(mLayout);
            return Task.CompletedTask;
        }
    }
}
