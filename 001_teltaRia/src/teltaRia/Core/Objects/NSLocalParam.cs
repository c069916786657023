/*
 * A plain data holder with no logic or validation. It carries InvSerial, WaybSerial, DispatchNos
 * and EInvSerial strings plus eight generic string slots, Param1 through Param8.
 */
namespace teltaRia.Core.Objects
{
    public class NSLocalParam
    {
        public string InvSerial { get; set; }
        public string WaybSerial { get; set; }
        public string DispatchNos { get; set; }
        public string EInvSerial { get; set; }
        public string Param1 { get; set; }
        public string Param2 { get; set; }
        public string Param3 { get; set; }
        public string Param4 { get; set; }
        public string Param5 { get; set; }
        public string Param6 { get; set; }
        public string Param7 { get; set; }
        public string Param8 { get; set; }
    }
}
