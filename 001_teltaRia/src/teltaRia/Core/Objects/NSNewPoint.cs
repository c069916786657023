using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class NSNewPoint
    {
        public int OID { get; set; } = -1;
        public npIDName Category { get; set; }
        public npIDName Province { get; set; }
        public npIDName District { get; set; }
        public npIDName Country { get; set; }
        public npIDName TaxOfficeID { get; set; }
        public npIDName DistributorMainCustomer { get; set; }
        public npIDName Region { get; set; }
        public string MobilePhone { get; set; }
        public string Address1 { get; set; }
        public int TaxType { get; set; }
        public List<npIDName> Districts { get; set; } = new List<npIDName>();
        public enumCurrAccType Type { get; set; }
        public string Address2 { get; set; }
        public ObservableCollection<NSNewPointPhotoData> Images { get; set; } = new ObservableCollection<NSNewPointPhotoData>();
        public string Name { get; set; }
        public string IdentificationNo { get; set; }
        public string TaxNumber { get; set; }
        public string ContactPerson { get; set; }
        public string TaxOffice { get; set; }
        public string AlternativeName { get; set; }
        public string DistrictName { get; set; }
        public string EMail { get; set; }
        public List<npIDName> Provinces { get; set; } = new List<npIDName>();
        public double? Latitude { get; set; }
        public string Phone { get; set; }
        public npIDName AdditionalGroup1 { get; set; }
        public double? Longitude { get; set; }
        public string NOID { get; set; }
        public npIDName AdditionalGroup2 { get; set; }
        public bool IsCMAccount { get; set; }
        public List<npIDName> AddGroup1s { get; set; } = new List<npIDName>();
        public List<npIDName> AddGroup2s { get; set; } = new List<npIDName>();
        public string Fax { get; set; }
        public string PostalCode { get; set; }
        public List<npIDName> Regions { get; set; } = new List<npIDName>();
        public string TAPDKNo { get; set; }
        public List<npIDName> Countries { get; set; } = AppVALVIVIO.odService.GetCountries();
        public string CustomCode1 { get; set; }
        public string CustomCode2 { get; set; }
        public bool IsEInvoiceUser { get; set; }
        public string defDistrict { get; set; }
        public string defProvince { get; set; }
        public List<NSAddFieldValue> AdditionalFieldList { get; set; } = new List<NSAddFieldValue>();
        public string CustomCode3 { get; set; }
        public string CustomCode4 { get; set; }
        public string CustomCode5 { get; set; }
        public string CustomCode6 { get; set; }
        public int DefaultPaymentMethod { get; set; }
        public bool IsLocationChanged { get; set; }
        public bool IsResponsible { get; set; }
        public string defTaxOffice { get; set; }
        public string AppliedCode { get; set; }
        public List<npIDName> MainCustomers { get; set; } = new List<npIDName>();
        public string Distributor { get; set; }
        public int? DistributorOID { get; set; }
        public string LocationUrl { get; set; }
        public ImageSource LocationUrlImage { get; set; }
        public int PhotoYes { get; set; }
        public string defRegion { get; set; }

        public NSAddFieldValue FindAdditionalField(int additionalField)
        {
            return AdditionalFieldList.Find(x => x.AdditionalField == additionalField);
        }

        public NSAddFieldValue FindAdditionalFieldByCode(string code)
        {
            return AdditionalFieldList.Find(x => x.Code == code);
        }
    }
}
