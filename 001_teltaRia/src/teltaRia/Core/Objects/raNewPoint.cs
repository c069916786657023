using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raNewPoint
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string AlternativeName { get; set; }
        public int? Category { get; set; }
        public string ContactPerson { get; set; }
        public string Country { get; set; }
        public int? DistributorMainCustomer { get; set; }
        public string District { get; set; }
        public string DistrictName { get; set; }
        public string EMail { get; set; }
        public string IdentificationNo { get; set; }
        public string MobilePhone { get; set; }
        public string Name { get; set; }
        public string Province { get; set; }
        public string TaxNumber { get; set; }
        public string TaxOffice { get; set; }
        public string TaxOfficeID { get; set; }
        public int TaxType { get; set; }
        public string AddCustom10 { get; set; }
        public string AddCustom7 { get; set; }
        public string AddCustom8 { get; set; }
        public string AddCustom9 { get; set; }
        public string NOID { get; set; }
        public int OID { get; set; }
        public string AddCustom4 { get; set; }
        public string AddCustom5 { get; set; }
        public string AddCustom6 { get; set; }
        public List<raAddFieldValue> AdditionalFields { get; set; } = new List<raAddFieldValue>();
        public List<string> Images { get; set; } = new List<string>();
        public string AddCustom3 { get; set; }
        public string SMSID { get; set; }
        public string ActivityID { get; set; }
        public int? AdditionalGroup1 { get; set; }
        public int? AdditionalGroup2 { get; set; }
        public string CustomCode1 { get; set; }
        public string CustomCode2 { get; set; }
        public string CustomCode3 { get; set; }
        public string CustomCode4 { get; set; }
        public string CustomCode5 { get; set; }
        public string CustomCode6 { get; set; }
        public int DefaultPaymentMethod { get; set; }
        public string Fax { get; set; }
        public bool IsCMAccount { get; set; }
        public bool IsResponsible { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Phone { get; set; }
        public string PostalCode { get; set; }
        public int? Region { get; set; }
        public string SmsCode { get; set; }
        public string SmsCode2 { get; set; }
        public string TAPDKNo { get; set; }
        public bool IsEInvoiceUser { get; set; }
        public int Type { get; set; }
    }
}
