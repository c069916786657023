/*
 * Shows a 10x10 cog icon centered on the card footer background, with no bindings and no input
 * handling.
 */
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public class TaskConfigIconView : ContentView
    {
        public TaskConfigIconView()
        {
            BackgroundColor = TaskCardStyleKit.CardFooterBackgroundColor;

            Image sl = new Image
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 10,
                WidthRequest = 10,
                Source = TaskCardStyleKit.Icons.Cog
            };

            this.Content = sl;
        }
    }
}
