using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Device;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace teltaRia.Tests
{
    // The back office: the server stand-in in-process on a free loopback port, with its own store.
    public sealed class BackOffice : IDisposable
    {
        readonly WebApplication app;

        public BackOffice(params string[] settings)
        {
            Folder = Directory.CreateTempSubdirectory("teltaRia-server-").FullName;
            app = ServiceApi.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Folder }.Concat(settings).ToArray());
            app.StartAsync().GetAwaiter().GetResult();
            Address = new Uri(app.Urls.First()).Authority;
        }

        public string Folder { get; private set; }

        // What the login page's custom domain takes: host:port.
        public string Address { get; private set; }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IAsyncDisposable)app).DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    // The app on the device stand-in, driven with the device's commands; finds views by the text they show.
    public sealed class Phone : IDisposable
    {
        readonly Session session;

        public Phone(string folder = null)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("teltaRia-device-").FullName;
            session = new Session(Folder);
            Screen = session.Start();
        }

        public string Folder { get; private set; }

        public string Screen { get; private set; }

        public string Run(string command)
        {
            Screen = session.Run(command);
            return Screen;
        }

        // The number of the first view whose line holds the text.
        public int Find(string text)
        {
            Match line = Regex.Matches(Screen, @"^\s*(\d+) (.*)$", RegexOptions.Multiline).Cast<Match>()
                .FirstOrDefault(m => m.Groups[2].Value.Contains(text, StringComparison.CurrentCultureIgnoreCase));
            Assert.True(line != null, "no view shows '" + text + "' on:\n" + Screen);
            return int.Parse(line.Groups[1].Value);
        }

        public string Do(string command, string text, string value = null)
        {
            return Run(command + " " + Find(text) + (value == null ? "" : " " + value));
        }

        public void LogIn(BackOffice server, string user = "demo", string password = "demo", bool remember = false)
        {
            Do("type", "\"" + Resx.AppLocalization.LBL_USERNAME + "\"", user);
            Do("type", "\"" + Resx.AppLocalization.LBL_PASSWORD + "\"", password);
            if (Screen.Contains("[" + Resx.AppLocalization.BTN_CUSTOMDOMAIN + "]"))
            {
                Do("tap", "[" + Resx.AppLocalization.BTN_CUSTOMDOMAIN + "]");
            }
            Do("type", "\"" + Resx.AppLocalization.LBL_SERVERURL + "\"", server.Address);
            if (remember)
            {
                Do("toggle", "switch off");
            }
            Do("tap", "[" + Resx.AppLocalization.BTN_LOGON + "]");
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }
}
