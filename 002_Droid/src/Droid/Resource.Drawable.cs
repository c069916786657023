namespace teltaRia.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            // aapt's id of Resources/drawable/icon1.png, the notification icon
            public const int icon1 = 0x7f020000;
        }
    }
}
