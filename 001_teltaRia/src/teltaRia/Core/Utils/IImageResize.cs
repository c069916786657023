/*
 * Contract that takes image bytes and a target width and height, for either resizing or
 * optimizing.
 */
namespace teltaRia.Core.Utils
{
    public interface IImageResize
    {
        byte[] ResizeImage(byte[] imageData, float width, float height);
        byte[] OptimizeImage(byte[] imageData, float width, float height);
    }
}
