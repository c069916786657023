using QualeTra.Models;
using QualeTra.Views.Templates.PersonalTemplates;
using Xamarin.Forms;

namespace QualeTra.Views.TemplateSelector
{
    // A message's cell by its MessageType: text, image or file.
    public class MessageTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate textTemplate = new DataTemplate(typeof(TextTemplate));
        private readonly DataTemplate imageTemplate = new DataTemplate(typeof(ImageTemplate));
        private readonly DataTemplate fileTemplate = new DataTemplate(typeof(FileTemplate));

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            string messageType = ((Message)item).MessageType ?? "";
            if (messageType.EndsWith("ImageMessage"))
            {
                return imageTemplate;
            }
            return messageType.EndsWith("FileMessage") ? fileTemplate : textTemplate;
        }
    }
}
