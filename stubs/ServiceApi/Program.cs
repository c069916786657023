// Server stand-in for mobileVALVIVIOServiceApi (the back office): settings, start and the routes of NSRestService.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ServiceApi
{
    public static class Server
    {
        public const string ApiRoot = "/mobileVALVIVIOServiceApi/api/";

        // Settings: --urls (default http://localhost:5080, the loopback), --data (store folder, default ./server-data),
        // --seed (SQL file loaded into a new store, default the embedded seed.sql),
        // --version (the mobile package version the server announces; none = "-1", no update required).
        public static WebApplication Create(string[] args)
        {
            string urls = "http://localhost:5080";
            string data = "./server-data";
            string seed = null;
            string version = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--urls":
                        urls = args[i + 1];
                        break;
                    case "--data":
                        data = args[i + 1];
                        break;
                    case "--seed":
                        seed = args[i + 1];
                        break;
                    case "--version":
                        version = args[i + 1];
                        break;
                }
            }

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.WebHost.UseUrls(urls);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            var store = new Store(Path.GetFullPath(data));
            store.Init(seed);
            if (version != null)
            {
                store.SetSetting("MobilePackageVersion", version);
            }

            var app = builder.Build();
            app.MapGet("/", () => "teltaRia back-office stand-in; API under " + ApiRoot);
            MapDefault(app, store);
            MasterData.Map(app, store);
            Push.Map(app, store);
            Online.Map(app, store);
            Chat.Map(app, store);
            return app;
        }

        private static void MapDefault(WebApplication app, Store store)
        {
            app.MapGet(ApiRoot + "Default/Get", () => Json("I'm Alive"));
            app.MapGet(ApiRoot + "Default/GetMobilePackageVersion", () => Json(store.GetSetting("MobilePackageVersion") ?? "-1"));
            app.MapGet(ApiRoot + "Default/GetSystemDateTime", () => Json(DateTime.Now.ToString("dd|MM|yyyy|HH|mm")));

            app.MapPost(ApiRoot + "NSUser/GetUserByData", async (HttpContext http) =>
            {
                var body = await ReadJson(http);
                string userName = (string)body?["UserName"];
                string password = (string)body?["FirstName"];
                var user = store.FindUser(userName, password);
                return user == null ? Results.Unauthorized() : Json(user);
            });
            app.MapGet(ApiRoot + "NSUser/GetUserDeviceID", (HttpContext http) =>
                Authorized(http, store, u => Json(store.GetUserField(u, "DeviceID") ?? "")));
            app.MapPost(ApiRoot + "NSPush/PostUserDeviceID", (HttpContext http, string deviceID) =>
                Authorized(http, store, u => { store.SetUserField(u, "DeviceID", deviceID); return Results.Ok(); }));
            app.MapGet(ApiRoot + "NSUser/GetUserAvatarAsBinary", (HttpContext http, Guid userId) =>
                Authorized(http, store, u => Json(store.GetUserField(userId.ToString(), "Avatar"))));
            app.MapGet(ApiRoot + "NSUser/GetCompanyAvatarAsBinary", (HttpContext http) =>
                Authorized(http, store, u => Json(store.GetCompanyAvatar(Caller.Company(http)))));
            app.MapPost(ApiRoot + "NSPush/PostUserAvatar", async (HttpContext http) =>
            {
                var body = await ReadJson(http);
                return Authorized(http, store, u => { store.SetUserField(u, "Avatar", (string)body?["Avatar"]); return Results.Ok(); });
            });
            app.MapPost(ApiRoot + "NSPush/PostUserMobilInfo", async (HttpContext http) =>
            {
                var body = await ReadJson(http);
                return Authorized(http, store, u =>
                {
                    store.SetUserField(u, "EMail", (string)body?["EMail"]);
                    store.SetUserField(u, "MobilePhone", (string)body?["MobilePhone"]);
                    // the user's master row, which the app reads back after its next sync
                    lock (store.Gate)
                    {
                        using (var conn = store.Open())
                        {
                            Store.Execute(conn, "update SecurityUser set EMail = $1, Phone = $2 where lower(OId) = lower($3)", (string)body?["EMail"], (string)body?["MobilePhone"], u);
                        }
                    }
                    return Results.Ok();
                });
            });
        }

        // Runs the call for the user whose name and password came in the reqLog header; 401 otherwise.
        public static IResult Authorized(HttpContext http, Store store, Func<string, IResult> call)
        {
            string[] log = Caller.Log(http);
            var user = log == null ? null : store.FindUser(log[0], log[1]);
            if (user == null)
            {
                return Results.Unauthorized();
            }
            return call(user.OId.ToString());
        }

        // A Newtonsoft JSON body (PascalCase, as the app's JsonConvert reads it).
        public static IResult Json(object value)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8);
        }

        public static async Task<Newtonsoft.Json.Linq.JToken> ReadJson(HttpContext http)
        {
            using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8))
            {
                string text = await reader.ReadToEndAsync();
                return string.IsNullOrWhiteSpace(text) ? null : Newtonsoft.Json.Linq.JToken.Parse(text);
            }
        }
    }

    // What the app's headers say: reqLog = base64("user|password"), reqCompany, reqBranch.
    public static class Caller
    {
        public static string[] Log(HttpContext http)
        {
            try
            {
                string text = Encoding.ASCII.GetString(Convert.FromBase64String(http.Request.Headers["reqLog"].ToString()));
                int bar = text.IndexOf('|');
                return bar < 0 ? null : new[] { text.Substring(0, bar), text.Substring(bar + 1) };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static int Company(HttpContext http)
        {
            int value;
            return int.TryParse(http.Request.Headers["reqCompany"].ToString(), out value) ? value : 0;
        }

        public static int Branch(HttpContext http)
        {
            int value;
            return int.TryParse(http.Request.Headers["reqBranch"].ToString(), out value) ? value : 0;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = Server.Create(args);
            app.Start();
            Console.WriteLine("teltaRia back-office stand-in listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }
    }
}
