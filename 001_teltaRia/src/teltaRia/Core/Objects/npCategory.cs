using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class npCategory
    {
        public npCategory Parent { get; set; }
        public string Name { get; set; }
        public int OID { get; set; }
        public List<npCategory> Children { get; set; } = new List<npCategory>();
        public string Code { get; set; }
    }
}
