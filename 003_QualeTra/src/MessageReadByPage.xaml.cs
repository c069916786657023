namespace QualeTra.Views
{
    public partial class MessageReadByPage
    {
    }
}
