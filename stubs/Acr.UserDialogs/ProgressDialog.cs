// Stand-in for Acr.UserDialogs (not served): loading/progress dialogs, listed in DialogsHost.Shown while visible.
using System;

namespace Acr.UserDialogs
{
    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }

        void Show();

        void Hide();
    }

    public class ProgressDialogConfig
    {
        public MaskType MaskType { get; set; }
    }

    internal class ProgressDialog : IProgressDialog
    {
        public ProgressDialog(string title, bool show)
        {
            Title = title;
            if (show)
            {
                Show();
            }
        }

        public string Title { get; set; }

        public void Show()
        {
            DialogsHost.SetShown(this, true);
        }

        public void Hide()
        {
            DialogsHost.SetShown(this, false);
        }

        public void Dispose()
        {
            Hide();
        }
    }
}
