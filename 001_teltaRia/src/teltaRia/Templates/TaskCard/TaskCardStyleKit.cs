using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public static class TaskCardStyleKit
    {
        public static Color CardBorderColor = Color.FromHex("#D8D8D8");
        public static Color CardFooterBackgroundColor = Color.FromHex("#F4F4F4");
        public static Color CardBackgroundColor = Color.White;
        public static Color LightTextColor = Color.FromHex("#9FA4A8");
        public static Color TextColor = Color.FromHex("#4A4A4A");

        public static class Status
        {
            public static Color AlertColor = Color.FromHex("#F5A623");
            public static Color CompletedColor = Color.FromHex("#7ED321");
            public static Color UnresolvedColor = Color.FromHex("#D0021B");
            public static Color WaitingColor = Color.FromHex("#4A90E2");
            public static Color CancelledColor = Color.FromHex("#9B9B9B");

            public static Color GetColor(teltaRia.Core.Objects.enumTaskStatus status)
            {
                switch (status)
                {
                    case teltaRia.Core.Objects.enumTaskStatus.Completed:
                        return CompletedColor;
                    case teltaRia.Core.Objects.enumTaskStatus.Unresolved:
                        return UnresolvedColor;
                    case teltaRia.Core.Objects.enumTaskStatus.Scheduled:
                        return AlertColor;
                    case teltaRia.Core.Objects.enumTaskStatus.Cancelled:
                        return CancelledColor;
                    default:
                        return WaitingColor;
                }
            }
        }

        public static class Icons
        {
            public static ImageSource Cog = "settings.png";
        }
    }
}
