/*
 * Describes a data object by its tabs of layout items, its properties and its rules, holds the
 * value rows attached to each tab, and evaluates those rules against a row. FindPropertyAndTab
 * walks the layout tree to the tab that holds a property. GetPropertyValue and SetPropertyValue
 * then use that tab's OID to pick the MDOData row in AttachedData and read or write one of its
 * members by name through reflection. Grid rows (IsGridItem) skip the tab search and are read and
 * written directly. ProcessRule drives everything: for each rule it expands SQL text with
 * BuildRuleSqlString, runs it on the local database or the data service, and writes the result
 * back through SetPropertyValue, with CheckRuleForView deciding whether a conditional rule
 * applies. The shared state is this object's Layouts and AttachedData, the MDOData row passed in,
 * and application-wide Properties entries read while building SQL.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Reflection;
using System.Collections.Generic;

using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Objects
{
    /// <summary>
    /// The definition is plain data: Layouts, Properties and Rules are set from outside, and
    /// AttachedData holds the value rows that the static helpers read and write. Instance methods
    /// enumerate this object's Layouts, so it must be filled before rules run, because a foreach
    /// over a null list throws.
    /// </summary>
    public class npMDO
    {
		public int OID { get; set; }
		/// <summary>
		/// Substituted for {MDO.MASTERKEY} in rule SQL; BuildRuleSqlString calls ToString on it, so
		/// a null value throws there.
		/// </summary>
		public string MasterKey { get; set; }
		public string Title {
			get;
			set;
		}

		public enumMDOType Type {
			get;
			set;
		}

		public bool GPSRequiredOnSave {
			get;
			set;
		}

		/// <summary>
		/// Rule definitions; ProcessRule evaluates whatever list it is given, in list order.
		/// </summary>
		public List<npMDORule> Rules {
			get;
			set;
		}

		public List<npMDOProperty> Properties {
			get;
			set;
		}

		/// <summary>
		/// Top-level entries act as tabs. The search helpers return the top-level entry that
		/// contains a property, and that entry's OID is the key matched against MDOData.LayoutOID.
		/// </summary>
		public List<npMDOLayoutViewItem> Layouts {
			get;
			set;
		}

		public bool DoDataSync {
			get;
			set;
		}

		public string BeforeSaveSQL {
			get;
			set;
		}

		/// <summary>
		/// One value row per tab, found by a LayoutOID equal to the tab's OID. List.Find returns
		/// the first match, so a duplicate LayoutOID leaves later rows unreachable through
		/// GetPropertyValue and SetPropertyValue. The list starts empty, so lookups return null
		/// until rows are added.
		/// </summary>
		public List<MDOData> AttachedData = new List<MDOData> ();

		/// <summary>
		/// Translates the stored layout option into the matching Xamarin.Forms value, one to one.
		/// Any value not listed falls back to FillAndExpand, the same result FillAndExpand itself
		/// gives.
		/// </summary>
		public static LayoutOptions EnumLayoutOptionsToOptions(enumMobileObjectViewLayoutOption option) {
			if (option == enumMobileObjectViewLayoutOption.Center)
				return LayoutOptions.Center;
			else if (option == enumMobileObjectViewLayoutOption.CenterAndExpand)
				return LayoutOptions.CenterAndExpand;
			else if (option == enumMobileObjectViewLayoutOption.End)
				return LayoutOptions.End;
			else if (option == enumMobileObjectViewLayoutOption.EndAndExpand)
				return LayoutOptions.EndAndExpand;
			else if (option == enumMobileObjectViewLayoutOption.Fill)
				return LayoutOptions.Fill;
			else if (option == enumMobileObjectViewLayoutOption.FillAndExpand)
				return LayoutOptions.FillAndExpand;
			else if (option == enumMobileObjectViewLayoutOption.Start)
				return LayoutOptions.Start;
			else if (option == enumMobileObjectViewLayoutOption.StartAndExpand)
				return LayoutOptions.StartAndExpand;
			else
				return LayoutOptions.FillAndExpand;
		}

		/// <summary>
		/// Returns the top-level layout (the tab) that contains the property, not the matching
		/// item; RecursiveDeeperPropertyTabLayout gives the item. Tabs are searched in order, so if
		/// two tabs hold the same property OID the first one wins. Returns null when no tab holds
		/// it.
		/// </summary>
		public npMDOLayoutViewItem FindPropertyTabLayout(string OID) {
			foreach (var layout in this.Layouts) {
				var r = this.RecursiveDeeperPropertyTabLayout (layout, OID);
				if (r != null)
					return layout;
			}

			return null;
		}

		/// <summary>
		/// Depth-first search below layout for a LayoutViewItem whose Property.OID equals OID,
		/// descending only through VerticalLayoutView children; other item types are ignored. The
		/// layout passed in is never matched itself, only its descendants. Each LayoutViewItem must
		/// carry a Property, because its OID is read without a null check. Returns null if Items is
		/// null or nothing matches.
		/// </summary>
		public npMDOLayoutViewItem RecursiveDeeperPropertyTabLayout(npMDOLayoutViewItem layout, string OID) {
			if (layout.Items == null) {
				return null;
			}

			foreach (var item in layout.Items) {
				if (item.Type == enumMobileObjectViewLayoutObjectType.VerticalLayoutView) {
					// A hit inside a nested vertical layout is returned at once; otherwise the
					// scan goes on to the siblings.
					npMDOLayoutViewItem result = this.RecursiveDeeperPropertyTabLayout (item, OID);
					if (result != null)
						return result;
				} else if(item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem && item.Property.OID == OID) {
					return item;
				}
			}

			return null;
		}

		/// <summary>
		/// Same tab search as FindPropertyTabLayout, but keeps both ends. Tab is the top-level
		/// layout whose OID keys the data row. PropertyLayout is the matched item, whose Property
		/// carries the DataType that SetPropertyValue and ProcessRule branch on.
		/// </summary>
		public npTabAndProperty FindPropertyAndTab(string OID) 
		{
			foreach (var layout in this.Layouts) 
			{
				var r = this.RecursiveDeeperPropertyTabLayout (layout, OID);
				if (r != null)
					return new npTabAndProperty() { Tab = layout, PropertyLayout = r };
			}

			return null;
		}

		/// <summary>
		/// Matches on the name of the Field enum value, for example "Lookup3". It can return
		/// several properties, because more than one property may bind the same field, and it
		/// yields an empty list when none match.
		/// </summary>
		public static List<npMDOProperty> GetPropertyByFieldName(npMDO MDO, string propertyName) 
		{
			var ret = MDO.Properties.FindAll (x => x.Field.ToString () == propertyName);

			return ret;
		}

		/// <summary>
		/// Uses its two keys separately: propertyOID finds the tab and so the MDOData row, while
		/// propertyName picks the MDOData member by its exact reflection name. ProcessRule relies
		/// on this split to read "Static" + field for Unbound properties. Returns null when the
		/// property is in no tab, the tab has no row, or no member has that name. Lookup members
		/// come back as the npMDOLookup object, not its OID.
		/// </summary>
		public static object GetPropertyValue(npMDO mdo, string propertyOID, string propertyName) 
		{
			object returnValue = null;

			// Reflects over the public properties of MDOData on every call; names are compared
			// case-sensitively.
			PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

			var _layout = mdo.FindPropertyAndTab (propertyOID);
			if (_layout != null)
			{
				// Row for the tab, which may be null; in that case the loop still finds the member
				// but returns null instead of reading it.
				var _data = mdo.AttachedData.Find (x => x.LayoutOID == _layout.Tab.OID);

				foreach (var prop in allProps) {
					if (prop.Name == propertyName) {
						returnValue = _data != null ? prop.GetValue (_data) : null;
						break;
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Reads a member straight from the given row, for grid rows that are not in AttachedData,
		/// and returns null when no member has that name. GetValue is called on currentData, so a
		/// null row throws once a name matches.
		/// </summary>
		public static object GetPropertyGridItemValue(MDOData currentData, string propertyOID, string propertyName) 
		{
			object returnValue = null;

			PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

			foreach (var prop in allProps) 
			{
				if (prop.Name == propertyName) 
				{
					returnValue = prop.GetValue (currentData);
					break;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Writes a value into a row member chosen by name, along two paths. Grid rows (IsGridItem)
		/// are written directly into currentData. Other rows are found through the property's tab
		/// in mdo.AttachedData, and for them currentData is consulted only for IsGridItem. Lookup
		/// members receive an OID in value and store the matching npMDOLookup from the row's
		/// LookupNData list. Unknown names, missing tabs and missing rows leave everything
		/// unchanged without an error.
		/// </summary>
		public static void SetPropertyValue(npMDO mdo, MDOData currentData, string propertyOID, string propertyName, object value) 
		{
			// Grid path: each write is followed by a return. Apart from names containing
			// "Enabled", a write happens only when the new value differs from the stored one, so
			// repeating a call with the same value does not reassign.
			if (currentData.IsGridItem) {
				PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

				var sm = propertyName;
				foreach (var prop in allProps) 
				{
					if (prop.Name == sm) 
					{
						// Any name containing "Lookup" is handled here, including suffixed names
						// such as "Lookup4Enabled" or "Lookup4Color". "Enabled" names are written
						// as given. Other suffixed names with a non-null value match none of the
						// Lookup1 to Lookup12 branches below and are left unchanged.
						if (sm.Contains ("Lookup")) 
						{
							if (propertyName.Contains ("Enabled")) {
								prop.SetValue(currentData, value);
								return;
							}

							// A null value clears the lookup, and the write happens only if a
							// lookup is currently set.
							if (value == null) 
							{
								if (prop.GetValue (currentData) == null)
									return;
								else {
									prop.SetValue (currentData, null);
									return;
								}
							} 
							else 
							{
								// Each LookupN branch works the same way. A value of "-1" clears
								// the remembered tempLookupOIDN, and then the value's string form
								// is searched for in LookupNData by OID. For example, value 42
								// becomes "42"; if Lookup1Data holds an entry with OID "42" and
								// the current Lookup1 has OID "7", that entry is stored. An OID
								// with no entry, including "-1", yields null, which clears the
								// lookup when one was set.
								if (prop.Name == "Lookup1") 
								{
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID1 = null;


									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup1Data.Find (x => x.OID == Convert.ToString (value)) ;
									// The null-conditional comparison treats a missing old or new
									// entry as OID null, so going from null to null counts as no
									// change and nothing is written.
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup2") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID2 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup2Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup3") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID3 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup3Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup4") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID4 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup4Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup5") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID5 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup5Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup6") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID6 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup6Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue != oldValue) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup7") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID7 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup7Data.Find (x => x.OID == Convert.ToString (value));
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup8") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID8 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup8Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup9") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID9 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup9Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup10") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID10 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup10Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup11") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID11 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup11Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								} else if (prop.Name == "Lookup12") {
									if (Convert.ToString (value) == "-1")
										currentData.tempLookupOID12 = null;

									var oldValue = (npMDOLookup)prop.GetValue (currentData);
									var newValue = currentData.Lookup12Data.Find (x => x.OID == Convert.ToString (value)) ;
									if (newValue?.OID != oldValue?.OID) {
										prop.SetValue (currentData, newValue);
										return;
									}
								}
							}
						} 
						else 
						{
							// Non-lookup members: Object.Equals compares boxed values by value, so
							// 5.0 against a stored 5.0 is equal and skipped, while a null and a
							// non-null value differ.
							if (!Object.Equals (prop.GetValue (currentData), value)) {
								prop.SetValue (currentData, value);
								return;
							}
						}
					}
				}
			} else { 
				// Non-grid path: the data row comes from the tab that holds propertyOID.
				PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

				var _layout = mdo.FindPropertyAndTab (propertyOID);
				if (_layout != null) {
					var _data = mdo.AttachedData.Find (x => x.LayoutOID == _layout.Tab.OID);

					if (_data != null) {
						var property = propertyName;
						// For a Static property the name is prefixed, so "Text2" becomes
						// "StaticText2" and static values land in their own members.
						if (_layout.PropertyLayout.Property.DataType == enumMobileDataObjectPropertyDataType.Static)
							property = "Static" + propertyName;

						foreach (var prop in allProps) {
							if (prop.Name == property) {
								// Lookup handling depends on the data type of the property found
								// through propertyOID, not on the name. A lookup-typed property
								// written under a name that is neither an "Enabled" name nor
								// Lookup1 to Lookup12 matches no branch and leaves the row
								// unchanged.
								if (_layout.PropertyLayout.Property.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
								   _layout.PropertyLayout.Property.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
								{
									if (propertyName.Contains ("Enabled")) {
										prop.SetValue(_data, value);
										return;
									}

									// Unlike the grid path, the lookup is replaced without
									// comparing it to the current one. An OID that is not in
									// Lookup1Data, including "-1", stores null.
									if (prop.Name == "Lookup1") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID1 = null;

										prop.SetValue (_data, _data.Lookup1Data.Find(x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup2") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID2 = null;

										prop.SetValue (_data, _data.Lookup2Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup3") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID3 = null;

										prop.SetValue (_data, _data.Lookup3Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup4") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID4 = null;

										prop.SetValue (_data, _data.Lookup4Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup5") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID5 = null;

										prop.SetValue (_data, _data.Lookup5Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup6") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID6 = null;

										prop.SetValue (_data, _data.Lookup6Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup7") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID7 = null;

										prop.SetValue (_data, _data.Lookup7Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup8") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID8 = null;

										prop.SetValue (_data, _data.Lookup8Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup9") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID9 = null;

										prop.SetValue (_data, _data.Lookup9Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup10") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID10 = null;

										prop.SetValue (_data, _data.Lookup10Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup11") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID11 = null;

										prop.SetValue (_data, _data.Lookup11Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
									else if (prop.Name == "Lookup12") 
									{
										if (Convert.ToString (value) == "-1")
											_data.tempLookupOID12 = null;

										prop.SetValue (_data, _data.Lookup12Data.Find (x => x.OID == Convert.ToString (value)));
										return;
									} 
								} 
								else 
								{
									// Every other data type is assigned as given, without
									// conversion; a value of the wrong type makes SetValue throw.
									prop.SetValue (_data, value);
									return;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Checks a grid cell value against a Validation rule. It returns true when the rule is
		/// broken, after showing a Warning notification with the rule message. It returns false
		/// when there is no violation or when the rule is of a kind this method does not evaluate;
		/// only Empty on numbers and Between are handled. For numeric checks, value must be null or
		/// a boxed double, since it is unboxed with a (double) cast.
		/// </summary>
		public static bool CheckRuleForGrid(npMDORule rule, npMDOProperty targetProperty, MDOData source, object value) 
		{
			PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

			if (rule.Method == enumMobileDataObjectPropertyRuleMethod.Validation) 
			{
				if (rule.Function == enumMobileDataObjectRuleOperator.Empty) {
					if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
					   targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
					{
						// Empty for numbers means null or zero, so a value of 0 raises the warning
						// and 0.5 does not.
						if (value == null || (double)value == 0)
						{
							(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Warning, Data = rule.Message });
							return true;
						}
					}
				} 
				else if (rule.Function == enumMobileDataObjectRuleOperator.Between) 
				{
					// The bounds stay null unless they are found, and the range test below runs
					// only when both are set.
					object min = null;
					object max = null;
					string format1 = null;
					string format2 = null;

					// Bounds taken from two other members of the same row, read by name; an
					// Unbound source property reads "Static" + its ValueMember instead of its
					// Field. The cast follows the target's type, so number targets need double
					// members and Date targets need DateTime members.
					if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.Property)
					{
						if (rule.SourceProperty != null && rule.SourceProperty2 != null) 
						{
							format1 = rule.SourceProperty.DisplayFormat;
							format2 = rule.SourceProperty2.DisplayFormat;

							string property = rule.SourceProperty.Field.ToString();
							if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound)
								property = "Static" + rule.SourceProperty.ValueMember.ToString();

							string property2 = rule.SourceProperty2.Field.ToString();
							if (rule.SourceProperty2.DataType == enumMobileDataObjectPropertyDataType.Unbound)
								property2 = "Static" + rule.SourceProperty2.ValueMember.ToString();

							foreach (var prop in allProps) {
								if (prop.Name == property) {
									if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
									   targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
									{
										min = (double)prop.GetValue (source);
									} 
									else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
									{
										min = (DateTime)prop.GetValue (source);
									}
								} 
								else if (prop.Name == property2) 
								{
									if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
									   targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
									{
										max = (double)prop.GetValue (source);
									} 
									else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
									{
										max = (DateTime)prop.GetValue (source);
									}
								}
							}
						}
					}
					else if (!string.IsNullOrEmpty(rule.Value) && !string.IsNullOrEmpty(rule.Value2)) 
					{
						try {
							min = Convert.ToDouble (rule.Value);
							max = Convert.ToDouble (rule.Value2);
						} catch {
						}
					}

					if (min != null && max != null)
					{
						// Only double values are tested; dates and other types pass without a
						// message even when both bounds are set.
						if (value is double)
						{
							if ((double)value < (double)min || (double)value > (double)max)
							{
								// Fills {0} and {1} in the message with the bounds, using each
								// source property's DisplayFormat when there is one. For example,
								// bounds 10 and 20, value 25, message "Between {0} and {1}" and
								// both formats "{0:0.0}" give a warning that reads "Between 10.0
								// and 20.0". Constant bounds have no formats and print through
								// ToString.
								var gm = rule.Message;
								if (rule.Message.IndexOf ("{0}") != -1)
									gm =  rule.Message.Replace ("{0}", !string.IsNullOrEmpty (format1) ? string.Format (format1, (double)min) : min.ToString ());
								if (rule.Message.IndexOf ("{1}") != -1)
									gm = gm.Replace ("{1}", !string.IsNullOrEmpty (format2) ? string.Format (format2, (double)max) : max.ToString ());

								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Warning, Data = gm });
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Tests a rule's condition against value for view rows and returns true when the condition
		/// holds; ProcessRule uses the result to decide whether to disable, require or assign. Only
		/// Validation and Required rules are considered, and any other Method returns false. An
		/// Information notification is shown only when the rule's Action is ShowMessage. value is
		/// expected in compare form as ProcessRule prepares it: a lookup OID string, a double for
		/// numbers, a DateTime, or 0 or 1 for toggles.
		/// </summary>
		public static bool CheckRuleForView(npMDORule rule, npMDOProperty targetProperty, MDOData source, object value) 
		{
			PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

			if (rule.Method == enumMobileDataObjectPropertyRuleMethod.Validation ||
				rule.Method == enumMobileDataObjectPropertyRuleMethod.Required) 
			{
				if (rule.Function == enumMobileDataObjectRuleOperator.Equal) 
				{
					// isRuleValid means that the condition matched, not that the data is valid.
					bool isRuleValid = false;

					if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.CustomValue) 
					{
						if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
						   targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
						{
							if ((string)value == Convert.ToString (rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
							   targetProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
                                targetProperty.DataType == enumMobileDataObjectPropertyDataType.Static)
                        {
                            if ((string)value == Convert.ToString(rule.Value))
                                isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
							   targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
						{
							if ((double)value == Convert.ToDouble (rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
						{
							if ((DateTime)value == Convert.ToDateTime(rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Toogle) 
						{
							// Toggles compare as text. ProcessRule passes 0 or 1, so rule.Value
							// must be "0" or "1" to match.
							if (value.ToString () == rule.Value) 
								isRuleValid = true;
						}
					} 
					else if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.Property) 
					{
						// Property source: the other member is read from the same row by its Field
						// name and cast like the target, and lookups compare by OID. Object.Equals
						// then compares the two boxed values, so a double never equals a DateTime.
						object _tv = null;

						foreach (var prop in allProps) {
							if (prop.Name == rule.SourceProperty.Field.ToString ()) {
								if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
								{
									_tv = (prop.GetValue (source) as npMDOLookup)?.OID;
								}
								else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
                                    targetProperty.DataType == enumMobileDataObjectPropertyDataType.Static)
                                {
                                    _tv = (string)prop.GetValue(source);
								} else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
								{
									_tv = (double)prop.GetValue (source);
								} else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
								{
									_tv = (DateTime)prop.GetValue (source);
								}
							}
						}

						if (Object.Equals (value, _tv))
							isRuleValid = true;
					}

					if (isRuleValid) 
					{
						// The condition reduces to Action == ShowMessage; DisableControl and other
						// actions return true without a message.
						if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
							rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
						{
							(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
						}
						return true;
					}	
				} 
				else if (rule.Function == enumMobileDataObjectRuleOperator.NotEqual) 
				{
					// NotEqual mirrors Equal with the comparison reversed. With a Property source,
					// a null source member and a non-null value count as not equal.
					bool isRuleValid = false;

					if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.CustomValue) 
					{
						if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
							targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
						{
							if ((string)value != Convert.ToString (rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
							targetProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
                            targetProperty.DataType == enumMobileDataObjectPropertyDataType.Static)
                        {
                            if ((string)value != Convert.ToString(rule.Value))
                                isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
							targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
						{
							if ((double)value != Convert.ToDouble (rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
						{
							if ((DateTime)value != Convert.ToDateTime (rule.Value)) 
								isRuleValid = true;
						} 
						else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Toogle) 
						{
							if (value.ToString () != rule.Value) 
								isRuleValid = true;
						}
					} 
					else if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.Property) 
					{
						object _tv = null;

						foreach (var prop in allProps) {
							if (prop.Name == rule.SourceProperty.Field.ToString ()) {
								if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
								{
									_tv = (int?)prop.GetValue (source);
								} 
								else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
                                    targetProperty.DataType == enumMobileDataObjectPropertyDataType.Static)
                                {
                                    _tv = (string)prop.GetValue(source);
								} 
								else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
									targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
								{
									_tv = (double?)prop.GetValue (source);
								} 
								else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
								{
									_tv = (DateTime)prop.GetValue (source);
								}
							}
						}

						if (!Object.Equals (value, _tv))
							isRuleValid = true;
					}

					if (isRuleValid) {
						if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
							rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
						{
							(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
						}

						return true;
					}
				} 
				else if (rule.Function == enumMobileDataObjectRuleOperator.Empty) 
				{
					// Empty: lookups count a null or "" OID as empty, and numbers count null or 0.
					// Text types are not tested in this branch and return false.
					if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
						targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
					{
						if (string.IsNullOrEmpty (Convert.ToString (value))) {
							if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
								rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
							{
								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
							}

							return true;
						}
					} 
					else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
						   targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
					{
						if (value == null || (double)value == 0) {
							if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
								rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
							{
								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
							}
							return true;
						}
					}
				} 
				else if (rule.Function == enumMobileDataObjectRuleOperator.NotEmpty) 
				{
					// NotEmpty on numbers requires a value above zero, so -3 does not count as
					// filled while 0.1 does.
					if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
					   targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch ||
					   targetProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
					   targetProperty.DataType == enumMobileDataObjectPropertyDataType.NText) 
					{
						if (!string.IsNullOrEmpty (Convert.ToString (value))) {
							if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
								rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
							{
								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
							}
							return true;
						}
					} else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
						targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) {
						if (value != null && (double)value > 0) {
							if (rule.Action != enumMobileDataObjectRuleAction.DisableControl &&
								rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
							{
								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
							}
							return true;
						}
					}
				} 
				else if (rule.Function == enumMobileDataObjectRuleOperator.BiggerThan) 
				{
					// BiggerThan is evaluated only for lookups and holds whenever something is
					// selected; other types return false.
					if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
						targetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
					{
						if (!string.IsNullOrEmpty (Convert.ToString (value))) {
							if (rule.Action == enumMobileDataObjectRuleAction.ShowMessage)
							{
								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = rule.Message });
							}
							return true;
						}
					} 
				} else if (rule.Function == enumMobileDataObjectRuleOperator.Between) 
				{
					// Same range check as CheckRuleForGrid, except that source members are read by
					// Field name with no Static prefix for Unbound properties, and the message is
					// shown as Information.
					object min = null;
					object max = null;
					string format1 = null;
					string format2 = null;

					if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.Property)
					{
						if (rule.SourceProperty != null && rule.SourceProperty2 != null) 
						{
							format1 = rule.SourceProperty.DisplayFormat;
							format2 = rule.SourceProperty2.DisplayFormat;

							foreach (var prop in allProps) {
								if (prop.Name == rule.SourceProperty.Field.ToString ()) {
									if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
										targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
									{
										min = (double)prop.GetValue (source);
									} 
									else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
									{
										min = (DateTime)prop.GetValue (source);
									}
								} 
								else if (prop.Name == rule.SourceProperty2.Field.ToString ()) 
								{
									if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
										targetProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) 
									{
										max = (double)prop.GetValue (source);
									} 
									else if (targetProperty.DataType == enumMobileDataObjectPropertyDataType.Date) 
									{
										max = (DateTime)prop.GetValue (source);
									}
								}
							}
						}
					}
					else if (!string.IsNullOrEmpty(rule.Value) && !string.IsNullOrEmpty(rule.Value2)) 
					{
						try {
							min = Convert.ToDouble (rule.Value);
							max = Convert.ToDouble (rule.Value2);
						} catch {
						}
					}

					if (min != null && max != null)
					{
						if (value is double)
						{
							if ((double)value < (double)min || (double)value > (double)max)
							{
								var gm = rule.Message;
								if (rule.Message.IndexOf ("{0}") != -1)
									gm =  rule.Message.Replace ("{0}", !string.IsNullOrEmpty (format1) ? string.Format (format1, (double)min) : min.ToString ());
								if (rule.Message.IndexOf ("{1}") != -1)
									gm = gm.Replace ("{1}", !string.IsNullOrEmpty (format2) ? string.Format (format2, (double)max) : max.ToString ());

								(Xamarin.Forms.Application.Current as NSApplication).OnNotify (new NSNotify () { Type = enumNotifyType.Information, Data = gm});
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Depth-first search below fLayout, through nested vertical layouts, for the first
		/// DataGrid item; null entries and items without a Property are skipped. Callers treat a
		/// non-null result as meaning that the tab holds a grid.
		/// </summary>
		public static npMDOLayoutViewItem LayoutHasGrid(npMDOLayoutViewItem fLayout) {
			if (fLayout.Items == null) {
				return null;
			}

			foreach (var item in fLayout.Items) {
				if (item == null)
					continue;

				if (item.Type == enumMobileObjectViewLayoutObjectType.VerticalLayoutView) 
				{
					var result = LayoutHasGrid (item);
					if (result != null)
						return result;
				} else if(item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem && item.Property != null &&
					item.Property.DataType == enumMobileDataObjectPropertyDataType.DataGrid)
				{
					return item;
				}
			}

			return null;
		}

		public string BuildRuleSqlString(string sqlString, npMDOProperty property, MDOData currentData)
		{
			string returnString = sqlString.Replace ("{MDO.OID}", this.OID.ToString ());
			returnString = returnString.Replace ("{MDO.MASTERKEY}", this.MasterKey.ToString ());

			if (property != null) {
				// TargetProperty values are read from AttachedData through the property's tab, not
				// from currentData.
				returnString = returnString.Replace ("{TargetProperty.OID}", property.OID);

				var obj = GetPropertyValue (this, property.OID, property.Field.ToString ());
				if (obj != null)
				{
					// A lookup contributes its OID and any other value its Convert.ToString text.
					// When nothing is found the placeholder becomes empty, which leaves '' in a
					// quoted template.
					if (obj.GetType () == typeof(npMDOLookup)) {
						obj = (obj as npMDOLookup).OID;
					}

					returnString = returnString.Replace ("{TargetProperty.Value}", QuoteSqlText (Convert.ToString (obj)));
				} else {
					returnString = returnString.Replace ("{TargetProperty.Value}", "");
				}
			}

			foreach (var layout in this.Layouts) 
			{
				// A tab is expanded only if the text mentions it, and only when no grid lies
				// anywhere below it, so placeholders for a grid tab stay unreplaced. Direct items
				// and items one vertical level down are expanded; deeper items are not.
				if (returnString.Contains ("{Layout:" + layout.OID.ToString ())) {
					if (layout.Items != null && (LayoutHasGrid (layout) == null)) {
						foreach (var item in layout.Items) 
						{
							if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem) 
							{
								if (returnString.Contains ("{Layout:" + layout.OID.ToString () + ":" + item.Property.Field.ToString () + "}")) {
									// Direct items go through Convert.ToString, which turns null
									// into "" and does not reduce a lookup to its OID.
									returnString = returnString.Replace ("{Layout:" + layout.OID.ToString () + ":" + item.Property.Field.ToString () + "}", QuoteSqlText (Convert.ToString(npMDO.GetPropertyValue (this, item.Property.OID, item.Property.Field.ToString ()))));
								}
							} 
							else if (item.Type == enumMobileObjectViewLayoutObjectType.VerticalLayoutView) 
							{
								foreach (var item2 in item.Items) 
								{
									if (item2.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem) 
									{
										if (returnString.Contains ("{Layout:" + layout.OID.ToString () + ":" + item2.Property.Field.ToString () + "}")) 
										{
											var gValue = npMDO.GetPropertyValue (this, item2.Property.OID, item2.Property.Field.ToString ());
											// Nested items: null becomes the bare word NULL, which
											// fits an unquoted template, and lookups give their
											// OID.
											var data = "NULL";
											if (gValue != null) {
												if (gValue is npMDOLookup) {
													data = QuoteSqlText ((gValue as npMDOLookup).OID);
												} else {
													data = QuoteSqlText (gValue.ToString ());
												}
											}
											returnString = returnString.Replace ("{Layout:" + layout.OID.ToString () + ":" + item2.Property.Field.ToString () + "}", data);
										}
									}
								}
							}
						}	
					}
				}
			}

			// Row placeholders. The closing brace in each token keeps a short name from matching a
			// longer one, so "{@Text1}" never touches "{@Text10}".
			returnString = returnString.Replace ("{@KeyOID}", Convert.ToString(currentData.OID));
			returnString = returnString.Replace ("{@Text1}", QuoteSqlText (Convert.ToString (currentData.Text1)));
			returnString = returnString.Replace ("{@Text2}", QuoteSqlText (Convert.ToString (currentData.Text2)));
			returnString = returnString.Replace ("{@Text3}", QuoteSqlText (Convert.ToString (currentData.Text3)));
			returnString = returnString.Replace ("{@Text4}", QuoteSqlText (Convert.ToString (currentData.Text4)));
			returnString = returnString.Replace ("{@Text5}", QuoteSqlText (Convert.ToString (currentData.Text5)));
			returnString = returnString.Replace ("{@Text6}", QuoteSqlText (Convert.ToString (currentData.Text6)));
			returnString = returnString.Replace ("{@Text7}", QuoteSqlText (Convert.ToString (currentData.Text7)));
			returnString = returnString.Replace ("{@Text8}", QuoteSqlText (Convert.ToString (currentData.Text8)));
			returnString = returnString.Replace ("{@Text9}", QuoteSqlText (Convert.ToString (currentData.Text9)));
			returnString = returnString.Replace ("{@Text10}", QuoteSqlText (Convert.ToString (currentData.Text10)));

			returnString = returnString.Replace ("{@StaticText1}", QuoteSqlText (Convert.ToString (currentData.StaticText1)));
			returnString = returnString.Replace ("{@StaticText2}", QuoteSqlText (Convert.ToString (currentData.StaticText2)));
			returnString = returnString.Replace ("{@StaticText3}", QuoteSqlText (Convert.ToString (currentData.StaticText3)));
			returnString = returnString.Replace ("{@StaticText4}", QuoteSqlText (Convert.ToString (currentData.StaticText4)));
			returnString = returnString.Replace ("{@StaticText5}", QuoteSqlText (Convert.ToString (currentData.StaticText5)));
			returnString = returnString.Replace ("{@StaticText6}", QuoteSqlText (Convert.ToString (currentData.StaticText6)));
			returnString = returnString.Replace ("{@StaticText7}", QuoteSqlText (Convert.ToString (currentData.StaticText7)));
			returnString = returnString.Replace ("{@StaticText8}", QuoteSqlText (Convert.ToString (currentData.StaticText8)));
			returnString = returnString.Replace ("{@StaticText9}", QuoteSqlText (Convert.ToString (currentData.StaticText9)));
			returnString = returnString.Replace ("{@StaticText10}", QuoteSqlText (Convert.ToString (currentData.StaticText10)));

			// Numbers are inserted unquoted, formatted by Convert.ToString under the current
			// culture.
			returnString = returnString.Replace ("{@Numeric1}", Convert.ToString (currentData.Numeric1));
			returnString = returnString.Replace ("{@Numeric2}", Convert.ToString (currentData.Numeric2));
			returnString = returnString.Replace ("{@Numeric3}", Convert.ToString (currentData.Numeric3));
			returnString = returnString.Replace ("{@Numeric4}", Convert.ToString (currentData.Numeric4));
			returnString = returnString.Replace ("{@Numeric5}", Convert.ToString (currentData.Numeric5));
			returnString = returnString.Replace ("{@Numeric6}", Convert.ToString (currentData.Numeric6));
			returnString = returnString.Replace ("{@Numeric7}", Convert.ToString (currentData.Numeric7));
			returnString = returnString.Replace ("{@Numeric8}", Convert.ToString (currentData.Numeric8));
			returnString = returnString.Replace ("{@Numeric9}", Convert.ToString (currentData.Numeric9));
			returnString = returnString.Replace ("{@Numeric10}", Convert.ToString (currentData.Numeric10));
			returnString = returnString.Replace ("{@Numeric11}", Convert.ToString (currentData.Numeric11));
			returnString = returnString.Replace ("{@Numeric12}", Convert.ToString (currentData.Numeric12));

			// Lookups give their OID unquoted, or an empty string when nothing is selected.
			returnString = returnString.Replace ("{@Lookup1}", currentData.Lookup1 != null ? Convert.ToString (currentData.Lookup1.OID) : "");
			returnString = returnString.Replace ("{@Lookup2}", currentData.Lookup2 != null ? Convert.ToString (currentData.Lookup2.OID) : "");
			returnString = returnString.Replace ("{@Lookup3}", currentData.Lookup3 != null ? Convert.ToString (currentData.Lookup3.OID) : "");
			returnString = returnString.Replace ("{@Lookup4}", currentData.Lookup4 != null ? Convert.ToString (currentData.Lookup4.OID) : "");
			returnString = returnString.Replace ("{@Lookup5}", currentData.Lookup5 != null ? Convert.ToString (currentData.Lookup5.OID) : "");
			returnString = returnString.Replace ("{@Lookup6}", currentData.Lookup6 != null ? Convert.ToString (currentData.Lookup6.OID) : "");
			returnString = returnString.Replace ("{@Lookup7}", currentData.Lookup7 != null ? Convert.ToString (currentData.Lookup7.OID) : "");
			returnString = returnString.Replace ("{@Lookup8}", currentData.Lookup8 != null ? Convert.ToString (currentData.Lookup8.OID) : "");
			returnString = returnString.Replace ("{@Lookup9}", currentData.Lookup9 != null ? Convert.ToString (currentData.Lookup9.OID) : "");
			returnString = returnString.Replace ("{@Lookup10}", currentData.Lookup10 != null ? Convert.ToString (currentData.Lookup10.OID) : "");
			returnString = returnString.Replace ("{@Lookup11}", currentData.Lookup11 != null ? Convert.ToString (currentData.Lookup11.OID) : "");
			returnString = returnString.Replace ("{@Lookup12}", currentData.Lookup12 != null ? Convert.ToString (currentData.Lookup12.OID) : "");

			// Booleans become 1 or 0 through Convert.ToInt32, so true gives "1".
			returnString = returnString.Replace ("{@Bool1}", Convert.ToInt32 (currentData.Bool1).ToString ());
			returnString = returnString.Replace ("{@Bool2}", Convert.ToInt32 (currentData.Bool2).ToString ());
			returnString = returnString.Replace ("{@Bool3}", Convert.ToInt32 (currentData.Bool3).ToString ());
			returnString = returnString.Replace ("{@Bool4}", Convert.ToInt32 (currentData.Bool4).ToString ());
			returnString = returnString.Replace ("{@Bool5}", Convert.ToInt32 (currentData.Bool5).ToString ());
			returnString = returnString.Replace ("{@Bool6}", Convert.ToInt32 (currentData.Bool6).ToString ());

			// Dates are written unquoted with DateTime.ToString, in the current culture's default
			// format.
			returnString = returnString.Replace ("{@Date1}", Convert.ToDateTime (currentData.Date1).ToString ());
			returnString = returnString.Replace ("{@Date2}", Convert.ToDateTime (currentData.Date2).ToString ());
			returnString = returnString.Replace ("{@Date3}", Convert.ToDateTime (currentData.Date3).ToString ());
			returnString = returnString.Replace ("{@Date4}", Convert.ToDateTime (currentData.Date4).ToString ());
			returnString = returnString.Replace ("{@Date5}", Convert.ToDateTime (currentData.Date5).ToString ());

			returnString = returnString.Replace ("{@Note1}", QuoteSqlText (Convert.ToString (currentData.Note1)));
			returnString = returnString.Replace ("{@Note2}", QuoteSqlText (Convert.ToString (currentData.Note2)));
			returnString = returnString.Replace ("{@Note3}", QuoteSqlText (Convert.ToString (currentData.Note3)));

			// Row state: the modified flag as 1 or 0, then the counts of the photo and picture
			// lists, 0 when a list is null.
			returnString = returnString.Replace("{@IsModified}", Convert.ToInt32(currentData.IsRowModified).ToString());
			returnString = returnString.Replace("{@PhotoList}", currentData.PhotoList ==  null ? "0" : Convert.ToInt32(currentData.PhotoList.Count).ToString());
			returnString = returnString.Replace("{@Photo}", currentData.PictureDataList == null ? "0" : Convert.ToInt32(currentData.PictureDataList.Count).ToString());

			// Application-wide context: "WST" supplies the work order OID and "CST" the account
			// OID. The Properties indexer throws for a key that was never added, so both entries
			// must exist whenever rule SQL is built.
			if (Xamarin.Forms.Application.Current.Properties ["WST"] != null) {
				var tWO = Xamarin.Forms.Application.Current.Properties ["WST"] as NSWorkOrder;
				returnString = returnString.Replace ("{WorkOrder.OID}", tWO.OID);
			}

			if (Xamarin.Forms.Application.Current.Properties ["CST"] != null) {
				var tCA = Xamarin.Forms.Application.Current.Properties ["CST"] as NSCurrAcc;
				returnString = returnString.Replace ("{CurrAcc.OID}", tCA.OID.ToString());
			}

			return returnString;
		}

		/// <summary>
		/// Doubles each single quote for use inside a quoted SQL literal, so O'K becomes O''K. Null
		/// passes through, and string.Replace with a null replacement removes the placeholder.
		/// </summary>
		private static string QuoteSqlText(string value)
		{
			return value == null ? value : value.Replace ("'", "''");
		}

        /// <summary>
        /// Runs each rule in list order against currentData and property, the property whose change
        /// triggered the run, which feeds {TargetProperty...} and the compare values. Each rule's
        /// Action picks a branch: VerifyValue colours a field, RefreshLookup reloads lookup lists
        /// or grid rows, AssingFieldValue writes a query result into a field, and other actions
        /// such as DisableControl and IsMandatory evaluate a condition. Rules see the effects of
        /// earlier rules in the same list, so a lookup cleared by one rule reads as empty for the
        /// next. Queries run synchronously and only their first row is read.
        /// </summary>
        public void ProcessRule(MDOData currentData, npMDOProperty property, List<npMDORule> rules)
        {
            foreach (var rule in rules)
            {
                if (rule.Action == enumMobileDataObjectRuleAction.VerifyValue)
                {
					// When source and target are the same, the field checks itself by the query
					// alone.
					if (rule.TargetProperty.OID == rule.SourceProperty.OID)
					{
						// The colour is set to the first colour before the query, so a query that
						// returns no row leaves that colour; only a first column that reads true
						// switches to the second colour.
						npMDO.SetPropertyValue (this, currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString () + "Color", Color.FromHex ("#F8BBD0"));

						using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery (this.BuildRuleSqlString (rule.SqlString, property, currentData))) 
						{
							if (dbTr.Read ()) {
								npMDO.SetPropertyValue (this, currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString () + "Color", dbTr.GetValueBool (0) == true ? Color.FromHex ("#DCEDC8") : Color.FromHex ("#F8BBD0"));
							}
						}
					} else {
						npMDO.SetPropertyValue (this, currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString () + "Color", Color.FromHex ("#F8BBD0"));

						// Different source: the source field's current value is turned into
						// compare form (a lookup OID, or 0 or 1 for toggles), and the rule
						// condition decides whether the query runs. When the condition does not
						// hold, the target gets the second colour directly.
						var _oldValue = npMDO.GetPropertyValue (this, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString ());

						object _cmpv = null;
						if (_oldValue != null) {
							if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
							   rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) 
							{
								_cmpv = (_oldValue as npMDOLookup).OID;
							} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Toogle) 
							{
								_cmpv = Convert.ToInt32 (_oldValue);
							} else {
								_cmpv = _oldValue;
							}
						}

						if (CheckRuleForView (rule, rule.SourceProperty, currentData, _cmpv))
						{
							using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery (this.BuildRuleSqlString (rule.SqlString, property, currentData))) {
								if (dbTr.Read ()) {
									npMDO.SetPropertyValue (this, currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString () + "Color", dbTr.GetValueBool (0) == true ? Color.FromHex ("#DCEDC8") : Color.FromHex ("#F8BBD0"));
								}
							}
						} else {
							npMDO.SetPropertyValue (this, currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString () + "Color", Color.FromHex ("#DCEDC8"));
						}
					}
                } 
                else if (rule.Action == enumMobileDataObjectRuleAction.RefreshLookup) 
                {
                    // Only lookup and grid sources that have SQL are refreshed; other rules with
                    // this action do nothing.
                    if (!string.IsNullOrEmpty(rule.SqlString) && 
						(rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
                        rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch ||
                        rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.DataGrid))
                    {
						bool skipRule = false;
						// On grid rows a dependent list is not reloaded while its target member is
						// still null, so a second lookup waits until the first one has a value.
						if (currentData.IsGridItem) 
						{
							if (rule.TargetProperty.OID != rule.SourceProperty.OID) {

								if (npMDO.GetPropertyGridItemValue (currentData, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString ()) == null) {
									skipRule = true;
								}
							}
						}

						if (!skipRule) {
							// Grid refresh: the grid's own filter and the expanded rule SQL are
							// joined with a space, and the row list is replaced. Each new row is
							// given back the definition reference through its MDO member. Only a
							// grid bound to Numeric1 is reloaded here.
							if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.DataGrid && rule.SourceProperty.Field.ToString() == "Numeric1") 
							{
								// GRID
								currentData.GridListItems = AppVALVIVIO.odService.GetMDOGridData (
									(int)currentData.GridProperty.DataViewID,
									currentData.GridProperty.FilterSQL + " " + this.BuildRuleSqlString (rule.SqlString, property, currentData), currentData.MDO.MasterKey, 
									currentData.LayoutOID, 
									currentData.GridProperty);

								foreach (var grItm in currentData.GridListItems) {
									grItm.MDO = currentData.MDO;
								}

							} else if (rule.SourceProperty.Field.ToString () == "Lookup1") {
								// The remembered OID is saved before the list is replaced and is
								// then looked up in the new list; if the new list lacks it, both
								// the selection and the remembered OID are cleared. With no
								// remembered OID, the current selection is left untouched.
								var _tmpoid = currentData.tempLookupOID1;

								//LOOKUP
								currentData.Lookup1Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup1 = currentData.Lookup1Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup1 != null) {
										currentData.tempLookupOID1 = currentData.Lookup1.OID;
									} else {
										currentData.tempLookupOID1 = null;
										currentData.Lookup1 = null;
									}
								}
							} else if (rule.SourceProperty.Field.ToString () == "Lookup2") {
								var _tmpoid = currentData.tempLookupOID2;

								currentData.Lookup2Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup2 = currentData.Lookup2Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup2 != null) {
										currentData.tempLookupOID2 = currentData.Lookup2.OID;
									} else {
										currentData.tempLookupOID2 = null;
										currentData.Lookup2 = null;
									}
								}
							}

							// Lookup3 to Lookup12 repeat the same reload and reselect, and a Field
							// matches at most one of them.
							if (rule.SourceProperty.Field.ToString () == "Lookup3") {
								var _tmpoid = currentData.tempLookupOID3;

								currentData.Lookup3Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup3 = currentData.Lookup3Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup3 != null) {
										currentData.tempLookupOID3 = currentData.Lookup3.OID;
									} else {
										currentData.tempLookupOID3 = null;
										currentData.Lookup3 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup4") {
								var _tmpoid = currentData.tempLookupOID4;

								currentData.Lookup4Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup4 = currentData.Lookup4Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup4 != null) {
										currentData.tempLookupOID4 = currentData.Lookup4.OID;
									} else {
										currentData.tempLookupOID4 = null;
										currentData.Lookup4 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup5") {
								var _tmpoid = currentData.tempLookupOID5;

								currentData.Lookup5Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup5 = currentData.Lookup5Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup5 != null) {
										currentData.tempLookupOID5 = currentData.Lookup5.OID;
									} else {
										currentData.tempLookupOID5 = null;
										currentData.Lookup5 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup6") {
								var _tmpoid = currentData.tempLookupOID6;

								currentData.Lookup6Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup6 = currentData.Lookup6Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup6 != null) {
										currentData.tempLookupOID6 = currentData.Lookup6.OID;
									} else {
										currentData.tempLookupOID6 = null;
										currentData.Lookup6 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup7") {
								var _tmpoid = currentData.tempLookupOID7;

								currentData.Lookup7Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup7 = currentData.Lookup7Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup7 != null) {
										currentData.tempLookupOID7 = currentData.Lookup7.OID;
									} else {
										currentData.tempLookupOID7 = null;
										currentData.Lookup7 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup8") {
								var _tmpoid = currentData.tempLookupOID8;

								currentData.Lookup8Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup8 = currentData.Lookup8Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup8 != null) {
										currentData.tempLookupOID8 = currentData.Lookup8.OID;
									} else {
										currentData.tempLookupOID8 = null;
										currentData.Lookup8 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup9") {
								var _tmpoid = currentData.tempLookupOID9;

								currentData.Lookup9Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup9 = currentData.Lookup9Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup9 != null) {
										currentData.tempLookupOID9 = currentData.Lookup9.OID;
									} else {
										currentData.tempLookupOID9 = null;
										currentData.Lookup9 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup10") {
								var _tmpoid = currentData.tempLookupOID10;

								currentData.Lookup10Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup10 = currentData.Lookup10Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup10 != null) {
										currentData.tempLookupOID10 = currentData.Lookup10.OID;
									} else {
										currentData.tempLookupOID10 = null;
										currentData.Lookup10 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup11") {
								var _tmpoid = currentData.tempLookupOID11;

								currentData.Lookup11Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());
							
								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup11 = currentData.Lookup11Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup11 != null) {
										currentData.tempLookupOID11 = currentData.Lookup11.OID;
									} else {
										currentData.tempLookupOID11 = null;
										currentData.Lookup11 = null;
									}
								}
							}

							if (rule.SourceProperty.Field.ToString () == "Lookup12") {
								var _tmpoid = currentData.tempLookupOID12;

								currentData.Lookup12Data = AppVALVIVIO.odService.GetMDOLookupData (
									(int)rule.SourceProperty.DataViewID,
									this.BuildRuleSqlString (rule.SqlString, property, currentData), rule.SourceProperty.DisplayMember.ToString (), rule.SourceProperty.ValueMember.ToString ());

								if (!string.IsNullOrEmpty (_tmpoid)) {
									currentData.Lookup12 = currentData.Lookup12Data.Find (x => x.OID == _tmpoid);
									if (currentData.Lookup12 != null) {
										currentData.tempLookupOID12 = currentData.Lookup12.OID;
									} else {
										currentData.tempLookupOID12 = null;
										currentData.Lookup12 = null;
									}
								}
							}
						}

                    }
                } else if (rule.Action == enumMobileDataObjectRuleAction.AssingFieldValue) 
				{
					// Same source and target: the query's first column is written into the field,
					// read as a string, a double or a DateTime depending on the source type. A
					// null column, or any other type, writes null.
					if (rule.TargetProperty.OID == rule.SourceProperty.OID)
					{
						using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery (this.BuildRuleSqlString (rule.SqlString, property, currentData))) 
						{
							if (dbTr.Read ()) 
							{
								object value = null;

								if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Static)
								{
									if (dbTr.GetValueString (0) != null)
										value = dbTr.GetValueString (0);
								} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
									rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) {
									if (dbTr.GetValueDouble (0).HasValue)
										value = (double)dbTr.GetValueDouble (0).Value;
								} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Date) {
									if (dbTr.GetValueDateTime (0).HasValue)
										value = dbTr.GetValueDateTime (0).Value;
								}

								// SQL text that mentions RowColor sends its result to the row's
								// RowColor member instead of the field.
								if (rule.SqlString.Contains ("RowColor")) {
									npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, "RowColor", value);
								} else {
									// Unbound fields are stored under "Static" + the field name.
									npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ? "Static" + rule.SourceProperty.Field.ToString() : rule.SourceProperty.Field.ToString(), value);
								}
							}
						}

					} else {

						// Different target: the target's current value decides, through
						// CheckRuleForView, whether the source gets a new value. Rules whose
						// SourceValue is Property skip that check and always go ahead.
						var _oldValue = npMDO.GetPropertyValue (this, rule.TargetProperty.OID, rule.TargetProperty.Field.ToString ());

						object _cmpv = null;
						if (_oldValue != null) {
							if (rule.TargetProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
								rule.TargetProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) {
								_cmpv = (_oldValue as npMDOLookup).OID;
							} else if (rule.TargetProperty.DataType == enumMobileDataObjectPropertyDataType.Toogle) {
								_cmpv = Convert.ToInt32 (_oldValue);
							} else {
								_cmpv = _oldValue;
							}
						}

						bool isRuleValid = false;
						if (rule.SourceValue == enumMobileDataObjectPropertyRuleSourceValue.Property)
						{
							isRuleValid = true;
						} else {
							isRuleValid = CheckRuleForView (rule, rule.TargetProperty, currentData, _cmpv);
						}

						if (isRuleValid) 
						{
							// The source is cleared before the query, so a query with no row
							// leaves it empty rather than holding its earlier value.
							npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ? "Static" + rule.SourceProperty.Field.ToString() : rule.SourceProperty.Field.ToString(), null);

							using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery (this.BuildRuleSqlString (rule.SqlString, property, currentData))) 
							{
								if (dbTr.Read ()) {
									object value = null;

									if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Static) 
									{
										if (dbTr.GetValueString (0) != null)
											value = dbTr.GetValueString (0);
									} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
										rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) {
										if (dbTr.GetValueDouble (0).HasValue)
											value = (double)dbTr.GetValueDouble (0).Value;
									} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Date) {
										if (dbTr.GetValueDateTime (0).HasValue)
											value = dbTr.GetValueDateTime (0).Value;
									}
										
									npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ? "Static" + rule.SourceProperty.Field.ToString() : rule.SourceProperty.Field.ToString(), value);
								}
							}
						}
					}
                } 
				else 
				{
                    // The control is re-enabled first so that each run starts from enabled;
                    // without this, a control disabled once would stay disabled after its
                    // condition stopped holding. Both branches make the same call.
                    if (rule.Action == enumMobileDataObjectRuleAction.DisableControl)
                    {
						if (currentData != null && currentData.IsGridItem) {
							npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString() + "Enabled", true);
						} else {
							npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString() + "Enabled", true);
						}
                    }
					
                    object returnValue = null;
                    object compareValue = null;


					// Grid rows: compareValue comes either from the rule SQL or from the
					// triggering property's member in the row.
					if (currentData != null && currentData.IsGridItem) {
						PropertyInfo[] allProps = typeof (MDOData).GetProperties ();

						if (!string.IsNullOrEmpty (rule.SqlString)) 
						{
							// The marker "@*@|" in the SQL flags a mandatory check and is stripped
							// before expansion. For IsMandatory rules a non-zero first column
							// marks the row mandatory and records the rule, while zero clears
							// both. The continue then ends this rule, so none of the later checks
							// run for it.
							bool mandatoryProp = rule.SqlString.Contains ("@*@|");
							var st1 = rule.SqlString.Replace ("@*@|", "");

							using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery (this.BuildRuleSqlString (st1, property, currentData))) 
							{
								if (dbTr.Read ()) {
									if (mandatoryProp && rule.Action == enumMobileDataObjectRuleAction.IsMandatory)
									{
										if (dbTr.GetValueInt32 (0).Value != 0) {
											currentData.IsMandatory = true;
											currentData.MandatoryRule = rule;
										} else {
											currentData.IsMandatory = false;
											currentData.MandatoryRule = null;
										}
										continue;
									} else {

										// Otherwise the first column becomes the compare value,
										// read according to the source property's type.
										if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Text ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.NText ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Unbound ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Static) 
										{
											if (dbTr.GetValueString (0) != null)
												compareValue = dbTr.GetValueString (0);
										} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber ||
											rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.IntegerNumber) {
											if (dbTr.GetValueDouble (0).HasValue)
												compareValue = (double)dbTr.GetValueDouble (0).Value;
										} else if (rule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Date) {
											if (dbTr.GetValueDateTime (0).HasValue)
												compareValue = dbTr.GetValueDateTime (0).Value;
										} else {
											compareValue = dbTr.GetValueString (0);
										}
									}
								}
							}
						}
						else if (property.DataType == enumMobileDataObjectPropertyDataType.Unbound)
						{
							// An Unbound triggering property has its Static member read.
							foreach (var prop in allProps) {
								if (prop.Name == "Static" + property.Field.ToString ()) {
									returnValue = prop.GetValue (currentData);
									break;
								}
							}
						} 
						else 
						{
							foreach (var prop in allProps) {
								if (prop.Name == property.Field.ToString ()) {
									returnValue = prop.GetValue (currentData);
									break;
								}
							}

							// Compare form: lookups use their OID (null when none is set), toggles
							// use 0 or 1, and other types are used unchanged.
							if (property.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
								property.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) {
								if (returnValue != null) {
									compareValue = (returnValue as npMDOLookup).OID;
								}
							} else if (property.DataType == enumMobileDataObjectPropertyDataType.Toogle) {
								compareValue = Convert.ToInt32 (returnValue);
							} else {
								compareValue = returnValue;
							}
						}
					}
					else 
					{
						// View rows: values come from AttachedData through the property's tab, and
						// Unbound properties compare on their Static member.
						returnValue = npMDO.GetPropertyValue (this, property.OID, property.Field.ToString ());
					
						if (property.DataType == enumMobileDataObjectPropertyDataType.Unbound) {
							compareValue = npMDO.GetPropertyValue (this, property.OID, "Static" + property.Field.ToString ());
						}
						else if (property.DataType == enumMobileDataObjectPropertyDataType.Lookup ||
							property.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch) {
							compareValue = (returnValue as npMDOLookup)?.OID;
						}
						else if (property.DataType ==enumMobileDataObjectPropertyDataType.Toogle) {
							compareValue = Convert.ToInt32 (returnValue);
						}
						else {
							compareValue = returnValue;
						}
					}

                    // DisableControl with plain SQL lets the query decide directly. A first column
                    // of 0 keeps the control enabled; non-zero disables it, and when the second
                    // column is empty or unreadable a lookup field is also cleared, so a disabled
                    // control keeps no selection.
                    if (!string.IsNullOrEmpty(rule.SqlString) && 
                        !rule.SqlString.Contains("@*@|") && 
                        rule.Action == enumMobileDataObjectRuleAction.DisableControl)
                    {   
                        using (var dbTr = AppVALVIVIO.dbService.database.CreateQuery
                            (this.BuildRuleSqlString(rule.SqlString, property, currentData)))
                        {
                            if (dbTr.Read())
                            {
								npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString()  + "Enabled", dbTr.GetValueInt32(0).Value == 0 ? true : false);

                                if (dbTr.GetValueInt32(0).Value != 0)
                                {
                                    string _value = "";

                                    try
                                    {
                                        // Reading a second column fails when the query returns
                                        // only one; the exception is swallowed and the value stays
                                        // empty.
                                        _value = dbTr.GetValueString(1);
                                    }
                                    catch
                                    {
                                    }

                                    if (string.IsNullOrEmpty(_value))
                                    {
										if (rule.SourceProperty.Field.ToString ().Contains ("Lookup")) {
											npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString(), null);
                                    	}
                                    }
                                }
                            }
                        }
                    }
					else
					{
						// All other cases go through the rule condition, using the compare value
						// prepared above.
						if (CheckRuleForView (rule, property, currentData, compareValue))
						{
							if (rule.Action == enumMobileDataObjectRuleAction.DisableControl)
							{
								npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString()  + "Enabled", false);

								// A disabled lookup field loses its selection.
								if (rule.SourceProperty.Field.ToString ().Contains ("Lookup")) {
									npMDO.SetPropertyValue (this, currentData, rule.SourceProperty.OID, rule.SourceProperty.Field.ToString(), null);
								}
							}
							else if (rule.Action == enumMobileDataObjectRuleAction.IsMandatory)
							{
								// Mandatory state is kept on the row for grid items, and on the
								// property definition found through its tab for view rows.
								if (currentData != null && currentData.IsGridItem)
								{
									currentData.IsMandatory = true;
									currentData.MandatoryRule = rule;
								} else {
									
									var _layout = FindPropertyAndTab (rule.SourceProperty.OID);
									if (_layout != null) {
										_layout.PropertyLayout.Property.IsRequired = true;
									}
								}
							}
						}
						else 
						{
							// When the condition fails, IsMandatory is withdrawn the same way.
							// DisableControl needs nothing here because the control was re-enabled
							// at the start.
							if (rule.Action == enumMobileDataObjectRuleAction.IsMandatory)
							{
								if (currentData != null && currentData.IsGridItem)
								{
									currentData.IsMandatory = false;
									currentData.MandatoryRule = null;
								} 
								else 
								{
									var _layout = FindPropertyAndTab (rule.SourceProperty.OID);
									if (_layout != null) {
										_layout.PropertyLayout.Property.IsRequired = false;
									}
							  }
							}
						}
					}
				}
            }
        }
       
    }
}
