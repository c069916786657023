using System;
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public class NSSurveyItem
    {
        public List<NSSurveyItemValue> Values { get; set; } = new List<NSSurveyItemValue>();
        public List<NSEFieldSurveyItemAnswerPhotos> Photos { get; set; } = new List<NSEFieldSurveyItemAnswerPhotos>();
        public enumSurveyItemType Type { get; set; }
        public string File1Name { get; set; }
        public string File2Name { get; set; }
        public int MinPhotoCount { get; set; }
        public int OID { get; set; }
        public bool IsPhotoRequired { get; set; }
        public bool IsLoaded { get; set; }
        public int MaxPhotoCount { get; set; }
        public bool IsMandatory { get; set; }
        public string TextValue { get; set; }
        public bool AllowSelectionFromFile { get; set; }
        public bool IsAnswered { get; set; }
        public int ItemNo { get; set; }
        public string Description { get; set; }
        // the item number this item was jumped to from; -1 when reached by next
        public int JumpFrom { get; set; } = -1;
        public NSSurvey Survey { get; set; }
    }
}
