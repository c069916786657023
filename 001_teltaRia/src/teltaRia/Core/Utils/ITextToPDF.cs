/*
 * Contract that converts plain text into PDF bytes.
 */
namespace teltaRia.Core.Utils
{
    public interface ITextToPDF
    {
        byte[] ConvertToPDF(string text);
    }
}
