// Stand-in for mobileNSCoreLib (the maker's core library, not served): shows an NSNotify as a toast (information) or an alert (warning, error).
using System.Collections.Generic;
using Acr.UserDialogs;
using mobileNSCoreLib.Objects;
using Xamarin.Forms;

namespace mobileNSCoreLib
{
    internal static class Notifier
    {
        public static void Show(NSNotify data)
        {
            if (data == null)
            {
                return;
            }
            enumNotifyType type = data.Type;
            string message = data.Data ?? string.Empty;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (IsInformation(type))
                {
                    // A toast: put to the phone as a dialog of kind "Toast" without answers; nothing waits for it.
                    DialogsHost.Ask(new DialogRequest("Toast", null, message, new List<string>()));
                }
                else
                {
                    UserDialogs.Instance.Alert(new AlertConfig { Title = IsError(type) ? "Error" : "Warning", Message = message, OkText = "OK" });
                }
            });
        }

        static bool IsInformation(enumNotifyType type)
        {
            switch (type)
            {
                case enumNotifyType.Info:
                case enumNotifyType.Information:
                case enumNotifyType.INFO:
                case enumNotifyType.NSInformation:
                case enumNotifyType.Success:
                case enumNotifyType.SUCCESS:
                case enumNotifyType.Ok:
                case enumNotifyType.OK:
                case enumNotifyType.Done:
                case enumNotifyType.Completed:
                case enumNotifyType.Toast:
                case enumNotifyType.TOAST:
                case enumNotifyType.ShowToastNotify:
                case enumNotifyType.Notify:
                case enumNotifyType.Normal:
                case enumNotifyType.Read:
                case enumNotifyType.InputsValid:
                    return true;
                default:
                    return false;
            }
        }

        static bool IsError(enumNotifyType type)
        {
            switch (type)
            {
                case enumNotifyType.Error:
                case enumNotifyType.ERROR:
                case enumNotifyType.NSError:
                case enumNotifyType.errorShow:
                case enumNotifyType.Exception:
                case enumNotifyType.Fail:
                case enumNotifyType.PromptError:
                case enumNotifyType.InternetError:
                case enumNotifyType.Critic:
                case enumNotifyType.Danger:
                case enumNotifyType.ErrorOccured:
                case enumNotifyType.ErrorAndReturn:
                    return true;
                default:
                    return false;
            }
        }
    }
}
