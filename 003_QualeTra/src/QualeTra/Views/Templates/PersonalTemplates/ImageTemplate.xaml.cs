using QualeTra.Controls;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views.Templates.PersonalTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageTemplate : ImprovedViewCell
    {
        public ImageTemplate()
        {
            InitializeComponent();
        }
    }
}
