using System;
using System.ComponentModel;

namespace teltaRia.Core.Objects
{
    public class NSSurveyItemValue : INotifyPropertyChanged
    {
        bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        // a tap on the value's row or box flips it; its box shows the change
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CheckStyle)));
                }
            }
        }

        // the box image beside the value
        public string CheckStyle
        {
            get { return isSelected ? "ic_check_box.png" : "ic_check_box_blank.png"; }
        }

        // the value's line: its number in the item and its text
        public string Title
        {
            get { return ItemNo + ". " + Description; }
        }
        public NSSurveyItem Item { get; set; }
        public int OID { get; set; }
        public string FileName { get; set; }
        public DateTime DateValue { get; set; } = DateTime.Today;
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
