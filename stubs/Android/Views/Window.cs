// Stand-in for Mono.Android (Android.*/Java.*) (not served): an activity's window and the layout of its views, as far as
// the soft keyboard changes it: shown (the device does it when a text field is tapped), it covers the lower part of the
// window, and the window's views are laid out anew.
using System;
using Android.Graphics;

namespace Android.Views
{
    public class Window
    {
        public View DecorView { get; } = new View();

        // The device stand-in plays the keyboard: the window shrinks to what it leaves visible.
        public void SendSoftInputShown(bool shown)
        {
            DecorView.KeyboardHeight = shown ? 560 : 0;
            DecorView.ViewTreeObserver.DispatchOnGlobalLayout();
        }
    }

    public class View
    {
        internal int KeyboardHeight;

        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();

        public View RootView
        {
            get { return this; }
        }

        // Pixels of the phone's screen (720x1280).
        public int Height
        {
            get { return 1280; }
        }

        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            outRect.Left = 0;
            outRect.Top = 0;
            outRect.Right = 720;
            outRect.Bottom = Height - KeyboardHeight;
        }
    }

    public class ViewTreeObserver
    {
        public event EventHandler GlobalLayout;

        internal void DispatchOnGlobalLayout()
        {
            GlobalLayout?.Invoke(this, EventArgs.Empty);
        }
    }
}
