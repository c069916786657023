/*
 * A client for the app's REST back end. Most calls format a controller/action pair into the
 * restUrl template and send it through one shared HttpClient, blocking on .Result until the
 * response arrives. That client's default headers carry the Base64 login and the active company
 * and branch ids. Activate must run first, because it builds restUrl and the client; after
 * DeActivate, calls fail until Activate runs again. Reads deserialize the JSON body with
 * Newtonsoft.Json, and the master-data reads also pass a JSON byte array through the platform
 * IDeCompression service. Pushes serialize one object or list as the JSON body, and methods tied
 * to the selected company or branch first copy those ids into the shared headers.
 * IsServiceAvailable and GetSystemDateTime use a short-lived client with a 10 second timeout
 * instead, and the two Custom_GALDAVIK methods call a caller-given URL on their own client.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using teltaRia.Core.Helpers;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using teltaRia.Core.Objects;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System.Threading;
using DevExpress.Mobile.Grid.Model;
using Plugin.Media;
using System.Linq;

namespace teltaRia.Core.Data
{
    /// <summary>
    /// Holds the per-session connection state and exposes one method per server endpoint. That
    /// state is the URL template, the credentials and the shared client. A failure surfaces in one
    /// of two ways, depending on the method. Some return null, false, -1 or a default value. Others
    /// throw a new Exception whose message is a label, a comma and the inner message, for example
    /// "PostActivity(), error".
    /// </summary>
    public class NSRestService : INSRestService
    {
        #region [ Members ]

        /// <summary>
        /// The base address ending in /api/, without the {0}/{1} placeholders. Only Activate sets
        /// it and GetServiceURL returns it, so it stays null until Activate has run.
        /// </summary>
        public string ServiceURL;

        /// <summary>
        /// The exact string IsServiceAvailable expects after JSON-decoding the Default/Get body.
        /// The == comparison is ordinal and case-sensitive, so any other text, even with different
        /// casing or spacing, counts as not alive.
        /// </summary>
        private const string restIAMALIVE = "I'm Alive";
        /// <summary>
        /// A composite format template: {0} takes the controller and {1} the action, which may
        /// carry its own query string. For example, string.Format(restUrl, "NSMasterSync", "Get")
        /// ends in /api/NSMasterSync/Get. Activate, IsServiceAvailable and GetSystemDateTime all
        /// rewrite it. Until one of them runs it is null, and string.Format then throws
        /// ArgumentNullException.
        /// </summary>
        private string restUrl;

        /// <summary>
        /// The user name, password and raw service address as passed to Activate. The probe methods
        /// keep them so they can rebuild restUrl and the reqLog header on their own short-lived
        /// clients.
        /// </summary>
        private string _username;
        private string _password;
        private string _serviceurl;
        /// <summary>
        /// The client every data method uses. Activate creates it and DeActivate disposes it and
        /// sets it to null. Its DefaultRequestHeaders are shared state: whatever is added there
        /// goes with every later request on it.
        /// </summary>
        private HttpClient client = null;

        /// <summary>
        /// Activate sets this to true at its end and DeActivate sets it to false. Nothing in the
        /// class reads it back, so it only reports to callers whether a client has been created.
        /// </summary>
        public Boolean isActivated { get; set; }

        #endregion

        #region [ Constructor ]

        /// <summary>
        /// Leaves the URL fields, credentials and client null, so Activate has to follow before any
        /// data method can build a URI or send a request.
        /// </summary>
        public NSRestService()
        {
            isActivated = false;
        }

        #endregion

        #region [ Rest Helpers ]

        /// <summary>
        /// Returns its argument unchanged. Callers pass HttpStatusCode.ToString(), so a 404 becomes
        /// "NotFound", and after the caller's catch wraps it the message reads "GetUserAvatar(),
        /// NotFound".
        /// </summary>
        string RestStatusError(string statusCode)
        {
            return statusCode;
        }

        #endregion

        #region [ Rest Methods ]

        /// <summary>
        /// Returns null before Activate. The value has no {0}/{1} placeholders, so it cannot be
        /// used as a template the way restUrl is.
        /// </summary>
        public string GetServiceURL()
        {
            return ServiceURL;
        }

        /// <summary>
        /// Stores the credentials and address, builds both URL forms and creates a fresh shared
        /// client. That client carries a 15 minute timeout, a 20,000,000 byte buffer limit, the
        /// login header and company and branch ids of "0". The flag is set only after all of these
        /// steps, so an exception part-way leaves isActivated unchanged.
        /// </summary>
        public void Activate(string userName, string password, string serviceUrl)
        {
            string sUrl = serviceUrl;
            this._username = userName;
            this._password = password;
            this._serviceurl = serviceUrl;

            // A null or empty address falls back to the fixed host sfa.example. _serviceurl keeps
            // the value as given, which is why the probe methods repeat this same fallback
            // themselves.
            if (string.IsNullOrEmpty(sUrl))
            {
                sUrl = "sfa.example";
            }

            if (sUrl.Contains("@"))
            {
                restUrl = "https://" + sUrl.Replace("@", "") + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
                ServiceURL = "https://" + sUrl.Replace("@", "") + "/mobileVALVIVIOServiceApi/api/";
            }
            else
            {
                restUrl = "http://" + sUrl + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
                ServiceURL = "http://" + sUrl + "/mobileVALVIVIOServiceApi/api/";
            }

            // Replaces the field with a new client, so headers added to an earlier client do not
            // carry over. SetClientHeaderCompanyBranch has to run again after a re-activation for
            // the company and branch to be anything but "0".
            client = new HttpClient();
            // A single request on this client may run for up to 15 minutes before HttpClient
            // cancels it. The probe clients in IsServiceAvailable and GetSystemDateTime use 10
            // seconds instead.
            client.Timeout = TimeSpan.FromMinutes(15);
            // Response bodies are buffered up to 20,000,000 bytes. A larger body makes the read
            // fail, and each caller's catch block reports that failure.
            client.MaxResponseContentBufferSize = 20000000;

            // reqLog carries "userName|password" as ASCII bytes encoded in Base64. For user a and
            // password b the header value is YXxi. Encoding.ASCII turns any non-ASCII character
            // into ? before encoding, so such characters reach the server altered.
            string log = userName + "|" + password;
            client.DefaultRequestHeaders.Add("reqLog", Convert.ToBase64String(Encoding.ASCII.GetBytes(log)));
            // Company and branch start as "0" and stay that way until SetClientHeaderCompanyBranch
            // swaps in the selected ids.
            client.DefaultRequestHeaders.Add("reqCompany", "0");
            client.DefaultRequestHeaders.Add("reqBranch", "0");

            this.isActivated = true;    
        }

        /// <summary>
        /// Requires Application.Current.Properties to hold an NSCompany under ACMP and an NSBranch
        /// under ABCH. A missing key throws from the indexer. A value of another type becomes null
        /// through as and then fails on .OID. Because the headers live on the shared client, the
        /// new ids stay in effect for every later request, including methods that never call this.
        /// </summary>
        public void SetClientHeaderCompanyBranch()
        {
            // Remove has to come first, because Add on a header that already exists appends a
            // second value instead of replacing the first.
            client.DefaultRequestHeaders.Remove("reqCompany");
            client.DefaultRequestHeaders.Remove("reqBranch");

            client.DefaultRequestHeaders.Add("reqCompany", (Application.Current.Properties["ACMP"] as NSCompany).OID.ToString());
            client.DefaultRequestHeaders.Add("reqBranch", (Application.Current.Properties["ABCH"] as NSBranch).OID.ToString());
        }

        /// <summary>
        /// After this, any method that uses the shared client hits a null client until Activate
        /// runs again. A second DeActivate throws NullReferenceException at Dispose.
        /// </summary>
        public void DeActivate()
        {
            client.Dispose();
            client = null;
            this.isActivated = false;
        }

        /// <summary>
        /// Probes Default/Get on a throwaway client with a 10 second timeout. It therefore never
        /// waits on the shared client's 15 minutes and also works before Activate, where the null
        /// credentials make the log text just "|". It returns true only for a success status whose
        /// body decodes to the alive string. A failed status, a timeout or any other exception
        /// gives false.
        /// </summary>
        public bool IsServiceAvailable()
        {
            bool result = false;

            // Rebuilding restUrl here overwrites the shared template as a side effect. It uses the
            // same fallback host and @ rule as Activate, so a later data call that runs after this
            // probe but before Activate still has a template to format.
            string sUrl = _serviceurl;

            if (string.IsNullOrEmpty(sUrl))
            {
                sUrl = "sfa.example";
            }

            if (sUrl.Contains("@"))
            {
                restUrl = "https://" + sUrl.Replace("@", "") + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
            }
            else
            {
                restUrl = "http://" + sUrl + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
            }


            // The using block disposes the probe client on every path out, including the early
            // return false statements inside it.
            using (HttpClient newClient = new HttpClient())
            {
                newClient.Timeout = TimeSpan.FromSeconds(10);
                newClient.MaxResponseContentBufferSize = 20000000;


                string log = _username + "|" + _password;
                newClient.DefaultRequestHeaders.Add("reqLog", Convert.ToBase64String(Encoding.ASCII.GetBytes(log)));
                newClient.DefaultRequestHeaders.Add("reqCompany", "0");
                newClient.DefaultRequestHeaders.Add("reqBranch", "0");

                // The action Get fills the {1} slot, so the probe hits /api/Default/Get on
                // whatever host restUrl now points at.
                Uri uri = new Uri(string.Format(restUrl, "Default", "Get"));
                try
                {
                    HttpResponseMessage response = newClient.GetAsync(uri).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string content = response.Content.ReadAsStringAsync().Result;
                        // The body is decoded as a JSON string, so Default/Get must answer with
                        // the alive text in quotes. A body that is not a JSON string makes
                        // DeserializeObject throw, and the catch turns that into false.
                        result = (JsonConvert.DeserializeObject<string>(content) == restIAMALIVE);
                    }
                    else
                    {
                        return false;
                    }

                }
                catch (Exception err)
                {
                    string errorMessage = err.Message;
                    return false;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the server's package version as text through the shared client. A failed status
        /// returns "-1". An exception is first logged through AppVALVIVIO.odService and then
        /// rethrown as "GetActiveVersion:" plus the message, with no comma or space, unlike most
        /// labels here.
        /// </summary>
        public string GetActiveVersion()
        {
            string result = "-1";

            // Guid.Empty is sent as userId. The action and its query string share the {1} slot of
            // the template, so the final URI ends in Default/GetMobilePackageVersion?userId=...
            Uri uri = new Uri(string.Format(restUrl, "Default", "GetMobilePackageVersion?userId=" + Guid.Empty.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    result = Convert.ToString(JsonConvert.DeserializeObject<string>(content));
                }
                else
                {
                    return "-1";
                }

            }
            catch (Exception err)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "Sync.GetActiveVersion() => " + err.Message, null, null);
                throw new Exception("GetActiveVersion:" + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Fetches the server clock as a pipe-separated string over a 10 second probe client and
        /// builds a DateTime to the minute. A failed status returns null. Any exception inside the
        /// try is logged and then rethrown as "GetSystemDateTime:" plus the message.
        /// </summary>
        public DateTime? GetSystemDateTime()
        {
            DateTime? result = null;

            // The uri is formatted from restUrl as it stands on entry; the rebuild inside the try
            // below only changes the template for later calls. Before Activate or
            // IsServiceAvailable has run, restUrl is null, so this line throws outside the try and
            // nothing is logged.
            Uri uri = new Uri(string.Format(restUrl, "Default", "GetSystemDateTime"));

            try
            {
                string sUrl = _serviceurl;

                if (string.IsNullOrEmpty(sUrl))
                {
                    sUrl = "sfa.example";
                }

                if (sUrl.Contains("@"))
                {
                    restUrl = "https://" + sUrl.Replace("@", "") + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
                }
                else
                {
                    restUrl = "http://" + sUrl + "/mobileVALVIVIOServiceApi/api/{0}/{1}";
                }

                // The probe client gets the same login and "0" company and branch headers as a
                // fresh shared client. The selected company and branch on the shared client do not
                // apply here.
                using (HttpClient newClient = new HttpClient())
                {
                    newClient.Timeout = TimeSpan.FromSeconds(10);
                    newClient.MaxResponseContentBufferSize = 20000000;

                    string log = _username + "|" + _password;
                    newClient.DefaultRequestHeaders.Add("reqLog", Convert.ToBase64String(Encoding.ASCII.GetBytes(log)));
                    newClient.DefaultRequestHeaders.Add("reqCompany", "0");
                    newClient.DefaultRequestHeaders.Add("reqBranch", "0");

                    HttpResponseMessage response = newClient.GetAsync(uri).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        string content = response.Content.ReadAsStringAsync().Result;
                        string[] rst = Convert.ToString(JsonConvert.DeserializeObject<string>(content)).Split('|');

                        // The parts are read as day|month|year|hour|minute: rst[0] is the day,
                        // rst[1] the month, rst[2] the year, rst[3] the hour and rst[4] the
                        // minute, and seconds are fixed at 0. Fewer than five parts throws
                        // IndexOutOfRangeException, and out-of-range values throw from the
                        // DateTime constructor. Both reach the catch below, which logs and
                        // rethrows them.
                        result = new DateTime(Convert.ToInt32(rst[2]), Convert.ToInt32(rst[1]), Convert.ToInt32(rst[0]), Convert.ToInt32(rst[3]), Convert.ToInt32(rst[4]), 00);
                    }

                    else
                    {
                        return null;
                    }

                }
            }
            catch (Exception err)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.GetSync, null, "Sync.GetSystemDateTime() => " + err.Message, null, null);
                throw new Exception("GetSystemDateTime:" + err.Message);
            }
            return result;
        }


        #endregion

        #region [ Data Transfer ]

        /// <summary>
        /// Asks NSUser/GetUserByData for a user matching the given name and password and returns
        /// the deserialized NSUser. A failed status returns null, while transport or JSON errors
        /// are rethrown under the label in the catch block.
        /// </summary>
        public NSUser GetUser(string userName, string password)
        {
            NSUser result = null;

            // The password travels in the FirstName field of the posted NSUser, and UserName
            // carries the name. Every other field is serialized with its default value.
            string json = JsonConvert.SerializeObject(new NSUser()
            {
                UserName = userName,
                FirstName = password,
            });

            Uri uri = new Uri(string.Format(restUrl, "NSUser", "GetUserByData"));
            HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string v = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<NSUser>(v);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetExcelItems(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the body decoded as a JSON string, with no further conversion. A failed status
        /// throws with the status name, so the caller sees for example "GetUserAvatar(), NotFound".
        /// </summary>
        public string GetUserAvatar(Guid userId)
        {
            string result = null;

            // The Guid goes through the default Guid.ToString() format, which is 32 hex digits
            // with hyphens, as the userId query value.
            Uri uri = new Uri(string.Format(restUrl, "NSUser", string.Format("GetUserAvatarAsBinary?userId={0}", userId)));

            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<string>(content);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }
            }
            catch (Exception err)
            {
                throw new Exception("GetUserAvatar(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// The same flow as GetUserAvatar, against the GetCompanyAvatarAsBinary action, and still
        /// keyed by the userId passed in.
        /// </summary>
        public string GetCompanyAvatar(Guid userId)
        {
            string result = null;

            Uri uri = new Uri(string.Format(restUrl, "NSUser", string.Format("GetCompanyAvatarAsBinary?userId={0}", userId)));

            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<string>(content);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }
            }
            catch (Exception err)
            {
                throw new Exception("GetCompanyAvatar(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends no query string. The only per-user data in the request are the shared client's
        /// default headers: the login and the company and branch ids. A failed status throws.
        /// </summary>
        public string GetUserDeviceID()
        {
            string result = null;

            Uri uri = new Uri(string.Format(restUrl, "NSUser", string.Format("GetUserDeviceID")));

            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<string>(content);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }
            }
            catch (Exception err)
            {
                throw new Exception("GetUserDeviceID(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Downloads master data as a JSON byte array; Newtonsoft reads a Base64 JSON string into
        /// byte[]. It hands those bytes to the IDeCompression service from DependencyService and
        /// casts the result to List&lt;string&gt;. Every failure ends as a "GetMasterData(), ..."
        /// exception. These include a failed status, no registered service (Get returns null, so
        /// the call throws NullReferenceException) and a result of another type
        /// (InvalidCastException).
        /// </summary>
        public List<string> GetMasterData()
        {
            List<string> dataList = new List<string>();

            Uri uri = new Uri(string.Format(restUrl, "NSMasterSync", "Get"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;

                    // The order matters. The JSON layer is removed first to get the raw bytes, and
                    // only then does the platform service turn those bytes back into an object.
                    dataList = (List<string>)DependencyService.Get<IDeCompression>().ToObject(JsonConvert.DeserializeObject<byte[]>(content));
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetMasterData(), " + err.Message);
            }
            return dataList;
        }

        /// <summary>
        /// Like GetMasterData, but scoped to the customer stored under CST, and it sends -1 when
        /// none is set. The failure label is NSMasterLightSync().
        /// </summary>
        public List<string> GetMasterLiteData()
        {
            List<string> dataList = new List<string>();

            int currAccOID = -1;

            // The indexer needs the CST key to exist, or it throws before any request is made. A
            // null value, or an object that is not NSCurrAcc, leaves currAccOID at -1.
            if (Application.Current.Properties["CST"] != null)
            {
                NSCurrAcc cst = (Application.Current.Properties["CST"] as NSCurrAcc);
                if (cst != null)
                {
                    currAccOID = cst.OID;
                }
            }


            Uri uri = new Uri(string.Format(restUrl, "NSMasterLightSync", "Get?currAccOID=" + currAccOID.ToString()));

                
            // The Insert log entry is written before the request, so it records the attempt and
            // the customer id even when the call then fails.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "SyncLiteData() => " + currAccOID.ToString(), null, null);

            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;

                    dataList = (List<string>)DependencyService.Get<IDeCompression>().ToObject(JsonConvert.DeserializeObject<byte[]>(content));
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("NSMasterLightSync(), " + err.Message);
            }
            return dataList;
        }

        /// <summary>
        /// The same customer scoping and logging as GetMasterLiteData, but against
        /// WMS/GetWMSSyncData. It uses its own log text and reports failures as NSWMSLightSync().
        /// </summary>
        public List<string> GetMasterWMSLiteData()
        {
            List<string> dataList = new List<string>();

            int currAccOID = -1;

            if (Application.Current.Properties["CST"] != null)
            {
                NSCurrAcc cst = (Application.Current.Properties["CST"] as NSCurrAcc);
                if (cst != null)
                {
                    currAccOID = cst.OID;
                }
            }


            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetWMSSyncData?currAccOID=" + currAccOID.ToString()));

            AppVALVIVIO.odService.AddSystemLog(enumLogType.Insert, ODataService.enumMNo.GetSync, null, "WMSSyncLiteData() => " + currAccOID.ToString(), null, null);


            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;

                    dataList = (List<string>)DependencyService.Get<IDeCompression>().ToObject(JsonConvert.DeserializeObject<byte[]>(content));
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("NSWMSLightSync(), " + err.Message);
            }
            return dataList;
        }

        /// <summary>
        /// Uses the same JSON byte array and decompression path as GetMasterData, but casts the
        /// payload to List&lt;string[]&gt;. A payload of any other type throws
        /// InvalidCastException, wrapped as GetDataViewData().
        /// </summary>
        public List<string[]> GetDataViewData()
        {
            List<string[]> dataList = new List<string[]>();

            Uri uri = new Uri(string.Format(restUrl, "NSMDV", "Get"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;

                    dataList = (List<string[]>)DependencyService.Get<IDeCompression>().ToObject(JsonConvert.DeserializeObject<byte[]>(content));
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetDataViewData(), " + err.Message);
            }
            return dataList;
        }

        /// <summary>
        /// Uploads a file as Base64 text together with its name and returns the items the server
        /// parsed from it. A failed status returns null; a transport or JSON error is wrapped and
        /// thrown. An empty JSON array gives an empty list, not null.
        /// </summary>
        public List<NSExcelItem> GetExcelItems(string fileName, string base64String)
        {
            string json = JsonConvert.SerializeObject(new raExcelRequest()
            {
                FileName = fileName,
                Base64String = base64String
            });

            List<NSExcelItem> result = new List<NSExcelItem>();

            Uri uri = new Uri(string.Format(restUrl, "ExcelImport", "GetExcelItems"));
            HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string v = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSExcelItem>>(v);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetExcelItems(), " + err.Message);
            }

            return result;
        }

        /// <summary>
        /// Posts one activity as JSON. It returns true only after a success status and throws on
        /// every failure, so the bool never reads false. The inner "error" is caught by the
        /// method's own catch and rethrown as "PostActivity(), error".
        /// </summary>
        public bool PushActivity(raActivity activity)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(activity), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostActivity"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostActivity(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Sends the whole list in one request, so the batch shares one success or failure. An
        /// empty list is still posted as [] rather than skipped.
        /// </summary>
        public bool PushKMInfo(List<raKMInfo> kminfo)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(kminfo), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostKMInfo"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostKMInfo(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Posts to NSPush/PostProductSlip and reports only "error" on a failed status.
        /// PushWMSProductSlip posts the same type to WMS/PostProductSlip and surfaces the server's
        /// own error message instead.
        /// </summary>
        public bool PushProductSlip(raProductSlip slip)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(slip), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostProductSlip"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushProductSlip(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// PushExpense takes the same raCollection type but targets NSPush/PostExpense, so the
        /// method chosen, not the object, decides which action receives it.
        /// </summary>
        public bool PushCollection(raCollection collection)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(collection), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostCollection"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushCollection(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Posts the list to PostClosedTransactions in one request. As with the other list pushes,
        /// the result is true or an exception labelled PostClosedTransactions().
        /// </summary>
        public bool PushClosedTransactions(List<raUnCloseTransaction> collection)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(collection), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostClosedTransactions"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostClosedTransactions(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Visit histories go in one JSON array. A failed status or transport error throws,
        /// labelled PushVisitHistory().
        /// </summary>
        public bool PushVisitHistory(List<raVisitHistory> histories)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(histories), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostVisitHistory"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushVisitHistory(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// The action is PostSkipReasons, while the message label reads PushSkipReasons(). Both
        /// names are fixed strings in this method.
        /// </summary>
        public bool PushSkipReason(List<raSkipReason> reasons)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(reasons), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostSkipReasons"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PushSkipReasons(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Posts the notes list to PostVisitNotes. Failures are labelled PushVisitNotes(), and
        /// success returns true.
        /// </summary>
        public bool PushVisitNote(List<raVisitNote> notes)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(notes), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostVisitNotes"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PushVisitNotes(), " + err.Message);
            }
            return true;
        }


        /// <summary>
        /// Duty answers go to PostDutyAnswers as one array. The result is true or an exception
        /// labelled PushDutyAnswer().
        /// </summary>
        public bool PushDutyAnswer(List<raDutyAnswer> answers)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(answers), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostDutyAnswers"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PushDutyAnswer(), " + err.Message);
            }
            return true;
        }


        /// <summary>
        /// Sends field survey answers to PostFieldSurveyAnswers. This is the only push here that
        /// reads the body of a failed response before throwing.
        /// </summary>
        public bool PushFieldsurveyAnswer(List<raFieldSurveyAnswer> answers)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(answers), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostFieldSurveyAnswers"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // The body read here is thrown, but the bare catch just below catches that
                    // exception too and throws "error" instead. Callers therefore always see
                    // "PostFieldSurveyAnswers(), error", never the body text.
                    try
                    {
                        string kk = response.Content.ReadAsStringAsync().Result;
                        throw new Exception(kk);
                    }
                    catch
                    {
                        throw new Exception("error");
                    }

                }
            }
            catch (Exception err)
            {
                throw new Exception("PostFieldSurveyAnswers(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// The URL carries the action spelled PostCurrAccLocatons exactly as written here, so
        /// changing the spelling changes the route requested.
        /// </summary>
        public bool PushCurrAccLocations(List<raCurrAccLocation> locations)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(locations), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostCurrAccLocatons"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostCurrAccLocatons(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// raLocationTemp items are posted to NSPush/PostUserLocationHistory, under a method name
        /// that differs from the action.
        /// </summary>
        public bool PushLocationTemp(List<raLocationTemp> locations)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(locations), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostUserLocationHistory"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PushLocationTemp(), " + err.Message);
            }
            return true;
        }


        /// <summary>
        /// Field logs go to PostFieldLogs in one request. A failure throws, labelled
        /// PostFieldLogs().
        /// </summary>
        public bool PushFieldLog(List<raFieldLog> logs)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(logs), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostFieldLogs"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostFieldLogs(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Posts a new point and returns the int key the server sends back as a JSON string: a body
        /// of "42" gives 42. A failed status throws, labelled PostNewPoint().
        /// </summary>
        public int PushNewPoint(raNewPoint newPoint)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(newPoint), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostNewPoint"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string newKey = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
                    try
                    {
                        // Convert.ToInt32 maps a null string to 0, so a JSON null returns 0. Text
                        // that cannot be parsed, such as "abc", raises FormatException, which is
                        // swallowed, and the method then falls through to -1.
                        return Convert.ToInt32(newKey);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostNewPoint(), " + err.Message);
            }

            return -1;
        }

        /// <summary>
        /// The same key parsing as PushNewPoint, against NSPush/PostUpdateCurrAcc. PostUpdatePoint
        /// targets the differently named controller NSNewCurrAcc with the same action name.
        /// </summary>
        public int PushUpdateCurrAcc(raNewPoint newPoint)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(newPoint), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostUpdateCurrAcc"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string newKey = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
                    try
                    {
                        return Convert.ToInt32(newKey);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostUpdateCurrAcc(), " + err.Message);
            }

            return -1;
        }

        /// <summary>
        /// Sends the point to NSNewCurrAcc/CheckNewCurrAcc and returns the server's
        /// NSCurrAccCheckResult. Every path either returns that result or throws, so there is no
        /// fallback value.
        /// </summary>
        public NSCurrAccCheckResult CheckNewPoint(raNewPoint newPoint)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(newPoint), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSNewCurrAcc", "CheckNewCurrAcc"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string newResult = response.Content.ReadAsStringAsync().Result;
                    return JsonConvert.DeserializeObject<NSCurrAccCheckResult>(newResult);
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("CheckNewPoint(), " + err.Message);
            }
        }

        /// <summary>
        /// Creates the point through NSNewCurrAcc/PostNewCurrAcc and returns the whole check
        /// result, where PushNewPoint returns only an int key. Failures are labelled
        /// PostNewPoint2().
        /// </summary>
        public NSCurrAccCheckResult PostNewPoint(raNewPoint newPoint)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(newPoint), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSNewCurrAcc", "PostNewCurrAcc"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string newResult = response.Content.ReadAsStringAsync().Result;
                    return JsonConvert.DeserializeObject<NSCurrAccCheckResult>(newResult);
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostNewPoint2(), " + err.Message);
            }
        }

        /// <summary>
        /// Its catch uses the same label as PostNewPoint, so a message starting with
        /// "PostNewPoint2()" can come from either method.
        /// </summary>
        public NSCurrAccCheckResult PostUpdatePoint(raNewPoint newPoint)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(newPoint), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSNewCurrAcc", "PostUpdateCurrAcc"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    string newResult = response.Content.ReadAsStringAsync().Result;
                    return JsonConvert.DeserializeObject<NSCurrAccCheckResult>(newResult);
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostNewPoint2(), " + err.Message);
            }
        }

        /// <summary>
        /// A success body is not read. A failed status throws and is rethrown as "PostUserAvatar(),
        /// error", so the method returns either true or an exception.
        /// </summary>
        public bool PushUserAvatar(raUserAvatar userAvatar)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(userAvatar), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostUserAvatar"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    // ignored
                }
                else
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostUserAvatar(), " + err.Message);
            }

            return true;
        }

        /// <summary>
        /// Unlike most pushes, a failed status here returns false instead of throwing. Only
        /// transport or serialization errors throw.
        /// </summary>
        public bool PushUserMobilInfo(raUserMobilInfo userMobilInfo)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(userMobilInfo), Encoding.UTF8,
                "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostUserMobilInfo"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (response.IsSuccessStatusCode)
                {
                    // ignored
                }
                else
                {
                    return false;
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushUserMobilInfo(), " + err.Message);
            }

            return true;
        }

        /// <summary>
        /// The id travels in the query string with no request body. It is appended without
        /// encoding, so characters such as &amp; or # in it would change how the URI is parsed. A
        /// failed status returns false.
        /// </summary>
        public bool PushUserDeviceID(string deviceID)
        {
            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostUserDeviceID?deviceID=" + deviceID));
            try
            {
                // Passing null content sends a POST with no body, so the server receives only the
                // URL and the shared headers.
                HttpResponseMessage response = client.PostAsync(uri, null).Result;
                if (response.IsSuccessStatusCode)
                {
                    // ignored
                }
                else
                {
                    return false;
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushUserDeviceID(), " + err.Message);
            }

            return true;
        }

        /// <summary>
        /// Posts one master record object, not a list, to PostFieldMDOData. The result is true or
        /// an exception labelled PostFieldMDOData().
        /// </summary>
        public bool PushFieldMDODatas(raFieldMDODataMaster data)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostFieldMDOData"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostFieldMDOData(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// One work order transaction per request. A failure is thrown and labelled
        /// PostWorkOrderTransaction().
        /// </summary>
        public bool PushWorkOrderTransaction(raWorkOrderTransaction data)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostWorkOrderTransaction"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostWorkOrderTransaction(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Posts a single proposal. A failed status throws "PostProposal(), error".
        /// </summary>
        public bool PushProposal(raProposal data)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostProposal"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostProposal(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// Reuses raCollection as the payload type for expenses. Only the action, PostExpense,
        /// separates this from PushCollection.
        /// </summary>
        public bool PushExpense(raCollection collection)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(collection), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSPush", "PostExpense"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushExpense(), " + err.Message);
            }
            return true;
        }

        #endregion

        #region [ Custom Functions ]

        #region [ RRR ]

        /// <summary>
        /// Reads the active route plan requests through the shared client. It returns null on a
        /// failed status, and a body of JSON null also yields null, so the result alone cannot tell
        /// the two apart.
        /// </summary>
        public List<NSRoutePlanRequest> RRR_GetRoutePlanRequests()
        {
            List<NSRoutePlanRequest> requests = null;

            Uri uri = new Uri(string.Format(restUrl, "RoutePlanRequest", "GetUserActiveRoutePlanRequests"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    requests = JsonConvert.DeserializeObject<List<NSRoutePlanRequest>>(result);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("RRR_GetRoutePlanRequests(), " + err.Message);
            }
            return requests;
        }

        /// <summary>
        /// The same null-on-failure rule as RRR_GetRoutePlanRequests. The route definitions come
        /// back as code and name pairs.
        /// </summary>
        public List<NSCodeNameObject> RRR_GetRouteDefs()
        {
            List<NSCodeNameObject> requests = null;

            Uri uri = new Uri(string.Format(restUrl, "RoutePlanRequest", "GetUserActiveRouteDefs"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    requests = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(result);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("RRR_GetRouteDefs(), " + err.Message);
            }
            return requests;
        }

        /// <summary>
        /// Refreshes the company and branch headers before posting, so the request carries the ids
        /// currently stored under ACMP and ABCH. A missing entry there throws before the try,
        /// without a label.
        /// </summary>
        public bool RRR_AddRequest(raRoutePlanRequest req)
        {
            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "RoutePlanRequest", "SetUserActiveRoutePlanRequests"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("RRR_AddRequest(), " + err.Message);
            }

            return true;
        }

        #endregion

        #region [ WMS ]

        /// <summary>
        /// Refreshes company and branch first. criteria is concatenated without encoding, so a
        /// value holding &amp; or # is split or cut by the URI parser. A failed status returns
        /// null.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetCurrAccList(string criteria)
        {
            List<NSCodeNameObject> result = null;

            SetClientHeaderCompanyBranch();
            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetCurrAccList?criteria=" + criteria));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetCurrAccList(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Does not refresh the headers, so it sends whatever company and branch the shared client
        /// last received, which is "0" if none was ever set.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetProductManufacturersAndSerialStates()
        {
            List<NSCodeNameObject> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetProductManufacturesAndSerialStates"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetProductManufacturersAndSerialStates(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Both numbers are written with ToString(); type is passed through as a plain integer for
        /// the server to interpret. The company and branch headers are refreshed first.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetOrderSlipList(int currAccOID, int type)
        {
            List<NSCodeNameObject> result = null;

            SetClientHeaderCompanyBranch();
            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetOrderSlipList?currAccOID=" + currAccOID.ToString() + "&type=" + type.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetOrderSlipList(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// oids is inserted as one raw string, so any separator between ids must already be in the
        /// form the server expects.
        /// </summary>
        public List<raProductTransaction> WMS_GetOrderSlipItems(string oids)
        {
            List<raProductTransaction> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetOrderSlipItemList?oids=" + oids));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raProductTransaction>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetOrderSlipItems(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// shippingOrderOID is passed as text and product as an int. The failure label is
        /// GetShippingOrderItemInfo(), after the action rather than the method name.
        /// </summary>
        public raProductTransaction WMS_GetOrderSlipItemInfo(int product, string shippingOrderOID)
        {
            raProductTransaction result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetShippingOrderItemInfo?product=" + product.ToString()
                + "&shippingOrderOID=" + shippingOrderOID));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<raProductTransaction>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetShippingOrderItemInfo(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Refreshes company and branch, then posts one transaction to PostShippingOrderItemLoad. A
        /// failed status throws "PostShippingOrderItemLoad(), error".
        /// </summary>
        public bool WMS_PostShippingOrderLoad(raProductTransaction tr)
        {

            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(tr), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostShippingOrderItemLoad"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }
            }
            catch (Exception err)
            {
                throw new Exception("PostShippingOrderItemLoad(), " + err.Message);
            }
            return true;
        }

        /// <summary>
        /// all chooses GetCurrAccRouteAllList over GetCurrAccRouteList. Both actions take the same
        /// Criteria and RouteDefID query, and criteria is concatenated unencoded.
        /// </summary>
        public List<NSCodeNameObject> GetCurrAccListRoute(string criteria, int routeDefID, bool all)
        {
            List<NSCodeNameObject> result = null;

            String uriString = "";

            if (all)
            {
                uriString = string.Format(restUrl, "RoutePlanRequest", "GetCurrAccRouteAllList?Criteria=" + criteria + "&RouteDefID=" + routeDefID.ToString());
            }
            else
            {
                uriString = string.Format(restUrl, "RoutePlanRequest", "GetCurrAccRouteList?Criteria=" + criteria + "&RouteDefID=" + routeDefID.ToString());
            }


            Uri uri = new Uri(uriString);
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetCurrAccListRoute(), " + err.Message);
            }
            return result;
        }


        /// <summary>
        /// Returns the customer record as a plain list of strings. Reading a field means knowing
        /// its position in the list the server sends.
        /// </summary>
        public List<string> WMS_GetCurrAcc(int Oid)
        {
            List<string> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetCurrAcc?Oid=" + Oid.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<string>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetCurrAcc(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// On a failed status the body is parsed as NSApiError and its Message becomes the
        /// exception text. Without a message the text is "Error". The catch rethrows only the
        /// message, with no label, so callers see the server's wording directly.
        /// </summary>
        public bool PushWMSProductSlip(raProductSlip slip)
        {
            HttpContent content = new StringContent(JsonConvert.SerializeObject(slip), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostProductSlip"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // If the failure body is not JSON, this parse throws first, and the JSON
                    // reader's message is what leaves the method.
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }

                    throw new Exception("Error");
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
            return true;
        }


        /// <summary>
        /// Items of a shipping order keyed by oid. A failed status returns null, and errors are
        /// labelled WMS_GetShippingOrderItems().
        /// </summary>
        public List<raProductTransaction> WMS_GetShippingOrderItems(string oid)
        {
            List<raProductTransaction> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetShippingItems?oid=" + oid));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raProductTransaction>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetShippingOrderItems(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Lists the slips of a shipping order as code and name pairs. The result is null on a
        /// failed status.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetShippingOrderSlipList(string oid)
        {
            List<NSCodeNameObject> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetShippingOrderSlipList?oid=" + oid));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetShippingOrderSlipList(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads GetECAssignedOrderItems; the query key here is Oid, while its sibling methods send
        /// oid.
        /// </summary>
        public List<raProductTransaction> WMS_GetShippingOrderSlipRead(string oid)
        {
            List<raProductTransaction> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetECAssignedOrderItems?Oid=" + oid));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raProductTransaction>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetShippingOrderSlipRead(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Takes no parameters and does not refresh the headers. The result is null on a failed
        /// status.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetIncompleteReason()
        {

            List<NSCodeNameObject> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetIncompleteReasons"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetIncompleteReason(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Refreshes company and branch, then reads the orders from GetECOrders. A failed status
        /// returns null.
        /// </summary>
        public List<raECSlip> WMS_GetECSlips()
        {
            List<raECSlip> result = null;

            SetClientHeaderCompanyBranch();
            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetECOrders"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raECSlip>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetECSlips(), " + err.Message);
            }
            return result;
        }


        /// <summary>
        /// The same as WMS_GetECSlips, against GetECAssignedOrderList.
        /// </summary>
        public List<raECSlip> WMS_GetECReadSlips()
        {
            List<raECSlip> result = null;

            SetClientHeaderCompanyBranch();
            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetECAssignedOrderList"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raECSlip>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetECReadSlips(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// A failed status throws only when the body parses to an NSApiError with a message.
        /// Otherwise the method returns normally, exactly as after a success. The spelling Assing
        /// is part of the route.
        /// </summary>
        public void PushECAssingOrderRead(raProductTransaction transaction)
        {

            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(transaction), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostECAssingOrderItem"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// The same error rule as PushECAssingOrderRead: a failure without a server message does
        /// not throw. The request goes to the PostECAssingOrderItemRemove action.
        /// </summary>
        public void PushECAssingOrderReadRemove(raProductTransaction transaction)
        {

            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(transaction), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostECAssingOrderItemRemove"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// The slip id rides in the IDNo field of an otherwise default raProductSerial. A failed
        /// status always throws, using the server's message if there is one and "Error" otherwise.
        /// </summary>
        public void PushECOrderStateDelivered(string Oid)
        {

            SetClientHeaderCompanyBranch();

            raProductSerial newSerial = new raProductSerial()
            {
                IDNo = Oid
            };

            HttpContent content = new StringContent(JsonConvert.SerializeObject(newSerial), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostECSlipSetDelivered"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }
                    throw new Exception("Error");
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Flattens the serial's object references to their OIDs before posting. Product, CurrAcc,
        /// Manufacturer and SerialState are dereferenced before the try, so a null one throws
        /// NullReferenceException without a label. Only PrevCurrAcc may be null, which leaves that
        /// field at its default.
        /// </summary>
        public void PushProductSerial(NSProductSerial serial)
        {

            SetClientHeaderCompanyBranch();

            raProductSerial newSerial = new raProductSerial();
            newSerial.Product = serial.Product.OID;
            newSerial.CurrAcc = serial.CurrAcc.OID;
            if (serial.PrevCurrAcc != null)
            {
                newSerial.PrevCurrAcc = serial.PrevCurrAcc.OID;
            }
            newSerial.SerialNo = serial.SerialNo;
            newSerial.IDNo = serial.IDNo;
            newSerial.ManDate = serial.ManDate;
            // Manufacturer.OID is converted with Convert.ToInt32. A value that does not fit in an
            // int, or cannot be parsed, throws here, outside the try.
            newSerial.Manufacturer = Convert.ToInt32(serial.Manufacturer.OID);
            newSerial.SerialState = serial.SerialState.OID;
            newSerial.TestDate = serial.TestDate;


            HttpContent content = new StringContent(JsonConvert.SerializeObject(newSerial), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostProductSerial"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // The same NSApiError handling as PushWMSProductSlip: the server's message if
                    // present, else "Error", rethrown without a label.
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }
                    throw new Exception("Error");
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Sends only SerialNo and the new state's OID. The other fields of raProductSerial are
        /// serialized at their defaults.
        /// </summary>
        public void PushProductSerialState(NSProductSerial serial)
        {

            SetClientHeaderCompanyBranch();

            raProductSerial newSerial = new raProductSerial();
            newSerial.SerialNo = serial.SerialNo;
            newSerial.SerialState = serial.SerialState.OID;

            HttpContent content = new StringContent(JsonConvert.SerializeObject(newSerial), Encoding.UTF8, "application/json");
            Uri uri = new Uri(string.Format(restUrl, "WMS", "PostProductSerialState"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    NSApiError result = JsonConvert.DeserializeObject<NSApiError>(response.Content.ReadAsStringAsync().Result);
                    if (result != null)
                    {
                        if (!string.IsNullOrEmpty(result.Message))
                        {
                            throw new Exception(result.Message);
                        }
                    }
                    throw new Exception("Error");
                }
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// serialNo is appended unencoded to the query. The result is null on a failed status, and
        /// errors are labelled PullProductSerial().
        /// </summary>
        public raProductSerial PullProductSerial(string serialNo)
        {
            raProductSerial result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetProductSerial?serialNo=" + serialNo));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<raProductSerial>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("PullProductSerial(), " + err.Message);
            }
            return result;
        }

        // The units of a product as the server knows them (a product not yet in the local master data).
        public async Task<List<NSProductUnit>> PullProductUnits(int product)
        {
            // Awaits the request instead of blocking on .Result. A failed status returns null, and
            // exceptions are wrapped as PullProductUnits().
            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetProductUnits?product=" + product.ToString()));
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                if (!response.IsSuccessStatusCode)
                    return null;
                return JsonConvert.DeserializeObject<List<NSProductUnit>>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception err)
            {
                throw new Exception("PullProductUnits(), " + err.Message);
            }
        }

        /// <summary>
        /// Proposal slips for one customer, as code and name pairs. The result is null on a failed
        /// status.
        /// </summary>
        public List<NSCodeNameObject> WMS_GetProposalSlipList(int currAccOID)
        {
            List<NSCodeNameObject> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetProposalSlipList?currAccOID=" + currAccOID.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetProposalSlipList(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Its catch uses the label WMS_GetShippingOrderItems(), so that text can come from this
        /// method as well.
        /// </summary>
        public List<raProductTransaction> WMS_GetProposalSlipItems(string oid)
        {
            List<raProductTransaction> result = null;

            Uri uri = new Uri(string.Format(restUrl, "WMS", "GetProposalSlipItems?oid=" + oid));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string responseResult = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<raProductTransaction>>(responseResult);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("WMS_GetShippingOrderItems(), " + err.Message);
            }
            return result;
        }

        #endregion

        #region [ ToGO ]

        /// <summary>
        /// Needs an NSUser under USR, and the company and branch entries for the header refresh. A
        /// missing or wrong-typed entry throws before the try. The markers are those the server
        /// returns for that user within distanceKM of the given point.
        /// </summary>
        public List<NSToGOMarker> GetToGoMarkers(double latitude, double longitude, int distanceKM)
        {
            List<NSToGOMarker> result = null;

            SetClientHeaderCompanyBranch();

            NSUser currUser = Application.Current.Properties["USR"] as NSUser;
            // The coordinates go through the current culture's ToString, and then any comma
            // becomes a dot. For example, 41,5 under a comma-decimal culture is sent as 41.5, so
            // the query always uses a dot.
            Uri uri = new Uri(string.Format(restUrl, "ToGo", string.Format("GetMapMarkers?userOid={0}&latitude={1}&longitude={2}&distanceKM={3}", 
                currUser.OId.ToString(), latitude.ToString().Replace(",", "."), longitude.ToString().Replace(",", "."), distanceKM.ToString())));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSToGOMarker>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetToGoMarkers(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Refreshes company and branch, then lists the POI reports. A failed status returns null.
        /// </summary>
        public List<NSMobileReport> GetToGoPoiReports()
        {
            List<NSMobileReport> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetPoiReports"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSMobileReport>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetToGoPoiReports(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Its failure label reads GetStaffReports(), the same text GetGeneralReports uses.
        /// </summary>
        public List<NSMobileReport> GetToGoStaffReports()
        {
            List<NSMobileReport> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetStaffReports"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSMobileReport>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetStaffReports(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Card data for one POI by Oid. The result is null on a failed status, and the headers are
        /// refreshed first.
        /// </summary>
        public NSToGoPoiCardInfo GetToGoPoiCardInfo(int Oid)
        {
            NSToGoPoiCardInfo result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetPoiCardInfo?Oid=" + Oid.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<NSToGoPoiCardInfo>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetToGoPoiCardInfo(), " + err.Message);
            }
            return result;

        }

        /// <summary>
        /// The staff responsible for a customer, as code and name pairs. The result is null on a
        /// failed status.
        /// </summary>
        public List<NSCodeNameObject> GetToGoStaffPoiResponsibles(int currAccOID)
        {
            List<NSCodeNameObject> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetToGoStaffPoiResponsibles?currAccOID=" + currAccOID.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSCodeNameObject>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetToGoStaffPoiResponsibles(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// The current user's duties come from the headers alone, since no id is sent. A failed
        /// status returns null.
        /// </summary>
        public List<NSToGoDutyList> GetToGOMyDutyList()
        {
            List<NSToGoDutyList> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetMyDuties"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSToGoDutyList>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetMyDuties(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads one duty by Oid after refreshing the headers. The result is null on a failed
        /// status.
        /// </summary>
        public NSToGoDuty GetToGOMyDuty(int Oid)
        {
            NSToGoDuty result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "ToGo", "GetMyDuty?Oid=" + Oid.ToString()));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<NSToGoDuty>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetToGOMyDuty(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// The controller is written ToGO here and ToGo elsewhere in this region. A failed status
        /// throws "PushToGOMyDuty(), error".
        /// </summary>
        public void PushToGOMyDuty(NSToGoDuty duty)
        {
            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(duty), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "ToGO", "PostMyDuty"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PushToGOMyDuty(), " + err.Message);
            }

        }

        #endregion

        #region [ NSReport ]

        /// <summary>
        /// Visit reports under the selected company and branch. The result is null on a failed
        /// status.
        /// </summary>
        public List<NSMobileReport> GetVisitReports()
        {
            List<NSMobileReport> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "NSReport", "GetVisitReports"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSMobileReport>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetVisitReports(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Its catch label is GetStaffReports(), so that message can also come from here.
        /// </summary>
        public List<NSMobileReport> GetGeneralReports()
        {
            List<NSMobileReport> result = null;

            SetClientHeaderCompanyBranch();

            Uri uri = new Uri(string.Format(restUrl, "NSReport", "GetGeneralReports"));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<List<NSMobileReport>>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetStaffReports(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the report as bytes decoded from a Base64 JSON string. The result is null on a
        /// failed status.
        /// </summary>
        public byte[] GetXtraReportPdfStream(string oid)
        {
            SetClientHeaderCompanyBranch();

            NSUser user = Application.Current.Properties["USR"] as NSUser;

            Uri uri = new Uri(string.Format(restUrl, "NSReport", string.Format("GetXtraReportPdfStream?Oid={0}", oid)));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    return JsonConvert.DeserializeObject<byte[]>(resultRequest);
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetXtraReportPdfStream(), " + err.Message);
            }

        }

        /// <summary>
        /// Returns the raw body text without JSON decoding. Whatever the server sends, including
        /// surrounding quotes if it sends a JSON string, reaches the caller unchanged.
        /// </summary>
        public string GetXtraReportHtml(string oid, string objectOid)
        {
            SetClientHeaderCompanyBranch();

            NSUser user = Application.Current.Properties["USR"] as NSUser;


            Uri uri = new Uri(string.Format(restUrl, "NSReport", string.Format("GetXtraReport?Oid={0}&objectOid={1}", oid, objectOid)));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    return resultRequest;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetXtraReportPdfStream(), " + err.Message);
            }
        }

        /// <summary>
        /// Also returns raw text rather than bytes, unlike GetXtraReportPdfStream. Both oid and
        /// objectOid go into the query unencoded.
        /// </summary>
        public string GetXtraReportPDF(string oid, string objectOid)
        {
            SetClientHeaderCompanyBranch();

            NSUser user = Application.Current.Properties["USR"] as NSUser;

            Uri uri = new Uri(string.Format(restUrl, "NSReport", string.Format("GetXtraReportPDF?Oid={0}&objectOid={1}", oid, objectOid)));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    return resultRequest;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetXtraReportPDF(), " + err.Message);
            }
        }

        #endregion

        #region [ NSWorkOrder ]

        /// <summary>
        /// Comments of one work order, keyed by OID. Unlike most reads, a failed status throws,
        /// with the status name in the message.
        /// </summary>
        public List<raWorkOrderComment> GetWorkOrderComments(string OID)
        {
            List<raWorkOrderComment> sales = null;

            Uri uri = new Uri(string.Format(restUrl, "NSWorkOrder", string.Format("GetComments?OID={0}", OID)));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    sales = JsonConvert.DeserializeObject<List<raWorkOrderComment>>(content);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetWorkOrderComments(), " + err.Message);
            }
            return sales;
        }

        public List<raWorkOrderComment> GetNewWorkOrderComments(string OID, DateTime actualDate)
        {
            List<raWorkOrderComment> sales = null;

            // actualDate is formatted as yyyy-MM-dd HH:mm, so seconds are dropped and the server
            // receives minute precision. The space between date and time is part of the query
            // value.
            Uri uri = new Uri(string.Format(restUrl, "NSWorkOrder", string.Format("GetNewComments?OID={0}&actualDate={1}", OID, string.Format("{0:yyyy-MM-dd HH:mm}", actualDate))));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    sales = JsonConvert.DeserializeObject<List<raWorkOrderComment>>(content);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetNewWorkOrderComments(), " + err.Message);
            }
            return sales;
        }

        /// <summary>
        /// Refreshes company and branch, then posts one comment. A failed status throws
        /// "PostWorkOrderComment(), error".
        /// </summary>
        public void PostWorkOrderComment(raWorkOrderComment comment)
        {
            SetClientHeaderCompanyBranch();

            HttpContent content = new StringContent(JsonConvert.SerializeObject(comment), Encoding.UTF8, "application/json");

            Uri uri = new Uri(string.Format(restUrl, "NSWorkOrder", "PostComment"));
            try
            {
                HttpResponseMessage response = client.PostAsync(uri, content).Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("error");
                }

            }
            catch (Exception err)
            {
                throw new Exception("PostWorkOrderComment(), " + err.Message);
            }

        }

        #endregion

        #region [ NSNotification ]

        /// <summary>
        /// receiver goes into the query as given. A failed status throws with the status name.
        /// </summary>
        public NSNotification GetNotification(string receiver)
        {
            NSNotification result = null;

            Uri uri = new Uri(string.Format(restUrl, "NSNotification", string.Format("GetNotification?receiver={0}", receiver)));
            try
            {
                HttpResponseMessage response = client.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    string resultRequest = response.Content.ReadAsStringAsync().Result;
                    result = JsonConvert.DeserializeObject<NSNotification>(resultRequest);
                }
                else
                {
                    throw new Exception(RestStatusError(response.StatusCode.ToString()));
                }

            }
            catch (Exception err)
            {
                throw new Exception("GetNotification(), " + err.Message);
            }
            return result;
        }

        #endregion

        #region [ GALDAVIK ]

        /// <summary>
        /// Queries a caller-supplied URL with currAccCode appended, on a fresh client that carries
        /// none of the session headers. Both dates start as today and the code as empty, and a
        /// failed status returns those defaults untouched.
        /// </summary>
        public GALDAVIKCurrAccShipmentDateResultEx Custom_GALDAVIK_GetShipmentDate(string currAccCode, string url)
        {
            GALDAVIKCurrAccShipmentDateResultEx result = new GALDAVIKCurrAccShipmentDateResultEx()
            {
                SevkTarihi = DateTime.Today,
                G2MSevkTarihi = DateTime.Today,
                G2MDepoKodu = ""
            };

            HttpClient orderClient = new HttpClient();
            orderClient.Timeout = TimeSpan.FromMinutes(15);
            orderClient.MaxResponseContentBufferSize = 20000000;

            // url and currAccCode are concatenated as given, so url must already end exactly where
            // the code belongs.
            Uri uri = new Uri(url + currAccCode);
            try
            {
                HttpResponseMessage response = orderClient.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    var k = Newtonsoft.Json.JsonConvert.DeserializeObject<GALDAVIKCurrAccShipmentDateResult>(response.Content.ReadAsStringAsync().Result);

                    // Each date string is read by position: characters 0-3 give the year, 4-5 the
                    // month and 6-7 the day, with the time set to zero. A string shorter than
                    // eight characters, or a non-numeric or null one, throws, and the catch wraps
                    // that error.
                    result.SevkTarihi = new DateTime(
                        Convert.ToInt32(k.SevkTarihi.Substring(0, 4)),
                        Convert.ToInt32(k.SevkTarihi.Substring(4, 2)),
                        Convert.ToInt32(k.SevkTarihi.Substring(6, 2)),
                        0, 0, 0);

                    result.G2MSevkTarihi = new DateTime(
                        Convert.ToInt32(k.G2MSevkTarihi.Substring(0, 4)),
                        Convert.ToInt32(k.G2MSevkTarihi.Substring(4, 2)),
                        Convert.ToInt32(k.G2MSevkTarihi.Substring(6, 2)),
                        0, 0, 0);


                    result.G2MDepoKodu = k.G2MDepoKodu;
                }
                else
                {
                    return result;
                }
            }
            catch (Exception err)
            {
                throw new Exception("Custom_GALDAVIK_GetShipmentDate(), " + err.Message);
            }
            return result;
        }

        /// <summary>
        /// Calls a caller-supplied URL on its own client and returns the body as a double. A failed
        /// status returns 0, the same value a real zero score would give.
        /// </summary>
        public double Custom_GALDAVIK_GetPoint(string currAccCode, string url)
        {
            double result = 0;

            HttpClient orderClient = new HttpClient();
            orderClient.Timeout = TimeSpan.FromMinutes(15);
            orderClient.MaxResponseContentBufferSize = 20000000;

            Uri uri = new Uri(url + currAccCode);
            try
            {
                HttpResponseMessage response = orderClient.GetAsync(uri).Result;
                if (response.IsSuccessStatusCode)
                {
                    // The body must be a bare JSON number. Any other content makes
                    // DeserializeObject throw, and the catch wraps that error as
                    // Custom_GALDAVIK_GetPoint().
                    result = (double)Newtonsoft.Json.JsonConvert.DeserializeObject<double>(response.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception err)
            {
                throw new Exception("Custom_GALDAVIK_GetPoint(), " + err.Message);
            }
            return result;
        }

        #endregion

        #endregion
    }
}
