using System;
using System.Linq;
using teltaRia.Core.Data;
using Xamarin.Forms;

namespace QualeTra.Helpers
{
    // The URLs of the chat's calls: the back office the user logged in to (LoginParams.RestUrl; "@" = https, as
    // NSRestService builds its base), controller Chat, the arguments in the query.
    public static class URLHelper
    {
        private static string Url(string action, params string[] arguments)
        {
            string restUrl = (Application.Current.Properties["LPRMS"] as LoginParams).RestUrl;
            string root = restUrl.Contains("@") ? "https://" + restUrl.Replace("@", "") : "http://" + restUrl;
            string query = string.Join("&", Enumerable.Range(0, arguments.Length / 2).Select(i => arguments[2 * i] + "=" + Uri.EscapeDataString(arguments[2 * i + 1] ?? "")));
            return root + "/mobileVALVIVIOServiceApi/api/Chat/" + action + "?" + query;
        }

        public static string GetSendOnlineCheckURL(string UserID)
        {
            return Url("SendOnlineCheck", "userId", UserID);
        }

        public static string UpdateFCMTokenURL(string UserID, string Token)
        {
            return Url("UpdateFCMToken", "userId", UserID, "token", Token);
        }

        public static string GetPersonalConversationsURL(string UserID)
        {
            return Url("GetPersonalConversations", "userId", UserID);
        }

        public static string GetGroupConversationURL(string UserID)
        {
            return Url("GetGroupConversations", "userId", UserID);
        }

        public static string GetPersonalAvatarURL(string UserID)
        {
            return Url("GetPersonalAvatar", "userId", UserID);
        }

        public static string GetGroupAvatarURL(string GroupID)
        {
            return Url("GetGroupAvatar", "groupId", GroupID);
        }

        public static string GetPersonalMessagesURL(string UserID, string OtherUserID, int BatchNumber)
        {
            return Url("GetPersonalMessages", "userId", UserID, "otherId", OtherUserID, "batch", BatchNumber.ToString());
        }

        public static string GetGroupMessagesURL(string GroupID, int BatchNumber)
        {
            return Url("GetGroupMessages", "groupId", GroupID, "batch", BatchNumber.ToString());
        }

        public static string SendPersonalMessageURL(string UserID, string OtherUserID, string Text)
        {
            return Url("SendPersonalMessage", "userId", UserID, "otherId", OtherUserID, "text", Text);
        }

        public static string SendGroupMessageURL(string UserID, string GroupID, string Text)
        {
            return Url("SendGroupMessage", "userId", UserID, "groupId", GroupID, "text", Text);
        }

        // FileType: "image" or "file"; the file goes in the body.
        public static string SendPersonalFileURL(string UserID, string OtherUserID, string FileType)
        {
            return Url("SendPersonalFile", "userId", UserID, "otherId", OtherUserID, "type", FileType);
        }

        public static string SendGroupFileURL(string UserID, string GroupID, string FileType)
        {
            return Url("SendGroupFile", "userId", UserID, "groupId", GroupID, "type", FileType);
        }

        // The ids of the messages read go in the body.
        public static string SendPersonalMessageReadNotificationURL(string UserID, string OtherUserID)
        {
            return Url("SendPersonalMessageReadNotification", "userId", UserID, "otherId", OtherUserID);
        }

        public static string SendGroupMessageReadNotificationURL(string UserID, string GroupID)
        {
            return Url("SendGroupMessageReadNotification", "userId", UserID, "groupId", GroupID);
        }

        public static string GetBase64ImageURL(string MessageID)
        {
            return Url("GetBase64Image", "messageId", MessageID);
        }

        public static string GetBase64FileURL(string MessageID)
        {
            return Url("GetBase64File", "messageId", MessageID);
        }

        public static string GetMessageReadBysURL(string UserID, string MessageID)
        {
            return Url("GetMessageReadBys", "userId", UserID, "messageId", MessageID);
        }

        public static string GetGroupInfoURL(int GroupID)
        {
            return Url("GetGroupInfo", "groupId", GroupID.ToString());
        }

        // The group's photo, if any, goes in the body.
        public static string CreateGroupURL(string ID, string GroupName, string GroupDescription)
        {
            return Url("CreateGroup", "userId", ID, "name", GroupName, "description", GroupDescription);
        }

        public static string UpdateGroupURL(string UserID, string GroupID, string GroupName, string GroupDescription)
        {
            return Url("UpdateGroup", "userId", UserID, "groupId", GroupID, "name", GroupName, "description", GroupDescription);
        }

        // The users' Oids go in the body.
        public static string AddUsersToGroupURL(string OwnerID, string GroupID)
        {
            return Url("AddUsersToGroup", "userId", OwnerID, "groupId", GroupID);
        }

        public static string RemoveUsersFromGroupURL(string OwnerID, int GroupID)
        {
            return Url("RemoveUsersFromGroup", "userId", OwnerID, "groupId", GroupID.ToString());
        }
    }
}
