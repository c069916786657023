using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raFieldMDODataMaster
    {
        public string OID { get; set; }
        public List<raFieldMDOData> Records { get; set; } = new List<raFieldMDOData>();
        public int? CurrAcc { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public int? MobileDataObject { get; set; }
        public DateTime RDate { get; set; }
        public double TimeZoneUTC { get; set; }
        public string VisitID { get; set; }
        public string WorkOrderPlanID { get; set; }
    }
}
