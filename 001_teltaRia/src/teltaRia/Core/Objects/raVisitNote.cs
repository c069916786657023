using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class raVisitNote
    {
        public List<raVisitNotePhoto> Photos { get; set; } = new List<raVisitNotePhoto>();
        public string ActivityID { get; set; }
        public int? CurrentAccount { get; set; }
        public string Description { get; set; }
        public DateTime? RDate { get; set; }
        public int? Type { get; set; }
        public string VisitID { get; set; }
    }
}
