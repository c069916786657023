using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class rpInvoiceItemModel
    {
        public List<rpInvoiceItem> Data { get; set; }
    }
}
