using System.Threading.Tasks;
using Acr.UserDialogs;

namespace teltaRia.Pages
{
    public class mobileUserDialogService
    {
        public void HideLoading()
        {
            UserDialogs.Instance.HideLoading();
        }

        // the HUD is the loading indicator of UserDialogs
        public void HideHud()
        {
            UserDialogs.Instance.HideLoading();
        }

        public Task AlertAsync(string message, string title, string okText)
        {
            return UserDialogs.Instance.AlertAsync(new AlertConfig { Message = message, Title = title, OkText = okText });
        }
    }
}
