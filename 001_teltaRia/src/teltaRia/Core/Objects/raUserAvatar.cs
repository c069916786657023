using System;

namespace teltaRia.Core.Objects
{
    public class raUserAvatar
    {
        public string Avatar { get; set; }
        public string OID { get; set; }
    }
}
