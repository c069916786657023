using TK.CustomMap;

namespace teltaRia.Core.Helpers
{
    // The app's map: the custom map opened on a region.
    public class NSMapControl : TKCustomMap
    {
        public NSMapControl(MapSpan region)
            : base(region)
        {
        }
    }
}
