// Stand-in for Mono.Android (Android.*/Java.*) (not served): notifications, kept in a list the device prints.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.App
{
    public class NotificationManager
    {
        /// <summary>Every notification posted, in order (the device prints them).</summary>
        public static readonly List<Notification> Posted = new List<Notification>();

        public void Notify(int id, Notification notification)
        {
            lock (Posted)
            {
                Posted.Add(notification);
            }
        }
    }

    public class Notification
    {
        internal Notification(string title, string text)
        {
            Title = title;
            Text = text;
        }

        public string Title { get; private set; }
        public string Text { get; private set; }

        public override string ToString()
        {
            return "notification " + Title + ": " + Text;
        }
    }

    public class PendingIntent
    {
        private PendingIntent()
        {
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags)
        {
            return new PendingIntent();
        }
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2
    }
}
