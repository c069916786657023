/*
 * Contract for building printable pages by writing text at column and row positions. It also
 * connects to a named printer and prints, with an optional logo and QR bytes.
 */
namespace teltaRia.Core.Utils
{
    public interface IPrintDesign
    {
        string PrinterName { get; set; }
        bool HasSleeps { get; set; }

        void CreatePage(int width, int height);
        void NewPage();
        void WriteToRow(int column, int row, string text);
        bool Connect();
        void Print(bool isSlip, bool isPrintLogo, string logo, byte[] qr);
        void Dispose();
    }
}
