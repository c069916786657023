/*
 * Periodically checks two stored lists of alarm entries, work orders and appointments, and posts
 * an Android notification for each one that is due. ExecutePost runs a background loop that waits
 * 30 minutes and then calls CheckWorkOrderData and CheckAppointmentData in that order, repeating
 * until the token is cancelled. Both check methods parse each entry the same way and share one
 * notification id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Support.V4.App;
using teltaRia.Droid.Dependency;
using Message = Android.OS.Message;

namespace teltaRia.Droid
{
    public class BackgroundTask
    {
        /// <summary>
        /// Every notification from both checks uses this id, so a new notification replaces the one
        /// still showing instead of stacking beside it.
        /// </summary>
        private const int MESSAGE_TOKEN_ID = 8051998;



        internal string _randomNumber;

        public async Task ExecutePost(CancellationToken token, LocalBackgroundService service)
        {

            // The loop sleeps first, so the first check happens 1800000 ms (30 minutes) after the
            // start, not right away.
            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancelling the token ends the wait with a TaskCanceledException, so the loop
                    // stops by that exception rather than by rechecking the while condition.
                    await Task.Delay(TimeSpan.FromMilliseconds(1800000), token);
                    CheckWorkOrderData(service);
                    CheckAppointmentData(service);
                }

            }, token);





        }

        public void CheckWorkOrderData(LocalBackgroundService service)
        {
            LoginParameters login = new LoginParameters();
            // Each entry is a ';'-separated string: field 1 holds the notification text and field
            // 2 holds the start time as "year|month|day|hour|minute".
            List<string> lstWorkOrder = login.LoadAlarmWorkOrderData();
            for (int i = 0; i < lstWorkOrder.Count; i++)
            {
                string[] arrParameter = lstWorkOrder[i].Split(';');
                string[] arrStartDateTimeSplit = arrParameter[2].Split('|');
                // Seconds are fixed at zero, and the value is compared with local time from
                // DateTime.Now.
                DateTime dTarget = new DateTime(Convert.ToInt32(arrStartDateTimeSplit[0]), Convert.ToInt32(arrStartDateTimeSplit[1]), Convert.ToInt32(arrStartDateTimeSplit[2]), Convert.ToInt32(arrStartDateTimeSplit[3]), Convert.ToInt32(arrStartDateTimeSplit[4]), 0);

                TimeSpan tsRemaining = (dTarget - DateTime.Now);
                bool bSend = false;
                // Taken together, these tests send when the start is at most two hours away or
                // already past. For example, 1.5 hours remaining sends, 3 hours does not, and 10
                // minutes overdue sends. Past entries are sent again on every 30-minute pass.
                if (tsRemaining.TotalDays < 1)
                {
                    if (tsRemaining.TotalDays < 0)
                    {
                        bSend = true;
                    }
                    else
                    {
                        if (tsRemaining.TotalHours <= 2)
                            bSend = true;
                    }
                }

                if (bSend)
                {
                    string sText = arrParameter[1];
                    NotificationManager mNotificationManager = (NotificationManager)Application.Context.GetSystemService(Application.NotificationService);
                    Intent notificationIntent = new Intent(service, typeof(MainActivity));
                    // Tapping the notification opens MainActivity through request code 0.
                    // Auto-cancel removes the notification once it is tapped.
                    Notification notification = new NotificationCompat.Builder(service)
                    .SetContentIntent(PendingIntent.GetActivity(service, 0, notificationIntent, 0))
                    .SetSmallIcon(Resource.Drawable.icon1)
                    .SetTicker("Dalbera Northstar SFA")
                    .SetContentTitle("İş Emri Yaklaşıyor")
                    .SetContentText(sText)
                    .SetDefaults((int)NotificationDefaults.Sound | (int)NotificationDefaults.Vibrate)
                    .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                    .SetAutoCancel(true)
                    .Build();


                    mNotificationManager.Notify(MESSAGE_TOKEN_ID, notification);
                }

            }
        }
        public void CheckAppointmentData(LocalBackgroundService service)
        {
            LoginParameters login = new LoginParameters();
            // Follows the same parsing, time window and notification steps as CheckWorkOrderData.
            // Only the source list and the title differ.
            List<string> lstWorkOrder = login.LoadAlarmAppointmentData();
            for (int i = 0; i < lstWorkOrder.Count; i++)
            {
                string[] arrParameter = lstWorkOrder[i].Split(';');
                string[] arrStartDateTimeSplit = arrParameter[2].Split('|');
                DateTime dTarget = new DateTime(Convert.ToInt32(arrStartDateTimeSplit[0]), Convert.ToInt32(arrStartDateTimeSplit[1]), Convert.ToInt32(arrStartDateTimeSplit[2]), Convert.ToInt32(arrStartDateTimeSplit[3]), Convert.ToInt32(arrStartDateTimeSplit[4]), 0);

                TimeSpan tsRemaining = (dTarget - DateTime.Now);
                bool bSend = false;
                if (tsRemaining.TotalDays < 1)
                {
                    if (tsRemaining.TotalDays < 0)
                    {
                        bSend = true;
                    }
                    else
                    {
                        if (tsRemaining.TotalHours <= 2)
                            bSend = true;
                    }
                }

                if (bSend)
                {
                    string sText = arrParameter[1];
                    NotificationManager mNotificationManager = (NotificationManager)Application.Context.GetSystemService(Application.NotificationService);
                    Intent notificationIntent = new Intent(service, typeof(MainActivity));
                    Notification notification = new NotificationCompat.Builder(service)
                    .SetContentIntent(PendingIntent.GetActivity(service, 0, notificationIntent, 0))
                    .SetSmallIcon(Resource.Drawable.icon1)
                    .SetTicker("Dalbera Northstar SFA")
                    .SetContentTitle("Randevu Yaklaşıyor")
                    .SetContentText(sText)
                    .SetDefaults((int)NotificationDefaults.Sound | (int)NotificationDefaults.Vibrate)
                    .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                    .SetAutoCancel(true)
                    .Build();


                    // This shares MESSAGE_TOKEN_ID with the work-order check, so within a pass the
                    // last due appointment is the one left showing.
                    mNotificationManager.Notify(MESSAGE_TOKEN_ID, notification);
                }

            }
        }
    

 
    }

}
