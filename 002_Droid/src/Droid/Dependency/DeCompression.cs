/*
 * Turns objects into gzip-compressed BinaryFormatter bytes and back. ToByteArray serializes into a
 * temporary stream and then gzips that stream. ToObject inflates the bytes into a buffer and then
 * deserializes them. A null object becomes an empty array and an empty array becomes null, so
 * those cases also round-trip. The two methods share no state.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using teltaRia.Core.Data;

namespace teltaRia.Droid.Dependency
{
    public class DeCompression : IDeCompression
    {
        public object ToObject(byte[] byteArray)
        {
            object objReturn = null;
            // An empty array returns null before any stream is opened, which matches the empty
            // array ToByteArray gives for a null object.
            if (byteArray.Length == 0)
            {
                return null;
            }

            using (MemoryStream memory = new MemoryStream(byteArray))
            {
                using (MemoryStream msOut = new MemoryStream())
                {
                    byteArray = null;
                    using (GZipStream stream = new GZipStream(memory, CompressionMode.Decompress))
                    {
                        byte[] dbuffer = new byte[2048];
                        int ivalue;
                        long dlen = 0;
                        // Copies the inflated data in 2048-byte chunks until Read returns 0, so
                        // output of any size collects in msOut.
                        while ((ivalue = stream.Read(dbuffer, 0, dbuffer.Length)) > 0)
                        {
                            msOut.Write(dbuffer, 0, ivalue);
                            dlen += ivalue;
                        }

                        dbuffer = null;
                        memory.Close();
                        stream.Close();

                        // Rewinds the buffer so the formatter reads from the start of the inflated
                        // data rather than from its end.
                        msOut.Position = 0;

                        BinaryFormatter binaryFormatter = new BinaryFormatter();
#pragma warning disable SYSLIB0011
                        objReturn = binaryFormatter.Deserialize(msOut);
#pragma warning restore SYSLIB0011
                        stream.Dispose();
                    }

                    memory.Dispose();
                    msOut.Dispose();
                }
            }

            byteArray = null;
            System.GC.Collect();
            return objReturn;
        }

        public byte[] ToByteArray(object o)
        {
            if (o == null)
            {
                return new byte[] { };
            }

            using (MemoryStream msInput = new MemoryStream())
            {

                using (GZipStream gzStream = new GZipStream(msInput, CompressionMode.Compress))
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    using (MemoryStream msTemp = new MemoryStream())
                    {
#pragma warning disable SYSLIB0011
                        binaryFormatter.Serialize(msTemp, o);
#pragma warning restore SYSLIB0011

                        msTemp.Position = 0;
                        byte[] data = msTemp.ToArray();

                        // Closing the gzip stream writes its final block and footer into msInput;
                        // ToArray still works on the closed MemoryStream, so the returned bytes
                        // are a complete gzip image.
                        gzStream.Write(data, 0, data.Length);
                        gzStream.Close();
                        return msInput.ToArray();
                    }
                }
            }
        }
    }
}
