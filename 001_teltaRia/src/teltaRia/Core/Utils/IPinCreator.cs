/*
 * Contract that draws text onto a named image, optionally wrapped, and returns the result as
 * bytes.
 */
namespace teltaRia.Core.Utils
{
    public interface IPinCreator
    {
        byte[] DrawTextOnImage(string text, string imageName, bool wrap);
    }
}
