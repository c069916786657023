using System;

namespace teltaRia.Core.Objects
{
    public class raUserAvatar
    {
        public string Avatar { get; set; }
        public int? OID { get; set; }
    }
}
