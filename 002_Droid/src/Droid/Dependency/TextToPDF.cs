/*
 * Renders simple HTML text into an A4 PDF with iTextSharp, using 10-point margins except at the
 * bottom. Closing the document writes the PDF's end before the stream's bytes are copied out.
 */
using System.IO;
using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using teltaRia.Core.Utils;

namespace teltaRia.Droid.Dependency
{
    public class TextToPDF : ITextToPDF
    {
        public byte[] ConvertToPDF(string text)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document apdf = new Document(PageSize.A4, 10f, 10f, 10f, 0f);
                var writer = PdfWriter.GetInstance(apdf, ms);
                apdf.Open();
                HTMLWorker hw = new HTMLWorker(apdf);
                var stringReader = new StringReader(text);
                hw.Parse(stringReader);
                apdf.Close();

                return ms.ToArray();
            }
        }
    }
}
