/*
 * Data contract with three string members, so the two date values travel as raw text; the Ex
 * variant holds them as DateTime.
 */
using System.Runtime.Serialization;

namespace teltaRia.Core.Data
{
    [DataContract]
    public class GALDAVIKCurrAccShipmentDateResult {

        [DataMember]
        public string SevkTarihi {get;set;}

        [DataMember]
        public string G2MSevkTarihi {get;set;}

        [DataMember]
        public string G2MDepoKodu {get;set;}
    }
}
