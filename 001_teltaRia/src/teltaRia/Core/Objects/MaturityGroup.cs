/*
 * Plain data holders: a group with an integer Oid and a list of maturity items.
 */
using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSMaturityGroup
    {
        public Int32 Oid { get; set; }
        public List<MaturityGroupItem> Items { get; set; }
    }

    public class MaturityGroupItem
    {
        public int MaturityDay { get; set; }
        /// <summary>
        /// Unlike MaturityDay, the date and both discount fields can be left null.
        /// </summary>
        public Nullable<DateTime> MaturityDate { get; set; }
        public Nullable<double> DiscountRate { get; set; }
        public Nullable<int> DiscountType { get; set; }

        public string Name { get; set; }
    }
}
