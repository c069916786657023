// The device stand-in: plays the Android phone that hosts the app (MainActivity -> AppVALVIVIO), answers what a person
// or a sensor would give (dialogs, position, photos, files, scans), runs typed commands and prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.Content;
using Android.Provider;
using mobileNSCoreLib.Db;
using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using teltaRia.Core.Data;
using teltaRia.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Device
{
    public sealed class Session : IDisposable
    {
        // What the phone is asked and waits for: a dialog, a camera or a file chooser.
        internal sealed class Request
        {
            public string Kind;
            public string Text;
            public IList<string> Answers;
            public TaskCompletionSource<string> Answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        readonly UiThread ui = new UiThread();
        readonly List<Request> requests = new List<Request>();
        readonly List<string> notes = new List<string>();
        readonly Dictionary<string, string> presetFiles = new Dictionary<string, string>();
        int openedSeen, intentsSeen, notificationsSeen, baseline;
        double? latitude, longitude;
        MainActivity activity;

        public Session(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(Path.Combine(DataFolder, "Documents"));
        }

        public string DataFolder { get; private set; }

        public Screen Screen { get; private set; }

        // Starts the app as Android would: MainActivity.OnCreate, then prints the first screen.
        public string Start()
        {
            baseline = BusyThreads();
            _ = HttpWatch.Instance;
            // The app keeps its files (login parameters, avatars) under the personal folder and its db3 in the data folder.
            Environment.SetEnvironmentVariable("HOME", DataFolder);
            SqliteDatabase.DataFolder = DataFolder;
            Android.App.Application.DataFolder = DataFolder;
            Plugin.Media.MediaHost.Folder = Path.Combine(DataFolder, "Pictures");
            Settings.Secure.Values[Settings.Secure.AndroidId] = DeviceId();
            Xamarin.Forms.Device.MainThreadContext = ui;
            DependencyService.RegisterSingleton<Xamarin.Forms.Internals.IDeserializer>(new PropertyStore(Path.Combine(DataFolder, "properties.json")));
            Page.DialogHandler = (page, request) => Ask("dialog", Join(request.Title, request.Message), request.Answers.ToList());
            DialogsHost.Ask = AskUserDialog;
            EssentialsHost.GetLocation = () => Task.FromResult(latitude.HasValue ? new Location(latitude.Value, longitude.Value) : null);
            GeolocatorHost.GetPosition = () => Task.FromResult(latitude.HasValue ? new Position { Latitude = latitude.Value, Longitude = longitude.Value } : null);
            EssentialsHost.GetFile = kind => AskFile(kind);
            Plugin.Media.MediaHost.GetFile = kind => AskFile(kind);
            Plugin.FilePicker.FilePickerHost.GetFile = kind => AskFile(kind);
            ui.Invoke(() =>
            {
                activity = new MainActivity();
                activity.SendCreate(null);
            });
            return Print();
        }

        // Runs one command line as a person typing it, lets the app settle and returns the screen.
        public string Run(string line)
        {
            string[] words = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return Print();
            }
            try
            {
                Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim());
            }
            catch (Exception e)
            {
                notes.Add("! " + (e.InnerException ?? e).Message);
            }
            return Print();
        }

        void Execute(string command, string[] args, string line)
        {
            switch (command)
            {
                case "tap":
                    OnUi(Target(args), target =>
                    {
                        Screen.Tap(target);
                        if (target is InputView)
                        {
                            // a tapped text field brings up the soft keyboard
                            activity.Window.SendSoftInputShown(true);
                        }
                    });
                    break;
                case "type":
                    string text = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
                    OnUi(Target(args), target => Screen.Type(target, text));
                    break;
                case "done":
                    OnUi(Target(args), target => Screen.Done(target));
                    break;
                case "pick":
                    OnUi(Target(args), target => Screen.Pick(target, args[1]));
                    break;
                case "row":
                    string[] cell = args[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    OnUi(Target(args), target => Screen.Row(target, int.Parse(cell[0], CultureInfo.InvariantCulture), cell.Length > 1 ? int.Parse(cell[1], CultureInfo.InvariantCulture) : -1));
                    break;
                case "toggle":
                    OnUi(Target(args), target => Screen.Toggle(target));
                    break;
                case "tab":
                    ui.Invoke(() => Tab(int.Parse(args[0], CultureInfo.InvariantCulture)));
                    break;
                case "chat":
                    ui.Invoke(Chat);
                    break;
                case "menu":
                    ui.Invoke(Menu);
                    break;
                case "back":
                    ui.Invoke(Back);
                    break;
                case "answer":
                    Answer(line.Substring(command.Length).Trim());
                    break;
                case "gps":
                    latitude = double.Parse(args[0], CultureInfo.InvariantCulture);
                    longitude = double.Parse(args[1], CultureInfo.InvariantCulture);
                    break;
                case "scan":
                    ui.Invoke(() => Scan(args[0]));
                    break;
                case "photo":
                case "file":
                    GiveFile(command, Path.GetFullPath(line.Substring(command.Length).Trim()));
                    break;
                case "wait":
                    Thread.Sleep(1000);
                    break;
                default:
                    throw new InvalidOperationException("unknown command " + command);
            }
        }

        object Target(string[] args)
        {
            int number = int.Parse(args[0], CultureInfo.InvariantCulture);
            if (Screen == null || number < 1 || number > Screen.Targets.Count)
            {
                throw new InvalidOperationException("no view " + number + " on the screen");
            }
            return Screen.Targets[number - 1];
        }

        void OnUi(object target, Action<object> action)
        {
            ui.Invoke(() => action(target));
        }

        // The calling app's part of the chat module: the logged-in user's LoginParams handed to the conversations page,
        // the root of a NavigationPage shown above the app.
        void Chat()
        {
            LoginParams login = Xamarin.Forms.Application.Current.Properties.TryGetValue("LPRMS", out object value) ? value as LoginParams : null;
            if (login == null)
            {
                throw new InvalidOperationException("log in first");
            }
            Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new QualeTra.ChatRoomsPage(JsonConvert.SerializeObject(login))));
        }

        void Menu()
        {
            Page page = Screen.Shown(Xamarin.Forms.Application.Current);
            MenuContainerPage slide = page as MenuContainerPage ?? (page as NavigationPage)?.CurrentPage as MenuContainerPage;
            MasterDetailPage master = Screen.Master(Xamarin.Forms.Application.Current);
            if (slide != null && slide.SlideMenu != null)
            {
                if (slide.SlideMenu.IsShown)
                {
                    slide.HideMenuAction();
                }
                else
                {
                    slide.ShowMenuAction();
                }
            }
            else if (master != null)
            {
                master.IsPresented = !master.IsPresented;
            }
            else
            {
                throw new InvalidOperationException("this screen has no menu");
            }
        }

        // A finger on tab I of the TabbedPage shown.
        void Tab(int index)
        {
            TabbedPage tabbed = Screen.Tabbed(Xamarin.Forms.Application.Current);
            if (tabbed == null || index < 0 || index >= tabbed.Children.Count)
            {
                throw new InvalidOperationException("no tab " + index + " on the screen");
            }
            tabbed.CurrentPage = tabbed.Children[index];
        }

        void Back()
        {
            if (PopupNavigation.SendBackButtonPressed())
            {
                return;
            }
            if (!activity.SendBackPressed())
            {
                notes.Add("(back: the app would close)");
            }
        }

        void Scan(string code)
        {
            ZXingScannerPage scanner = Screen.Pages(Xamarin.Forms.Application.Current).OfType<ZXingScannerPage>().LastOrDefault();
            if (scanner == null || !scanner.RaiseScanResult(new ZXing.Result(code, null, null, ZXing.BarcodeFormat.EAN_13)))
            {
                throw new InvalidOperationException("no scanner is open");
            }
        }

        Task<string> Ask(string kind, string text, IList<string> answers)
        {
            Request request = new Request { Kind = kind, Text = text, Answers = answers };
            lock (requests)
            {
                requests.Add(request);
            }
            return request.Answer.Task;
        }

        async Task<int> AskUserDialog(Acr.UserDialogs.DialogRequest request)
        {
            if (request.Kind == "Toast")
            {
                lock (notes)
                {
                    notes.Add("toast: " + Join(request.Title, request.Message));
                }
                return -1;
            }
            string answer = await Ask("dialog", Join(request.Title, request.Message), request.Answers);
            return request.Answers.IndexOf(answer);
        }

        Task<string> AskFile(string kind)
        {
            string preset;
            string which = kind.IndexOf("File", StringComparison.OrdinalIgnoreCase) >= 0 ? "file" : "photo";
            lock (presetFiles)
            {
                if (presetFiles.TryGetValue(which, out preset))
                {
                    presetFiles.Remove(which);
                    return Task.FromResult(preset);
                }
            }
            return Ask(which, kind + ": give one with '" + which + " FILE', or 'answer' to cancel", new List<string>());
        }

        void GiveFile(string which, string path)
        {
            Request request = Open().FirstOrDefault(r => r.Kind == which);
            if (request == null)
            {
                lock (presetFiles)
                {
                    presetFiles[which] = path;
                }
                return;
            }
            Close(request, path);
        }

        void Answer(string answer)
        {
            Request request = Open().LastOrDefault();
            if (request == null)
            {
                throw new InvalidOperationException("nothing to answer");
            }
            int index;
            if (request.Answers.Count == 0)
            {
                Close(request, answer.Length == 0 ? null : answer);
            }
            else if (int.TryParse(answer, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < request.Answers.Count)
            {
                Close(request, request.Answers[index]);
            }
            else
            {
                throw new InvalidOperationException("answer with a number from 0 to " + (request.Answers.Count - 1));
            }
        }

        void Close(Request request, string answer)
        {
            lock (requests)
            {
                requests.Remove(request);
            }
            request.Answer.TrySetResult(answer);
        }

        internal List<Request> Open()
        {
            lock (requests)
            {
                return requests.ToList();
            }
        }

        // Waits until the UI queue is empty and no background work or request runs, then prints the screen.
        public string Print()
        {
            Settle();
            string screen = null;
            ui.Invoke(() =>
            {
                Screen = new Screen(Xamarin.Forms.Application.Current);
                screen = Screen.Text;
            });
            List<string> lines = new List<string> { screen };
            lock (notes)
            {
                lines.AddRange(notes);
                notes.Clear();
            }
            foreach (IProgressDialog dialog in DialogsHost.Shown)
            {
                lines.Add("loading: " + dialog.Title);
            }
            string[] opened = EssentialsHost.Opened;
            lines.AddRange(opened.Skip(openedSeen).Select(o => "opened: " + o));
            openedSeen = opened.Length;
            lock (Context.StartedActivities)
            {
                lines.AddRange(Context.StartedActivities.Skip(intentsSeen).Select(i => "activity: " + i));
                intentsSeen = Context.StartedActivities.Count;
            }
            List<Android.App.Notification> posted = Android.App.NotificationManager.Posted;
            lock (posted)
            {
                lines.AddRange(posted.Skip(notificationsSeen).Select(n => "notification: " + n));
                notificationsSeen = posted.Count;
            }
            if (ui.Crash != null)
            {
                lines.Add("CRASH: " + ui.Crash.GetType().Name + ": " + ui.Crash.Message + " (in " + ui.Crash.TargetSite?.DeclaringType?.Name + "." + ui.Crash.TargetSite?.Name + ")");
                ui.Crash = null;
            }
            foreach (Request request in Open())
            {
                lines.Add(request.Kind + ": " + request.Text);
                lines.AddRange(request.Answers.Select((a, i) => "  answer " + i + ": " + a));
            }
            return string.Join(Environment.NewLine, lines.Where(l => l != null)) + Environment.NewLine;
        }

        void Settle()
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            int quiet = 0;
            while (quiet < 3 && DateTime.UtcNow < limit)
            {
                Thread.Sleep(50);
                // the host's threads busy when the app started may since be free: the app's own work must not hide in their place
                int busy = BusyThreads();
                baseline = Math.Min(baseline, busy);
                bool idle = ui.IsIdle && ThreadPool.PendingWorkItemCount == 0 && busy <= baseline && HttpWatch.Instance.InFlight <= 0;
                quiet = idle ? quiet + 1 : 0;
            }
        }

        // Pool threads at work; those of the host (a test runner) before the app started are not the app's.
        static int BusyThreads()
        {
            int workers, ports, maxWorkers, maxPorts;
            ThreadPool.GetAvailableThreads(out workers, out ports);
            ThreadPool.GetMaxThreads(out maxWorkers, out maxPorts);
            return maxWorkers - workers;
        }

        string DeviceId()
        {
            string file = Path.Combine(DataFolder, "device-id");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
            }
            return File.ReadAllText(file).Trim();
        }

        static string Join(string title, string message)
        {
            return string.Join(" - ", new[] { title, message }.Where(s => !string.IsNullOrEmpty(s)));
        }

        // Android pauses the app when the person leaves it: the app's Properties are saved.
        public void Dispose()
        {
            try
            {
                if (activity != null)
                {
                    // Android pauses the app and, when it ends, its windows go with it.
                    ui.Invoke(() =>
                    {
                        activity.SendPause();
                        while (PopupNavigation.Instance.PopupStack.Count > 0)
                        {
                            PopupNavigation.Instance.PopAsync();
                        }
                    });
                }
            }
            finally
            {
                foreach (Request request in Open())
                {
                    request.Answer.TrySetCanceled();
                }
                ui.Dispose();
            }
        }
    }
}
