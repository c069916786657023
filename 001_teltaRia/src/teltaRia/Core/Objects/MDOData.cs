using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace teltaRia.Core.Objects
{
    public class MDOData : INotifyPropertyChanged
    {
        public ObservableCollection<MDODataPhoto> PhotoList { get; set; } = new ObservableCollection<MDODataPhoto>();
        public npMDOLookup Lookup1 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup10 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup11 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup12 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup2 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup3 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup4 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup5 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup6 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup7 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup8 { get => Get<npMDOLookup>(); set => Set(value); }
        public npMDOLookup Lookup9 { get => Get<npMDOLookup>(); set => Set(value); }
        public List<npMDOLookup> Lookup1Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup10Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup11Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup12Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup2Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup3Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup4Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup5Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup6Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup7Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup8Data { get; set; } = new List<npMDOLookup>();
        public List<npMDOLookup> Lookup9Data { get; set; } = new List<npMDOLookup>();
        public string Text1 { get => Get<string>(); set => Set(value); }
        public string Text2 { get => Get<string>(); set => Set(value); }
        public string Text3 { get => Get<string>(); set => Set(value); }
        public string Text4 { get => Get<string>(); set => Set(value); }
        public string Text5 { get => Get<string>(); set => Set(value); }
        // Date1..Date5 of a new form start at today (GetMDOPageData keeps them where a stored record has none)
        public DateTime Date5 { get; set; } = DateTime.Today;
        public string Note1 { get; set; }
        public string Note2 { get; set; }
        public string Note3 { get; set; }
        public DateTime Date1 { get; set; } = DateTime.Today;
        public DateTime Date2 { get; set; } = DateTime.Today;
        public DateTime Date3 { get; set; } = DateTime.Today;
        public DateTime Date4 { get; set; } = DateTime.Today;
        public string LookupOID1 { get; set; }
        public string LookupOID10 { get; set; }
        public string LookupOID11 { get; set; }
        public string LookupOID12 { get; set; }
        public string LookupOID2 { get; set; }
        public string LookupOID3 { get; set; }
        public string LookupOID4 { get; set; }
        public string LookupOID5 { get; set; }
        public string LookupOID6 { get; set; }
        public string LookupOID7 { get; set; }
        public string LookupOID8 { get; set; }
        public string LookupOID9 { get; set; }
        public npMDORule MandatoryRule { get; set; }
        public ObservableCollection<MDODataSign> SignList { get; set; } = new ObservableCollection<MDODataSign>();
        public string Text10 { get => Get<string>(); set => Set(value); }
        public string Text6 { get => Get<string>(); set => Set(value); }
        public string Text7 { get => Get<string>(); set => Set(value); }
        public string Text8 { get => Get<string>(); set => Set(value); }
        public string Text9 { get => Get<string>(); set => Set(value); }
        public bool IsGridItem { get; set; }
        public string OID { get; set; }
        public ObservableCollection<MDODataPhoto> PictureDataList { get; set; } = new ObservableCollection<MDODataPhoto>();
        public string RowColor { get; set; }
        public string StaticText1 { get; set; }
        public string StaticText2 { get; set; }
        public string StaticText3 { get; set; }
        public string StaticText4 { get; set; }
        public string StaticText5 { get; set; }
        public double Numeric1 { get => Get<double>(); set => Set(value); }
        public double Numeric10 { get => Get<double>(); set => Set(value); }
        public double Numeric2 { get => Get<double>(); set => Set(value); }
        public double Numeric3 { get => Get<double>(); set => Set(value); }
        public double Numeric4 { get => Get<double>(); set => Set(value); }
        public double Numeric5 { get => Get<double>(); set => Set(value); }
        public double Numeric6 { get => Get<double>(); set => Set(value); }
        public double Numeric7 { get => Get<double>(); set => Set(value); }
        public double Numeric8 { get => Get<double>(); set => Set(value); }
        public double Numeric9 { get => Get<double>(); set => Set(value); }
        public bool Bool1 { get; set; }
        public bool Bool2 { get; set; }
        public bool Bool3 { get; set; }
        public bool Bool4 { get; set; }
        public bool Bool5 { get; set; }
        public bool Bool6 { get; set; }
        public bool IsMandatory { get; set; }
        public bool IsRowModified { get; set; }
        public string LayoutOID { get; set; }
        public npMDO MDO { get; set; }
        public double Numeric11 { get => Get<double>(); set => Set(value); }
        public double Numeric12 { get => Get<double>(); set => Set(value); }
        public string tempLookupOID1 { get; set; }
        public string tempLookupOID10 { get; set; }
        public string tempLookupOID11 { get; set; }
        public string tempLookupOID12 { get; set; }
        public string tempLookupOID2 { get; set; }
        public string tempLookupOID3 { get; set; }
        public string tempLookupOID4 { get; set; }
        public string tempLookupOID5 { get; set; }
        public string tempLookupOID6 { get; set; }
        public string tempLookupOID7 { get; set; }
        public string tempLookupOID8 { get; set; }
        public string tempLookupOID9 { get; set; }
        public npMDOProperty GridProperty { get; set; }
        public bool IsRecordExists { get; set; }
        public bool IsRowChanged { get; set; }
        public DateTime StaticDate5 { get; set; }
        public string StaticText6 { get; set; }
        public List<MDOData> GridListItems { get; set; } = new List<MDOData>();
        public List<MDOEventCheckProperty> EventProperties { get; set; } = new List<MDOEventCheckProperty>();
        public bool IsRowChangedDisabled { get; set; }
        public string StaticText7 { get; set; }
        public string StaticText8 { get; set; }
        public string StaticText9 { get; set; }
        public int Index { get; set; }
        public DateTime StaticDate1 { get; set; }
        public DateTime StaticDate2 { get; set; }
        public DateTime StaticDate3 { get; set; }
        public DateTime StaticDate4 { get; set; }
        public double StaticNumeric1 { get; set; }
        public double StaticNumeric2 { get; set; }
        public double StaticNumeric3 { get; set; }
        public double StaticNumeric4 { get; set; }
        public double StaticNumeric5 { get; set; }
        public double StaticNumeric6 { get; set; }
        public string StaticText10 { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void CallPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // The values that the page also writes by reflection (keypad, search list, scanner): their bound views hear the change.
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        T Get<T>([CallerMemberName] string name = null) => values.TryGetValue(name, out object value) ? (T)value : default(T);

        void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value;
            CallPropertyChange(name);
        }

        public MDODataPhoto GetMemberPicture(string memberID)
        {
            return PictureDataList.FirstOrDefault(x => x.MemberID == memberID);
        }

        public void SetMemberPicture(MDODataPhoto photo)
        {
            RemoveMemberPicture(photo.MemberID);
            PictureDataList.Add(photo);
        }

        public void RemoveMemberPicture(string memberID)
        {
            foreach (MDODataPhoto photo in PictureDataList.Where(x => x.MemberID == memberID).ToList())
            {
                PictureDataList.Remove(photo);
            }
        }
    }
}
