/*
 * Same data members as the string-based result, but both dates are DateTime, so serialized values
 * must parse as dates.
 */
using System;
using System.Runtime.Serialization;

namespace teltaRia.Core.Data
{
    [DataContract]
    public class GALDAVIKCurrAccShipmentDateResultEx {

        [DataMember]
        public DateTime SevkTarihi {get;set;}

        [DataMember]
        public DateTime G2MSevkTarihi {get;set;}

        [DataMember]
        public string G2MDepoKodu {get;set;}
    }
}
