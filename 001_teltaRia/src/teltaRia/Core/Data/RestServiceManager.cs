/*
 * Moves data between the device's local database and the server through an INSRestService. Most
 * public members are plain pass-through calls for users, reports, routes, warehouse, serial and
 * shipping operations. The long-running routines are different. The download routines fetch a list
 * of row strings, empty the matching local tables and replay every row inside one transaction. The
 * upload routines read rows whose IsSend flag is 0, push them, then flag or delete them locally.
 * Progress and results reach listeners only through OnNotify. Shared state lives in
 * Application.Current.Properties, which must hold the active company under ACMP, and the branch
 * under ABCH for slips, collections and expenses.
 */
using mobileNSCoreLib;
using teltaRia.Resx;
using teltaRia.Core;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    /// <summary>
    /// Keeps no state of its own besides restService. Everything else it reads or writes is static
    /// application state: AppVALVIVIO.odService, AppVALVIVIO.dbService, AppVALVIVIO.ActivityGuid
    /// and Application.Current.Properties. Every sync routine therefore works on the same database
    /// and the same property keys as the rest of the app.
    /// </summary>
    public class RestServiceManager
    {
        #region "On Notify"

        /// <summary>
        /// Payload of every OnNotify event. Because it is a struct, each RaiseNotify call gives
        /// handlers their own copy of the fields. The Errors list inside it is still a reference,
        /// so a handler that keeps it sees the same list the routine built.
        /// </summary>
        public struct NotifySyncEventData
        {
            /// <summary>
            /// During work this is a fraction from 0 to 1, built as an integer percent times 0.01f.
            /// For example, item 3 of 8 gives 3*100/8 = 37, sent as 0.37. Notices with IsNotifier
            /// set reuse it as a marker: 3 completion, 4 failure or upload errors, 5 update
            /// required, 6 any closing notice of SyncSendLogs. Connection checks and section starts
            /// send 1 without IsNotifier.
            /// </summary>
            public double Percentage { get; set; }
            /// <summary>
            /// Main text of the event. It is a localized label, sometimes followed by
            /// "total/current" counters or by "/" and the current customer code. In error paths it
            /// holds SYNC_ERROR followed by the exception message.
            /// </summary>
            public string Label { get; set; }
            /// <summary>
            /// The master download routines set this to a single space on their first event and to
            /// an empty string on the table and row progress events. The upload events leave it
            /// null.
            /// </summary>
            public string SubDesc { get; set; }
            /// <summary>
            /// Filled only on failure notices. It holds the single service-not-alive message, the
            /// messages collected from the upload sections, or in SyncAll the exception message. It
            /// is null on every other event.
            /// </summary>
            public List<string> Errors { get; set; }
            /// <summary>
            /// True on completion, update-required and failure notices. False on intermediate
            /// progress events, which only carry a label and a fraction.
            /// </summary>
            public bool IsNotifier { get; set; }
        }

        /// <summary>
        /// Wraps the payload so it fits EventHandler&lt;T&gt;. The constructor's sender argument is
        /// not stored; handlers get the sender from the event invocation instead.
        /// </summary>
        public class NotifySyncEventArgs : System.EventArgs
        {
            public NotifySyncEventArgs(object sender, NotifySyncEventData e)
            {
                Data = e;
            }
            public NotifySyncEventData Data { get; set; }
        }

        /// <summary>
        /// Raised synchronously on whichever thread runs the routine. After the leading Task.Delay
        /// with ConfigureAwait(false), that is normally a pool thread. Handlers that touch UI
        /// therefore need to marshal to the main thread, as this class does itself with
        /// Device.BeginInvokeOnMainThread.
        /// </summary>
        public event System.EventHandler<NotifySyncEventArgs> OnNotify;
        /// <summary>
        /// Null-conditional invoke, so the routines run with no subscribers. The data is passed
        /// both in the args and implicitly as the struct copy. An exception thrown by a handler
        /// goes back into the routine that raised the event.
        /// </summary>
        void RaiseNotify(NotifySyncEventData e)
        {
            OnNotify?.Invoke(this, new NotifySyncEventArgs(this, e));
        }

        #endregion

        /// <summary>
        /// The service every network call goes through. The constructor stores whatever it is given
        /// without checks, so a null service only fails at the first call that uses it.
        /// </summary>
        public INSRestService restService;

        public RestServiceManager(INSRestService service)
        {
            restService = service;
        }

        public string GetServiceURL()
        {
            return restService.GetServiceURL();
        }

        /// <summary>
        /// Forwards the credentials and URL to the service. This class keeps no copy of them.
        /// </summary>
        public void ActivateRestService(string userName, string password, string serviceUrl)
        {
            restService.Activate(userName, password, serviceUrl);
        }

        public void DeActivateRestService()
        {
            restService.DeActivate();
        }

        /// <summary>
        /// Same check the sync routines run before any download or upload. Here the result goes
        /// straight to the caller without any event.
        /// </summary>
        public bool IsServiceAvailable()
        {
            return restService.IsServiceAvailable();
        }

        public System.DateTime? GetSystemDateTime()
        {
            return restService.GetSystemDateTime();
        }

        /// <summary>
        /// Never reports an update on iOS. Elsewhere it asks the service for the active version and
        /// treats "-1" as "no answer", which means no update. Any other value is compared as a
        /// plain string with AppVALVIVIO.appVersion. A server value of 2.4.1 against app 2.4.0
        /// returns true, and so does an older server value; versions are not ordered.
        /// </summary>
        public bool IsAppUpdateRequired()
        {
            if (Device.RuntimePlatform == "iOS")
                return false;
            
            var serviceVersion = restService.GetActiveVersion();
            if (serviceVersion == "-1")
                return false;
            return serviceVersion != AppVALVIVIO.appVersion;
        }

        public NSUser GetUser(string userName, string password)
        {
            return restService.GetUser(userName, password);
        }



        public string GetUserAvatar(System.Guid userId)
        {
            return restService.GetUserAvatar(userId);
        }

        public string GetUserDeviceID()
        {
            return restService.GetUserDeviceID();
        }

        public string GetCompanyAvatar(System.Guid userId)
        {
            return restService.GetCompanyAvatar(userId);
        }

        /// <summary>
        /// The three user pushes share one shape. Each sets the company/branch client header,
        /// forwards the call and returns the service's flag. Any exception, including one thrown
        /// while setting the header, becomes false, so callers only ever see success or failure.
        /// </summary>
        public bool PushUserAvatar(raUserAvatar userAvatar)
        {
            try
            {
                // Sets the company/branch client header ahead of the call. The batch uploads below
                // take the same step before their first request.
                restService.SetClientHeaderCompanyBranch();
                return restService.PushUserAvatar(userAvatar);
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Same pattern as PushUserAvatar, for the device's mobile info object. A thrown exception
        /// is swallowed and reported as false.
        /// </summary>
        public bool PushUserMobilInfo(raUserMobilInfo userMobilInfo)
        {
            try
            {
                restService.SetClientHeaderCompanyBranch();
                return restService.PushUserMobilInfo(userMobilInfo);
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Same pattern again, for the device id. Nothing is stored locally, so the caller decides
        /// whether to retry on false.
        /// </summary>
        public bool PushUserDeviceID(string deviceID)
        {
            try
            {
                restService.SetClientHeaderCompanyBranch();
                return restService.PushUserDeviceID(deviceID);
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Full master download. It stops early if unsent form data exists, then checks the service
        /// and the app version. When no update is needed it downloads the whole master list, prunes
        /// CurrAcc, empties every table in DbService.masterTables and replays the list in one
        /// transaction. Exceptions inside the main try are reported through OnNotify and the system
        /// log rather than rethrown, so the task normally completes even when the download failed.
        /// </summary>
        public async Task SyncGetData()
        {
            // Yields first. With ConfigureAwait(false), the synchronous REST and database work
            // below continues off the caller's context instead of blocking it. That is why this
            // class sends its UI refreshes through Device.BeginInvokeOnMainThread.
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            // Refuses to download while IsAvailableUnsentMDOData reports pending form data. It
            // shows a warning through the application-level NSApplication.OnNotify rather than
            // this class's event and returns before any OnNotify event is raised. This check sits
            // outside the try, so an exception from it reaches the awaiting caller.
            if (AppVALVIVIO.odService.IsAvailableUnsentMDOData())
            {
                (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Data = "Gönderilmeyen veriler mevcut! Veri alım iptal edildi!", Type = mobileNSCoreLib.Objects.enumNotifyType.Warn });
                return;
            }
            // Declared before the try so the transaction catch further down can append the
            // statement that was being applied when the failure happened.
            string cstr = "";
            try
            {
                // First event of the run: a connection-check label with fraction 1 and IsNotifier
                // false.
                NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
                RaiseNotify(data);
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "SyncGetData()" + " => " + AppLocalization.SYNC_CHECKINGCONNECTON);
                // The availability check guards everything below. When it fails, only the
                // service-not-alive notice and a warning log entry are produced, and no local
                // table is touched.
                if (restService.IsServiceAvailable())
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.GetSync, null, AppLocalization.SYNC_GETTINGMASTERS);

                    // Goes through the static AppVALVIVIO.restServiceManager rather than this
                    // instance. That shared instance must be set even when this object is the one
                    // running the sync.
                    if (AppVALVIVIO.restServiceManager.IsAppUpdateRequired())
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.GetSync, null, AppLocalization.WARN_UPDATEEXISTS);
                        // Stores "Y" under UPDREQ in the application properties. On this path no
                        // master data is downloaded. Settings are written to a file and a
                        // Percentage 5 notice is raised instead.
                        Application.Current.Properties["UPDREQ"] = "Y";
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.GetSync, null, "Backup settings to settings.txt");
                        // Saves the settings before the update notice goes out. The log entry just
                        // above records the target file name, settings.txt.
                        AppVALVIVIO.odService.SaveSettingsToFile();
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncGetData()" + " => " + AppLocalization.WARN_UPDATEEXISTS);
                        data = new NotifySyncEventData() { Label = AppLocalization.WARN_UPDATEEXISTS, Percentage = 5, IsNotifier = true };
                        RaiseNotify(data);
                    }
                    else
                    {
                        // Clears the current user while the tables are rebuilt. It is restored
                        // from the fresh data only after the commit, so if the load throws, the
                        // USR property stays null.
                        Application.Current.Properties["USR"] = null;
                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_GETTINGMASTERS, SubDesc = " ", Percentage = 0 };
                        RaiseNotify(data);
                        // Each string is either one row to insert or one delete/update statement.
                        // The loop below turns it into SQL.
                        var list = restService.GetMasterData();
                        

                        using (var q = AppVALVIVIO.dbService.database.CreateQuery())
                        {
                            using (var tr = AppVALVIVIO.dbService.database.CreateTransaction())
                            {
                                tr.Begin();
                                try
                                {
                                    // Keeps the CurrAcc rows that also exist in ECurrAcc and drops
                                    // every other account before the reload. ECurrAcc holds the
                                    // locally created or edited accounts that PushNewPoints and
                                    // PushUpdateCurrAcc read, so those rows survive a download.
                                    q.Execute("delete from CurrAcc where OID not in (select ecc.OID from ECurrAcc ecc)");
                                    for (int i = 0; i < DbService.masterTables.Count; i++)
                                    {
                                        // Table names come from the static DbService.masterTables
                                        // list and are formatted straight into the statement.
                                        // Progress is reported per table. With 4 tables, index 1
                                        // gives 2*100/4 = 50, sent as 0.5.
                                        q.Execute(string.Format("delete from {0}", DbService.masterTables[i]));
                                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_DELETINGMASTERS, SubDesc = "", Percentage = (i + 1) * 100 / DbService.masterTables.Count * 0.01f };
                                        RaiseNotify(data);
                                    }
                                    // Counts rows since the last progress event. It resets at 100,
                                    // so a list of 1,000 rows raises 10 insert progress events.
                                    var t = 0;
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        t++;
                                        cstr = list[i];
                                        // A row containing "@delete " or "@update " becomes a
                                        // delete or update statement. Contains matches anywhere in
                                        // the string, and Replace rewrites every occurrence. Any
                                        // other row is wrapped as "insert into <row>)", so a plain
                                        // row carries the table name and "VALUES(" but not the
                                        // closing parenthesis. For example, "T VALUES(1,'x'"
                                        // becomes "insert into T VALUES(1,'x')".
                                        if (cstr.Contains("@delete "))
                                        {
                                            q.ExecuteTemp(cstr.Replace("@delete ", "delete "));
                                        }
                                        else if (cstr.Contains("@update "))
                                        {
                                            q.ExecuteTemp(cstr.Replace("@update ", "update "));
                                        }
                                        else
                                        {
                                            q.ExecuteTemp(string.Format("insert into {0})", cstr));
                                        }
                                        if (t >= 100)
                                        {
                                            t = 0;
                                            // The fraction comes from the row index, so 250 rows
                                            // of 1,000 give 250*100/1000 = 25, sent as 0.25. Rows
                                            // after the last multiple of 100 raise no extra
                                            // progress event before completion.
                                            data = new NotifySyncEventData() { Label = AppLocalization.SYNC_INSERTINGMASTERS, SubDesc = "", Percentage = (i + 1) * 100 / list.Count * 0.01f };
                                            RaiseNotify(data);
                                        }
                                    }


                                    // Commits only after every delete and every row has succeeded.
                                    // A single failing row rolls back the whole reload, table
                                    // wipes included, and leaves the previous master data in
                                    // place.
                                    tr.Commit();

                                }
                                catch(System.Exception exc)
                                {
                                    tr.RollBack();
                                    // Rethrows with the message plus the failing statement text;
                                    // the original exception type is not kept. The outer catch
                                    // turns this into a SYNC_ERROR event with Percentage 4 and an
                                    // error log entry.
                                    throw new System.Exception(exc.Message + " " + cstr);
                                }
                            }
                        }
                        // Dropping the list and forcing a full collection releases the downloaded
                        // strings before the user and alarm data are rebuilt.
                        list.Clear();
                        list = null;
                        // Reads the user again from the freshly committed tables and puts it back
                        // under USR.
                        Application.Current.Properties["USR"] = AppVALVIVIO.odService.GetUser();
                        System.GC.Collect(System.GC.MaxGeneration);
                        // Alarm data is rebuilt only after the commit, so it is built from the
                        // newly loaded tables.
                        teltaRia.Core.Helpers.AlarmHelper.BuildAlarmWorkOrderData();
                        teltaRia.Core.Helpers.AlarmHelper.BuildAlarmAppointmentData();
                        // Completion notice, marker 3 with IsNotifier set.
                        RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true });
                    }
                }
                else
                {
                    // Unreachable service: one localized message in Errors, marker 4, plus a
                    // warning log entry.
                    var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                    RaiseNotify(_data);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncGetData()" + " => " + AppLocalization.MSG_SERVICENOTALIVE);
                }
            }
            catch (System.Exception exc)
            {
                // Catches anything thrown inside the try, including the rethrow from the
                // transaction block. It reports the message in the Label with marker 4 and logs it
                // as an error.
                var _data = new NotifySyncEventData() { Label = string.Format("{0}, {1}", AppLocalization.SYNC_ERROR, exc.Message), Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "SyncGetData()" + " => " + exc.Message);
            }
        }

        /// <summary>
        /// Lighter download tied to the current customer. It follows SyncGetData but does not check
        /// for unsent form data and does not prune CurrAcc first. It empties
        /// DbService.masterLiteTables instead of the master tables, logging each one, and reports
        /// insert progress every 20 rows. It skips the alarm rebuild and refreshes the visit page
        /// afterwards. Labels and log lines carry the current customer code.
        /// </summary>
        public async Task SyncGetLiteData()
        {
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            try
            {
                NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
                RaiseNotify(data);
                string cstname = "";
                // The customer code is optional. With no CST property, or with a value that is not
                // an NSCurrAcc, labels and log lines end with a bare "/".
                if (Application.Current.Properties["CST"] != null)
                {
                    NSCurrAcc cst = Application.Current.Properties["CST"] as NSCurrAcc;
                    if (cst != null)
                        cstname = cst.Code;
                }

                AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + AppLocalization.SYNC_CHECKINGCONNECTON + "/" + cstname);
                if (restService.IsServiceAvailable())
                {
                    // Same version gate as the full download, through the static manager. It does
                    // not write the settings backup that SyncGetData writes.
                    if (AppVALVIVIO.restServiceManager.IsAppUpdateRequired())
                    {
                        Application.Current.Properties["UPDREQ"] = "Y";
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + AppLocalization.WARN_UPDATEEXISTS);
                        data = new NotifySyncEventData() { Label = AppLocalization.WARN_UPDATEEXISTS, Percentage = 5, IsNotifier = true };
                        RaiseNotify(data);
                    }
                    else
                    {
                        Application.Current.Properties["USR"] = null;
                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_GETTINGMASTERS + "/" + cstname, SubDesc = " ", Percentage = 0 };
                        RaiseNotify(data);
                        // Holds the row being applied, so the rethrow below can name the statement
                        // that failed.
                        string _code = "";
                        var list = restService.GetMasterLiteData();
                        using (var q = AppVALVIVIO.dbService.database.CreateQuery())
                        {
                            using (var tr = AppVALVIVIO.dbService.database.CreateTransaction())
                            {
                                tr.Begin();
                                try
                                {
                                    for (int i = 0; i < DbService.masterLiteTables.Count; i++)
                                    {
                                        // Each table is logged before it is emptied, so the system
                                        // log shows how far the wipe got when a later step fails.
                                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Delete, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + DbService.masterLiteTables[i]);
                                        q.Execute(string.Format("delete from {0}", DbService.masterLiteTables[i]));
                                        // Per-table fraction, for example table index 2 of 5 gives
                                        // 3*100/5 = 60, sent as 0.6.
                                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_DELETINGMASTERS + "/" + cstname, SubDesc = "", Percentage = (i + 1) * 100 / DbService.masterLiteTables.Count * 0.01f };
                                        RaiseNotify(data);
                                    }

                                    int t = 0;
                                    // Same row rules as the full download: "@delete " and "@update
                                    // " become statements, and anything else is wrapped as "insert
                                    // into <row>)".
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        t++;
                                        var str = list[i];
                                        _code = str;
                                        if (str.Contains("@delete "))
                                        {
                                            q.ExecuteTemp(str.Replace("@delete ", "delete "));
                                        }
                                        else if (str.Contains("@update "))
                                        {
                                            q.ExecuteTemp(str.Replace("@update ", "update "));
                                        }
                                        else
                                        {
                                            q.ExecuteTemp(string.Format("insert into {0})", str));
                                        }
                                        // Insert progress every 20 rows here, against every 100 in
                                        // SyncGetData.
                                        if (t >= 20)
                                        {
                                            t = 0;
                                            data = new NotifySyncEventData() { Label = AppLocalization.SYNC_INSERTINGMASTERS + "/" + cstname, SubDesc = "", Percentage = (i + 1) * 100 / list.Count * 0.01f };
                                            RaiseNotify(data);
                                        }
                                    }

                                    tr.Commit();
                                }
                                catch (System.Exception exc)
                                {
                                    tr.RollBack();
                                    // Rethrows with the message and the failing row text. The
                                    // outer catch reports it with marker 4, and the rollback has
                                    // already restored the lite tables.
                                    throw new System.Exception(exc.Message + " " + _code);
                                }
                            }
                        }

                        list.Clear();
                        list = null;
                        // Restores the user after the commit, as in the full download. If the load
                        // threw, this line is skipped and USR stays null.
                        Application.Current.Properties["USR"] = AppVALVIVIO.odService.GetUser();
                        System.GC.Collect(System.GC.MaxGeneration);
                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true };
                        RaiseNotify(data);



                        // Queued to the UI thread, so it can run after this method has returned.
                        // It refreshes only when the page stored under AMP is an mpVisit; any
                        // other value leaves the UI alone.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (Application.Current.Properties["AMP"] is mpVisit)
                            {
                                (Application.Current.Properties["AMP"] as mpVisit).RefreshPage();
                            }
                        });
                    }
                }
                else
                {
                    // Same unreachable-service notice as the other routines, with marker 4 and a
                    // warning log entry.
                    var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                    RaiseNotify(_data);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + AppLocalization.MSG_SERVICENOTALIVE);
                }
            }
            catch (System.Exception exc)
            {
                var _data = new NotifySyncEventData() { Label = string.Format("{0}, {1}", AppLocalization.SYNC_ERROR, exc.Message), Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + exc.Message);
            }
        }


        /// <summary>
        /// Uploads every kind of pending local data. Each Push helper catches exceptions in its own
        /// body and returns messages, so a failing section does not stop the next one. All messages
        /// are collected in errs. The order matters: PushNewPoints runs first and replaces negative
        /// local account ids with server ids, which lets later sections whose queries require
        /// CurrAcc &gt; 0 send those rows in the same run.
        /// </summary>
        public async Task SyncSendData(bool allSync)
        {
            // Yields off the caller's context before the synchronous work. Unlike the download
            // routines, this method has no outer try, so an exception outside the Push helpers
            // reaches the awaiting caller.
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            var errs = new List<string>();
            NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
            RaiseNotify(data);

            // The only guard before the uploads. With the service down, nothing is read or flagged
            // and a single service-not-alive error is raised.
            if (restService.IsServiceAvailable())
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.SendSync, null, AppLocalization.SYNC_SENDDATA);

                // The header is set once for the whole batch. Every Push helper below relies on it
                // rather than setting it again.
                restService.SetClientHeaderCompanyBranch();
                // New points first: their server ids must be in place before sections that skip
                // rows whose account is still a negative local id.
                errs.AddRange(PushNewPoints());
                errs.AddRange(PushUpdateCurrAcc());
                errs.AddRange(PushActivityInfo());
                errs.AddRange(PushKMInfo());
                errs.AddRange(PushClosedTransaction());
                // Null oid means no OID filter, so every pending order and product slip of the
                // company and branch is considered.
                errs.AddRange(PushProductSlips(null));
                errs.AddRange(PushCollections());
                errs.AddRange(PushVisitHistory());
                errs.AddRange(PushSkipReason());
                errs.AddRange(PushVisitNote());
                errs.AddRange(PushDutyAnswer());
                errs.AddRange(PushFieldSurveyAnswer());
                errs.AddRange(PushCurrAccLocations());
                errs.AddRange(PushLocationTemp());
                errs.AddRange(PushFieldLogs());
                errs.AddRange(PushMDOData());
                errs.AddRange(PushWorkOrderTransaction());
                errs.AddRange(PushProposal());
                errs.AddRange(PushExpenses());

                // The activity is cleared only after a fully clean upload. An existing activity is
                // cleared only once it has an EndDate. When no activity row exists, the stored
                // ActivityGuid is cleared if it has a value. The startup page's button refresh
                // runs whenever no activity row exists, and for an existing one only after it has
                // ended.
                if (errs.Count == 0)
                {
                    var _act = AppVALVIVIO.odService.GetExistingActivity();
                    if (_act != null)
                    {
                        if (_act.EndDate != null)
                        {
                            // Relies on AppVALVIVIO.ActivityGuid having a value whenever an ended
                            // activity exists. Otherwise .Value throws, and nothing in this method
                            // catches it.
                            AppVALVIVIO.odService.CheckAndClearActivity(AppVALVIVIO.ActivityGuid.Value);
                            // Queued on the UI thread. The null-conditional call does nothing when
                            // the page under AMP is not an mpStartup.
                            Device.BeginInvokeOnMainThread(() => (Application.Current.Properties["AMP"] as mpStartup)?.RefreshActivityButton());
                        }
                    }
                    else
                    {
                        if (AppVALVIVIO.ActivityGuid != null)
                            AppVALVIVIO.odService.CheckAndClearActivity(AppVALVIVIO.ActivityGuid.Value);
                        Device.BeginInvokeOnMainThread(() => (Application.Current.Properties["AMP"] as mpStartup)?.RefreshActivityButton());
                    }
                }
                // Errors take precedence over completion. With any message, the whole list goes
                // out in one event with marker 4. With none, a completion event is raised only
                // when allSync is false; with allSync true the method ends without a closing
                // event.
                if (errs.Count != 0)
                {
                    if (errs.Count != 0)
                    {
                        NotifySyncEventData notifyData = new NotifySyncEventData() { Errors = errs, Percentage = 4, IsNotifier = true };
                        RaiseNotify(notifyData);
                    }
                }
                else if (!allSync)
                    RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true });
            }
            else
            {
                var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
            }
        }

        /// <summary>
        /// Sends only the field logs. Every closing event here uses marker 6, whether it reports
        /// success, errors or an unreachable service.
        /// </summary>
        public async Task SyncSendLogs()
        {
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            var errs = new List<string>();
            NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
            RaiseNotify(data);

            if (restService.IsServiceAvailable())
            {
                restService.SetClientHeaderCompanyBranch();
                // PushFieldLogs deletes the company's log rows after a successful push. A second
                // call right after a success finds nothing to send.
                errs.AddRange(PushFieldLogs());

                if (errs.Count != 0)
                {
                    if (errs.Count != 0)
                    {
                        NotifySyncEventData notifyData = new NotifySyncEventData() { Errors = errs, Percentage = 6, IsNotifier = true };
                        RaiseNotify(notifyData);
                    }
                }
                else
                    RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 6, IsNotifier = true });
            }
            else
            {
                var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 6, IsNotifier = true };
                RaiseNotify(_data);
            }
        }


        public async Task SyncAll()
        {
            // Only a 1 ms yield here, against 100 ms elsewhere; it serves the same purpose of
            // moving the rest off the caller's context.
            await Task.Delay(System.TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);
            try
            {
                NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
                RaiseNotify(data);
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "SyncAll()" + " => " + AppLocalization.SYNC_CHECKINGCONNECTON);
                if (restService.IsServiceAvailable())
                {

                    // Unlike the other downloads, a required update does not skip the download.
                    // The Percentage 5 notice is raised and the code falls through to the full
                    // reload.
                    if (AppVALVIVIO.restServiceManager.IsAppUpdateRequired())
                    {
                        Application.Current.Properties["UPDREQ"] = "Y";
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncAll()" + " => " + AppLocalization.WARN_UPDATEEXISTS);
                        data = new NotifySyncEventData() { Label = AppLocalization.WARN_UPDATEEXISTS, Percentage = 5, IsNotifier = true };
                        RaiseNotify(data);
                    }
                    Application.Current.Properties["USR"] = null;
                    data = new NotifySyncEventData() { Label = AppLocalization.SYNC_GETTINGMASTERS, SubDesc = " ", Percentage = 0 };
                    RaiseNotify(data);
                    var list = restService.GetMasterData();


                    using (var q = AppVALVIVIO.dbService.database.CreateQuery())
                    {
                        // Declared inside the query scope but outside the transaction block, so
                        // that block's catch can append the last row read.
                        string cstr = "";
                        using (var tr = AppVALVIVIO.dbService.database.CreateTransaction())
                        {
                            tr.Begin();
                            try
                            {
                                // Same pruning as SyncGetData: only accounts present in ECurrAcc
                                // survive before the tables are emptied.
                                q.Execute("delete from CurrAcc where OID not in (select ecc.OID from ECurrAcc ecc)");
                                for (int i = 0; i < DbService.masterTables.Count; i++)
                                {
                                    q.Execute(string.Format("delete from {0}", DbService.masterTables[i]));
                                    data = new NotifySyncEventData() { Label = AppLocalization.SYNC_DELETINGMASTERS, SubDesc = "", Percentage = (i + 1) * 100 / DbService.masterTables.Count * 0.01f };
                                    RaiseNotify(data);
                                }

                                var t = 0;
                                for (int i = 0; i < list.Count; i++)
                                {
                                    t++;
                                    var str = list[i];
                                    cstr = str;
                                    try
                                    {
                                        // Only the first matching prefix in this chain is
                                        // expanded, and Replace rewrites every occurrence of it.
                                        // For example, "@PR^5,'A'" becomes "Product VALUES(5,'A'"
                                        // and then "insert into Product VALUES(5,'A')". "@DL^"
                                        // does not match "@DLC^" or "@DLG^" rows, because the
                                        // caret must follow DL directly, so testing it first does
                                        // not change their handling. Rows with no prefix are
                                        // inserted as sent, with only "insert into " and ")"
                                        // added.
                                        if (str.Contains("@PR^"))
                                            str = str.Replace("@PR^", "Product VALUES(");
                                        else if (str.Contains("@PE^"))
                                            str = str.Replace("@PE^", "ProductExtra VALUES(");
                                        else if (str.Contains("@PU^"))
                                            str = str.Replace("@PU^", "ProductUnit VALUES(");
                                        else if (str.Contains("@DI^"))
                                            str = str.Replace("@DI^", "Discount VALUES(");
                                        else if (str.Contains("@DC^"))
                                            str = str.Replace("@DC^", "DisCur VALUES(");
                                        else if (str.Contains("@DP^"))
                                            str = str.Replace("@DP^", "DisPr VALUES(");
                                        else if (str.Contains("@DL^"))
                                            str = str.Replace("@DL^", "DiscountLevels VALUES(");
                                        else if (str.Contains("@DLC^"))
                                            str = str.Replace("@DLC^", "DiscountLevelCrits VALUES(");
                                        else if (str.Contains("@DLG^"))
                                            str = str.Replace("@DLG^", "DiscountLevelGiven VALUES(");
                                        else if (str.Contains("@RIN^"))
                                            str = str.Replace("@RIN^", "Invoice VALUES(");
                                        else if (str.Contains("@RIT^"))
                                            str = str.Replace("@RIT^", "InvoiceItem VALUES(");
                                        else if (str.Contains("@PBR^"))
                                            str = str.Replace("@PBR^", "ProductBranches VALUES(");
                                        else if (str.Contains("@PCL^"))
                                            str = str.Replace("@PCL^", "ProdCatList VALUES(");

                                        q.ExecuteTemp(string.Format("insert into {0})", str));
                                    }
                                    catch(System.Exception exc)
                                    {
                                        if (!str.Contains("CurrAcc VALUES("))
                                        {
                                            throw new System.Exception(exc.Message);
                                        }
                                    }
                                    
                                    // Progress every 20 rows. Row index 39 of 200 gives 40*100/200
                                    // = 20, sent as 0.2.
                                    if (t >= 20)
                                    {
                                        t = 0;
                                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_INSERTINGMASTERS, SubDesc = "", Percentage = (i + 1) * 100 / list.Count * 0.01f };
                                        RaiseNotify(data);
                                    }
                                }

                                tr.Commit();
                            }
                            catch (System.Exception exc)
                            {
                                tr.RollBack();
                                // The message now holds the inner message plus the last row read.
                                // The outer catch puts it in both Label and Errors.
                                throw new System.Exception(exc.Message + " " + cstr);
                            }
                        }



                    }
                    list.Clear();
                    list = null;
                    // The user is restored from the reloaded tables. As elsewhere, this line is
                    // skipped when the load throws, so USR stays null in that case.
                    Application.Current.Properties["USR"] = AppVALVIVIO.odService.GetUser();

                    // Alarm data is rebuilt after the commit and before the collection; neither
                    // step reads the downloaded list.
                    teltaRia.Core.Helpers.AlarmHelper.BuildAlarmWorkOrderData();
                    teltaRia.Core.Helpers.AlarmHelper.BuildAlarmAppointmentData();

                    System.GC.Collect(System.GC.MaxGeneration);


                    data = new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true };
                    RaiseNotify(data);
                }
                else
                {
                    // This unreachable-service notice puts the message in Label rather than in
                    // Errors, unlike the other routines.
                    data = new NotifySyncEventData() { Label = AppLocalization.MSG_SERVICENOTALIVE, Percentage = 4, IsNotifier = true };
                    RaiseNotify(data);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncAll()" + " => " + AppLocalization.MSG_SERVICENOTALIVE);
                }
            }
            catch (System.Exception exc)
            {
                // Failure notice with the message in both places: Label as "SYNC_ERROR, message"
                // and Errors as a one-item list.
                var _data = new NotifySyncEventData() { Label = string.Format("{0}, {1}", AppLocalization.SYNC_ERROR, exc.Message), Percentage = 4, IsNotifier = true };
                _data.Errors = new List<string>();
                _data.Errors.Add(exc.Message);
                RaiseNotify(_data);
                string ss = exc.Message;
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "SyncAll()" + " => " + ss);
            }
        }

        /// <summary>
        /// Sends pending slips through PushProductSlips, with oid narrowing its selection queries.
        /// Only slips with that OID that also pass the unsent and company/branch filters go out.
        /// Closing events follow SyncSendData but without the activity cleanup, and completion is
        /// always raised when there are no errors.
        /// </summary>
        public async Task SyncSendProductSlip(string oid)
        {
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            var errs = new List<string>();
            NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
            RaiseNotify(data);

            if (restService.IsServiceAvailable())
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.SendSync, null, AppLocalization.SYNC_SENDDATA);

                restService.SetClientHeaderCompanyBranch();
                // A null or empty oid removes the OID filter, so this would send every pending
                // slip, exactly as SyncSendData does.
                errs.AddRange(PushProductSlips(oid));


                if (errs.Count != 0)
                {
                    if (errs.Count != 0)
                    {
                        NotifySyncEventData notifyData = new NotifySyncEventData() { Errors = errs, Percentage = 4, IsNotifier = true };
                        RaiseNotify(notifyData);
                    }
                }
                else
                    RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true });
            }
            else
            {
                var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
            }
        }


        /// <summary>
        /// Sends one in-memory slip object directly instead of reading unsent rows. It then applies
        /// the same activity cleanup and closing events as SyncSendData with allSync false.
        /// </summary>
        public async Task WMS_SyncSendSlipData(NSProductSlip slip)
        {
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            var errs = new List<string>();
            NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
            RaiseNotify(data);

            if (restService.IsServiceAvailable())
            {
                restService.SetClientHeaderCompanyBranch();
                // Returns at most one message, since WMS_PushProductSlips builds and pushes a
                // single slip.
                errs.AddRange(WMS_PushProductSlips(slip));

                if (errs.Count == 0)
                {
                    var _act = AppVALVIVIO.odService.GetExistingActivity();
                    if (_act != null)
                    {
                        if (_act.EndDate != null)
                        {
                            // Same precondition as in SyncSendData: an ended activity requires
                            // ActivityGuid to have a value, or .Value throws out of this method.
                            AppVALVIVIO.odService.CheckAndClearActivity(AppVALVIVIO.ActivityGuid.Value);
                            Device.BeginInvokeOnMainThread(() => (Application.Current.Properties["AMP"] as mpStartup)?.RefreshActivityButton());
                        }
                    }
                    else
                    {
                        if (AppVALVIVIO.ActivityGuid != null)
                            AppVALVIVIO.odService.CheckAndClearActivity(AppVALVIVIO.ActivityGuid.Value);
                        Device.BeginInvokeOnMainThread(() => (Application.Current.Properties["AMP"] as mpStartup)?.RefreshActivityButton());
                    }
                }
                if (errs.Count != 0)
                {
                    if (errs.Count != 0)
                    {
                        NotifySyncEventData notifyData = new NotifySyncEventData() { Errors = errs, Percentage = 4, IsNotifier = true };
                        RaiseNotify(notifyData);
                    }
                }
                else
                    RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true });
            }
            else
            {
                var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
            }
        }

        public async Task WMS_SyncGetLiteData()
        {
            await Task.Delay(System.TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            try
            {
                NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_CHECKINGCONNECTON, Percentage = 1 };
                RaiseNotify(data);
                string cstname = "";
                if (Application.Current.Properties["CST"] != null)
                {
                    NSCurrAcc cst = Application.Current.Properties["CST"] as NSCurrAcc;
                    if (cst != null)
                        cstname = cst.Code;
                }

                AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "SyncWMSLite()" + " => " + AppLocalization.SYNC_CHECKINGCONNECTON + "/" + cstname);
                if (restService.IsServiceAvailable())
                {
                    if (AppVALVIVIO.restServiceManager.IsAppUpdateRequired())
                    {
                        Application.Current.Properties["UPDREQ"] = "Y";
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncWMSLite()" + " => " + AppLocalization.WARN_UPDATEEXISTS);
                        data = new NotifySyncEventData() { Label = AppLocalization.WARN_UPDATEEXISTS, Percentage = 5, IsNotifier = true };
                        RaiseNotify(data);
                    }
                    else
                    {
                        Application.Current.Properties["USR"] = null;
                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_GETTINGMASTERS, SubDesc = " ", Percentage = 0 };
                        RaiseNotify(data);
                        string _code = "";
                        // Every row in this list is applied on top of the existing tables. A plain
                        // insert that collides with an existing row fails and rolls back the whole
                        // batch.
                        var list = restService.GetMasterWMSLiteData();

                        

                        using (var q = AppVALVIVIO.dbService.database.CreateQuery())
                        {
                            using (var tr = AppVALVIVIO.dbService.database.CreateTransaction())
                            {
                                tr.Begin();
                                try
                                {
                                    int t = 0;
                                    for (int i = 0; i < list.Count; i++)
                                    {
                                        t++;
                                        var str = list[i];
                                        _code = str;
                                        if (str.Contains("@delete "))
                                        {
                                            q.ExecuteTemp(str.Replace("@delete ", "delete "));
                                        }
                                        else if (str.Contains("@update "))
                                        {
                                            q.ExecuteTemp(str.Replace("@update ", "update "));
                                        }
                                        else
                                        {
                                            q.ExecuteTemp(string.Format("insert into {0})", str));
                                        }
                                        if (t >= 20)
                                        {
                                            t = 0;
                                            data = new NotifySyncEventData() { Label = AppLocalization.SYNC_INSERTINGMASTERS, SubDesc = "", Percentage = (i + 1) * 100 / list.Count * 0.01f };
                                            RaiseNotify(data);
                                        }
                                    }

                                    tr.Commit();
                                }
                                catch (System.Exception exc)
                                {
                                    tr.RollBack();
                                    // Rethrows with the failing row. The outer catch reports it
                                    // with marker 4 and logs it under the "SyncLite()" label.
                                    throw new System.Exception(exc.Message + " " + _code);
                                }
                            }
                        }

                        list.Clear();
                        list = null;
                        Application.Current.Properties["USR"] = AppVALVIVIO.odService.GetUser();
                        System.GC.Collect(System.GC.MaxGeneration);
                        data = new NotifySyncEventData() { Label = AppLocalization.SYNC_COMPLETE, Percentage = 3, IsNotifier = true };
                        RaiseNotify(data);


                        // Queued visit page refresh, the same as in SyncGetLiteData. It does
                        // nothing unless AMP holds an mpVisit.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (Application.Current.Properties["AMP"] is mpVisit)
                            {
                                (Application.Current.Properties["AMP"] as mpVisit).RefreshPage();
                            }
                        });
                    }
                }
                else
                {
                    var _data = new NotifySyncEventData() { Errors = new List<string>() { AppLocalization.MSG_SERVICENOTALIVE }, Percentage = 4, IsNotifier = true };
                    RaiseNotify(_data);
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + AppLocalization.MSG_SERVICENOTALIVE);
                }
            }
            catch (System.Exception exc)
            {
                var _data = new NotifySyncEventData() { Label = string.Format("{0}, {1}", AppLocalization.SYNC_ERROR, exc.Message), Percentage = 4, IsNotifier = true };
                RaiseNotify(_data);
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "SyncLite()" + " => " + exc.Message);
            }
        }



        /// <summary>
        /// Forwards the file name and its base64 content to the service and returns the parsed
        /// items as the service gives them.
        /// </summary>
        public List<NSExcelItem> GetExcelItems(string fileName, string base64String)
        {
            return restService.GetExcelItems(fileName, base64String);
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling its quotes, with null
        /// treated as "". For example, O'Neil becomes O''Neil. String ids placed inside quotes go
        /// through it; numeric company, branch and account ids are formatted in directly.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Uploads slips in three passes: EOrderSlip rows of type 310, then EOrderSlip rows with a
        /// positive account, then EProductSlip rows with a positive account. Each pass loads every
        /// slip through odService and pushes it on its own. A slip is flagged sent right after its
        /// own push succeeds, and a failing slip adds a message while the loop continues. A failure
        /// outside any slip, such as a missing ACMP or ABCH property, ends the method with one
        /// SYNC_SENDINGPRODUCTSLIPS message.
        /// </summary>
        private List<string> PushProductSlips(string oid)
        {
            List<string> errs = new List<string>();
            string cmd = null;
            try
            {
                // The OID filter from the oid argument is added to this selection only; the count
                // query below has no OID filter, so progress counts cover every pending slip.
                cmd = string.Format("select OID from EOrderSlip " +
                " where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and Type = 310 " +
                (string.IsNullOrEmpty(oid) ? "" : " and OID = '" + SqlText(oid) + "'"), (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                // The count is read first so progress can show index of count. With cnt 0 the pass
                // is skipped, which also keeps the percentage from dividing by it.
                int cnt = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as LNT from EOrderSlip where Company = {0} and Branch = {1} and IsSend = 0 and Type = 310", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID)))
                {
                    if (q.Read())
                    {
                        cnt = q.GetValueInt32(0).Value;
                    }
                }
                int index = 0;
                if (cnt > 0)
                {
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                    {
                        while (q.Read())
                        {
                            index++;
                            string soid = q.GetValueString(0);
                            var os = AppVALVIVIO.odService.GetraOrderSlip(soid);
                            // A slip that odService cannot load is skipped without a message and
                            // stays unsent for the next run.
                            if (os != null)
                            {
                                // Type is set to 310 on the loaded object before it is pushed, so
                                // the server receives the type this pass selected on.
                                os.Type = 310;
                                try
                                {
                                    // Fraction from the running index, for example slip 3 of 4
                                    // gives 300/4 = 75, sent as 0.75.
                                    RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.LBL_HOTSALELOADINGREQUEST, Percentage = index * 100 / cnt * 0.01f });
                                    restService.PushProductSlip(os);
                                    AppVALVIVIO.odService.SetOrderSlipSended(soid);
                                }
                                catch (System.Exception exc)
                                {
                                    // Errors in this pass are only collected; unlike the other two
                                    // passes, nothing is written to the system log.
                                    errs.Add(AppLocalization.LBL_HOTSALELOADINGREQUEST + " - " + exc.Message);
                                }
                            }
                        }
                    }
                }

                // Excludes slips whose account is still a negative local id, and slips whose
                // ship-to is zero or negative; a null ShipTo is allowed. Those slips stay unsent
                // until PushNewPoints has given their accounts server ids.
                cmd = string.Format("select OID from EOrderSlip " +
                " where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and CurrAcc > 0 " +
                " and (ShipTo is null " +
                " or(ShipTo is not null and ShipTo > 0)) " +
                (string.IsNullOrEmpty(oid) ? "" : " and OID = '" + SqlText(oid) + "'"), (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                cnt = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as LNT from EOrderSlip where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and CurrAcc > 0 " +
                " and (ShipTo is null " +
                " or(ShipTo is not null and ShipTo > 0)) ", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID)))
                {
                    if (q.Read())
                    {
                        cnt = q.GetValueInt32(0).Value;
                    }
                }
                index = 0;
                if (cnt > 0)
                {
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                    {
                        while (q.Read())
                        {
                            index++;
                            string soid = q.GetValueString(0);
                            var os = AppVALVIVIO.odService.GetraOrderSlip(soid);
                            if (os != null)
                            {
                                try
                                {
                                    // The label puts the total before the current item. The third
                                    // of twelve slips shows as "<text> 12/3".
                                    RaiseNotify(new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.SYNC_SENDINGPRODUCTSLIPS, cnt, index), Percentage = index * 100 / cnt * 0.01f });
                                    restService.PushProductSlip(os);
                                    // Flags only this slip, so slips earlier in the pass keep
                                    // their sent state even if a later push fails.
                                    AppVALVIVIO.odService.SetOrderSlipSended(soid);
                                }
                                catch (System.Exception exc)
                                {
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SendSync, null, AppLocalization.LBL_SALESORDER + " => " + exc.Message);
                                    errs.Add(AppLocalization.LBL_SALESORDER + " - " + exc.Message);
                                }
                            }
                        }
                    }
                }

                cnt = 0;
                // Same account and ship-to rules applied to EProductSlip, flagged through
                // SetProductSlipSended instead of SetOrderSlipSended.
                cmd = string.Format("select OID from EProductSlip where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and CurrAcc > 0 " +
                " and (ShipTo is null " +
                " or(ShipTo is not null and ShipTo > 0)) " +
                (string.IsNullOrEmpty(oid) ? "" : " and OID = '" + SqlText(oid) + "'"), (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as LNT from EProductSlip where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and CurrAcc > 0 " +
                " and (ShipTo is null " +
                " or(ShipTo is not null and ShipTo > 0)) ", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID)))
                {
                    if (q.Read())
                    {
                        cnt = q.GetValueInt32(0).Value;
                    }
                }
                index = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        index++;
                        string soid = q.GetValueString(0);
                        var os = AppVALVIVIO.odService.GetraProductSlip(soid);
                        if (os != null)
                        {
                            try
                            {
                                RaiseNotify(new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.SYNC_SENDINGPRODUCTSLIPS, cnt, index), Percentage = index * 100 / cnt * 0.01f });
                                restService.PushProductSlip(os);
                                AppVALVIVIO.odService.SetProductSlipSended(soid);
                            }
                            catch (System.Exception exc)
                            {
                                // Logged under the sending-slips label, while the collected
                                // message uses BTN_SLIPS.
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SendSync, null, AppLocalization.SYNC_SENDINGPRODUCTSLIPS + " => " + exc.Message);
                                errs.Add(AppLocalization.BTN_SLIPS + " - " + exc.Message);
                            }
                        }
                    }
                }
                
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGPRODUCTSLIPS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Uploads unsent collections of the company and branch that have a positive account. Each
        /// one is loaded and pushed separately and flagged right after its own push. Per-item
        /// failures add a message and the loop continues.
        /// </summary>
        private List<string> PushCollections()
        {
            List<string> errs = new List<string>();
            try
            {
                string cmd = string.Format("select OID from ECollection where Company = {0} and Branch = {1} and IsSend = 0 " +
                " and CurrAcc > 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                int cnt = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as LNT from ECollection where Company = {0} and Branch = {1} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID)))
                {
                    if (q.Read())
                    {
                        cnt = q.GetValueInt32(0).Value;
                    }
                }
                int index = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        index++;
                        string soid = q.GetValueString(0);
                        // A collection odService cannot load is skipped silently and stays unsent.
                        var os = AppVALVIVIO.odService.GetraCollection(soid);
                        if (os != null)
                        {
                            try
                            {
                                // Progress shows "total/current" like the slip passes. Collection
                                // 2 of 5 gives 200/5 = 40, sent as 0.4.
                                RaiseNotify(new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.SYNC_SENDINGCOLLECTIONS, cnt, index), Percentage = index * 100 / cnt * 0.01f });
                                restService.PushCollection(os);
                                AppVALVIVIO.odService.SetCollectionSended(soid);
                            }
                            catch (System.Exception exc)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SendSync, null, AppLocalization.LBL_COLLECTION + " => " + exc.Message);
                                errs.Add(AppLocalization.LBL_COLLECTION + " - " + exc.Message);
                            }
                        }
                    }
                }
                
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGCOLLECTIONS, exc.Message));
            }
            return errs;
        }




        /// <summary>
        /// Collects every unsent, non-local usage row of the company as source, target and amount,
        /// and pushes them in one call. Only if that call returns without throwing are the rows
        /// flagged, with an update using the same filter. With no rows, nothing is sent.
        /// </summary>
        private List<string> PushClosedTransaction()
        {
            List<string> errs = new List<string>();
            try
            {
                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.LBL_UNCOLLECTEDDEBTS, Percentage = 1 });
                var tsk = new List<raUnCloseTransaction>();
                string _cmd = string.Format("select SourceOID, TargetOID, Amount from ECurrAccTransactionUsage where Company = {0} and IsSend = 0 and IsLocal = 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        // A null Amount makes .Value throw. That ends the section with one error
                        // and leaves every row unsent.
                        tsk.Add(new raUnCloseTransaction() { SourceOID = q.GetValueString(0), TargetOID = q.GetValueString(1), Amount = (double)q.GetValueDouble(2).Value });
                    }
                }
                if (tsk.Count > 0)
                {
                    restService.PushClosedTransactions(tsk);
                    // The update matches by filter, not by the ids just read. It flags whatever
                    // rows meet the filter at that moment.
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update ECurrAccTransactionUsage set IsSend = ? where Company = ? and IsSend = 0 and IsLocal = 0"))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGVISITHISTORY, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends finished visits only, meaning EndDate set and a positive account, in one batch.
        /// Columns are read by position from select *, so the column order of EVisitInfo must match
        /// the indices used here.
        /// </summary>
        private List<string> PushVisitHistory()
        {
            List<string> errs = new List<string>();
            try
            {
                var tz = System.TimeZoneInfo.Local;

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGVISITHISTORY, Percentage = 1 });
                var histories = new List<raVisitHistory>();
                string _cmd = string.Format("select * from EVisitInfo where Company = {0} and IsSend = 0 and CurrAcc > 0 and EndDate is not null ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        histories.Add(new raVisitHistory()
                        {
                            RDate = q.GetValueDateTime(0).Value,
                            ActivityID = q.GetValueString(1),
                            StartDate = q.GetValueDateTime(3).Value,
                            EndDate = q.GetValueDateTime(4) == null ? System.DateTime.Now : q.GetValueDateTime(4).Value,
                            CurrentAccount = q.GetValueInt32(5).Value,
                            Latitude = q.GetValueDouble(6),
                            Longitude = q.GetValueDouble(7),
                            VisitID = q.GetValueString(9),
                            ELatitude = q.GetValueDouble(10),
                            ELongitude = q.GetValueDouble(11)
                        });
                    }
                }
                if (histories.Count > 0)
                {
                    // One call for the whole batch. If it throws, no visit row is flagged and all
                    // are read again on the next sync.
                    restService.PushVisitHistory(histories);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EVisitInfo set IsSend = ? where Company = ? and EndDate is not null and IsSend = 0 and CurrAcc > 0"))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGVISITHISTORY, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends unsent skip reasons with a positive account in one batch, mapping select * by
        /// position. The rows are flagged only after the push returns.
        /// </summary>
        private List<string> PushSkipReason()
        {
            List<string> errs = new List<string>();
            try
            {
                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGVISITSKIPS, Percentage = 1 });
                var skips = new List<raSkipReason>();
                string _cmd = string.Format("select * from ESkipReason where Company = {0} and IsSend = 0 and CurrAcc > 0", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        skips.Add(new raSkipReason()
                        {
                            RDate = q.GetValueDateTime(0).Value,
                            ActivityID = q.GetValueString(1),
                            CurrentAccount = q.GetValueInt32(3).Value,
                            Reason = q.GetValueInt32(4).Value,
                            Description = q.GetValueString(5),
                            Latitude = q.GetValueDouble(6),
                            Longitude = q.GetValueDouble(7),
                            VisitID = q.GetValueString(9)
                        });
                    }
                }
                if (skips.Count > 0)
                {
                    restService.PushSkipReason(skips);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update ESkipReason set IsSend = ? where Company = ? and IsSend = 0 and CurrAcc > 0 "))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGVISITSKIPS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends unsent visit notes with a positive account in one batch. Each note loads its
        /// photos with a second query keyed on the note's OID from column 0.
        /// </summary>
        private List<string> PushVisitNote()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGVISITNOTES, Percentage = 1 });
                var vnotes = new List<raVisitNote>();
                string _cmd = string.Format("select * from EVisitNotes where Company = {0} and IsSend = 0 and CurrAcc > 0", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var oid = q.GetValueString(0);
                        var rnote = new raVisitNote()
                        {
                            RDate = q.GetValueDateTime(1).Value,
                            ActivityID = q.GetValueString(2),
                            CurrentAccount = q.GetValueInt32(4).Value,
                            Type = q.GetValueInt32(5).Value,
                            Description = q.GetValueString(6),
                            VisitID = q.GetValueString(8)
                        };
                        rnote.Photos = new List<raVisitNotePhoto>();
                        // The note OID is a string, escaped through SqlText before going into the
                        // quoted literal.
                        _cmd = string.Format("select Data from EVisitNotePhotos where VNote = '{0}'", SqlText(oid));
                        using (var q1 = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                        {
                            while (q1.Read())
                            {
                                rnote.Photos.Add(new raVisitNotePhoto() { Data = q1.GetValueString(0) });
                            }
                        }
                        vnotes.Add(rnote);
                    }
                }
                if (vnotes.Count > 0)
                {
                    // Notes and their photo data go out in one call. On failure, nothing is
                    // flagged.
                    restService.PushVisitNote(vnotes);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EVisitNotes set IsSend = ? where Company = ? and IsSend = 0 and CurrAcc > 0 "))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGVISITNOTES, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends every unsent duty answer of the company in one batch, with no account filter, so
        /// answers without an account go out with CurrentAccount null. Each answer gathers its
        /// photos and its typed data values through two nested queries keyed on its OID.
        /// </summary>
        private List<string> PushDutyAnswer()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGDUTYANS, Percentage = 1 });
                var answers = new List<raDutyAnswer>();
                string _cmd = string.Format("select * from EDutyAnswer where Company = {0} and IsSend = 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var OID = q.GetValueString(0);
                        var raa = new raDutyAnswer()
                        {
                            RDate = q.GetValueDateTime(1).Value,
                            ActivityID = q.GetValueString(2),
                            CurrentAccount = q.GetValueInt32(7) == null ? null : q.GetValueInt32(7),
                            DutyAnswer = q.GetValueInt32(4).Value,
                            Note = q.GetValueString(8),
                            VisitID = q.GetValueString(11)
                        };
                        raa.Photos = new List<raDutyAnswerPhoto>();
                        _cmd = string.Format("select Data from EDutyAnswerPhotos where DutyAnswer = '{0}'", SqlText(OID));
                        using (var q1 = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                        {
                            while (q1.Read())
                            {
                                raa.Photos.Add(new raDutyAnswerPhoto() { Data = q1.GetValueString(0) });
                            }
                        }

                        raa.Datas = new List<raDutyAnswerData>();
                        _cmd = string.Format("select DutyData, TextValue, DateValue, NumericValue, BoolValue from EDutyAnswerData where DutyAnswer = '{0}'", SqlText(OID));
                        using (var q1 = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                        {
                            while (q1.Read())
                            {
                                // Each data row needs non-null DateValue, NumericValue and
                                // BoolValue. A null in any of them makes .Value throw and ends the
                                // whole section with one error.
                                raa.Datas.Add(new raDutyAnswerData() { DutyData = q1.GetValueInt32(0).Value, TextValue = q1.GetValueString(1), DateValue = q1.GetValueDateTime(2).Value, NumericValue = q1.GetValueDouble(3).Value, BoolValue = q1.GetValueBool(4).Value });
                            }
                        }
                        answers.Add(raa);
                    }
                }
                if (answers.Count > 0)
                {
                    restService.PushDutyAnswer(answers);
                    // Flags every unsent answer of the company after the batch call returns.
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EDutyAnswer set IsSend = ? where Company = ? and IsSend = 0 "))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGDUTYANS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Reads every unsent survey answer row and groups the rows by AnswerOID. It pushes each
        /// group in its own call and flags only that group's rows afterwards. A failing group adds
        /// a message and the remaining groups still go.
        /// </summary>
        private List<string> PushFieldSurveyAnswer()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGSURVEYANS, Percentage = 1 });
                var answers = new List<raFieldSurveyAnswer>();
                // Distinct AnswerOIDs in the order first seen; each becomes one push below.
                var oktaten = new List<string>();
                // Photo OIDs already attached somewhere in this batch. A photo returned for two
                // rows with the same AnswerOID, survey and item is attached only to the first of
                // them and sent once.
                var phtnnums = new List<string>();
                string _cmd = string.Format("select * from EFieldSurveyAnswer where Company = {0} and IsSend = 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var OID = q.GetValueString(0);
                        // Nulls get fixed defaults: FieldSurveyItemValue -1, NumericValue 0 and
                        // DateValue 1 January 1899. CurrentAccount stays null when the column is
                        // null.
                        var raa = new raFieldSurveyAnswer()
                        {
                            AnswerOID = q.GetValueString(1),
                            RDate = q.GetValueDateTime(2).Value,
                            ActivityID = q.GetValueString(3),
                            FieldSurvey = q.GetValueInt32(5).Value,
                            FieldSurveyItem = q.GetValueInt32(6).Value,
                            FieldSurveyItemValue = q.GetValueInt32(7) == null ? -1 : q.GetValueInt32(7).Value,
                            CurrentAccount = q.GetValueInt32(8) == null ? null : q.GetValueInt32(8),
                            IsSelected = q.GetValueBool(9).Value,
                            TextValue = q.GetValueString(10),
                            NumericValue = q.GetValueDouble(11) == null ? 0 : q.GetValueDouble(11).Value,
                            DateValue = q.GetValueDateTime(12) == null ? new System.DateTime(1899, 1, 1) : q.GetValueDateTime(12).Value,
                            VisitID = q.GetValueString(15)
                        };
                        // Linear IndexOf keeps the list free of duplicates, so three rows sharing
                        // an AnswerOID add it only once.
                        if (oktaten.IndexOf(raa.AnswerOID) == -1)
                            oktaten.Add(raa.AnswerOID);



                        raa.Photos = new List<string>();
                        // Photos are matched on answer, survey and item together, with the string
                        // AnswerOID escaped by SqlText.
                        _cmd = string.Format("select Data, OID from EFieldSurveyAnswerPhotos where AnswerOID = '{0}' and FieldSurvey={1} and FieldSurveyItem={2}", SqlText(raa.AnswerOID), raa.FieldSurvey, raa.FieldSurveyItem);
                        using (var q1 = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                        {
                            while (q1.Read())
                            {
                                if (phtnnums.IndexOf(q1.GetValueString(1)) == -1)
                                {
                                    raa.Photos.Add(q1.GetValueString(0));
                                    phtnnums.Add(q1.GetValueString(1));
                                }
                                    
                            }
                        }
                        answers.Add(raa);
                    }
                }
                if (answers.Count > 0)
                {
                    // One push per AnswerOID. The inner loop scans all answers for each id, so
                    // work grows with groups times rows.
                    for (int i = 0; i < oktaten.Count; i++)
                    {
                        try
                        {
                            var list = new List<raFieldSurveyAnswer>();
                            foreach (var ft in answers)
                            {
                                if (ft.AnswerOID == oktaten[i])
                                    list.Add(ft);
                            }
                            if (list.Count > 0)
                            {
                                restService.PushFieldsurveyAnswer(list);
                                // Flags only the unsent rows of this AnswerOID, so a later group's
                                // failure leaves this group flagged.
                                using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EFieldSurveyAnswer set IsSend = ? where Company = ? and IsSend = 0 and AnswerOID = ? "))
                                {
                                    c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                                    c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    c.AddParameter("@AnswerOID", mobileNSCoreLib.Db.DbType.TypeString, oktaten[i], 100);
                                    c.Execute();
                                    c.ClearParamaters();
                                }
                            }
                        }
                        catch (System.Exception exc)
                        {
                            errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGSURVEYANS, exc.Message));
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGSURVEYANS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends unsent account locations with a positive account in one batch. The query names its
        /// columns, so the indices follow the select list, not the table layout.
        /// </summary>
        private List<string> PushCurrAccLocations()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGCURRACCLOC, Percentage = 1 });
                var locs = new List<raCurrAccLocation>();
                string _cmd = string.Format("select RDate, CurrAcc, Latitude, Longitude from ECurrAccLocation where Company = {0} and IsSend = 0 and CurrAcc > 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var OID = q.GetValueString(0);
                        var loc = new raCurrAccLocation()
                        {
                            RDate = q.GetValueDateTime(0).Value,
                            CurrAcc = q.GetValueInt32(1).Value,
                            Latitude = q.GetValueDouble(2).Value,
                            Longitude = q.GetValueDouble(3).Value
                        };
                        locs.Add(loc);
                    }
                }
                if (locs.Count > 0)
                {
                    // One call for every location. The flag update below uses the same filter as
                    // the select.
                    restService.PushCurrAccLocations(locs);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update ECurrAccLocation set IsSend = ? where Company = ? and IsSend = 0 and CurrAcc > 0"))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGCURRACCLOC, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Pushes only the activity returned by GetExistingActivity. After a successful push, every
        /// unsent EActivity row of the company is flagged, not just that one. With no activity,
        /// nothing is sent and no row changes.
        /// </summary>
        private List<string> PushActivityInfo()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGACTIVITY, Percentage = 1 });
                var currActivity = AppVALVIVIO.odService.GetExistingActivity();
                if (currActivity != null)
                {
                    // The activity id is sent as a string, and EndDate as whatever the local row
                    // holds, which may be unset for an activity still running.
                    restService.PushActivity(new raActivity() { ActivityID = currActivity.ActivityID.ToString(), StartDate = currActivity.StartDate, EndDate = currActivity.EndDate });
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EActivity set IsSend = ? " +
                        " where  Company = ? and IsSend = 0 "))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGACTIVITY, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends mileage readings that have no account or a positive one, so readings tied to a
        /// point not yet synced wait. A null KM is sent as 0.
        /// </summary>
        private List<string> PushKMInfo()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGKMINFO, Percentage = 1 });
                var currkms = new List<raKMInfo>();
                string _cmd = string.Format("select * from EKMInfo where Company = {0} and IsSend = 0 and (CurrAcc is null or (CurrAcc is not null and CurrAcc > 0)) ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var oid = q.GetValueString(0);
                        currkms.Add(new raKMInfo()
                        {
                            ActualDate = q.GetValueDateTime(0).Value,
                            ActivityID = q.GetValueString(1),
                            Type = q.GetValueInt32(2).Value,
                            CurrentAccount = (q.GetValueInt32(3) == null ? null : q.GetValueInt32(3)),
                            KM = (q.GetValueInt32(4) == null ? 0 : q.GetValueInt32(4).Value),
                        });
                    }
                }
                if (currkms.Count > 0)
                {
                    // One batch call. The flag update repeats the same account condition so it
                    // touches exactly the class of rows that was selected.
                    restService.PushKMInfo(currkms);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EKMInfo set IsSend = ? where Company = ? and IsSend = 0 and (CurrAcc is null or (CurrAcc is not null and CurrAcc > 0))"))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGKMINFO, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends every unsent location row in one batch. Neither the select nor the update has a
        /// company filter, so rows of every company go out and get flagged together.
        /// </summary>
        private List<string> PushLocationTemp()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGLOCATIONS, Percentage = 1 });
                var tz = System.TimeZoneInfo.Local;
                var locs = new List<raLocationTemp>();
                string _cmd = string.Format("select * from ELocationTemp where IsSend = 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        // Utc is the local zone's offset in hours at each row's timestamp, for
                        // example 3 for a zone at UTC+3. It follows daylight saving for that date.
                        // A null speed or heading makes .Value throw and ends the section.
                        locs.Add(new raLocationTemp()
                        {
                            RDate = q.GetValueDateTime(0).Value,
                            Latitude = (double)q.GetValueDouble(2).Value,
                            Longitude = (double)q.GetValueDouble(3).Value,
                            Speed = (double)q.GetValueDouble(4).Value,
                            Heading = (double)q.GetValueDouble(5).Value,
                            Utc = tz.GetUtcOffset(q.GetValueDateTime(0).Value).TotalHours
                        });
                    }
                }
                if (locs.Count > 0)
                {
                    restService.PushLocationTemp(locs);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("update ELocationTemp set IsSend = ? where  IsSend = 0 "))
                    {
                        c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGLOCATIONS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Logs are deleted, not flagged. After a successful push, every EFieldLog row of the
        /// company is removed, so a failed push keeps them all for the next run. The select has no
        /// IsSend filter.
        /// </summary>
        private List<string> PushFieldLogs()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGLOGS, Percentage = 1 });
                var logs = new List<raFieldLog>();
                string _cmd = string.Format("select * from EFieldLog where Company = {0}  ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var oid = q.GetValueString(0);
                        var d = new raFieldLog()
                        {
                            RDate = q.GetValueDateTime(0).Value,
                            ActivityID = q.GetValueString(1),
                            CurrAcc = q.GetValueInt32(3),
                            WNo = q.GetValueInt32(4).Value,
                            Type = q.GetValueInt32(5).Value,
                            Description = q.GetValueString(6),
                            Amount = q.GetValueDouble(7) == null ? 0 : q.GetValueDouble(7).Value,
                            OldAmount = q.GetValueDouble(8) == null ? 0 : q.GetValueDouble(8).Value,
                        };
                        // Descriptions longer than 800 characters are cut to their first 799
                        // before sending. A null description throws here and ends the section with
                        // one error.
                        if (d.Description.Length > 800)
                            d.Description = d.Description.Substring(0, 799);
                        logs.Add(d);
                    }
                }
                if (logs.Count > 0)
                {
                    restService.PushFieldLog(logs);
                    using (var c = AppVALVIVIO.dbService.database.CreateCommand("delete from EFieldLog where Company = ?"))
                    {
                        c.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        c.Execute();
                        c.ClearParamaters();
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGLOGS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends one location immediately, without touching ELocationTemp and without setting the
        /// header. The service's result is returned, and any exception becomes false.
        /// </summary>
        public bool PushLocationTempSingleOnline(raLocationTemp location)
        {
            try
            {
                return restService.PushLocationTemp(new List<raLocationTemp>() { location });
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Creates on the server each account that exists locally with a negative id. Then, on the
        /// device, it swaps that id for the server's id in CurrAcc, ECurrAcc and every table that
        /// stores an account or ship-to. Each point is handled in its own try, so one failure adds
        /// a message and the next point is still tried.
        /// </summary>
        private List<string> PushNewPoints()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGNEWPOINTS, Percentage = 1 });
                // Locally created accounts carry negative OIDs. The join with ECurrAcc supplies
                // the extra fields read by position below, and column 0 is used as the account id.
                string cmd = string.Format("select e.* from CurrAcc c, ECurrAcc e where c.OID < 0 and c.Company = {0} and e.OID = c.OID and e.Company = c.Company  ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        // An account odService cannot load is skipped without a message and keeps
                        // its negative id.
                        var currAcc = AppVALVIVIO.odService.GetCurrAcc(q.GetValueInt32(0).Value);

                        if (currAcc != null)
                        {
                            try
                            {
                                var newPoint = new raNewPoint()
                                {
                                    Name = currAcc.Name,
                                    AlternativeName = currAcc.ShortName,
                                    ContactPerson = currAcc.ContactPerson,
                                    TaxType = (int)currAcc.TaxType,
                                    TaxOffice = currAcc.TaxOffice,
                                    TaxNumber = currAcc.TaxNumber,
                                    IdentificationNo = currAcc.IdentificationNo,
                                    TAPDKNo = currAcc.TAPDKNo,
                                    Address1 = currAcc.Address1,
                                    Address2 = currAcc.Address2,
                                    DistrictName = currAcc.District,
                                    PostalCode = currAcc.ZipCode,
                                    Phone = currAcc.PhoneNumber,
                                    Fax = currAcc.FaxNumber,
                                    MobilePhone = currAcc.MobilePhoneNumber,
                                    EMail = currAcc.EMail,
                                    DistributorMainCustomer = currAcc.DistributorMainCustomer,
                                    Category = currAcc.Category,
                                    AdditionalGroup1 = currAcc.AddGroup1,
                                    AdditionalGroup2 = currAcc.AddGroup2,
                                    Latitude = currAcc.Latitude,
                                    Longitude = currAcc.Longitude,
                                    CustomCode1 = currAcc.CustomCode1,
                                    CustomCode2 = currAcc.CustomCode2,
                                    CustomCode3 = currAcc.CustomCode3,
                                    CustomCode4 = currAcc.CustomCode4,
                                    CustomCode5 = currAcc.CustomCode5,
                                    CustomCode6 = currAcc.CustomCode6,
                                    ActivityID = q.GetValueString(2),
                                    Country = q.GetValueString(4),
                                    Province = q.GetValueString(5),
                                    District = q.GetValueString(6),
                                    TaxOfficeID = q.GetValueString(7),
                                    NOID = q.GetValueString(1),
                                    IsResponsible = (bool)q.GetValueBool(9),
                                    Region = q.GetValueInt32(10),
                                    DefaultPaymentMethod = (int)currAcc.DefaultPaymentMethod,
                                    Type = (int)currAcc.Type,
                                    IsCMAccount = currAcc.CMAccount,
                                    IsEInvoiceUser = currAcc.IsEInvoiceUser
                                };
                                // Photos are loaded with the account id concatenated into the
                                // query. That id is an integer, so no quoting is involved.
                                newPoint.Images = new List<string>();

                                using (var j = AppVALVIVIO.dbService.database.CreateQuery("select Data from ECurrAccPhotos where CurrAcc = " + currAcc.OID.ToString()))
                                {
                                    while (j.Read())
                                    {
                                        newPoint.Images.Add(j.GetValueString(0));
                                    }
                                }

                                // Additional field values keep nulls for the integer, double and
                                // item values. A null BoolValue becomes false, and DateTimeValue
                                // is set only when the column has a value.
                                newPoint.AdditionalFields = new List<raAddFieldValue>();
                                using (var j = AppVALVIVIO.dbService.database.CreateQuery("select * from CurrAccAddFieldValues where CurrAcc = " + currAcc.OID.ToString()))
                                {
                                    while (j.Read())
                                    {
                                        var addf = new raAddFieldValue()
                                        {
                                            AdditionalField = j.GetValueInt32(1).Value,
                                            BoolValue = j.GetValueBool(2) == null ? false : j.GetValueBool(2).Value,
                                            IntegerValue = j.GetValueInt32(3),
                                            DoubleValue = j.GetValueDouble(4),
                                            StringValue = j.GetValueString(6),
                                            ItemValue = j.GetValueInt32(7)
                                        };
                                        if (j.GetValueDateTime(5).HasValue)
                                        {
                                            addf.DateTimeValue = j.GetValueDateTime(5).Value;
                                        }
                                        newPoint.AdditionalFields.Add(addf);
                                        // Multi-select values are loaded per field from
                                        // CurrAccAddFieldMValues, keyed on account and field id.
                                        addf.SelectedItems = new List<int>();
                                        using (var ss = AppVALVIVIO.dbService.database.CreateQuery("select ItemValue from CurrAccAddFieldMValues where CurrAcc = " + currAcc.OID.ToString() + " and AdditionalField = " + addf.AdditionalField.ToString()))
                                        {
                                            while (ss.Read())
                                            {
                                                addf.SelectedItems.Add(ss.GetValueInt32(0).Value);
                                            }
                                        }
                                    }
                                }
                                // A result of -1 leaves every local row untouched, so the point
                                // keeps its negative id and is offered again on the next sync.
                                int nOid = restService.PushNewPoint(newPoint);
                                if (nOid != -1)
                                {
                                    // The remap runs statement by statement with no transaction
                                    // around it. The CurrAcc and ECurrAcc ids change first, then
                                    // every table that stores the account in CurrAcc or ShipTo. If
                                    // one update throws, the earlier ones stay applied and the
                                    // catch records an error for this point.
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update CurrAcc set OID = ? where OID = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@OID", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update  ECurrAcc set OID = ? where OID = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@OID", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EKMInfo set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EVisitInfo set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EFieldLog set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update ESkipReason set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EVisitNotes set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update ECurrAccLocation set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EOrderSlip set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    // Ship-to references in order slips are remapped as well.
                                    // Otherwise the ShipTo filter in PushProductSlips would keep
                                    // those slips unsent.
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EOrderSlip set ShipTo = ? where ShipTo = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EProductSlip set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EProductSlip set ShipTo = ? where ShipTo = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update ECollection set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EDutyAnswer set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EFieldSurveyAnswer set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    // Photos are remapped after the account itself, so
                                    // ECurrAccPhotos rows for this point follow its new id.
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update EFieldSurveyAnswerPhotos set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("update ECurrAccPhotos set CurrAcc = ? where CurrAcc = " + currAcc.OID.ToString() + " and Company = ?"))
                                    {
                                        j.AddParameter("@CurrAcc", mobileNSCoreLib.Db.DbType.TypeInteger32, nOid);
                                        j.AddParameter("@Company", mobileNSCoreLib.Db.DbType.TypeInteger32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                }
                            }
                            catch (System.Exception exc)
                            {
                                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGNEWPOINTS, exc.Message));
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGNEWPOINTS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends accounts that have a server id but still have an ECurrAcc row, meaning they were
        /// edited locally. Each goes out as an raNewPoint with OID set. Unlike PushNewPoints, it
        /// does not send Type or IsEInvoiceUser.
        /// </summary>
        private List<string> PushUpdateCurrAcc()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGNEWPOINTS, Percentage = 1 });
                // The same join as for new points, but with positive ids. Only edited accounts
                // still present in ECurrAcc are selected.
                string cmd = string.Format("select e.* from CurrAcc c, ECurrAcc e where c.OID > 0 and c.Company = {0} and e.OID = c.OID and e.Company = c.Company  ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        var currAcc = AppVALVIVIO.odService.GetCurrAcc(q.GetValueInt32(0).Value);

                        if (currAcc != null)
                        {
                            try
                            {
                                var newPoint = new raNewPoint()
                                {
                                    OID = currAcc.OID,
                                    Name = currAcc.Name,
                                    AlternativeName = currAcc.ShortName,
                                    ContactPerson = currAcc.ContactPerson,
                                    TaxType = (int)currAcc.TaxType,
                                    TaxOffice = currAcc.TaxOffice,
                                    TaxNumber = currAcc.TaxNumber,
                                    IdentificationNo = currAcc.IdentificationNo,
                                    TAPDKNo = currAcc.TAPDKNo,
                                    Address1 = currAcc.Address1,
                                    Address2 = currAcc.Address2,
                                    DistrictName = currAcc.District,
                                    PostalCode = currAcc.ZipCode,
                                    Phone = currAcc.PhoneNumber,
                                    Fax = currAcc.FaxNumber,
                                    MobilePhone = currAcc.MobilePhoneNumber,
                                    EMail = currAcc.EMail,
                                    DistributorMainCustomer = currAcc.DistributorMainCustomer,
                                    Category = currAcc.Category,
                                    AdditionalGroup1 = currAcc.AddGroup1,
                                    AdditionalGroup2 = currAcc.AddGroup2,
                                    Latitude = currAcc.Latitude,
                                    Longitude = currAcc.Longitude,
                                    CustomCode1 = currAcc.CustomCode1,
                                    CustomCode2 = currAcc.CustomCode2,
                                    CustomCode3 = currAcc.CustomCode3,
                                    CustomCode4 = currAcc.CustomCode4,
                                    CustomCode5 = currAcc.CustomCode5,
                                    CustomCode6 = currAcc.CustomCode6,
                                    ActivityID = q.GetValueString(2),
                                    Country = q.GetValueString(4),
                                    Province = q.GetValueString(5),
                                    District = q.GetValueString(6),
                                    TaxOfficeID = q.GetValueString(7),
                                    NOID = q.GetValueString(1),
                                    IsResponsible = (bool)q.GetValueBool(9),
                                    Region = q.GetValueInt32(10),
                                    DefaultPaymentMethod = (int)currAcc.DefaultPaymentMethod,
                                    IsCMAccount = currAcc.CMAccount
                                };
                                newPoint.Images = new List<string>();

                                using (var j = AppVALVIVIO.dbService.database.CreateQuery("select Data from ECurrAccPhotos where CurrAcc = " + currAcc.OID.ToString()))
                                {
                                    while (j.Read())
                                    {
                                        newPoint.Images.Add(j.GetValueString(0));
                                    }
                                }

                                newPoint.AdditionalFields = new List<raAddFieldValue>();
                                using (var j = AppVALVIVIO.dbService.database.CreateQuery("select * from CurrAccAddFieldValues where CurrAcc = " + currAcc.OID.ToString()))
                                {
                                    while (j.Read())
                                    {
                                        var addf = new raAddFieldValue()
                                        {
                                            AdditionalField = j.GetValueInt32(1).Value,
                                            BoolValue = j.GetValueBool(2) == null ? false : j.GetValueBool(2).Value,
                                            IntegerValue = j.GetValueInt32(3),
                                            DoubleValue = j.GetValueDouble(4),
                                            StringValue = j.GetValueString(6),
                                            ItemValue = j.GetValueInt32(7)
                                        };
                                        if (j.GetValueDateTime(5).HasValue)
                                        {
                                            addf.DateTimeValue = j.GetValueDateTime(5).Value;
                                        }
                                        newPoint.AdditionalFields.Add(addf);
                                        addf.SelectedItems = new List<int>();
                                        using (var ss = AppVALVIVIO.dbService.database.CreateQuery("select ItemValue from CurrAccAddFieldMValues where CurrAcc = " + currAcc.OID.ToString() + " and AdditionalField = " + addf.AdditionalField.ToString()))
                                        {
                                            while (ss.Read())
                                            {
                                                addf.SelectedItems.Add(ss.GetValueInt32(0).Value);
                                            }
                                        }
                                    }
                                }

                                // A result other than -1 deletes the ECurrAcc row. After that, the
                                // account is no longer selected here and is no longer kept by the
                                // CurrAcc pruning in SyncGetData.
                                if (restService.PushUpdateCurrAcc(newPoint) != -1)
                                {
                                    using (var j = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAcc where OID = " + newPoint.OID.ToString()))
                                    {
                                        j.Execute();
                                        j.ClearParamaters();
                                    }
                                }
                            }
                            catch (System.Exception exc)
                            {
                                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGNEWPOINTS, exc.Message));
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGNEWPOINTS, exc.Message));
            }
            return errs;
        }


        /// <summary>
        /// These three set the header and return the service result directly. Unlike the Push
        /// helpers above, they catch nothing, so exceptions reach the caller.
        /// </summary>
        public NSCurrAccCheckResult CheckNewPoint(raNewPoint newPoint)
        {
            restService.SetClientHeaderCompanyBranch();
            return restService.CheckNewPoint(newPoint);
        }

        public NSCurrAccCheckResult PostNewPoint(raNewPoint newPoint)
        {
            restService.SetClientHeaderCompanyBranch();
            return restService.PostNewPoint(newPoint);
        }
        public NSCurrAccCheckResult PostUpdatePoint(raNewPoint newPoint)
        {
            restService.SetClientHeaderCompanyBranch();
            return restService.PostUpdatePoint(newPoint);
        }


        /// <summary>
        /// Builds each form master with its records, and each record with its photos and
        /// signatures. It then pushes the masters one at a time and flags each right after its own
        /// push. A failing push ends the loop: masters already sent stay flagged, the rest stay
        /// unsent, and one error is returned.
        /// </summary>
        private List<string> PushMDOData()
        {
            List<string> errs = new List<string>();
            try
            {
                NotifySyncEventData data = new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGCUSTOMFORMDATA, Percentage = 1 };
                RaiseNotify(data);
                var tz = System.TimeZoneInfo.Local;
                var masters = new List<raFieldMDODataMaster>();
                // Only masters with no account or a positive one are taken, so forms tied to a
                // point not yet synced wait for PushNewPoints.
                string cmd = string.Format("select RDate, CurrAcc, MDO, Latitude, Longitude, OID, VisitID, WorkOrderPlanID from EMDODataMaster where Company = {0} and IsSend = 0 and (CurrAcc is null " +
                    " or (CurrAcc is not null and CurrAcc > 0)) " +
                    " ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        // TimeZoneUTC is the local offset in hours at the master's timestamp, for
                        // example 2 at a UTC+2 date. A null RDate makes the cast throw and ends
                        // the section.
                        var master = new raFieldMDODataMaster()
                        {
                            RDate = (System.DateTime)q.GetValueDateTime(0),
                            CurrAcc = q.GetValueInt32(1),
                            MobileDataObject = q.GetValueInt32(2).Value,
                            Latitude = q.GetValueDouble(3).Value,
                            Longitude = q.GetValueDouble(4).Value,
                            OID = q.GetValueString(5),
                            VisitID = q.GetValueString(6),
                            WorkOrderPlanID = q.GetValueString(7),
                            TimeZoneUTC = tz.GetUtcOffset(q.GetValueDateTime(0).Value).TotalHours
                        };
                        master.Records = new List<raFieldMDOData>();
                        using (var q1 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from EMDOData where Master = '{0}'", SqlText(master.OID))))
                        {
                            while (q1.Read())
                            {
                                // Record fields are read by position from select *, so the indices
                                // must match the EMDOData layout. The (double) and (bool) casts
                                // throw on a null column, which ends the whole section with one
                                // error.
                                var rec = new raFieldMDOData()
                                {
                                    TabLayoutViewItem = q1.GetValueString(2),
                                    KeyOID = q1.GetValueString(3),
                                    Numeric1 = (double)q1.GetValueDouble(4),
                                    Numeric2 = (double)q1.GetValueDouble(5),
                                    Numeric3 = (double)q1.GetValueDouble(6),
                                    Numeric4 = (double)q1.GetValueDouble(7),
                                    Numeric5 = (double)q1.GetValueDouble(8),
                                    Numeric6 = (double)q1.GetValueDouble(9),
                                    Date1 = (DateTime?)q1.GetValueDateTime(10),
                                    Date2 = (DateTime?)q1.GetValueDateTime(11),
                                    Date3 = (DateTime?)q1.GetValueDateTime(12),
                                    Date4 = (DateTime?)q1.GetValueDateTime(13),
                                    Date5 = (DateTime?)q1.GetValueDateTime(14),
                                    Text1 = q1.GetValueString(15),
                                    Text2 = q1.GetValueString(16),
                                    Text3 = q1.GetValueString(17),
                                    Text4 = q1.GetValueString(18),
                                    Text5 = q1.GetValueString(19),
                                    Text6 = q1.GetValueString(20),
                                    Note1 = q1.GetValueString(21),
                                    Note2 = q1.GetValueString(22),
                                    Note3 = q1.GetValueString(23),
                                    Lookup1 = q1.GetValueString(24),
                                    Lookup2 = q1.GetValueString(25),
                                    Lookup3 = q1.GetValueString(26),
                                    Lookup4 = q1.GetValueString(27),
                                    Lookup5 = q1.GetValueString(28),
                                    Lookup6 = q1.GetValueString(30),
                                    Lookup7 = q1.GetValueString(31),
                                    Lookup8 = q1.GetValueString(32),
                                    Lookup9 = q1.GetValueString(33),
                                    Lookup10 = q1.GetValueString(34),
                                    Bool1 = (bool)q1.GetValueBool(35),
                                    Bool2 = (bool)q1.GetValueBool(36),
                                    Bool3 = (bool)q1.GetValueBool(37),
                                    Bool4 = (bool)q1.GetValueBool(38),
                                    Bool5 = (bool)q1.GetValueBool(39),
                                    Bool6 = (bool)q1.GetValueBool(40),
                                    Lookup11 = q1.GetValueString(41),
                                    Lookup12 = q1.GetValueString(42),
                                    Numeric7 = (double)q1.GetValueDouble(43),
                                    Numeric8 = (double)q1.GetValueDouble(44),
                                    Numeric9 = (double)q1.GetValueDouble(45),
                                    Numeric10 = (double)q1.GetValueDouble(46),
                                    Numeric11 = (double)q1.GetValueDouble(47),
                                    Numeric12 = (double)q1.GetValueDouble(48),
                                    Text7 = q1.GetValueString(49),
                                    Text8 = q1.GetValueString(50),
                                    Text9 = q1.GetValueString(51),
                                    Text10 = q1.GetValueString(52)
                                };

                                rec.Photos = new List<raFieldMDODataPhoto>();
                                // Photos and signatures are keyed on the record's OID from column
                                // 0, escaped with SqlText.
                                using (var q2 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Data,MemberID from EMDODataPhotos where MDOData = '{0}'", SqlText(q1.GetValueString(0)))))
                                {
                                    while (q2.Read())
                                    {
                                        rec.Photos.Add(new raFieldMDODataPhoto() { Data = q2.GetValueString(0), MemberID = q2.GetValueString(1) });
                                    }
                                }

                                rec.Signs = new List<raFieldMDODataSign>();
                                using (var q2 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select DataBase64, SignControlID from EMDODataSigns where MDOData = '{0}'", SqlText(q1.GetValueString(0)))))
                                {
                                    while (q2.Read())
                                    {
                                        rec.Signs.Add(new raFieldMDODataSign() { Data = q2.GetValueString(0), ControlID = q2.GetValueString(1) });
                                    }
                                }
                                master.Records.Add(rec);
                            }
                        }
                        masters.Add(master);
                    }
                }
                if (masters.Count > 0)
                {
                    int index = 1;
                    foreach (var master in masters)
                    {
                        // The label counts the total, then the current form. The first of four
                        // shows "4/1" with Percentage 1*100/4*0.01 = 0.25.
                        data = new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.LBL_DATAFORMS, masters.Count, index), Percentage = index * 100 / masters.Count * 0.01f };
                        RaiseNotify(data);
                        restService.PushFieldMDODatas(master);
                        // Flags exactly this master by OID. Its records and photos are not flagged
                        // separately.
                        using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EMDODataMaster set IsSend = ? where OID = '" + SqlText(master.OID) + "'"))
                        {
                            c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                            c.Execute();
                            c.ClearParamaters();
                        }
                        index++;
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGCUSTOMFORMDATA, exc.Message));
            }
            return errs;
        }


        /// <summary>
        /// Sends each unsent work order transaction on its own and flags it by OID right after its
        /// push. A failing push ends the loop with one error, and transactions already sent stay
        /// flagged.
        /// </summary>
        private List<string> PushWorkOrderTransaction()
        {
            List<string> errs = new List<string>();
            try
            {
                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGWOTRDATA, Percentage = 1 });
                var transactions = new List<raWorkOrderTransaction>();
                string cmd = string.Format("select * from EWorkOrderTransaction where Company = {0} and IsSend = 0  ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        transactions.Add(new raWorkOrderTransaction()
                        {
                            OID = q.GetValueString(0),
                            WorkOrder = q.GetValueString(1),
                            ActualDate = q.GetValueDateTime(2).Value,
                            ClosureState = q.GetValueInt32(3).Value,
                            ClosureStateDescription = q.GetValueInt32(4).Value,
                            ClosureDescription = q.GetValueString(5),
                            ContactPerson = q.GetValueString(6),
                            AppointmentDate = q.GetValueDateTime(7).Value.Year == 1900 ? null : (DateTime?)q.GetValueDateTime(7).Value,
                            Status = q.GetValueInt32(8).Value,
                            ProcessType = q.GetValueInt32(10).Value,
                            FormNo = q.GetValueString(11),
                            ClosureAddGroup = q.GetValueInt32(13).Value
                        });
                    }
                }
                if (transactions.Count > 0)
                {
                    int index = 1;
                    foreach (var tr in transactions)
                    {
                        // Progress shows total then current. The second of five gives 2*100/5 =
                        // 40, sent as 0.4.
                        var data = new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.SYNC_SENDINGWOTRDATA, transactions.Count, index), Percentage = index * 100 / transactions.Count * 0.01f };
                        RaiseNotify(data);
                        restService.PushWorkOrderTransaction(tr);
                        using (var c = AppVALVIVIO.dbService.database.CreateCommand("update EWorkOrderTransaction set IsSend = ? where OID = ?"))
                        {
                            c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                            c.AddParameter("@OID", mobileNSCoreLib.Db.DbType.TypeString, tr.OID, 100);
                            c.Execute();
                            c.ClearParamaters();
                        }
                        index++;
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGWOTRDATA, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Loads each unsent proposal of the company and maps it. It pushes the proposals one at a
        /// time and flags each by OID after its own push. A failing push ends the loop with one
        /// error.
        /// </summary>
        private List<string> PushProposal()
        {
            List<string> errs = new List<string>();
            try
            {

                RaiseNotify(new NotifySyncEventData() { Label = AppLocalization.SYNC_SENDINGPROPOSALS, Percentage = 1 });
                var proposals = new List<raProposal>();
                string _cmd = string.Format("select OID, IsDeleted from Proposal where Company = {0} and IsSend = 0 ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(_cmd))
                {
                    while (q.Read())
                    {
                        var propo = AppVALVIVIO.odService.GetProposal(q.GetValueString(0));
                        // Dates before year 2000 become null. Project and spec-code ids of -1
                        // become null. The currency is always the local one with exchange rate 1.
                        // IsDeleted comes from the Proposal row, not from the loaded object.
                        var raa = new raProposal()
                        {
                            OID = propo.OID,
                            ActualDate = propo.ActualDate,
                            Amount = propo.Amount,
                            CompletionDate = propo.CompletionDate.Year < 2000 ? null : (DateTime?)propo.CompletionDate,
                            ContactPerson = propo.ContactPerson,
                            Currency = AppVALVIVIO.odService.GetLocalCurrencyOID(),
                            CurrentAccount = propo.CurrentAccount.OID,
                            CustomerFeedback = propo.CustomerFeedback,
                            Description = propo.Description,
                            DispatchDate = propo.DispatchDate.Year < 2000 ? null : (DateTime?)propo.DispatchDate,
                            Dispatched = propo.Dispatched,
                            Email = propo.Email,
                            ExchangeRate = 1,
                            IsDeleted = (bool)q.GetValueBool(1),
                            IsNew = propo.IsNew,
                            LostReason = propo._LostReasonOID,
                            PaymentDueDay = propo.PaymentDueDay,
                            PaymentType = propo._PaymentOID,
                            PhoneNumber = propo.PhoneNumber,
                            Project = propo._ProjectOID == -1 ? null : (int?)propo._ProjectOID,
                            RevisionNumber = propo.RevisionNumber,
                            SlipNo = propo.SlipNo,
                            SpecCode1 = propo._SpecCode1OID == -1 ? null : (int?)propo._SpecCode1OID,
                            SpecCode2 = propo._SpecCode2OID == -1 ? null : (int?)propo._SpecCode2OID,
                            Stage = propo._StageOID,
                            Summary = propo.Summary,
                            WarrantyPeriod = propo.WarrantyPeriod,
                            WarrantyPeriodDemand = propo.WarrantyPeriodDemand,
                            Winner = propo.Winner,
                            CoverageOfDemand = propo.CoverageOfDemand,
                            LostDescription = propo.LostDescription
                        };
                        raa.Items = new List<raProposalItem>();
                        // Items carry product, quantity, unit id and unit price. An item without a
                        // Unit throws and ends the section.
                        foreach (var it in propo.Items)
                        {
                            raa.Items.Add(new raProposalItem()
                            {
                                Product = it.Product,
                                Quantity = it.Quantity,
                                Unit = it.Unit.OID,
                                UnitPrice = it.UnitPrice
                            });
                        }
                        proposals.Add(raa);
                    }
                }
                if (proposals.Count > 0)
                {
                    foreach (var pp in proposals)
                    {
                        restService.PushProposal(pp);
                        using (var c = AppVALVIVIO.dbService.database.CreateCommand("update Proposal set IsSend = ? where OID = ? "))
                        {
                            c.AddParameter("@IsSend", mobileNSCoreLib.Db.DbType.TypeBoolean, true);
                            c.AddParameter("@OID", mobileNSCoreLib.Db.DbType.TypeString, pp.OID, 100);
                            c.Execute();
                            c.ClearParamaters();
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGPROPOSALS, exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Sends unsent expenses of the company and branch one at a time, flagging each after its
        /// own push. Per-item failures are logged and collected, and the loop continues.
        /// </summary>
        private List<string> PushExpenses()
        {
            List<string> errs = new List<string>();
            try
            {
                string cmd = string.Format("select OID from EExpenseTr where Company = {0} and Branch = {1} and IsSend = 0",
                (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                int cnt = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as LNT from EExpenseTr where Company = {0} and Branch = {1} and IsSend = 0", (Application.Current.Properties["ACMP"] as NSCompany).OID, (Application.Current.Properties["ABCH"] as NSBranch).OID)))
                {
                    if (q.Read())
                    {
                        cnt = q.GetValueInt32(0).Value;
                    }
                }
                int index = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                {
                    while (q.Read())
                    {
                        index++;
                        string soid = q.GetValueString(0);
                        // An expense odService cannot load is skipped silently and stays unsent.
                        var os = AppVALVIVIO.odService.GetraExpense(soid);
                        if (os != null)
                        {
                            try
                            {
                                // This label is a literal string rather than a localized one; the
                                // counters follow the same "total/current" order as the other
                                // sections.
                                RaiseNotify(new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", "Masraflar gönderiliyor", cnt, index), Percentage = index * 100 / cnt * 0.01f });
                                restService.PushExpense(os);
                                AppVALVIVIO.odService.SetExpenseSended(soid);
                            }
                            catch (System.Exception exc)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SendSync, null, AppLocalization.LBL_EXPENSEENTRY + " => " + exc.Message);
                                errs.Add(AppLocalization.LBL_EXPENSEENTRY + " - " + exc.Message);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", "Masraflar gönderiliyor", exc.Message));
            }
            return errs;
        }

        /// <summary>
        /// Route plan calls forward straight to the service, without setting the company/branch
        /// header first.
        /// </summary>
        public List<NSRoutePlanRequest> RRR_GetRoutePlanRequests()
        {
            return restService.RRR_GetRoutePlanRequests();
        }

        public List<NSCodeNameObject> RRR_GetRouteDefs()
        {
            return restService.RRR_GetRouteDefs();
        }

        /// <summary>
        /// Returns the service's flag for the new request. Exceptions are not caught.
        /// </summary>
        public bool RRR_AddRequest(raRoutePlanRequest req)
        {
            return restService.RRR_AddRequest(req);
        }


        #region "WMS"
        /// <summary>
        /// Warehouse lookups are plain pass-throughs that return the service's lists unchanged.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetCurrAccList(string criteria)
        {
            return restService.WMS_GetCurrAccList(criteria);
        }

        public List<NSCodeNameObject> WMS_GetOrderSlipList(int currAccOID, int type)
        {
            return restService.WMS_GetOrderSlipList(currAccOID, type);
        }

        /// <summary>
        /// The oids string goes to the service exactly as given; no splitting or quoting is done
        /// here.
        /// </summary>
        public List<raProductTransaction> WMS_GetOrderSlipItems(string oids)
        {
            return restService.WMS_GetOrderSlipItems(oids);
        }

        #endregion
        #region "GO Send"
        /// <summary>
        /// Forwards the search text, route definition id and the all flag unchanged.
        /// </summary>
        public List<NSCodeNameObject> GetCurrAccListRoute(string criteria, int routeDefID, bool all)
        {
            return restService.GetCurrAccListRoute(criteria, routeDefID, all);
        }

        /// <summary>
        /// Replaces the whole local CurrAcc table with the rows the service returns. Each row is
        /// wrapped as "insert into &lt;row&gt;)" and the work runs outside any transaction. The
        /// method always returns null; its effect is the rewritten table.
        /// </summary>
        public List<NSCurrAcc> WMS_GetCurrAcc(int Oid)
        {
            List<string> result = restService.WMS_GetCurrAcc(Oid);

            using (var q = AppVALVIVIO.dbService.database.CreateQuery())
            {
                // Deletes every account first. If an insert below throws, the table is left partly
                // filled and the exception reaches the caller.
                q.Execute("delete from CurrAcc");
                foreach (var itm in result)
                {
                    q.Execute(string.Format("insert into {0})", itm));
                }
            }
            return null;
        }

        /// <summary>
        /// Turns one in-memory NSProductSlip into a raProductSlip and pushes it. On success it
        /// flags the local product slip by the same OID. Failures are returned as messages, never
        /// thrown.
        /// </summary>
        private List<string> WMS_PushProductSlips(NSProductSlip slip)
        {
            List<string> errs = new List<string>();
            try
            {
                raProductSlip os = new raProductSlip();
                os.OID = slip.OID;
                // The slip date is set to today at midnight, whatever date the slip object holds.
                os.RDate = new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, System.DateTime.Today.Day, 0, 0, 0);
                // A new activity id is generated on every call, so sending the same slip twice
                // carries two different ids.
                os.ActivityID = System.Guid.NewGuid().ToString();

                // Account and dispatch account ids are set only when those objects exist;
                // otherwise the defaults of raProductSlip remain.
                if (slip.CurrAcc != null)
                {
                    os.CurrAcc = slip.CurrAcc.OID;
                }
                if (slip.DispatchCurrAcc != null)
                {
                    os.DispatchCurrAcc = slip.DispatchCurrAcc.OID;
                }
                os.PaymentMethod = (int)slip.PaymentMethod;
                os.DocumentNo = slip.DocumentNo;
                os.DueDate = slip.DueDate;
                os.DueDay = slip.DueDay;
                os.IsVATIncluded = slip.IsVATIncluded;
                os.SpecCode1 = slip.SpecCode1;
                os.SpecCode2 = slip.SpecCode2;
                os.ProjectCode = slip.ProjectCode;
                os.Desc1 = slip.Desc1;
                os.Desc2 = slip.Desc2;

                os.GrossTotal = slip.GrossTotal;
                os.DiscountTotal = slip.DiscountTotal;
                os.SubDiscountTotal = slip.SubDiscountTotal;
                os.NetTotal = slip.NetTotal;
                os.VATTotal = slip.VATTotal;
                os.GrandTotal = slip.GrandTotal;

                os.IsCanceled = false;
                os.CanceledReason = null;
                os.Type = (int)slip.Type;
                os.Dis1 = slip.Dis1;
                // The cast to int means Dis1OID must have a value; a null would throw and end this
                // method with one error message.
                os.Dis1OID = (int)slip.Dis1OID;
                os.Warehouse = slip.Warehouse;
                os.Warehouse2 = slip.Warehouse2;
                os.SalesOrderOid = slip.SalesOrderOid;
                if (slip.SerialState != null)
                    os.SerialState = slip.SerialState.OID;


                os.Items = new List<raProductTransaction>();
                os.DiscountTemplates = new List<raProductSlipDiscountTemplate>();
                // DiscountTemplates and Items must be non-null collections. A null one throws, and
                // the outer catch returns one SYNC_SENDINGPRODUCTSLIPS message.
                foreach (var itmddt in slip.DiscountTemplates)
                {
                    var rpr = new raProductSlipDiscountTemplate();
                    rpr.Discount = itmddt.Discount;
                    rpr.Given = itmddt.Given;
                    rpr.Fold = itmddt.Fold;
                    rpr.IsApplied = itmddt.IsApplied;
                    rpr.IsDeferred = itmddt.IsDeferred;
                    os.DiscountTemplates.Add(rpr);
                }
                foreach (var itm in slip.Items)
                {
                    var raa = new raProductTransaction();
                    raa.Oid = itm.Oid;
                    raa.Product = itm.Product;
                    raa.Quantity = itm.Quantity;
                    // Each item needs a Unit, whose OID is sent. An item without a Unit ends the
                    // mapping with an error before anything is pushed.
                    raa.Unit = itm.Unit.OID;
                    raa.VAT = itm.VAT;
                    raa.LocalUnitPrice = itm.LocalUnitPrice;
                    raa.UnitPrice = itm.UnitPrice;
                    raa.VATPrice = itm.VATPrice;
                    raa.IsPriceModified = itm.IsPriceModified;
                    raa.IsVATIncluded = itm.IsVATIncluded;
                    raa.IsFree = itm.IsFree;
                    raa.FDiscount = itm.FDiscount;
                    raa.FGiven = itm.FGiven;
                    raa.FFold = itm.FFold;
                    if (itm.Reason != null)
                        raa.Reason = itm.Reason.OID;
                    raa.DueDay = itm.DueDay;
                    raa.Description = itm.Description;
                    raa.OptionalCampaign = itm.OptionalCampaign;
                    if (itm.SetGuid.HasValue)
                        raa.SetGuid = itm.SetGuid;
                    raa.SerialNo = itm.SerialNo;
                    raa.DispatchItem = itm.DispatchItem;
                    raa.DiscountLines = new List<raProductDiscountLine>();
                    // Discount lines are copied field by field, so changes made to the
                    // raProductTransaction afterwards do not touch the source item.
                    foreach (var itmii in itm.DiscountLines)
                    {
                        var rpr = new raProductDiscountLine();
                        rpr.DiscountType = itmii.DiscountType;
                        rpr.Rate = itmii.Rate;
                        rpr.Total = itmii.Total;
                        rpr.IsModified = itmii.IsModified;
                        rpr.Discount = itmii.Discount;
                        rpr.Given = itmii.Given;
                        raa.DiscountLines.Add(rpr);
                    }

                    os.Items.Add(raa);
                }


                try
                {
                    // Single progress event "1/1" with Percentage 1*100/1*0.01 = 1.0.
                    RaiseNotify(new NotifySyncEventData() { Label = string.Format("{0} {1}/{2}", AppLocalization.SYNC_SENDINGPRODUCTSLIPS, 1, 1), Percentage = 1 * 100 / 1 * 0.01f });
                    restService.PushWMSProductSlip(os);
                    // The local flag is set only after the push returns, so a failed push leaves
                    // the slip unsent locally.
                    AppVALVIVIO.odService.SetProductSlipSended(os.OID);
                }
                catch (System.Exception exc)
                {
                    errs.Add(AppLocalization.BTN_SLIPS + " - " + exc.Message);
                }

            }
            catch (System.Exception exc)
            {
                errs.Add(string.Format("{0} => {1}", AppLocalization.SYNC_SENDINGPRODUCTSLIPS, exc.Message));
            }

            return errs;
        }


        #endregion


        /// <summary>
        /// Both calls forward unchanged. The load post returns the service's flag and catches
        /// nothing.
        /// </summary>
        public raProductTransaction WMS_GetOrderSlipItemInfo(int product, string shippingOrderOID)
        {
            return restService.WMS_GetOrderSlipItemInfo(product, shippingOrderOID);
        }

        public bool WMS_PostShippingOrderLoad(raProductTransaction tr)
        {
            return restService.WMS_PostShippingOrderLoad(tr);
        }


        #region "Shipping Order"
        /// <summary>
        /// Returns the shipping order lines for one order id as the service gives them.
        /// </summary>
        public List<raProductTransaction> WMS_GetShippingOrderItems(string oid)
        {
            return restService.WMS_GetShippingOrderItems(oid);
        }
        #endregion




        public List<NSCodeNameObject> WMS_GetShippingOrderSlipList(string oid)
        {
            return restService.WMS_GetShippingOrderSlipList(oid);
        }

        public List<NSCodeNameObject> WMS_GetProductManufacturersAndSerialStates()
        {
            return restService.WMS_GetProductManufacturersAndSerialStates();
        }

        /// <summary>
        /// Serial pushes return nothing and catch nothing. A failed call surfaces as an exception
        /// to the caller.
        /// </summary>
        public void PushProductSerial(NSProductSerial serial)
        {
            restService.PushProductSerial(serial);
        }

        public void PushProductSerialState(NSProductSerial serial)
        {
            restService.PushProductSerialState(serial);
        }

        public raProductSerial PullProductSerial(string serialNo)
        {
            return restService.PullProductSerial(serialNo);
        }

        /// <summary>
        /// Returns the service's task without awaiting it, so an exception appears when the caller
        /// awaits the result.
        /// </summary>
        public Task<List<NSProductUnit>> PullProductUnits(int product)
        {
            return restService.PullProductUnits(product);
        }

        public List<raProductTransaction> WMS_GetShippingOrderSlipRead(string oid)
        {
            return restService.WMS_GetShippingOrderSlipRead(oid);
        }

        public List<NSCodeNameObject> WMS_GetIncompleteReason()
        {
            return restService.WMS_GetIncompleteReason();
        }

        public List<raECSlip> WMS_GetECSlips()
        {
            return restService.WMS_GetECSlips();
        }

        public List<raECSlip> WMS_GetECReadSlips()
        {
            return restService.WMS_GetECReadSlips();
        }

        /// <summary>
        /// These EC calls forward the transaction or id unchanged and report failures only as
        /// exceptions.
        /// </summary>
        public void PushECAssingOrderRead(raProductTransaction transaction)
        {
            restService.PushECAssingOrderRead(transaction);
        }

        public void PushECAssingOrderReadRemove(raProductTransaction transaction)
        {
            restService.PushECAssingOrderReadRemove(transaction);
        }

        public void PushECOrderStateDelivered(string Oid)
        {
            restService.PushECOrderStateDelivered(Oid);
        }

        #region "Proposal Order"
        /// <summary>
        /// Proposal lookups for the warehouse screens forward the account id or proposal id
        /// unchanged.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetProposalSlipList(int currAccOID)
        {
            return restService.WMS_GetProposalSlipList(currAccOID);
        }

        public List<raProductTransaction> WMS_GetProposalSlipItems(string Oid)
        {
            return restService.WMS_GetProposalSlipItems(Oid);
        }
        #endregion

        #region "ToGO Reports"

        /// <summary>
        /// Forwards the position and the search radius in kilometres unchanged.
        /// </summary>
        public List<NSToGOMarker> GetToGoMarkers(double latitude, double longitude, int distanceKM)
        {
            return restService.GetToGoMarkers(latitude, longitude, distanceKM);
        }

        public List<NSMobileReport> GetToGoPoiReports()
        {
            return restService.GetToGoPoiReports();
        }

        public List<NSMobileReport> GetToGoStaffReports()
        {
            return restService.GetToGoStaffReports();
        }

        public List<NSMobileReport> GetVisitReports()
        {
            return restService.GetVisitReports();
        }

        public List<NSMobileReport> GetGeneralReports()
        {
            return restService.GetGeneralReports();
        }

        /// <summary>
        /// Returns the raw bytes from the service. The two methods below return the report as HTML
        /// or as a string for a given object id.
        /// </summary>
        public byte[] GetXtraReportPdfStream(string oid)
        {
            return restService.GetXtraReportPdfStream(oid);
        }

        public string GetXtraReportHtml(string oid, string objectOid)
        {
            return restService.GetXtraReportHtml(oid, objectOid);
        }        

        public string GetXtraReportPDF(string oid, string objectOid)
        {
            return restService.GetXtraReportPDF(oid, objectOid);
        }
                
        /// <summary>
        /// Forwards the account id and returns the service's card info as is.
        /// </summary>
        public NSToGoPoiCardInfo GetToGoPoiCardInfo(int Oid)
        {
            return restService.GetToGoPoiCardInfo(Oid);
        }

        /// <summary>
        /// Uses the same service call as WMS_GetCurrAcc but adds the rows without clearing CurrAcc
        /// first. Nothing catches a failing insert, so it reaches the caller. The method always
        /// returns null.
        /// </summary>
        public List<NSCurrAcc> toGO_GetCurrAcc(int Oid)
        {
            List<string> result = restService.WMS_GetCurrAcc(Oid);
            using (var q = AppVALVIVIO.dbService.database.CreateQuery())
            {
                foreach (var itm in result)
                {
                    q.Execute(string.Format("insert into {0})", itm));
                }
            }
            return null;
        }

        public List<NSCodeNameObject> GetToGoStaffPoiResponsibles(int currAccOID)
        {
            return restService.GetToGoStaffPoiResponsibles(currAccOID);
        }

        /// <summary>
        /// Duty list, single duty and duty update calls forward unchanged; PushToGOMyDuty reports
        /// failures only by throwing.
        /// </summary>
        public List<NSToGoDutyList> GetToGOMyDutyList()
        {
            return restService.GetToGOMyDutyList();
        }

        public NSToGoDuty GetToGOMyDuty(int Oid)
        {
            return restService.GetToGOMyDuty(Oid);
        }

        public void PushToGOMyDuty(NSToGoDuty duty)
        {
            restService.PushToGOMyDuty(duty);
        }

        /// <summary>
        /// Work order comments are read and posted straight through the service with no local
        /// storage.
        /// </summary>
        public List<raWorkOrderComment> GetWorkOrderComments(string OID)
        {
            return restService.GetWorkOrderComments(OID);
        }

        public void PostWorkOrderComment(raWorkOrderComment comment)
        {
            restService.PostWorkOrderComment(comment);
        }

        /// <summary>
        /// Both calls pass the account code and a caller-supplied URL to the service unchanged.
        /// </summary>
        public GALDAVIKCurrAccShipmentDateResultEx Custom_GALDAVIK_GetShipmentDate(string currAccCode, string url)
        {
            return restService.Custom_GALDAVIK_GetShipmentDate(currAccCode, url);
        }
                
        public double Custom_GALDAVIK_GetPoint(string currAccCode, string url)
        {
            return restService.Custom_GALDAVIK_GetPoint(currAccCode, url);
        }

        #endregion


    }
}
