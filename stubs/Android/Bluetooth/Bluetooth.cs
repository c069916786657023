// Stand-in for Mono.Android (Android.*/Java.*) (not served): a Bluetooth adapter with one paired printer whose socket writes every byte it receives into a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Java.Util;

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        private static readonly BluetoothAdapter defaultAdapter = new BluetoothAdapter();

        /// <summary>The name of the one paired printer (the app picks the printer by the parameter P0501).</summary>
        public static string PrinterName { get; set; } = "PRINTER";

        public static BluetoothAdapter DefaultAdapter
        {
            get { return defaultAdapter; }
        }

        public ICollection<BluetoothDevice> BondedDevices
        {
            get { return new List<BluetoothDevice> { new BluetoothDevice(PrinterName) }; }
        }
    }

    public class BluetoothDevice
    {
        internal BluetoothDevice(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket();
        }
    }

    public class BluetoothSocket : IDisposable
    {
        private static string outputFile;
        private PrinterStream outputStream;

        internal BluetoothSocket()
        {
        }

        /// <summary>The file the printer writes into (appending); by default printer.out in the device's data folder.</summary>
        public static string OutputFile
        {
            get { return outputFile ?? Path.Combine(Android.App.Application.DataFolder, "printer.out"); }
            set { outputFile = value; }
        }

        public Stream OutputStream
        {
            get { return outputStream; }
        }

        public void Connect()
        {
            string path = Path.GetFullPath(OutputFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            outputStream = new PrinterStream(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        public void Close()
        {
            if (outputStream != null)
            {
                outputStream.Dispose();
                outputStream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Writes at once and in order, also for BeginWrite, so the file can be read while the socket is open.</summary>
        private class PrinterStream : Stream
        {
            private readonly FileStream file;

            public PrinterStream(FileStream file)
            {
                this.file = file;
            }

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                lock (file)
                {
                    file.Write(buffer, offset, count);
                    file.Flush();
                }
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                Write(buffer, offset, count);
                TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(state);
                done.SetResult(true);
                if (callback != null)
                {
                    callback(done.Task);
                }
                return done.Task;
            }

            public override void EndWrite(IAsyncResult asyncResult)
            {
            }

            public override void Flush()
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    file.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }

    public enum State
    {
        On = 12
    }
}
