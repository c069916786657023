namespace QualeTra.Models
{
    // A message of a conversation. MessageType: Personal/Group + Text/Image/File + "Message".
    public class Message
    {
        public string MessageID { get; set; }
        public string SenderID { get; set; }
        public string SenderName { get; set; }
        public string MessageType { get; set; }
        public string TextMessage { get; set; }
        public string FileName { get; set; }

        // Filled by the app from the image of the message.
        public string Base64Image { get; set; }

        // "HH:mm"
        public string Time { get; set; }

        // Read by everyone it was sent to.
        public bool isRead { get; set; }
    }
}
