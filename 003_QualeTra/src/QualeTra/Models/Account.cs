using System;

namespace QualeTra.Models
{
    // The logged-in user of the chat, as the calling app hands it in (ChatRoomsPage), and the push token of this phone.
    public class Account
    {
        public Guid Oid { get; set; }
        public int Company { get; set; }
        public int Branch { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string ChatToken { get; set; }
        public bool ChatTokenRefreshed { get; set; }
    }
}
