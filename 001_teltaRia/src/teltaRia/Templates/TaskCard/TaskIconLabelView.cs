/*
 * Shows a caller-supplied icon next to a short label in the card footer style. Both values are set
 * once at construction and are not bound, so changing them needs a new instance.
 */
using teltaRia.Core.Objects;
using Xamarin.Forms;

namespace teltaRia.Templates.TaskCard
{
    public class TaskIconLabelView : ContentView
    {
        public TaskIconLabelView(FileImageSource source, string text)
        {
            BackgroundColor = TaskCardStyleKit.CardFooterBackgroundColor;

            var info = new Label()
            {
                Text = text,
                FontSize = 9,
                FontAttributes = FontAttributes.Bold,
                TextColor = TaskCardStyleKit.LightTextColor
            };
            // A 16x16 image comes before the 9-point bold label, inside 5 units of padding; the
            // row is aligned to the start and centered vertically.
            StackLayout sl = new StackLayout
            {
                Padding = new Thickness(5),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Image
                    {
                        Source =source,
                        HeightRequest =16,
                        WidthRequest=16

                    },
                    info
                }
            };

            this.Content = sl;
        }
    }
}
