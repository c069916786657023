namespace QualeTra.Helpers
{
    // The handler of the chat's push messages (Firebase Cloud Messaging), the sender of the "ConversationRemoved" and
    // "MessageListScrollRequest" messages the chat page listens to. The phone stand-in has no push service: none arrive.
    public class FCMMessageHandler
    {
    }
}
