// Stand-in for Acr.UserDialogs (not served): the phone's side, set by the device stand-in.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public class DialogRequest
    {
        internal DialogRequest(string kind, string title, string message, List<string> answers)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Answers = answers;
        }

        // "Alert", "Confirm" or "ActionSheet".
        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        // The buttons, numbered from 0 (an action sheet's cancel button comes last).
        public IList<string> Answers { get; }
    }

    public static class DialogsHost
    {
        // Puts a dialog to the person; completes with the index of the chosen answer, -1 = dismissed.
        // Without a device: dismissed at once (alert done, confirm false, action sheet cancelled).
        public static Func<DialogRequest, Task<int>> Ask { get; set; } = request => Task.FromResult(-1);

        private static readonly List<IProgressDialog> shown = new List<IProgressDialog>();

        // The loading and progress dialogs on screen, oldest first.
        public static IProgressDialog[] Shown
        {
            get
            {
                lock (shown)
                {
                    return shown.ToArray();
                }
            }
        }

        internal static void SetShown(IProgressDialog dialog, bool visible)
        {
            lock (shown)
            {
                shown.Remove(dialog);
                if (visible)
                {
                    shown.Add(dialog);
                }
            }
        }
    }
}
