// Stand-in for mobileNSCoreLib (the maker's core library, not served): progress of the database creation.
using System;

namespace mobileNSCoreLib.Db
{
    public class NotifyDbEventArgs : EventArgs
    {
        public NotifyDbEventArgs(object sender, NotifyDbEventData data)
        {
            Data = data;
        }

        public NotifyDbEventData Data { get; }
    }
}
