namespace QualeTra.Models
{
    // Whether a member of a group has read a message, and when.
    public class MessageReadInfo
    {
        public string ReaderUserOid { get; set; }
        public string ReaderUserFullName { get; set; }
        public string ReadOn { get; set; }
        public bool isRead { get; set; }

        // Filled by the app.
        public string Base64Avatar { get; set; }
    }
}
