// Server stand-in for mobileVALVIVIOServiceApi (the back office): the online calls (route requests, WMS, ToGO, reports, work orders).
using Microsoft.AspNetCore.Builder;

namespace ServiceApi
{
    public static class Online
    {
        public static void Map(WebApplication app, Store store)
        {
        }
    }
}
