using System;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;

namespace teltaRia.Pages
{
    public partial class pgNewPoint
    {
        // the main customer chosen through CurrAccSelect
        private NSCurrAcc selCurrAcc;

        private void RefreshBindings()
        {
            BindingContext = null;
            BindingContext = record;
        }

        private void GetProvices()
        {
            record.Province = null;
            record.District = null;
            record.Districts.Clear();
            record.Provinces = record.Country != null ? AppVALVIVIO.odService.GetProvinces(record.Country.OIDStr) : new System.Collections.Generic.List<npIDName>();
            if (!String.IsNullOrEmpty(record.defProvince))
            {
                record.Province = record.Provinces.Find(x => x.Code == record.defProvince);
            }
            RefreshBindings();
        }

        private void GetDistrict()
        {
            record.District = null;
            record.Districts = record.Province != null ? AppVALVIVIO.odService.GetDistricts(record.Province.OIDStr) : new System.Collections.Generic.List<npIDName>();
            if (!String.IsNullOrEmpty(record.defDistrict))
            {
                record.District = record.Districts.Find(x => x.Code == record.defDistrict);
            }
            RefreshBindings();
        }

        // with REGIONASDISTRICTDEPEND the regions are those of the chosen district (BuildControl's Region case loads them only otherwise)
        private void GetTaxOffices()
        {
            record.Region = null;
            record.Regions = record.District != null ? AppVALVIVIO.odService.GetRegions(record.District.Code) : new System.Collections.Generic.List<npIDName>();
            if (!String.IsNullOrEmpty(record.defRegion))
            {
                record.Region = record.Regions.Find(x => x.Name == record.defRegion);
            }
            RefreshBindings();
        }

        private void CreateRecord(NSNewPointPhotoData photo)
        {
            lstPhotos.FlowItemsSource = null;
            record.Images.Add(photo);
            record.PhotoYes = 1;
            lstPhotos.FlowItemsSource = record.Images;
        }

        private void btnAddPhoto_Clicked()
        {
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new pgImageCapture(CreateRecord));
        }
    }
}
