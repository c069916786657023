/*
 * Walks a layout tree depth first and prepares the page's current record for display. For each
 * leaf layout item it registers value-check rules, fills in defaults according to the property's
 * data type, and loads lookup choice lists. Group items recurse back into PreparePropertyValues
 * with the same shared state, so nested layouts are handled the same way as the top level. All
 * results are written onto the page's record, using its mdo and isGrid members, so those must be
 * set before the call. Numeric, text and toggle defaults seed only records that do not yet exist,
 * while the "{Disabled}" marker, lookup lists and date defaults also apply to existing records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Utils.Helpers;
namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : SlideOverKit.MenuContainerPage, INSPage
    {
        //Prepare Live event object
        private void PreparePropertyValues(npMDOLayoutViewItem fLayout)
        {
            // Reflection over MDOData's public properties, used only by the Date case to read and
            // write a field by its name. It is rebuilt on every recursive call. The reads and
            // writes through these PropertyInfo objects assume that record is an MDOData instance.
            PropertyInfo[] pObjProps = typeof(MDOData).GetProperties();
            // Items are visited in list order, and that order matters. The Lookup1 and Lookup2
            // filters are built from the record after earlier items in this walk may already have
            // written defaults onto it.
            foreach (npMDOLayoutViewItem _l in fLayout.Items)
            {
                // Only LayoutViewItem entries carry a Property to prepare. Any other item type is
                // treated as a container and passed to the recursive call in the else branch,
                // which handles its own Items the same way.
                if (_l.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem)
                {
                    // Verify rules are collected only outside grid mode. In a grid, no
                    // EventProperties entries are created, but the defaults and lookups below
                    // still run for every item.
                    if (!isGrid)
                    {
                        //if layout's property has verify rule then add into eventproperty  list of mobile mdo object
                        if (mdo.Rules != null)
                        {
                            // Rules are matched to this item by the OID of their target property,
                            // so one property can pick up several rules, and a property can appear
                            // in the layout with no rules at all.
                            List<npMDORule> rs = mdo.Rules.FindAll(delegate (npMDORule x) { return x.TargetProperty.OID == _l.Property.OID; });
                            // FindAll returns an empty list rather than null when nothing matches,
                            // so an item without rules simply loops zero times below.
                            if (rs != null)
                            {
                                foreach (npMDORule r in rs)
                                {
                                    // Only VerifyValue rules become event-check entries. Rules
                                    // with any other action are ignored here.
                                    if (r.Action == enumMobileDataObjectRuleAction.VerifyValue)
                                    {
                                        // Each entry pairs the property with its rule and stores a
                                        // name built from the field plus "Color". For example, a
                                        // property whose Field is Lookup1 gets PropertyName
                                        // "Lookup1Color", not the field's own name.
                                        record.EventProperties.Add(new MDOEventCheckProperty
                                        {
                                            Property = _l.Property,
                                            Rule = r,
                                            PropertyName = _l.Property.Field.ToString() + "Color"
                                        });
                                    }
                                }
                            }
                        }
                    }

                    //set default value of properties by property's datatype
                    // if clone object was add new then not apply default value
                    switch (_l.Property.DataType)
                    {
                        // DecimalNumber and IntegerNumber share one path. DefaultValNum is passed
                        // on as it is, with no rounding or integer conversion for IntegerNumber
                        // fields.
                        case enumMobileDataObjectPropertyDataType.DecimalNumber:
                        case enumMobileDataObjectPropertyDataType.IntegerNumber:
                            // A null DefaultValNum means there is no default. An existing record
                            // keeps its stored number, so this default only seeds new records.
                            if (_l.Property.DefaultValNum != null && !record.IsRecordExists)
                            {
                                // The value is written through npMDO.SetPropertyValue, using the
                                // field's enum name as the target property name.
                                npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString(), _l.Property.DefaultValNum);
                                // The change notification is raised under the same field name that
                                // was just written, so both use one key.
                                record.CallPropertyChange(_l.Property.Field.ToString());
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Unbound:
                            // Unbound fields receive no value here. Only a change notification is
                            // raised for the field name, for new and existing records alike.
                            record.CallPropertyChange(_l.Property.Field.ToString());
                            break;
                        case enumMobileDataObjectPropertyDataType.Text:
                            // A null or empty DefaultValText skips text handling entirely,
                            // including the disable marker.
                            if (!string.IsNullOrEmpty(_l.Property.DefaultValText))
                            {
                                string defaultval = _l.Property.DefaultValText;
                                // The marker is recognised only when it is the whole default text.
                                // Text such as "{Disabled}abc" fails this test and is written
                                // unchanged as the default for a new record.
                                if (_l.Property.DefaultValText == "{Disabled}")
                                {
                                    // This turns off the field's companion "<Field>Enabled"
                                    // property, and it runs even when the record already exists.
                                    npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString() + "Enabled", false);
                                    // Removing the marker from text that was exactly the marker
                                    // leaves an empty string. The next check then fails, so a
                                    // disabled text field never also receives a default value.
                                    defaultval = defaultval.Replace("{Disabled}", "");
                                }
                                // Existing records keep their stored text. Only new records take a
                                // non-empty default.
                                if (!record.IsRecordExists && !string.IsNullOrEmpty(defaultval))
                                {
                                    npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString(), defaultval);
                                    // The notification uses the same field name that was written
                                    // just above.
                                    record.CallPropertyChange(_l.Property.Field.ToString());
                                }
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Toogle:
                            // The toggle default is read from DefaultValText, not from
                            // DefaultValNum, and it applies only to new records.
                            if (!string.IsNullOrEmpty(_l.Property.DefaultValText) && !record.IsRecordExists)
                            {
                                // Toggle defaults are stored as integer text. "0" gives false, and
                                // any other integer, such as "1" or "-1", gives true. Text that is
                                // not an integer, such as "true" or "1.5", makes Convert.ToInt32
                                // throw a FormatException.
                                npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString(), Convert.ToBoolean(Convert.ToInt32(_l.Property.DefaultValText)));
                                record.CallPropertyChange(_l.Property.Field.ToString());
                            }
                            break;
                        // Lookup properties fill one of twelve fixed slots on the record, chosen
                        // by Field. Each slot has a choice list (LookupNData), a selected entry
                        // (LookupN) and a stored key (LookupOIDN). A Lookup property whose Field
                        // is not Lookup1 to Lookup12 loads nothing.
                        case enumMobileDataObjectPropertyDataType.Lookup:
                            {
                                // The first two slots differ from the rest because their filter is
                                // built from the record.
                                if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup1)
                                {
                                    // For Lookup1 and Lookup2, FilterSQL is passed through
                                    // mdo.BuildRuleSqlString together with the current record, and
                                    // the result is the filter sent to GetMDOLookupData. Defaults
                                    // written by items earlier in this walk are therefore already
                                    // on the record when the filter is built. The display and
                                    // value members are passed as their enum names.
                                    record.Lookup1Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, mdo.BuildRuleSqlString(_l.Property.FilterSQL,null,record), _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    // The record's stored OID takes priority and needs an exact,
                                    // case-sensitive match. SelectedValue is tried only when no
                                    // OID is stored, and it is compared after ToUpper on both
                                    // sides. For example, a stored OID "ab12" does not select an
                                    // entry with OID "AB12" and leaves the slot with no selection,
                                    // whereas SelectedValue "ab12" would select it. A stored OID
                                    // that matches nothing is never retried with SelectedValue.
                                    if (!string.IsNullOrEmpty(record.LookupOID1))
                                        record.Lookup1 = record.Lookup1Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID1; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup1 = record.Lookup1Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup2)
                                {
                                    // Slot 2 is handled exactly like slot 1, including the
                                    // record-aware filter built by BuildRuleSqlString.
                                    record.Lookup2Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, mdo.BuildRuleSqlString(_l.Property.FilterSQL, null, record), _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    // The selection rules are the same as for slot 1: stored OID
                                    // first with an exact match, then SelectedValue compared
                                    // ignoring case.
                                    if (!string.IsNullOrEmpty(record.LookupOID2))
                                        record.Lookup2 = record.Lookup2Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID2; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup2 = record.Lookup2Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup3)
                                {
                                    // From Lookup3 onward, FilterSQL is sent as stored, with no
                                    // BuildRuleSqlString step. These lists therefore do not change
                                    // with values already on the record. Slots 4 to 12 below
                                    // follow this same pattern.
                                    record.Lookup3Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    // The stored LookupOID3 is matched case-sensitively first, and
                                    // SelectedValue is used only if no OID is stored.
                                    if (!string.IsNullOrEmpty(record.LookupOID3))
                                        record.Lookup3 = record.Lookup3Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID3; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup3 = record.Lookup3Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup4)
                                {
                                    // Slot 4 uses the same raw filter and selection steps as slot
                                    // 3.
                                    record.Lookup4Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID4))
                                        record.Lookup4 = record.Lookup4Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID4; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup4 = record.Lookup4Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup5)
                                {
                                    record.Lookup5Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID5))
                                        record.Lookup5 = record.Lookup5Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID5; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup5 = record.Lookup5Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup6)
                                {
                                    record.Lookup6Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID6))
                                        record.Lookup6 = record.Lookup6Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID6; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup6 = record.Lookup6Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup7)
                                {
                                    record.Lookup7Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID7))
                                        record.Lookup7 = record.Lookup7Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID7; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup7 = record.Lookup7Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup8)
                                {
                                    record.Lookup8Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID8))
                                        record.Lookup8 = record.Lookup8Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID8; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup8 = record.Lookup8Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup9)
                                {
                                    record.Lookup9Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID9))
                                        record.Lookup9 = record.Lookup9Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID9; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup9 = record.Lookup9Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup10)
                                {
                                    record.Lookup10Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID10))
                                        record.Lookup10 = record.Lookup10Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID10; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup10 = record.Lookup10Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup11)
                                {
                                    // Slot 11 uses the same raw filter and selection steps as slot
                                    // 3.
                                    record.Lookup11Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID11))
                                        record.Lookup11 = record.Lookup11Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID11; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup11 = record.Lookup11Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup12)
                                {
                                    // Slot 12 is the last slot handled. A Lookup field beyond it
                                    // gets no list.
                                    record.Lookup12Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID12))
                                        record.Lookup12 = record.Lookup12Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID12; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup12 = record.Lookup12Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                // For lookups, the default text acts only as the "{Disabled}"
                                // switch. No selection is written from it, so any preselection
                                // comes only from LookupOID or SelectedValue above.
                                if (!string.IsNullOrEmpty(_l.Property.DefaultValText))
                                {
                                    string defaultval = _l.Property.DefaultValText;
                                    // As in the Text case, only default text that is exactly the
                                    // marker is recognised.
                                    if (_l.Property.DefaultValText == "{Disabled}")
                                    {
                                        // This runs whether or not the record exists, and it turns
                                        // off the slot's "<Field>Enabled" property, such as
                                        // "Lookup4Enabled" for slot 4.
                                        npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString() + "Enabled", false);
                                        defaultval = defaultval.Replace("{Disabled}", "");
                                    }
                                }

                            }
                            break;
                        // LookupWithSearch prepares its slot the same way as Lookup, with
                        // record-aware filters only on Lookup1 and Lookup2 and raw FilterSQL for
                        // slots 3 to 12.
                        case enumMobileDataObjectPropertyDataType.LookupWithSearch:
                            {
                                if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup1)
                                {
                                    // The filter is built from the current record, as in the
                                    // Lookup case for slot 1.
                                    record.Lookup1Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, mdo.BuildRuleSqlString(_l.Property.FilterSQL,null,record), _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID1))
                                        record.Lookup1 = record.Lookup1Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID1; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup1 = record.Lookup1Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup2)
                                {
                                    // Slot 2 also builds its filter from the record, as in the
                                    // Lookup case.
                                    record.Lookup2Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, mdo.BuildRuleSqlString(_l.Property.FilterSQL,null,record), _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID2))
                                        record.Lookup2 = record.Lookup2Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID2; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup2 = record.Lookup2Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup3)
                                {
                                    // From slot 3 on, FilterSQL is sent unchanged, as in the
                                    // Lookup case.
                                    record.Lookup3Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID3))
                                        record.Lookup3 = record.Lookup3Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID3; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup3 = record.Lookup3Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup4)
                                {
                                    record.Lookup4Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID4))
                                        record.Lookup4 = record.Lookup4Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID4; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup4 = record.Lookup4Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup5)
                                {
                                    record.Lookup5Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID5))
                                        record.Lookup5 = record.Lookup5Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID5; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup5 = record.Lookup5Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup6)
                                {
                                    record.Lookup6Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID6))
                                        record.Lookup6 = record.Lookup6Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID6; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup6 = record.Lookup6Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup7)
                                {
                                    record.Lookup7Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID7))
                                        record.Lookup7 = record.Lookup7Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID7; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup7 = record.Lookup7Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup8)
                                {
                                    record.Lookup8Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID8))
                                        record.Lookup8 = record.Lookup8Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID8; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup8 = record.Lookup8Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup9)
                                {
                                    record.Lookup9Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID9))
                                        record.Lookup9 = record.Lookup9Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID9; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup9 = record.Lookup9Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup10)
                                {
                                    record.Lookup10Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID10))
                                        record.Lookup10 = record.Lookup10Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID10; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup10 = record.Lookup10Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup11)
                                {
                                    record.Lookup11Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID11))
                                        record.Lookup11 = record.Lookup11Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID11; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup11 = record.Lookup11Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                else if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup12)
                                {
                                    record.Lookup12Data = AppVALVIVIO.odService.GetMDOLookupData((int)_l.Property.DataViewID, _l.Property.FilterSQL, _l.Property.DisplayMember.ToString(), _l.Property.ValueMember.ToString());
                                    if (!string.IsNullOrEmpty(record.LookupOID12))
                                        record.Lookup12 = record.Lookup12Data.Find(delegate (npMDOLookup x) { return x.OID == record.LookupOID12; });
                                    else if (!string.IsNullOrEmpty(_l.Property.SelectedValue))
                                        record.Lookup12 = record.Lookup12Data.Find(delegate (npMDOLookup x) { return x.OID.ToUpper() == _l.Property.SelectedValue.ToUpper(); });
                                }
                                // The default text is again used only as the "{Disabled}" switch,
                                // with no default selection written.
                                if (!string.IsNullOrEmpty(_l.Property.DefaultValText))
                                {
                                    string defaultval = _l.Property.DefaultValText;
                                    if (_l.Property.DefaultValText == "{Disabled}")
                                    {
                                        // This turns off the slot's "<Field>Enabled" property for
                                        // new and existing records alike.
                                        npMDO.SetPropertyValue(mdo, record, _l.Property.OID, _l.Property.Field.ToString() + "Enabled", false);
                                        defaultval = defaultval.Replace("{Disabled}", "");
                                    }
                                }

                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Date:
                            // A Date field with no default text is left as it is, even if its
                            // stored value is empty or old.
                            if (!string.IsNullOrEmpty(_l.Property.DefaultValText))
                            {
                                // This year-1900 value is the fallback when the text is none of
                                // the recognised tokens. It is below the 2010 cut-off used later,
                                // so such a field still ends up holding an old, placeholder-like
                                // date.
                                DateTime defaultdate = new DateTime(1900, 1, 1);
                                // Tokens are compared after ToUpper, so "#today#" matches as well.
                                // Surrounding spaces or any extra text make the token
                                // unrecognised.
                                if (_l.Property.DefaultValText.ToUpper() == "#TODAY#")
                                {
                                    // Today's date is taken from the device clock, with the time
                                    // part at midnight.
                                    defaultdate = DateTime.Today;
                                }
                                else if (_l.Property.DefaultValText.ToUpper() == "#FIRSTDAYOFWEEK#")
                                {
                                    // FunctionHelper.StartOfWeek is given today's date and Monday
                                    // as its week-start day.
                                    defaultdate = FunctionHelper.StartOfWeek(DateTime.Today, DayOfWeek.Monday);
                                }
                                else if (_l.Property.DefaultValText.ToUpper() == "#FIRSTDAYOFMONTH#")
                                {
                                    // The date comes from FunctionHelper.StartOfMonth applied to
                                    // today.
                                    defaultdate = FunctionHelper.StartOfMonth(DateTime.Today);
                                }
                                else if (_l.Property.DefaultValText.ToUpper() == "#LASTDAYOFMONTH#")
                                {
                                    // The date comes from FunctionHelper.EndOfMonth applied to
                                    // today.
                                    defaultdate = FunctionHelper.EndOfMonth(DateTime.Today);
                                }

                                // A linear search over MDOData's properties looks for the one
                                // whose name equals the field's enum name. If no property has that
                                // name, nothing is written.
                                foreach (PropertyInfo item in pObjProps)
                                {
                                    if (item.Name == _l.Property.Field.ToString())
                                    {
                                        // Any stored date before 2010 counts as unset and is
                                        // replaced, for new and existing records alike, while
                                        // dates in 2010 or later are kept. Convert.ToDateTime
                                        // turns a null value into DateTime.MinValue, whose year is
                                        // 1, so a null field also receives the default.
                                        if (Convert.ToDateTime(item.GetValue(record, null)).Year < 2010)
                                        {
                                            // The value is written directly through reflection
                                            // rather than through npMDO.SetPropertyValue, and no
                                            // CallPropertyChange follows it, unlike the number,
                                            // text and toggle cases.
                                            item.SetValue(record, defaultdate, null);
                                        }
                                    }
                                }
                            }
                            break;
                        // All other data types get no default, no notification and no lookup
                        // preparation.
                        default:
                            break;
                    }
                }
                else
                    PreparePropertyValues(_l);
            }
        }
    }
}
