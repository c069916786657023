/*
 * Reads work orders and route definitions from the local database and turns each row into a text
 * record. Each list is handed to the platform's ILoginParameters service through
 * DependencyService. Every record has the form key;label;Y|M|D|h|m, so both methods build the same
 * layout. The two methods are independent, and each saves only its own list.
 */
using mobileNSCoreLib.Db;
using teltaRia.Core.Data;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Core.Helpers
{
    public class AlarmHelper
    {
        public static void BuildAlarmWorkOrderData()
        {
            List<string> workOrderAlarms=new List<string>();
            // Only transactions in status 5 with a non-null DueDate are read, so
            // GetValueDateTime(3).Value below always has a value to unwrap.
            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select wo.OID,wo.Number,wo.Summary,wo.DueDate from WorkOrder wo, EWorkOrderTransaction wt where wt.WorkOrder = wo.OID and wt.Status in (5) and DueDate is not null " +
                 " ")))
            {
                while (dbQ.Read())
                {
                    DateTime dueDate = dbQ.GetValueDateTime(3).Value;
                    // Date parts are written without padding: a due time of 9:05 on day 3 of month
                    // 7 ends in |7|3|9|5. A null OID, Number or Summary becomes an empty segment,
                    // because concatenating null yields empty text.
                    workOrderAlarms.Add(Convert.ToString(dbQ.GetValueString(0)) + ";" + Convert.ToString(dbQ.GetValueString(1)) + "-" + Convert.ToString(dbQ.GetValueString(2))
                        + ";" + dueDate.Year.ToString() + "|" + dueDate.Month.ToString() + "|" + dueDate.Day.ToString() + "|" + dueDate.Hour.ToString() + "|" + dueDate.Minute.ToString()
                        );
                }
            }
            DependencyService.Get<ILoginParameters>().SaveAlarmWorkOrderData(workOrderAlarms);
        }

        public static void BuildAlarmAppointmentData()
        {
            List<string> Alarms = new List<string>();
            //routedef
            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select r.CurrAcc, r.EstimatedVTime, c.Code, c.Name from RouteDef r, CurrAcc c where c.OID = r.CurrAcc and r.Priority = 77 " +
                 " ")))
            {
                while (dbQ.Read())
                {
                    // Rows with a null EstimatedVTime are skipped here rather than in SQL, so only
                    // rows with an estimated time produce an entry.
                    if (dbQ.GetValueDateTime(1).HasValue)
                    {
                        DateTime dueDate = dbQ.GetValueDateTime(1).Value;
                        Alarms.Add(Convert.ToString(dbQ.GetValueString(0)) + ";" + Convert.ToString(dbQ.GetValueString(2)) + "-" + Convert.ToString(dbQ.GetValueString(3))
                            + ";" + dueDate.Year.ToString() + "|" + dueDate.Month.ToString() + "|" + dueDate.Day.ToString() + "|" + dueDate.Hour.ToString() + "|" + dueDate.Minute.ToString()
                            );
                    }
                }
            }
            DependencyService.Get<ILoginParameters>().SaveAlarmAppointmentData(Alarms);
        }

    }
}
