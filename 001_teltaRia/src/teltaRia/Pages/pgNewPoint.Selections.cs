using System;
using System.Collections.Generic;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;

namespace teltaRia.Pages
{
    public partial class pgNewPoint
    {
        // the main customer chosen through CurrAccSelect
        private NSCurrAcc selCurrAcc;
        // set while the pickers are rebound, so that their SelectedIndexChanged does not reload the lists again
        private bool _rebinding;

        private void RefreshBindings()
        {
            _rebinding = true;
            try
            {
                BindingContext = null;
                BindingContext = record;
            }
            finally
            {
                _rebinding = false;
            }
        }

        private void GetProvices()
        {
            if (_rebinding)
            {
                return;
            }
            record.Province = null;
            record.Provinces = record.Country != null ? AppVALVIVIO.odService.GetProvinces(record.Country.OIDStr) : new List<npIDName>();
            if (!String.IsNullOrEmpty(record.defProvince))
            {
                record.Province = record.Provinces.Find(x => x.Code == record.defProvince);
            }
            LoadDistricts();
            RefreshBindings();
        }

        private void GetDistrict()
        {
            if (_rebinding)
            {
                return;
            }
            LoadDistricts();
            RefreshBindings();
        }

        private void LoadDistricts()
        {
            record.District = null;
            record.Districts = record.Province != null ? AppVALVIVIO.odService.GetDistricts(record.Province.OIDStr) : new List<npIDName>();
            if (!String.IsNullOrEmpty(record.defDistrict))
            {
                record.District = record.Districts.Find(x => x.Code == record.defDistrict);
            }
            if (ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND"))
            {
                LoadRegions();
            }
        }

        // with REGIONASDISTRICTDEPEND the regions are those of the chosen district (BuildControl's Region case loads them only otherwise)
        private void GetTaxOffices()
        {
            if (_rebinding)
            {
                return;
            }
            LoadRegions();
            RefreshBindings();
        }

        private void LoadRegions()
        {
            record.Region = null;
            record.Regions = record.District != null ? AppVALVIVIO.odService.GetRegions(record.District.Code) : new List<npIDName>();
            if (!String.IsNullOrEmpty(record.defRegion))
            {
                record.Region = record.Regions.Find(x => x.Name == record.defRegion);
            }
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
