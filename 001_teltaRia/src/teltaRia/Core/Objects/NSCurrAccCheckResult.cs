/*
 * A plain data holder with no logic. It carries an optional OID, a code, a result code and text,
 * an SMSID, a user code, and name and address fields including province and district.
 */
namespace teltaRia.Core.Objects
{
    public class NSCurrAccCheckResult
    {
        public int? OID { get; set; }
        public string Code { get; set; }
        public string ResultCode { get; set; }
        public string ResultString { get; set; }
        public string SMSID { get; set; }
        public string UserCode { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Province { get; set; }
        public string District { get; set; }
    }

}
