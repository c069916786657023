// Stand-in for mobileNSCoreLib (the maker's core library, not served): a transaction on the local database.
using System;

namespace mobileNSCoreLib.Db
{
    public interface IDbTransaction : IDisposable
    {
        void Begin();

        void Commit();

        void RollBack();
    }
}
