using System.Collections.Generic;

namespace teltaRia.Core.Helpers
{
    // The filter chosen on the ToGo/MDO filter menu: five field filters with their choices.
    public class MDOFilterTemp
    {
        public string Filter1 { get; set; }
        public string Filter2 { get; set; }
        public string Filter3 { get; set; }
        public string Filter4 { get; set; }
        public string Filter5 { get; set; }
        public string Filter1FieldName { get; set; }
        public string Filter2FieldName { get; set; }
        public string Filter3FieldName { get; set; }
        public string Filter4FieldName { get; set; }
        public string Filter5FieldName { get; set; }
        public List<string> Filter1Items { get; set; } = new List<string>();
        public List<string> Filter2Items { get; set; } = new List<string>();
        public List<string> Filter3Items { get; set; } = new List<string>();
        public List<string> Filter4Items { get; set; } = new List<string>();
        public List<string> Filter5Items { get; set; } = new List<string>();
        public bool ChangesOnly { get; set; }
        public bool EmptyOnly { get; set; }
    }
}
