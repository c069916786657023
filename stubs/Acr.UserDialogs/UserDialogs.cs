// Stand-in for Acr.UserDialogs (not served): UserDialogs.Instance puts every dialog to DialogsHost.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new HostUserDialogs();
    }

    public enum MaskType
    {
        Black,
        Clear
    }

    public interface IUserDialogs
    {
        IDisposable ActionSheet(ActionSheetConfig config);

        IDisposable Alert(AlertConfig config);

        IDisposable Alert(string message, string title = null, string okText = null);

        Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);

        void ShowLoading(string title = null, MaskType? maskType = null);

        void HideLoading();

        IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);

        IProgressDialog Progress(ProgressDialogConfig config);

        IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);
    }

    internal class HostUserDialogs : IUserDialogs
    {
        private IProgressDialog loading;

        public IDisposable ActionSheet(ActionSheetConfig config)
        {
            AskActionSheet(config);
            return new OpenDialog();
        }

        private static async void AskActionSheet(ActionSheetConfig config)
        {
            List<string> answers = config.Options.ConvertAll(option => option.Text);
            if (config.Cancel != null)
            {
                answers.Add(config.Cancel.Text);
            }
            int answer = await DialogsHost.Ask(new DialogRequest("ActionSheet", config.Title, null, answers));
            ActionSheetOption chosen = answer >= 0 && answer < config.Options.Count ? config.Options[answer] : config.Cancel;
            chosen?.Action?.Invoke();
        }

        public IDisposable Alert(AlertConfig config)
        {
            AlertAsync(config);
            return new OpenDialog();
        }

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            return Alert(new AlertConfig { Message = message, Title = title, OkText = okText });
        }

        public Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null)
        {
            return DialogsHost.Ask(new DialogRequest("Alert", config.Title, config.Message, new List<string> { config.OkText ?? "Ok" }));
        }

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            return await DialogsHost.Ask(new DialogRequest("Confirm", title, message, new List<string> { okText ?? "Ok", cancelText ?? "Cancel" })) == 0;
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            Interlocked.Exchange(ref loading, Loading(title))?.Hide();
        }

        public void HideLoading()
        {
            Interlocked.Exchange(ref loading, null)?.Hide();
        }

        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            return new ProgressDialog(title, show);
        }

        public IProgressDialog Progress(ProgressDialogConfig config)
        {
            return new ProgressDialog(null, true);
        }

        public IProgressDialog Progress(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            return new ProgressDialog(title, show);
        }
    }

    internal class OpenDialog : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
