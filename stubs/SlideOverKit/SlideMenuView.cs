// Stand-in for SlideOverKit (not served): the menu view; IsShown is set by its MenuContainerPage and mirrored in IsVisible.
using Xamarin.Forms;

namespace SlideOverKit
{
    public enum MenuOrientation
    {
        LeftToRight,
        RightToLeft,
        BottomToTop
    }

    public class SlideMenuView : ContentView
    {
        public bool IsShown { get; private set; }

        public bool IsFullScreen { get; set; }

        public MenuOrientation MenuOrientations { get; set; }

        public Color BackgroundViewColor { get; set; }

        public void HideWithoutAnimations()
        {
            SetShown(false);
        }

        internal void SetShown(bool shown)
        {
            IsShown = shown;
            IsVisible = shown;
            OnPropertyChanged(nameof(IsShown));
        }
    }
}
