using Xamarin.Forms;

namespace QualeTra.Controls
{
    // An editor drawn without its underline (the platform's renderer drops the border).
    public class BorderlessEditor : Editor
    {
    }
}
