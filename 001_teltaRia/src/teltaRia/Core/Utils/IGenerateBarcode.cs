/*
 * Contract that renders text as a barcode image stream, 300 by 300 by default.
 */
using System.IO;

namespace teltaRia.Core.Utils
{
    public interface IGenerateBarcode
    {
        Stream ConvertImageStream(string text, int width = 300, int height = 300);
    }
}
