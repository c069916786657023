using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public class TaskCardStatusView : ContentView
    {
        public TaskCardStatusView(npTask card)
        {
            BackgroundColor = TaskCardStyleKit.Status.GetColor(card.Status);
        }
    }
}
