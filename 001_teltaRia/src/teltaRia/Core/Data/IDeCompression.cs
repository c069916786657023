/*
 * Contract for turning a byte array into an object and an object back into bytes.
 */
namespace teltaRia.Core.Data
{
    public interface IDeCompression
    {
        object ToObject(byte[] byteArray);
        byte[] ToByteArray(object o);
    }
}
