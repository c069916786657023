// Stand-in for Mono.Android (Android.*/Java.*) (not served): Intent and its flags.
using System;
using System.Collections.Generic;

namespace Android.Content
{
    public class Intent
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        private readonly System.Type component;

        internal System.Type Component
        {
            get { return component; }
        }
        private readonly Intent target;
        private readonly string action;
        private ActivityFlags flags;
        private string mimeType;
        private Android.Net.Uri data;

        public Intent(string action)
        {
            this.action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            this.action = action;
            data = uri;
        }

        public Intent(Context context, System.Type type)
        {
            component = type;
        }

        private Intent(Intent target, string title)
            : this(ActionChooser)
        {
            this.target = target;
            extras[ExtraSubject] = title;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(target, title);
        }

        public Intent PutExtra(string name, Android.Net.Uri value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            this.flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            this.flags = flags;
            return this;
        }

        public Intent SetType(string type)
        {
            mimeType = type;
            return this;
        }

        public override string ToString()
        {
            if (target != null)
            {
                return target.ToString();
            }
            if (component != null)
            {
                return "start " + component.Name;
            }
            object stream;
            object subject;
            extras.TryGetValue(ExtraStream, out stream);
            extras.TryGetValue(ExtraSubject, out subject);
            Android.Net.Uri uri = stream as Android.Net.Uri;
            if (action == ActionSend && uri != null)
            {
                return "shared file " + uri.FilePath + " (" + mimeType + ")" + (string.IsNullOrEmpty(subject as string) ? "" : " \"" + subject + "\"");
            }
            return data == null ? action : action + " " + data;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        NewTask = 0x10000000
    }
}
