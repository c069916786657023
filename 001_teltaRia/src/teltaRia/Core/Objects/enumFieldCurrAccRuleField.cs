/*
 * CurrAcc fields a field rule can target, numbered in blocks. Identity and tax fields run 0 to 6,
 * address fields 7 to 12, contact fields 13 to 16 and grouping fields 17 to 22. Custom codes run
 * 30 to 35, and single fields sit from 60 up to 120. Values are explicit and not contiguous, so
 * they cannot serve as array indexes.
 */
namespace teltaRia.Core.Objects
{
    public enum enumFieldCurrAccRuleField
    {
        Name = 0,
        AlternativeName = 1,
        TaxType = 2,
        TaxOffice = 3,
        TaxNumber = 4,
        IdentificationNo = 5,
        TAPDKNo = 6,

        Address = 7,
        Country = 8,
        Province = 9,
        District = 10,
        DistrictName = 11,
        PostalCode = 12,

        Phone = 13,
        Fax = 14,
        MobilePhone = 15,
        EMail = 16,

        DistributorMainCustomer = 17,
        Category = 18,
        AlternativeCategory = 19,
        AdditionalGroup1 = 20,
        AddtionalGroup2 = 21,
        ContactPerson = 22,

        CustomCode1 = 30,
        CustomCode2 = 31,
        CustomCode3 = 32,
        CustomCode4 = 33,
        CustomCode5 = 34,
        CustomCode6 = 35,

        DefaultPaymentMethod = 60,
        TaxOfficeID = 66,
        AdditionalField = 80,
        
        ImageAttachments = 100,
        GPSCoordinates = 110,
        /// <summary>
        /// The values jump here, so 116, 118, 119 and 120 leave unused numbers between them.
        /// </summary>
        CMAccount = 116,
        ResponsibleUser = 118,
        Region = 119,
        eInvoice = 120,
    }
}
