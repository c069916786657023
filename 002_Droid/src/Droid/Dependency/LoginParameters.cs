/*
 * Keeps login and app data as plain text files in the MyDocuments folder. It stores a last-login
 * file, a copy per portal and user named after RestUrl plus UserName, a portal list of "url|user"
 * lines, base64 avatars, and two lists of alarm lines. Each Save rewrites its whole file. Each
 * Load returns null or an empty list when the file is absent. The login files depend on line
 * order, so SaveParameters and both LoadParameters overloads must keep the same eight-line layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using teltaRia.Core.Data;

namespace teltaRia.Droid.Dependency
{
    public class LoginParameters : ILoginParameters
    {
        const string fileParam = "loginparams.sfa";
        const string fileAvatar = "avatar.sfa";
        const string filePortal = "portal.sfa";
        const string alarmData = "woalarms.sfa";
        const string alarmAppData = "appalarms.sfa";

        /// <summary>
        /// Scans the portal list for RestUrl. If a line has the same url and user, the file is left
        /// untouched. A line with the same url but another user is dropped, and the list is
        /// rewritten with the current pair last. Example: the file holds "a|u1" and "b|u2"; logging
        /// in as b with u3 gives "a|u1" then "b|u3", while logging in as a with u1 changes nothing.
        /// </summary>
        public bool UpdatePortalInfo(LoginParams loginParams)
        {
            bool isIn = false;
            List<string> lines = new List<string>();

            string filePortalPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), filePortal);
            if (File.Exists(filePortalPath))
            {
                using (StreamReader sr = new StreamReader(filePortalPath))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // After a full match, later lines aren't copied; they don't need to be,
                        // because the file is then not rewritten.
                        if (!isIn)
                        {
                            string[] par = line.Split('|');
                            if (par[0] == loginParams.RestUrl)
                            {
                                isIn = true;
                                // A line with the same url and another user is neither kept nor
                                // added to lines, so the rewrite replaces it.
                                if (par[1] != loginParams.UserName)
                                {
                                    isIn = false;
                                }
                            }
                            else
                            {
                                lines.Add(line);
                            }
                        }
                    }
                    sr.Close();
                }
            }

            if (!isIn)
            {
                // StreamWriter without append truncates the file, so the list is rebuilt from the
                // kept lines with the current pair added at the end.
                using (StreamWriter sw = new StreamWriter(filePortalPath))
                {
                    foreach (string line in lines)
                    {
                        sw.WriteLine(line);
                    }
                    
                    sw.WriteLine(loginParams.RestUrl + "|" + loginParams.UserName);
                }
            }
            
            // The result is true on every path that returns; read and write errors surface as
            // exceptions instead.
            return true;
        }

        /// <summary>
        /// Returns the raw "url|user" lines for the caller to split. Any I/O error is swallowed, so
        /// the caller gets the lines read so far, or an empty list.
        /// </summary>
        public List<string> GetPortalList()
        {
            List<string> list = new List<string>();
            try
            {
                string filePortalPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), filePortal);
                if (File.Exists(filePortalPath))
                {
                    using (StreamReader sr = new StreamReader(filePortalPath))
                    {
                        while (!sr.EndOfStream)
                        {
                            string line = sr.ReadLine();
                            list.Add(line);
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Writes the same eight lines to two files: the last-login file, and a file named RestUrl
        /// + UserName + ".sfa". The second file is the one LoadParameters(restUrl, userName) reads
        /// back for that pair.
        /// </summary>
        public void SaveParameters(LoginParams loginParams)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), fileParam)))
            {
                sw.WriteLine(loginParams.UserName);
                sw.WriteLine(loginParams.Password);
                sw.WriteLine(loginParams.RestUrl);
                sw.WriteLine(loginParams.DeviceId);
                sw.WriteLine(loginParams.UserId.ToString());
                sw.WriteLine(loginParams.Company.ToString());
                sw.WriteLine(loginParams.Branch.ToString());
                // RememberMe is stored as "1" or "0", and the loaders read it back by comparing
                // with "1".
                sw.WriteLine(loginParams.RememberMe ? "1" : "0");
            }
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), loginParams.RestUrl + loginParams.UserName + ".sfa")))
            {
                sw.WriteLine(loginParams.UserName);
                sw.WriteLine(loginParams.Password);
                sw.WriteLine(loginParams.RestUrl);
                sw.WriteLine(loginParams.DeviceId);
                sw.WriteLine(loginParams.UserId.ToString());
                sw.WriteLine(loginParams.Company.ToString());
                sw.WriteLine(loginParams.Branch.ToString());
                sw.WriteLine(loginParams.RememberMe ? "1" : "0");
            }
        }

        /// <summary>
        /// Reads the last-login file in the order SaveParameters writes it, and returns null if the
        /// file is missing. The Guid line isn't guarded, so a missing or malformed fifth line
        /// throws. A missing Company or Branch line converts to 0. Only non-numeric text makes both
        /// fields -1, even when Company alone parsed.
        /// </summary>
        public LoginParams LoadParameters()
        {
            LoginParams loginParams = null;
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), fileParam);
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    loginParams = new LoginParams();
                    loginParams.UserName = sr.ReadLine();
                    loginParams.Password = sr.ReadLine();
                    loginParams.RestUrl = sr.ReadLine();
                    loginParams.DeviceId = sr.ReadLine();
                    loginParams.UserId = new Guid(sr.ReadLine());
                    try
                    {
                        loginParams.Company = Convert.ToInt32(sr.ReadLine());
                        loginParams.Branch = Convert.ToInt32(sr.ReadLine());
                    }
                    catch
                    {
                        loginParams.Company = -1;
                        loginParams.Branch = -1;
                    }
                    try
                    {
                        // If the file ends before this line, ReadLine returns null, so RememberMe
                        // becomes false.
                        loginParams.RememberMe = sr.ReadLine() == "1" ? true : false;
                    }
                    catch
                    {
                    }
                }
            }
            return loginParams;
        }

        /// <summary>
        /// Same parsing as the parameterless overload, but reads the per-portal, per-user file
        /// named by concatenating restUrl and userName, so it finds what SaveParameters wrote for
        /// that pair.
        /// </summary>
        public LoginParams LoadParameters(string restUrl, string userName)
        {
            LoginParams loginParams = null;
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), restUrl + userName + ".sfa");
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    loginParams = new LoginParams();
                    loginParams.UserName = sr.ReadLine();
                    loginParams.Password = sr.ReadLine();
                    loginParams.RestUrl = sr.ReadLine();
                    loginParams.DeviceId = sr.ReadLine();
                    loginParams.UserId = new Guid(sr.ReadLine());
                    try
                    {
                        loginParams.Company = Convert.ToInt32(sr.ReadLine());
                        loginParams.Branch = Convert.ToInt32(sr.ReadLine());
                    }
                    catch
                    {
                        loginParams.Company = -1;
                        loginParams.Branch = -1;
                    }
                    try
                    {
                        loginParams.RememberMe = sr.ReadLine() == "1" ? true : false;
                    }
                    catch
                    {
                    }
                }
            }
            return loginParams;
        }

        /// <summary>
        /// Stores the avatar as one line. LoadAvatar reads only that first line, and gives null
        /// when the file is absent.
        /// </summary>
        public void SaveAvatar(string avatarBase64)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), fileAvatar)))
            {
                sw.WriteLine(avatarBase64);
            }
        }

        public string LoadAvatar()
        {
            string avatarBase64 = null;
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), fileAvatar);
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    avatarBase64 = sr.ReadLine();
                }
            }
            return avatarBase64;
        }

        /// <summary>
        /// Company avatars are keyed by id in the file name; for example, id 42 is stored in
        /// "avatar_42.sfa".
        /// </summary>
        public void SaveCompanyAvatar(int companyOID,string avatarBase64)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "avatar_" + companyOID.ToString() + ".sfa")))
            {
                sw.WriteLine(avatarBase64);
            }
        }

        public string LoadCompanyAvatar(int companyOID)
        {
            string avatarBase64 = null;
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "avatar_" + companyOID.ToString() + ".sfa");
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    avatarBase64 = sr.ReadLine();
                }
            }
            return avatarBase64;
        }

        /// <summary>
        /// Writes one entry per line. An entry that contains a line break is read back as several
        /// entries.
        /// </summary>
        public void SaveAlarmWorkOrderData(List<string> data)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), alarmData)))
            {
                for (int i = 0; i < data.Count; i++)
                {
                    sw.WriteLine(data[i]);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when no work-order alarm file exists yet.
        /// </summary>
        public List<string> LoadAlarmWorkOrderData()
        {
            List<string> data = new List<string>();
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), alarmData);
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    while (!sr.EndOfStream)
                    {
                        data.Add(sr.ReadLine());
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Uses the same line-per-entry format as the work-order alarms, in a separate file.
        /// </summary>
        public void SaveAlarmAppointmentData(List<string> data)
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), alarmAppData)))
            {
                for (int i = 0; i < data.Count; i++)
                {
                    sw.WriteLine(data[i]);
                }
            }
        }

        public List<string> LoadAlarmAppointmentData()
        {
            List<string> data = new List<string>();
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), alarmAppData);
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    while (!sr.EndOfStream)
                    {
                        data.Add(sr.ReadLine());
                    }
                }
            }
            return data;
        }
    }
}
