/*
 * Empty class that holds only a parameterless constructor and has no behaviour.
 */
namespace teltaRia.Core.Helpers
{
    class DeCompressionHelper
    {
        public DeCompressionHelper()
        {
        }
    }
}
