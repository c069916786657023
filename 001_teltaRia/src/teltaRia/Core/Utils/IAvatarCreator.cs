/*
 * Contract that produces avatar bytes from a text string.
 */
namespace teltaRia.Core.Utils
{
    public interface IAvatarCreator
    {
         byte[] CreateAvatar(string Text);
    }
}
