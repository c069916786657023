/*
 * Builds a task card from one npTask as a grid with two rows and four columns: a status strip on
 * the left, a details area along the top, and an action button in the bottom-right cell whose
 * color depends on the task status. The grid background is the card border color, and its 1-unit
 * spacing and padding let that color show between the cells as thin lines.
 */
using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public class TaskCardView : ContentView
    {
        public TaskCardView(npTask card, bool isEditable)
        {

            Grid grid = new Grid
            {
                Padding = new Thickness(0, 1, 1, 1),
                RowSpacing = 1,
                ColumnSpacing = 1,
                BackgroundColor = TaskCardStyleKit.CardBorderColor,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Rows are 70 and 30 units high. Columns are a 4-unit strip, a star column that takes
            // the remaining width, then 50 and 100 units.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70, GridUnitType.Absolute) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) });

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Absolute) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Absolute) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Absolute) });

            // In Children.Add with left, right, top and bottom, right and bottom are exclusive.
            // The status view therefore fills column 0 across both rows, and the details view
            // spans columns 1 to 3 of row 0.
            grid.Children.Add(new TaskCardStatusView(card), 0, 1, 0, 2);
            grid.Children.Add(new TaskCardDetailsView(card), 1, 4, 0, 1);

            Style btnStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.BorderRadiusProperty, Value = 1 }
                }
            };

            // Scheduled tasks get the alert color, completed tasks get the completed color, and
            // every other status gets the unresolved color.
            Button btnConfig = new Button
            {
                Style = btnStyle,
                TextColor = Color.White,
                BackgroundColor = card.Status == enumTaskStatus.Scheduled ? TaskCardStyleKit.Status.AlertColor : card.Status == enumTaskStatus.Completed ? TaskCardStyleKit.Status.CompletedColor : TaskCardStyleKit.Status.UnresolvedColor,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                HeightRequest = 42,
                Text = card.Status == enumTaskStatus.Scheduled ? "Görev Kartı" : "xxx",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold
            };

            if (isEditable)
                btnConfig.Clicked += (s, e) => {
                 };

            // The button goes in column 3 of row 1, the 100-unit column; cells 1 and 2 of that row
            // stay empty and show the border color.
            grid.Children.Add(btnConfig, 3, 1);

            Content = grid;
        }
    }
}
