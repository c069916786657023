/*
 * Builds a list cell that shows a 24x24 icon followed by a dark gray title. It binds the image
 * source to ImageName and the label text to Title, so the item used as the binding context must
 * expose both names.
 */
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using Xamarin.Forms;

namespace teltaRia.Templates.MenuTemplates
{
    public class ImageMenuItemTemplate : ViewCell
    {
        public ImageMenuItemTemplate()
        {
            Label titleLabel = new Label()
            {
                TextColor = Colors.DarkGray,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");

            Image icon = new Image { WidthRequest = 24, HeightRequest = 24 };
            icon.SetBinding(Image.SourceProperty, "ImageName");

            // Icon and title sit side by side, 22 units apart, with 10 units of left padding; the
            // outer transparent stack centers the row vertically.
            StackLayout imageStacl = new StackLayout
            {
                Padding = new Thickness(10, 0, 0, 0),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 22,
                Children = { icon, titleLabel }
            };

            StackLayout mainStacl = new StackLayout()
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                Children = { imageStacl }
            };

            View = mainStacl;
        }
    }
}
