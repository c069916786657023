using System;

namespace teltaRia.Core.Objects
{
    public class NSUser
    {
        public string UserName { get; set; }
        public Guid OId { get; set; }
        public string FullName { get; set; }
        public string EMail { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
