using System;
using Android.Graphics;
using Android.Views;
using Plugin.CurrentActivity;
using QualeTra.Interfaces;

namespace teltaRia.Droid.Dependency
{
    public class KeyboardEvents : IKeyboardEvents
    {
        public event EventHandler OnKeyboardAppeared;

        // The soft keyboard shows as a layout of the window whose visible part is much shorter than the screen.
        public KeyboardEvents()
        {
            View decorView = CrossCurrentActivity.Current.Activity.Window.DecorView;
            decorView.ViewTreeObserver.GlobalLayout += (sender, e) =>
            {
                Rect visible = new Rect();
                decorView.GetWindowVisibleDisplayFrame(visible);
                int screenHeight = decorView.RootView.Height;
                if (screenHeight - visible.Bottom > screenHeight * 0.15)
                {
                    OnKeyboardAppeared?.Invoke(this, EventArgs.Empty);
                }
            };
        }
    }
}
