using QualeTra.Controls;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views.Templates.PersonalTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextTemplate : ImprovedViewCell
    {
        public TextTemplate()
        {
            InitializeComponent();
        }
    }
}
