// Stand-in for iTextSharp 5's name HTMLWorker: iTextSharp.LGPLv2.Core (served, 3.8.1) spells the same class HtmlWorker.
using iTextSharp.text;

namespace iTextSharp.text.html.simpleparser
{
    public class HTMLWorker : HtmlWorker
    {
        public HTMLWorker(IDocListener document)
            : base(document)
        {
        }
    }
}
