using Acr.UserDialogs;

namespace teltaRia.Pages
{
    public class mobileProgressDialog
    {
        IProgressDialog dialog;

        public void Show()
        {
            if (dialog == null)
            {
                dialog = UserDialogs.Instance.Loading(show: false);
            }
            dialog.Show();
        }

        public void Dismiss()
        {
            if (dialog != null)
            {
                dialog.Hide();
            }
        }
    }
}
