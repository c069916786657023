/*
 * Carries the fields of one work order transaction as plain settable properties with no logic of
 * its own.
 */
using System;
 
namespace teltaRia.Core.Objects
{
    public class raWorkOrderTransaction
    {
        public string OID { get; set; }
        public DateTime ActualDate { get; set; }
        public string WorkOrder { get; set; }
        public int Status { get; set; }
        public int ClosureState { get; set; }
        public int ClosureStateDescription { get; set; }
        public string ClosureDescription { get; set; }
        public string ContactPerson { get; set; }
        /// <summary>
        /// AppointmentDate is the only nullable field, so a transaction with no appointment can
        /// leave it null.
        /// </summary>
        public Nullable<DateTime> AppointmentDate { get; set; }
        public int ProcessType { get; set; }
        public string FormNo { get; set; }
        public int ClosureAddGroup { get; set; }
    }
}
