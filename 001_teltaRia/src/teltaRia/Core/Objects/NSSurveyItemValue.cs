using System;

namespace teltaRia.Core.Objects
{
    public class NSSurveyItemValue
    {
        public bool IsSelected { get; set; }
        public NSSurveyItem Item { get; set; }
        public int OID { get; set; }
        public string FileName { get; set; }
        public DateTime DateValue { get; set; }
        public string DateValueCaption { get; set; }
        public string Description { get; set; }
        public bool HasDateValue { get; set; }
        public bool HasFile { get; set; }
        public bool HasNumericValue { get; set; }
        public bool HasTextValue { get; set; }
        public bool IsPhotoRequired { get; set; }
        public string ItemNo { get; set; }
        public int? JumpTo { get; set; }
        public double NumericValue { get; set; }
        public string NumericValueCaption { get; set; }
        public string TextValue { get; set; }
        public string TextValueCaption { get; set; }
        // the height of the value's cell: the caption row and one row for each entry it asks for
        public int RowHeight
        {
            get { return 45 + (HasTextValue ? 45 : 0) + (HasNumericValue ? 45 : 0) + (HasDateValue ? 45 : 0) + (HasFile ? 45 : 0); }
        }
    }
}
