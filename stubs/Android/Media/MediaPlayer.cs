// Stand-in for Mono.Android (Android.*/Java.*) (not served): MediaPlayer (prepared at once, plays nothing and completes at once) and the default ringtone.
using System;

namespace Android.Media
{
    public class MediaPlayer
    {
        public event EventHandler Prepared;

        public event EventHandler Completion;

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
        }

        public void Prepare()
        {
            EventHandler handler = Prepared;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Start()
        {
            Completion?.Invoke(this, EventArgs.Empty);
        }

        public void Release()
        {
        }
    }

    public class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type)
        {
            return new Android.Net.Uri("content://settings/system/notification_sound", null);
        }
    }

    public enum RingtoneType
    {
        Notification = 2
    }
}
