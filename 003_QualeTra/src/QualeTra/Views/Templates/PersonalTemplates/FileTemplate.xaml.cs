/*
 * A compiled XAML cell template whose DownloadTap element binds to the shared chat page view
 * model.
 */
using QualeTra.Controls;
using QualeTra.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views.Templates.PersonalTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileTemplate : ImprovedViewCell
    {
        public FileTemplate()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which creates DownloadTap. Its own context stops it
            // from using the item context the cell passes down.
            DownloadTap.BindingContext = ChatPageViewModel.Instance;
        }
    }
}
