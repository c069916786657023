/*
 * Loads the field notifications that are active at the current time for one area and one customer
 * account from the local FieldNotification table. GetAvailableNotification builds an SQL string,
 * adding area and account filters depending on the requested area. It then maps each row to an
 * NSFieldNotification, turning the stored Base64 description into text through the platform
 * IDeCompression dependency service.
 */
using teltaRia.Core.Data;using teltaRia.Core.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Helpers
{
    /// <summary>
    /// One notification as returned by GetAvailableNotification. Area holds the area that was
    /// requested, not the stored column.
    /// </summary>
    public class NSFieldNotification
    {
        public int OID { get; set; }
        public string Description { get; set; }
        public enumFieldNotificationType Type { get; set; }
        public enumFieldNotificationArea Area { get; set; }
        public bool IsRegular { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Function { get; set; }
    }
    public class FieldNotificationHelper
    {
        public static List<NSFieldNotification> GetAvailableNotification(int currAcc, enumFieldNotificationArea area)
        {
            List<NSFieldNotification> ret = new List<NSFieldNotification>();
            // Both placeholders take the same timestamp, formatted to the minute, so a row matches
            // when StartDate <= now <= EndDate, inclusive at both ends.
            string query = string.Format("select OID, Description, StartDate, EndDate, Type, Area, IsRegular, Function " +
                "       from FieldNotification f " +
                "       where StartDate <= '{0}' and EndDate >= '{0}' ",
                string.Format("{0:yyyy-MM-dd HH:mm}", DateTime.Now));

            // All matches only rows stored with Area 0 and ignores currAcc.
            if (area == enumFieldNotificationArea.All)
            {
                query += " and Area = 0";
            }
            else
            {
                // Any other area also requires the notification to be linked to currAcc in
                // FieldNotificationCurrAcc.
                query += string.Format(" and Area = {0}" +
                    "       and OID in (select FieldNotification from FieldNotificationCurrAcc where CurrAcc = {1}) ",
                  (int)area, currAcc);

                if (area == enumFieldNotificationArea.OnRouteList)
                {
                    // On the route list, a notification drops out once FNUS has a row for this
                    // account and notification with Val above zero.
                    query += string.Format(" and (select count(*) from FNUS fnu where fnu.FieldNotification = f.OID and fnu.CurrAcc = {0} and fnu.Val > 0) = 0 ", currAcc);
                }
            }

            using (mobileNSCoreLib.Db.IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(query))
            {
                while (dbQ.Read())
                {
                    // Column 5 is selected but never read. The Description bytes come from Base64
                    // and are turned back into an object by IDeCompression, then cast to string.
                    // Type goes through Enum.Parse on the integer's text, which also accepts
                    // values that have no named member.
                    ret.Add(new NSFieldNotification()
                    {
                        OID = dbQ.GetValueInt32(0).Value,
                        Description = (string)DependencyService.Get<IDeCompression>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance).ToObject(Convert.FromBase64String(dbQ.GetValueString(1))),
                        StartDate = dbQ.GetValueDateTime(2).Value,
                        EndDate = dbQ.GetValueDateTime(3).Value,
                        Type = (enumFieldNotificationType)Enum.Parse(typeof(enumFieldNotificationType), Convert.ToString(dbQ.GetValueInt32(4).Value)),
                        Area = area,
                        IsRegular = dbQ.GetValueBool(6).Value,
                        Function= dbQ.GetValueInt32(7).Value
                    });
                }
            }

            return ret;
        }
    }
}
