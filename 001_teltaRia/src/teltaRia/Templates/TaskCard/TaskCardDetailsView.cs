using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public class TaskCardDetailsView : ContentView
    {
        public TaskCardDetailsView(npTask card)
        {
            BackgroundColor = TaskCardStyleKit.CardBackgroundColor;

            var name = new Label
            {
                Text = card.Name,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = TaskCardStyleKit.TextColor,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            var info = new Label
            {
                Text = card.EndDate != null ? card.CreatedBy + " - " + card.EndDate.Value.ToString("dd.MM.yyyy") : card.CreatedBy,
                FontSize = 10,
                TextColor = TaskCardStyleKit.LightTextColor
            };

            Content = new StackLayout
            {
                Padding = new Thickness(10, 5),
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center,
                Children = { name, info }
            };
        }
    }
}
