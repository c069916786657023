// Stand-in for SlideOverKit (not served): a page with a slide-in menu view, headless; the menu is a child of the page, visible while shown.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace SlideOverKit
{
    public interface IMenuContainerPage
    {
        SlideMenuView SlideMenu { get; set; }
        Action ShowMenuAction { get; set; }
        Action HideMenuAction { get; set; }
    }

    public class MenuContainerPage : ContentPage, IMenuContainerPage
    {
        SlideMenuView slideMenu;

        public MenuContainerPage()
        {
            ShowMenuAction = () => SetShown(true);
            HideMenuAction = () => SetShown(false);
        }

        public SlideMenuView SlideMenu
        {
            get { return slideMenu; }
            set
            {
                if (slideMenu == value)
                {
                    return;
                }
                if (slideMenu != null)
                {
                    slideMenu.SetShown(false);
                    Release(slideMenu);
                }
                slideMenu = value;
                if (slideMenu != null)
                {
                    slideMenu.SetShown(false);
                    Adopt(slideMenu);
                }
                OnPropertyChanged(nameof(SlideMenu));
            }
        }

        public Action ShowMenuAction { get; set; }

        public Action HideMenuAction { get; set; }

        public void HideMenu()
        {
            HideMenuAction?.Invoke();
        }

        void SetShown(bool shown)
        {
            if (slideMenu != null)
            {
                slideMenu.SetShown(shown);
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                foreach (Element child in base.LogicalChildren)
                {
                    yield return child;
                }
                if (slideMenu != null)
                {
                    yield return slideMenu;
                }
            }
        }
    }
}
