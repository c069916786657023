using System;

namespace teltaRia.Core.Objects
{
    public class NSWorkOrder
    {
        public string OID { get; set; }
        public string PhoneNumber { get; set; }
        public int? MDOAssignmentRule { get; set; }
        public NSCurrAcc CurrentAccount { get; set; }
        public string SubTypeName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string RoutePlan { get; set; }
        public string Summary { get; set; }
        public string TypeName { get; set; }
        public int? WGroup { get; set; }
        public DateTime ActualDate { get; set; }
        public string CountryName { get; set; }
        public string Description { get; set; }
        public string DistrictName { get; set; }
        public DateTime? DueDate { get; set; }
        public string GroupName { get; set; }
        public string ProvinceName { get; set; }
        public string RegionName { get; set; }
        public string ZipCode { get; set; }
        public string AddGroup1Name { get; set; }
        public string AddGroup2Name { get; set; }
        public DateTime? AppointmentDate { get; set; }
        public string DeviceNumber { get; set; }
        public DateTime? PlannedDate { get; set; }
        public string ProjectName { get; set; }
        public enumWorkOrderStatus Status { get; set; }
    }
}
