using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class npCategory
    {
        public npCategory Parent { get; set; }
        public string Name { get; set; }
        public int OID { get; set; }
        public List<object> Children { get; set; } = new List<object>();
        public string Code { get; set; }
    }
}
