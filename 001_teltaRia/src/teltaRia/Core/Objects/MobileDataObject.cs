/*
 * Plain data classes describing a mobile data object: its properties, the rules between them, a
 * tree of layout items, and photo and signature payloads. They hold no logic and do no validation,
 * and every constructor leaves all members at their defaults. A property can contain nested grid
 * properties, grid rules and row layout items; rules and layout items point back to properties by
 * object reference.
 */
using System;

namespace teltaRia.Core.Objects
{
    /// <summary>
    /// GridItems holds further npMDOProperty instances, so a property can nest to any depth.
    /// </summary>
    public class npMDOProperty
    {
        public string OID { get; set; }
        public string DisplayName { get; set; }

        public enumMobileDataObjectFieldName Field { get; set; }

        public enumMobileDataObjectPropertyDataType DataType { get; set; }

        public bool IsRequired { get; set; }
        public int MaxLength { get; set; }

        public int? DataViewID { get; set; }

        public enumMobileDataViewField ValueMember { get; set; }

        public enumMobileDataViewField DisplayMember { get; set; }

        public string SelectedValue { get; set; }

        public bool AllowFileSelection { get; set; }

        public bool AllowMultiplePicture { get; set; }

        public string DisplayFormat { get; set; }

        public string DefaultValText { get; set; }
        /// <summary>
        /// The default value is split by type across three fields; nothing here picks which one
        /// applies or keeps the others empty.
        /// </summary>
        public double? DefaultValNum { get; set; }
        public DateTime? DefaultDate { get; set; }
        public int VisibleIndex { get; set; }

        public int GridRowHeigt { get; set; }

        public bool IsFilterField { get; set; }

        /// <summary>
        /// The list members here start as null, not empty, so callers must check before iterating
        /// or adding.
        /// </summary>
        public System.Collections.Generic.List<npMDOProperty> GridItems { get; set; }

        public System.Collections.Generic.List<npMDORule> GridRules { get; set; }

        public System.Collections.Generic.List<npMDOLayoutViewItem> RowLayout { get; set; }

        public string OnChangeSQL { get; set; }

        public string FilterSQL { get; set; }

        public npMDOProperty()
        { }
    }
    /// <summary>
    /// Rules refer to up to three properties by reference rather than by OID, so one property
    /// instance may be shared by several rules.
    /// </summary>
    public class npMDORule
    {
        public string OID { get; set; }

        public enumMobileDataObjectPropertyRuleMethod Method { get; set; }

        public enumMobileDataObjectRuleOperator Function { get; set; }

        public enumMobileDataObjectRuleAction Action { get; set; }

        public enumMobileDataObjectPropertyRuleSourceValue SourceValue { get; set; }

        public npMDOProperty TargetProperty { get; set; }

        public npMDOProperty SourceProperty { get; set; }

        public npMDOProperty SourceProperty2 { get; set; }

        public string Value { get; set; }

        public string Value2 { get; set; }

        public string Message { get; set; }

        public string SqlString { get; set; }

        public npMDORule()
        { }
    }
    public class npMDOLayoutViewItem
    {
        public string OID { get; set; }

        public string Caption { get; set; }

        public enumMobileObjectViewLayoutObjectType Type { get; set; }

        public npMDOProperty Property { get; set; }

        public enumMobileObjectViewLayoutDirection Direction { get; set; }

        public enumMobileObjectViewLayoutOption HLayout { get; set; }

        public enumMobileObjectViewLayoutOption VLayout { get; set; }

        public bool IsCardGroup { get; set; }

        public bool ShowCaption { get; set; }

        /// <summary>
        /// Width is nullable, so "not set" stays apart from a width of zero.
        /// </summary>
        public int? Width { get; set; }

        public int CaptionLocation { get; set; }

        /// <summary>
        /// Items makes layout items a tree that starts as null; nothing stops a node from appearing
        /// twice or containing itself.
        /// </summary>
        public System.Collections.Generic.List<npMDOLayoutViewItem> Items { get; set; }

        public npMDOLayoutViewItem()
        { }
    }
    public class MDODataPhoto
    {
        public string MemberID { get; set; }
        public string Photo { get; set; }
        /// <summary>
        /// Source sits beside the string Photo, and this class does not keep the two consistent.
        /// </summary>
        public Xamarin.Forms.ImageSource Source { get; set; }

        public MDODataPhoto()
        {

        }
    }
    public class MDODataSign
    {
        public string Photo { get; set; }
        /// <summary>
        /// Photo and PhotoBase64 are two separate strings that this class does not sync.
        /// </summary>
        public string PhotoBase64 { get; set; }
        public string ControlID { get; set; }

        public MDODataSign()
        {

        }
    }

    /// <summary>
    /// Bundles a property, a rule and a name; the constructor sets none of them.
    /// </summary>
    public class MDOEventCheckProperty
    {
        public npMDOProperty Property { get; set; }
        public npMDORule Rule { get; set; }
        public string PropertyName { get; set; }

        public MDOEventCheckProperty() { }

    }
}
