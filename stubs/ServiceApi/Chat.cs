// Server stand-in for the chat module's server (QualeTra): the routes Chat/* that QualeTra.Helpers.URLHelper builds, the
// user in the query (userId), served from the back office's store: its users (SrvUser), online marks and push tokens,
// groups and their members, messages (text, or an image or file kept as base64) and who read them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace ServiceApi
{
    public static class Chat
    {
        // Messages a batch, newest first (the app's ChatPageViewModel.BATCH_SIZE).
        private const int BatchSize = 20;

        public static void Map(WebApplication app, Store store)
        {
            Get(app, store, "SendOnlineCheck", (q, conn) => SetChatUser(conn, q["userId"], "LastSeen", Now()));
            Get(app, store, "UpdateFCMToken", (q, conn) => SetChatUser(conn, q["userId"], "Token", q["token"]));
            Get(app, store, "GetPersonalAvatar", (q, conn) =>
                Store.Scalar(conn, "select Avatar from SrvUser where lower(OId) = lower($1)", (string)q["userId"]));
            Get(app, store, "GetGroupAvatar", (q, conn) => Store.Scalar(conn, "select Photo from SrvChatGroup where Id = $1", (string)q["groupId"]));

            // Every other user is a conversation; the groups the user is a member of are the others.
            Get(app, store, "GetPersonalConversations", (q, conn) =>
                Store.Rows(conn, "select OId, FirstName, LastName from SrvUser where lower(OId) <> lower($1) order by FirstName, LastName", (string)q["userId"])
                    .Select(u => new
                    {
                        Oid = ((string)u["OId"]).ToLowerInvariant(),
                        FullName = ((string)u["FirstName"] + " " + (string)u["LastName"]).Trim(),
                        IsOnline = string.CompareOrdinal(Store.Scalar(conn, "select max(LastSeen) from SrvChatUser where lower(UserOId) = lower($1)", (string)u["OId"]) as string,
                            DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) > 0,
                        UnreadMessageQuantity = Count(conn, "select count(*) from SrvChatMessage m where lower(m.Sender) = lower($1) and lower(m.Receiver) = lower($2)"
                            + " and not exists (select 1 from SrvChatRead r where r.Message = m.Id and lower(r.UserOId) = lower($2))", (string)u["OId"], (string)q["userId"]),
                        LastMessage = Messages(conn, PersonalMessages, 0, 1, (string)q["userId"], (string)u["OId"]).FirstOrDefault()
                    }).ToList());
            Get(app, store, "GetGroupConversations", (q, conn) =>
                Store.Rows(conn, "select g.Id, g.Name from SrvChatGroup g where exists (select 1 from SrvChatGroupMember m where m.GroupId = g.Id and lower(m.UserOId) = lower($1)) order by g.Id", (string)q["userId"])
                    .Select(g => new
                    {
                        Oid = Convert.ToString(g["Id"], CultureInfo.InvariantCulture),
                        FullName = (string)g["Name"],
                        UnreadMessageQuantity = Count(conn, "select count(*) from SrvChatMessage m where m.GroupId = $1 and lower(m.Sender) <> lower($2)"
                            + " and not exists (select 1 from SrvChatRead r where r.Message = m.Id and lower(r.UserOId) = lower($2))", g["Id"], (string)q["userId"]),
                        LastMessage = Messages(conn, GroupMessages, 0, 1, g["Id"]).FirstOrDefault()
                    }).ToList());

            Get(app, store, "GetPersonalMessages", (q, conn) => Messages(conn, PersonalMessages, Batch(q), BatchSize, (string)q["userId"], (string)q["otherId"]));
            Get(app, store, "GetGroupMessages", (q, conn) => Messages(conn, GroupMessages, Batch(q), BatchSize, (string)q["groupId"]));
            Get(app, store, "SendPersonalMessage", (q, conn) => Send(conn, q["userId"], q["otherId"], null, "Text", q["text"], null));
            Get(app, store, "SendGroupMessage", (q, conn) =>
                IsMember(conn, q["groupId"], q["userId"]) ? Send(conn, q["userId"], null, q["groupId"], "Text", q["text"], null) : null);
            Post(app, store, "SendPersonalFile", (q, conn, ids, file) => Send(conn, q["userId"], q["otherId"], null, FileType(q), null, file));
            Post(app, store, "SendGroupFile", (q, conn, ids, file) =>
                IsMember(conn, q["groupId"], q["userId"]) ? Send(conn, q["userId"], null, q["groupId"], FileType(q), null, file) : null);
            Get(app, store, "GetBase64Image", (q, conn) => Store.Scalar(conn, "select FileData from SrvChatMessage where Id = $1", (string)q["messageId"]));
            Get(app, store, "GetBase64File", (q, conn) => Store.Scalar(conn, "select FileData from SrvChatMessage where Id = $1", (string)q["messageId"]));

            // The ids read: those sent to the user (by the other user, or to the group by someone else) get a read mark.
            Post(app, store, "SendPersonalMessageReadNotification", (q, conn, ids, file) =>
                Read(conn, ids, q["userId"], "lower(Sender) = lower($3) and lower(Receiver) = lower($2)", q["otherId"]));
            Post(app, store, "SendGroupMessageReadNotification", (q, conn, ids, file) =>
                IsMember(conn, q["groupId"], q["userId"]) && Read(conn, ids, q["userId"], "GroupId = $3 and lower(Sender) <> lower($2)", q["groupId"]));
            // Who of the group, apart from its sender, has read a message.
            Get(app, store, "GetMessageReadBys", (q, conn) =>
                Store.Rows(conn, "select gm.UserOId, u.FirstName, u.LastName, (select min(r.ReadOn) from SrvChatRead r where r.Message = m.Id and lower(r.UserOId) = lower(gm.UserOId)) as ReadOn"
                    + " from SrvChatMessage m join SrvChatGroupMember gm on gm.GroupId = m.GroupId join SrvUser u on lower(u.OId) = lower(gm.UserOId)"
                    + " where m.Id = $1 and lower(gm.UserOId) <> lower(m.Sender) order by u.FirstName, u.LastName", (string)q["messageId"])
                    .Select(r => new
                    {
                        ReaderUserOid = ((string)r["UserOId"]).ToLowerInvariant(),
                        ReaderUserFullName = ((string)r["FirstName"] + " " + (string)r["LastName"]).Trim(),
                        ReadOn = r["ReadOn"] == null ? "" : DateTime.Parse((string)r["ReadOn"], CultureInfo.InvariantCulture).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                        isRead = r["ReadOn"] != null
                    }).ToList());

            Get(app, store, "GetGroupInfo", (q, conn) => new
            {
                Description = Store.Scalar(conn, "select Description from SrvChatGroup where Id = $1", (string)q["groupId"]),
                GroupUserInfos = Store.Rows(conn, "select UserOId from SrvChatGroupMember where GroupId = $1", (string)q["groupId"])
                    .Select(m => new { DataID = ((string)m["UserOId"]).ToLowerInvariant() }).ToList()
            });
            // A new group: its owner is its first member; its id is the answer.
            Post(app, store, "CreateGroup", (q, conn, ids, file) =>
            {
                Store.Execute(conn, "insert into SrvChatGroup (Name, Description, Photo, Owner) values ($1, $2, $3, $4)", (string)q["name"], (string)q["description"], Base64(file), (string)q["userId"]);
                long id = (long)Store.Scalar(conn, "select last_insert_rowid()");
                Store.Execute(conn, "insert into SrvChatGroupMember (GroupId, UserOId) values ($1, $2)", id, (string)q["userId"]);
                return id;
            });
            Post(app, store, "UpdateGroup", (q, conn, ids, file) =>
            {
                if (!IsMember(conn, q["groupId"], q["userId"]))
                {
                    return false;
                }
                Store.Execute(conn, "update SrvChatGroup set Name = $1, Description = $2, Photo = coalesce($3, Photo) where Id = $4", (string)q["name"], (string)q["description"], Base64(file), (string)q["groupId"]);
                return true;
            });
            // A member adds or removes members (or leaves: removes itself).
            Post(app, store, "AddUsersToGroup", (q, conn, ids, file) =>
            {
                if (!IsMember(conn, q["groupId"], q["userId"]))
                {
                    return false;
                }
                foreach (string user in ids.Where(u => !IsMember(conn, q["groupId"], u)))
                {
                    Store.Execute(conn, "insert into SrvChatGroupMember (GroupId, UserOId) values ($1, $2)", (string)q["groupId"], user);
                }
                return true;
            });
            Post(app, store, "RemoveUsersFromGroup", (q, conn, ids, file) =>
            {
                if (!IsMember(conn, q["groupId"], q["userId"]))
                {
                    return false;
                }
                foreach (string user in ids)
                {
                    Store.Execute(conn, "delete from SrvChatGroupMember where GroupId = $1 and lower(UserOId) = lower($2)", (string)q["groupId"], user);
                }
                return true;
            });
        }

        private const string PersonalMessages = "GroupId is null and ((lower(Sender) = lower($3) and lower(Receiver) = lower($4)) or (lower(Sender) = lower($4) and lower(Receiver) = lower($3)))";
        private const string GroupMessages = "GroupId = $3";

        // GET route: the call's answer in JSON.
        private static void Get(WebApplication app, Store store, string action, Func<IQueryCollection, SqliteConnection, object> call)
        {
            app.MapGet(Server.ApiRoot + "Chat/" + action, (HttpContext http) =>
            {
                lock (store.Gate)
                {
                    using (SqliteConnection conn = store.Open())
                    {
                        return Server.Json(call(http.Request.Query, conn));
                    }
                }
            });
        }

        // POST route: the body is a JSON array of ids, or a form with the file (none: no file).
        private static void Post(WebApplication app, Store store, string action, Func<IQueryCollection, SqliteConnection, string[], IFormFile, object> call)
        {
            app.MapPost(Server.ApiRoot + "Chat/" + action, async (HttpContext http) =>
            {
                string[] ids = new string[0];
                IFormFile file = null;
                if (http.Request.HasFormContentType)
                {
                    file = (await http.Request.ReadFormAsync()).Files.FirstOrDefault();
                }
                else
                {
                    ids = (await Server.ReadJson(http))?.ToObject<string[]>() ?? ids;
                }
                lock (store.Gate)
                {
                    using (SqliteConnection conn = store.Open())
                    using (SqliteTransaction tr = conn.BeginTransaction())
                    {
                        object result = call(http.Request.Query, conn, ids, file);
                        tr.Commit();
                        return Server.Json(result);
                    }
                }
            });
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static int Batch(IQueryCollection query)
        {
            return int.Parse(query["batch"], CultureInfo.InvariantCulture);
        }

        private static string FileType(IQueryCollection query)
        {
            return query["type"] == "image" ? "Image" : "File";
        }

        private static int Count(SqliteConnection conn, string sql, params object[] args)
        {
            return Convert.ToInt32(Store.Scalar(conn, sql, args), CultureInfo.InvariantCulture);
        }

        private static bool SetChatUser(SqliteConnection conn, string user, string column, string value)
        {
            if (Count(conn, "select count(*) from SrvChatUser where lower(UserOId) = lower($1)", user) == 0)
            {
                Store.Execute(conn, "insert into SrvChatUser (UserOId) values ($1)", user);
            }
            Store.Execute(conn, "update SrvChatUser set " + column + " = $1 where lower(UserOId) = lower($2)", value, user);
            return true;
        }

        private static bool IsMember(SqliteConnection conn, string group, string user)
        {
            return Count(conn, "select count(*) from SrvChatGroupMember where GroupId = $1 and lower(UserOId) = lower($2)", group, user) > 0;
        }

        private static string Base64(IFormFile file)
        {
            if (file == null)
            {
                return null;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                file.CopyTo(memory);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        // The new message's id.
        private static string Send(SqliteConnection conn, string sender, string receiver, string group, string type, string text, IFormFile file)
        {
            Store.Execute(conn, "insert into SrvChatMessage (Sender, Receiver, GroupId, Type, Text, FileName, FileData, SentOn) values ($1, $2, $3, $4, $5, $6, $7, $8)",
                sender, receiver, group, type, text, file == null ? null : Path.GetFileName(file.FileName), Base64(file), Now());
            return Convert.ToString(Store.Scalar(conn, "select last_insert_rowid()"), CultureInfo.InvariantCulture);
        }

        private static bool Read(SqliteConnection conn, string[] ids, string user, string which, string whose)
        {
            foreach (string id in ids)
            {
                Store.Execute(conn, "insert into SrvChatRead (Message, UserOId, ReadOn) select Id, $2, $4 from SrvChatMessage where Id = $1 and " + which
                    + " and not exists (select 1 from SrvChatRead r where r.Message = Id and lower(r.UserOId) = lower($2))", id, user, whose, Now());
            }
            return true;
        }

        // A batch of a conversation's messages, newest first, as the app's Message; isRead: all it was sent to have read it.
        private static List<Dictionary<string, object>> Messages(SqliteConnection conn, string which, int batch, int size, params object[] args)
        {
            return Store.Rows(conn, "select m.*, u.FirstName, u.LastName from SrvChatMessage m left join SrvUser u on lower(u.OId) = lower(m.Sender) where "
                    + which + " order by m.Id desc limit $1 offset $2", new object[] { size, batch * size }.Concat(args).ToArray())
                .Select(m => new Dictionary<string, object>
                {
                    { "MessageID", Convert.ToString(m["Id"], CultureInfo.InvariantCulture) },
                    { "SenderID", ((string)m["Sender"]).ToLowerInvariant() },
                    { "SenderName", ((string)m["FirstName"] + " " + (string)m["LastName"]).Trim() },
                    { "MessageType", (m["GroupId"] == null ? "Personal" : "Group") + m["Type"] + "Message" },
                    { "TextMessage", m["Text"] },
                    { "FileName", m["FileName"] },
                    { "Time", DateTime.Parse((string)m["SentOn"], CultureInfo.InvariantCulture).ToString("HH:mm", CultureInfo.InvariantCulture) },
                    { "isRead", Count(conn, m["GroupId"] == null
                        ? "select count(*) from SrvChatMessage x where x.Id = $1 and not exists (select 1 from SrvChatRead r where r.Message = x.Id and lower(r.UserOId) = lower(x.Receiver))"
                        : "select count(*) from SrvChatMessage x join SrvChatGroupMember gm on gm.GroupId = x.GroupId where x.Id = $1 and lower(gm.UserOId) <> lower(x.Sender)"
                            + " and not exists (select 1 from SrvChatRead r where r.Message = x.Id and lower(r.UserOId) = lower(gm.UserOId))", m["Id"]) == 0 }
                }).ToList();
        }
    }
}
