/*
 * Builds a fixed-size character page and prints it to a bonded Bluetooth printer chosen by name,
 * over an RFCOMM socket. The expected order is CreatePage, then WriteToRow calls, then Connect,
 * then Print, then Dispose. Print may first send optional logo and QR images, which EscPosHelper
 * turns into ESC/POS 24-dot bit-image bytes. All writes are asynchronous and never awaited, so
 * fixed Thread.Sleep pauses pace the printer.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Android.Graphics;
using Java.Util;
using teltaRia.Core.Utils;

namespace teltaRia.Droid.Dependency
{
    public class PrintDesign : IPrintDesign
    {
        private int iPageWidth;
        private int iPageHeight;
        private int iBottomLine;
        private int iPreviewPageIndex;
        private string Row;
        /// <summary>
        /// The page is indexed [row, column]; cells never written stay as char 0 and go out as zero
        /// bytes.
        /// </summary>
        private char[,] PageBuffer;
        private const int PACKAGE_SIZE = 512;
        private ArrayList PageArray;
        private StringBuilder PreviewBuffer;
        BluetoothAdapter adaptor = BluetoothAdapter.DefaultAdapter;
        /// <summary>
        /// Opened by Connect, used by every send, and closed by Dispose; sending before Connect
        /// fails on a null socket.
        /// </summary>
        private BluetoothSocket activeSocket;

        public string PrinterName { get; set; }
        /// <summary>
        /// Print sets this flag in slip mode. It removes the per-row delay and makes every page
        /// packet wait 8 seconds.
        /// </summary>
        public bool HasSleeps { get; set; }

        /// <summary>
        /// Allocates a blank page of height rows by width columns; failures are rethrown with the
        /// original text included.
        /// </summary>
        public void CreatePage(int width, int height)
        {
            try
            {
                PageBuffer = new char[height, width];
                iPageWidth = width;
                iPageHeight = height;
                iBottomLine = 0;
            }
            catch (Exception ex)
            {
                throw new Exception("CreatePage() failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears the page by reallocating it at the same size.
        /// </summary>
        public void NewPage()
        {
            PageBuffer = null;
            System.GC.Collect();
            CreatePage(iPageWidth, iPageHeight);
        }

        /// <summary>
        /// Column and row are 1-based. Example: width 32, column 30 and "ABC" give 29 + 3 = 32,
        /// which fits, while "ABCD" throws "Page overflow".
        /// </summary>
        public void WriteToRow(int column, int row, string text)
        {
            column--;
            row--;
            if (column + text.Length > iPageWidth || column < 0 || row > iPageHeight || row < 0)
                throw new Exception("Page overflow");

            for (int i = 0; i != text.Length; i++)
                PageBuffer[row, column + i] = Convert.ToChar(text.Substring(i, 1));

            if (iBottomLine < row)
                iBottomLine = row;
        }

        /// <summary>
        /// Opens the first bonded device whose name equals PrinterName, using the standard Serial
        /// Port Profile UUID. Connect blocks. The method returns false when no device matches or
        /// when connecting throws.
        /// </summary>
        public bool Connect()
        {
            try
            {
                foreach (var device in adaptor.BondedDevices)
                {
                    if (device.Name == PrinterName)
                    {
                        UUID uuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
                        activeSocket = device.CreateRfcommSocketToServiceRecord(uuid);
                        activeSocket.Connect();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sends, in this order: the slip preamble, the logo, the QR image, the page, and a
        /// trailing CR LF. Any failure is rethrown with a "Print()" prefix.
        /// </summary>
        public void Print(bool isSlip, bool isPrintLogo, string printLogo, byte[] qr)
        {
            try
            {
                if (isSlip)
                {
                    // In slip mode, the bytes 27, 33 and 1 go out one at a time with 100 ms gaps,
                    // and HasSleeps is set, which slows the page packets below.
                    Send(27);
                    Thread.Sleep(100);
                    Send(33);
                    Thread.Sleep(100);
                    Send(1);
                    Thread.Sleep(100);
                    HasSleeps = true;
                }

                if (isPrintLogo)
                {
                    if (!string.IsNullOrEmpty(printLogo))
                    {
                        PrintLogo(printLogo);
                    }
                }

                if(qr != null)
                {
                    Thread.Sleep(200);
                    PrintQR(qr);
                }

                Send(PageBuffer, null);
                // A carriage return and line feed end the printout, followed by a pause of about
                // one second.
                Send(13);
                Thread.Sleep(5);
                Send(10);
                Thread.Sleep(10);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                throw new Exception("Print() " + e.Message);
            }
        }

        private void SendText(string text)
        {
            Send(27);
            Thread.Sleep(100);
            Send(33);
            Thread.Sleep(100);
            Send(1);
            Thread.Sleep(100);
            HasSleeps = true;
            Send(13);
            Thread.Sleep(5);
            Send(10);
            Thread.Sleep(10);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Starts a one-byte write without waiting for it to finish, so callers sleep afterwards to
        /// keep bytes in order and to give the printer time.
        /// </summary>
        private void Send(byte Data)
        {
            byte[] array = new byte[1];
            uint Length = 1U;
            array[0] = Data;
            activeSocket.OutputStream.BeginWrite(array, 0, Convert.ToInt32(Length), delegate (IAsyncResult ar) { }, Android.Bluetooth.State.On);
            array = null;
            GC.Collect();
        }

        /// <summary>
        /// Streams the page row by row in packets of 512 bytes. Each row adds its cells and then CR
        /// LF. A packet is sent when 512 bytes are reached or the last cell is added. Example: a
        /// 32×10 page reaches its last cell at 9×34 + 32 = 338 bytes, which are sent padded to 512.
        /// The last row's CR LF are appended after that send and not transmitted.
        /// </summary>
        private void Send(char[,] Data, NetworkStream srv)
        {
            int X = 0, Y = 0, BoundX = 0, BoundY = 0, brID = 0, ByteCount = 0;
            uint Length = PACKAGE_SIZE;
            // Has two spare bytes because a row's CR LF are appended without a size check; brID
            // can reach 513 before the next cell triggers a send of up to 514 bytes.
            byte[] Buffer = new byte[PACKAGE_SIZE + 2];
            byte[] WithineBuffer = new byte[2];
            byte[] onebuffer = new byte[1];
            int charCount = 0;

            BoundY = Data.GetUpperBound(0) + 1;
            BoundX = Data.GetUpperBound(1) + 1;

            try
            {
                for (Y = 0; Y != BoundY; Y++)
                {
                    if (!HasSleeps)
                    {
                        Thread.Sleep(10);
                    }
                    for (X = 0; X != BoundX; X++)
                    {
                        // Add character to Data
                        if ((byte)Data[Y, X] != 0)
                        { 
                            Buffer[brID] = (byte)Data[Y, X];
                            // A space passes both checks below, so each space adds 2 to charCount.
                            // A packet holding more than 100 spaces gets an extra 650 ms pause.
                            if (Data[Y, X] == ' ')
                            {
                                charCount++;
                            }
                            if ((byte)Data[Y, X] == 32)
                            {
                                charCount++;
                            }
                        }
                        brID++;
                        ByteCount++;

                        // Send packet
                        if (brID >= PACKAGE_SIZE || ByteCount == BoundX * BoundY)
                        {
                            if (activeSocket != null)
                            {
                                // Sends a clone because the buffer is zeroed right after this
                                // call, while the asynchronous write may not have read it yet.
                                activeSocket.OutputStream.BeginWrite((byte[])Buffer.Clone(), 0, Math.Max(Convert.ToInt32(Length), brID), delegate (IAsyncResult ar) { }, Android.Bluetooth.State.On);
                            }
                            else
                            {
                                // This stream is used only when there is no Bluetooth socket.
                                srv.Write(Buffer, 0, Math.Max(Convert.ToInt32(Length), brID));
                            }
                            if (!HasSleeps)
                            {
                                Thread.Sleep(10);
                                if (charCount > 200)
                                {
                                    Thread.Sleep(650);
                                }
                            }
                            else
                            {
                                Thread.Sleep(8000);
                            }
                            charCount = 0;

                            // Clear packet
                            brID = 0;

                            try
                            {
                                // Zeroing the buffer means unfilled positions in the next packet,
                                // including the padding, go out as zero bytes.
                                for (int i = 0; i != Buffer.Length; i++)
                                    Buffer[i] = Byte.MinValue;
                            }
                            catch (Exception exxx)
                            {
                                throw new Exception("inxerr:" + exxx.Message);
                            }
                        }
                    }

                    // Add line end to Data
                    Buffer[brID] = 13;
                    brID++;
                    Buffer[brID] = 10;
                    brID++;
                }
            }
            catch
            {
                // Any failure is rethrown with the loop position and page bounds.
                throw new Exception(":Y=" + Y + "::X=" + X + ":BoundY=" + BoundY + ":BoundX=" + BoundX);
            }

            Buffer = null;
            GC.Collect(GC.MaxGeneration);
        }
        
        public PrintDesign()
        {
            PageArray = new ArrayList();
        }

        /// <summary>
        /// Decodes base64 image bytes with the same source and target density, so the bitmap isn't
        /// scaled. The bitmap is converted to ESC/POS commands, written in one asynchronous call,
        /// and followed by a 500 ms pause. Invalid base64 throws FormatException.
        /// </summary>
        public virtual void PrintLogo(string printLogo)
        {
            byte[] imgData = Convert.FromBase64String(printLogo);
            if (imgData == null)
            {
                throw new Exception("ImgData is null " + Convert.ToString(printLogo));
            }

            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InTargetDensity = 300;
            options.InDensity = 300;

            Android.Graphics.Bitmap bitmap = BitmapFactory.DecodeByteArray(imgData, 0, imgData.Length, options);
            if (bitmap == null)
            {
                throw new Exception("Bitmap is null");
            }

            byte[] command = EscPosHelper.printImage(bitmap);
            if (command == null)
            {
                throw new Exception("Command is null");
            }

            activeSocket.OutputStream.BeginWrite(command, 0, command.Length, delegate (IAsyncResult ar) { }, Android.Bluetooth.State.On);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Does the same as PrintLogo, but takes the image bytes directly.
        /// </summary>
        public virtual void PrintQR(byte[] qr)
        {
            byte[] imgData = qr;
            if (imgData == null)
            {
                throw new Exception("ImgData QR is null ");
            }

            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InTargetDensity = 300;
            options.InDensity = 300;

            Android.Graphics.Bitmap bitmap = BitmapFactory.DecodeByteArray(imgData, 0, imgData.Length, options);
            if (bitmap == null)
            {
                throw new Exception("Bitmap is null");
            }

            byte[] command = EscPosHelper.printImage(bitmap);
            if (command == null)
            {
                throw new Exception("Command is null");
            }

            activeSocket.OutputStream.BeginWrite(command, 0, command.Length, delegate (IAsyncResult ar) { }, Android.Bluetooth.State.On);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Closes and forgets the socket, so a second call does nothing and printing again needs
        /// Connect.
        /// </summary>
        public void Dispose()
        {
            if (activeSocket != null)
            {
                activeSocket.Close();
                activeSocket.Dispose();
                activeSocket = null;
            }
        }
    }

    /// <summary>
    /// Converts a bitmap into ESC/POS commands, as bands 24 pixels high; it holds no state.
    /// </summary>
    public sealed class EscPosHelper
    {
        private static readonly byte[] FEED_LINE = new byte[] { 10 };

        // before any image print
        private static readonly byte[] SELECT_BIT_IMAGE_MODE =
                new byte[] { Convert.ToByte(27), 42, 33 };

        private static readonly byte[] SELECT_BIT_IMAGE_MODE_180 =
                new byte[] { Convert.ToByte(27), 42, 33, 124, 1 };

        // select 24 row size per each line
        private static readonly byte[] SET_LINE_SPACE_24 =
                new byte[] { Convert.ToByte(27), 51, 24 };

        // returning to 30 pixel height per each line
        private static readonly byte[] SET_LINE_SPACE_30 =
                new byte[] { Convert.ToByte(27), 51, 30 };

        private EscPosHelper()
        {
        }
        /// <summary>
        /// Sets 24-dot line spacing so the bands touch. Each band gets a mode command, the width as
        /// low and high bytes, three bytes per column, and a LF. Spacing is then set back to 30.
        /// Example: a width of 384 gives bytes 128 and 1, and a 384×48 image gives 3 +
        /// 2×(3+2+1152+1) + 3 = 2322 bytes.
        /// </summary>
        public static byte[] printImage(Bitmap image)
        {
            MemoryStream os = new MemoryStream();
            os.Write(SET_LINE_SPACE_24);

            for (int y = 0; y < image.Height; y += 24)
            {
                os.Write(SELECT_BIT_IMAGE_MODE);
                os.Write(new byte[] { (byte)(255 & image.Width), (byte)((65280 & image.Width) >> 8) });
                for (int x = 0; x < image.Width; x++)
                {
                    os.Write(collectSlice(y, x, image));
                }
                os.Write(FEED_LINE);
            }

            os.Write(SET_LINE_SPACE_30);

            return os.ToArray();
        }

        /**
         * More detail here
         * http://world.epson.com/developers/command/9n6l_escdlea.html
         */
        private static bool shouldPrintColor(int color)
        {
            // Pixels that aren't fully opaque are never printed.
            if ((color >> 24 & 255) != 255)
            {
                return false;
            }

            int red = color >> 16 & 255;
            int green = color >> 8 & 255;
            int blue = color & 255;

            // Uses the standard luma weights to print opaque pixels darker than mid-grey. For
            // example, grey 100 prints and grey 200 doesn't; pure red gives 76.2 and prints.
            return 0.299 * red + 0.587 * green + 0.114 * blue < 127;
        }

        /// <summary>
        /// Packs column x of rows y to y+23 into three bytes, with the top pixel of each group of 8
        /// in the high bit. Rows below the image stay 0, which means blank. Example: if only row
        /// y+9 is dark, the result is {0, 64, 0}.
        /// </summary>
        private static byte[] collectSlice(int y, int x, Bitmap image)
        {
            byte[] slices = new byte[] { 0, 0, 0 };

            for (int yy = y, i = 0; yy < y + 24 && i < 3; yy += 8, i++)
            {
                byte slice = 0;

                for (int b = 0; b < 8; b++)
                {
                    int yyy = yy + b;

                    if (yyy >= image.Height)
                    {
                        continue;
                    }

                    bool shouldPrint = shouldPrintColor(image.GetPixel(x, yyy));

                    slice |= Convert.ToByte((shouldPrint ? 1 : 0) << (7 - b));
                }

                slices[i] = slice;
            }

            return slices;
        }
    }
}
