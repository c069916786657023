/*
 * Shows a form for recording the result of the work order stored under the "WST" application
 * property, and saves it through the OData service. It loads the order's existing transaction or
 * starts a new one. The pickers are filled from service lookups whose queries come from
 * transaction rules of types 100 to 103, with placeholders filled from the current record by
 * BuildRuleSqlString. Each list gets a leading N/A entry with OID -1, and the controls are bound
 * to index and text properties of the record. On save, ButtonClicked turns picker indexes back
 * into OIDs and runs the validation rules of types 0, 1 and 10 against the local database; only
 * then does it save and leave the page.
 */
using System;
using System.Collections.Generic;
using mobileNSCoreLib;
using mobileNSCoreLib.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;

using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using System.Net.Http;
using mobileNSCoreLib.Paging;

namespace teltaRia.Pages.ServiceDesk
{
    /// <summary>
    /// Serves as the INSPage for this screen; notifications are forwarded to the running
    /// NSApplication.
    /// </summary>
    public class pgWorkOrderResult : ContentPage, INSPage
    {
        /// <summary>
        /// Work order read from the "WST" property; record.WorkOrder also points to it.
        /// </summary>
        NSWorkOrder workOrder;
        NSCurrAcc currAcc;
        /// <summary>
        /// Transaction being edited and the BindingContext of every input control, so the controls
        /// write straight into it.
        /// </summary>
        NSWorkOrderTransaction record;

        Picker pkClosureState;
        Picker pkClosureStateDescription;
        Picker pkClosureAddGroup;
        Picker pkProcessType;
        
        Entry edtDescription;
        Entry edtContactPerson;
        Entry edtFormNo;

        NullableDatePicker spAppDate;
        TimePicker spAppTime;

        /// <summary>
        /// Each list matches its picker item for item, so picker index i names element i, and index
        /// 0 is always the inserted N/A entry.
        /// </summary>
        List<npIDName> closureStatesList;
        List<npIDName> closureStateDefList;
        List<npIDName> processDefList;
        List<npIDName> addgroupsList;

        /// <summary>
        /// Loaded in PopulateSelectionItems and read again by PopulateStateDescription and
        /// ButtonClicked.
        /// </summary>
        private List<NSWorkOrderTransactionRule> _rules;
        
        public pgWorkOrderResult()
        {
            // The page expects the work order to be stored under "WST" before it is created.
            workOrder = Application.Current.Properties["WST"] as NSWorkOrder;
            
            
            // An existing transaction for this work order is reused, so reopening the page edits
            // the saved result.
            record = AppVALVIVIO.odService.GetWorkOrderTransaction(workOrder.OID);

            // With no saved transaction, a new one is created with a fresh GUID as its OID.
            if (record == null)
            {
                record = new NSWorkOrderTransaction();
                record.OID = Guid.NewGuid().ToString();
            }

            // Set in both cases, so a loaded transaction is also tied to the current work order
            // object.
            record.WorkOrder = workOrder;  
            ConstructUI();
        }

        private void ConstructUI()
        {
            Title = AppLocalization.LBL_WORKORDERRESULT;
            Icon = null;
            
            currAcc = workOrder.CurrentAccount;

            BindingContext = record;

            var _dt = record.AppointmentDate;
            // A year above 1900 counts as a set appointment, and its clock time is copied into
            // AppTime for the separate time picker. A stored 14:30 gives AppTime 14:30:00, and an
            // unset date starts the time picker at midnight.
            if (record.AppointmentDate.Year > 1900)
            {
                record.AppTime = new TimeSpan(record.AppointmentDate.Hour, record.AppointmentDate.Minute, 0);
            }
            else
            {
                record.AppTime = new TimeSpan(0, 0, 0);
            }
            // Writes an Open entry to the system log for this screen and the work order's current
            // account.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.WorkOrderResult, currAcc.OID, AppLocalization.LBL_WORKORDERRESULT);

            edtDescription = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtContactPerson = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtFormNo = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            pkProcessType = new Picker() { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkClosureState = new Picker() { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkClosureStateDescription = new Picker() { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkClosureAddGroup = new Picker() { HorizontalOptions = LayoutOptions.FillAndExpand };
            spAppDate = new NullableDatePicker { HorizontalOptions = LayoutOptions.FillAndExpand };
            spAppTime = new TimePicker { HorizontalOptions = LayoutOptions.FillAndExpand };

            ScrollView sv = new ScrollView();
            sv.Content = new StackLayout { 
                VerticalOptions = LayoutOptions.FillAndExpand, 
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.HavyLightGrey,
                Children = {
                    new Frame { 
                        Margin = new Thickness(10, 6, 10, 6),  BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow,Content =
                        new StackLayout
                        {
                            Padding=new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_WOCLOSURESTATE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkClosureState 
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_WOCLOSURESTATEDES.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkClosureStateDescription 
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = "EK GRUP", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkClosureAddGroup
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_PROCESSTYPE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkProcessType 
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtDescription 
                                    }
                                },
                            }
                        }
                    },
                    new Frame { 
                        Margin = new Thickness(10, 6, 10, 6),  BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow,Content =
                        new StackLayout
                        {
                            Padding=new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_FORMNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtFormNo 
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children = { 
                                        new Label { Text = AppLocalization.LBL_CONTACTPERSON.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtContactPerson 
                                    }
                                },
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Children =
                                    {
                                        new Label { Text = AppLocalization.LBL_WOAPPDATE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, spAppDate,
                                        new Label { Text = "RANDEVU SAAT", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, spAppTime
                                    }
                                }
                            }
                        }
                    },
                    new StackLayout {
                        BackgroundColor = Color.Transparent,Padding=new Thickness(8, 8, 8, 8), 
                        Children = {
                            new Button { Text = AppLocalization.BTN_SAVE.ToUpper(), Style = Styles.ButtonStyleThemeGreen,
                                Command = new Command(() =>
                                {
                                    ButtonClicked();
                                })
                            },
                        }
                    }
                }
            };

            // The controls must exist and be placed before PopulateSelectionItems fills their
            // items.
            Content = sv;

            // Items are filled before the bindings below are set, so the bound indexes land on
            // items that already exist.
            PopulateSelectionItems();
            
            edtFormNo.SetBinding(Entry.TextProperty, "FormNo");
            edtContactPerson.SetBinding(Entry.TextProperty, "ContactPerson");
            pkProcessType.SetBinding(Picker.SelectedIndexProperty, "ProcessTypeIndex");
            pkClosureState.SetBinding(Picker.SelectedIndexProperty, "ClosureStateIndex");
            pkClosureStateDescription.SetBinding(Picker.SelectedIndexProperty, "ClosureStateDescriptionIndex");
            edtDescription.SetBinding(Entry.TextProperty, "ClosureDescription");
            
            // Date and time are edited as separate properties and merged back into AppointmentDate
            // in ButtonClicked.
            spAppDate.SetBinding(DatePicker.DateProperty, "AppointmentDate");
            spAppTime.SetBinding(TimePicker.TimeProperty, "AppTime");

            pkClosureAddGroup.SetBinding(Picker.SelectedIndexProperty, "AddGroupIndex");
        }

        /// <summary>
        /// Doubles single quotes and backticks in a value's text. Because rule SQL uses backticks
        /// that later become single quotes, a backtick typed by the user ends up as two single
        /// quotes.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("'", "''").Replace("`", "``");
        }

        /// <summary>
        /// Fills the {…} placeholders of a rule's SQL from the current record and from the "WST"
        /// and "CST" properties, and returns the finished command text. Free-text fields pass
        /// through SqlText; numeric fields are inserted with ToString.
        /// </summary>
        private string BuildRuleSqlString(string sqlString) {
            string str = sqlString.Replace("{ClosureState}", record.ClosureState.ToString());
            str = str.Replace("{ClosureStateDescription}", record.ClosureStateDescription.ToString());
            str = str.Replace("{ClosureDescription}", SqlText(record.ClosureDescription));

            str = str.Replace("{ProcessType}", record.ProcessType.ToString());
            str = str.Replace("{AddGroup}", record.AddGroup.ToString());

            str = str.Replace("{ContactPerson}", SqlText(record.ContactPerson));
            str = str.Replace("{FormNo}", SqlText(record.FormNo));
            
            // Years before 2000 become the literal NULL; other dates are written as yyyy-MM-dd.
            str = str.Replace("{AppointmentDate}", record.AppointmentDate.Year < 2000 ? "NULL" : string.Format("{0:yyyy-MM-dd}", record.AppointmentDate));
            // The time comes from AppointmentDate, not AppTime. It only reflects the picked time
            // after ButtonClicked has merged the two.
            str = str.Replace("{AppointmentTime}", string.Format("{0:HH:mm}", record.AppointmentDate));

            // Runs after all record values are substituted, so every backtick in the rule text and
            // in the user values becomes a single quote.
            str = str.Replace("`", "'");

            // Placeholders for the work order and the current account are replaced only when these
            // properties hold a value; otherwise they stay in the text unchanged.
            if (Application.Current.Properties["WST"] != null)
            {
                NSWorkOrder ws = (Application.Current.Properties["WST"] as NSWorkOrder);

                str = str.Replace("{WorkOrder.OID}", ws.OID);
                // The {WorkOrder.PlanItemOID} placeholder is filled with the work order's
                // RoutePlan.
                str = str.Replace("{WorkOrder.PlanItemOID}", ws.RoutePlan);
            }

            if (Application.Current.Properties["CST"] != null)
            {
                NSCurrAcc ca = (Application.Current.Properties["CST"] as NSCurrAcc);
                str = str.Replace("{CurrAcc.OID}", ca.OID.ToString());
            }

            return str;
        }
        
        /// <summary>
        /// Save handler: turns picker indexes into OIDs, merges the appointment date and time, and
        /// runs the validation rules. It saves and closes the page only if no blocking rule fails.
        /// </summary>
        private async void ButtonClicked()
        {
            // Index 0 is the N/A entry and -1 means nothing is selected; both are rejected before
            // any rule runs.
            if (record.ClosureStateIndex <= 0)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.PromptError, Data = string.Format(AppLocalization.MSG_WORKORDERCLOSURESTATEEMPTY) });
                return;
            }

            // Picker index 2, for example, maps to the second state returned by the service,
            // because the N/A entry sits at 0.
            record.ClosureState = closureStatesList[record.ClosureStateIndex].OID;
            
            // Index 0 is accepted here and stores the N/A OID of -1.
            if (record.ClosureStateDescriptionIndex != -1)
            {
                record.ClosureStateDescription = closureStateDefList[record.ClosureStateDescriptionIndex].OID;
            }

            // Index 0 (N/A) and -1 both store -1 as "no process type"; the add-group block below
            // follows the same rule.
            if (record.ProcessTypeIndex > 0)
            {
                record.ProcessType = processDefList[record.ProcessTypeIndex].OID;
            }
            else
            {
                record.ProcessType = -1;
            }

            if (record.AddGroupIndex > 0)
            {
                record.AddGroup = addgroupsList[record.AddGroupIndex].OID;
            }
            else
            {
                record.AddGroup = -1;
            }

            npIDName closureState = closureStatesList[record.ClosureStateIndex];
            // The chosen state's ExName holds the numeric status, which is converted into
            // enumWorkOrderStatus. A non-numeric ExName makes Convert.ToInt32 throw.
            record.Status = (enumWorkOrderStatus)Enum.ToObject(typeof(enumWorkOrderStatus), Convert.ToInt32(closureState.ExName));

            // Only a set date (year above 1900) gets the picked hour and minute; seconds are set
            // to 0. Picking 09:15 on a set date gives that date at 09:15:00.
            DateTime _ddt = record.AppointmentDate;
            if (_ddt.Year > 1900)
            {
                record.AppointmentDate = new DateTime(record.AppointmentDate.Year, record.AppointmentDate.Month, record.AppointmentDate.Day, record.AppTime.Hours, record.AppTime.Minutes, 0);
            }

            // Rules run in list order. Types 0 and 10 block saving when they fail, type 1 only
            // warns, and every other type is skipped here.
            foreach (NSWorkOrderTransactionRule rule in _rules)
            {
                if (rule.Type == 0 || rule.Type == 1 || rule.Type == 10)
                {
                    if (!string.IsNullOrEmpty(rule.Sql))
                    {
                        using (mobileNSCoreLib.Db.IDbQuery dbq = AppVALVIVIO.dbService.database.CreateQuery(BuildRuleSqlString(rule.Sql)))
                        {
                            // A rule fails only when its query returns a row whose first column is
                            // a non-null false. No row, null or true lets the rule pass.
                            if (dbq.Read()) {
                                if (dbq.GetValueBool(0) != null) {
                                    if (!dbq.GetValueBool(0).Value)
                                    {
                                        // The message shown comes from the second column of the
                                        // row. If reading it throws, the catch shows the rule's
                                        // own Message instead.
                                        try
                                        {
                                            // A failing type 1 rule shows a warning and, once it
                                            // is closed, checking goes on with the next rule.
                                            if (rule.Type == 1)
                                            {
                                                await DisplayAlert(AppLocalization.LBL_WARN, Convert.ToString(dbq.GetValueString(1)), AppLocalization.LBL_CLOSE);
                                                continue;
                                            }
                                            else
                                            {
                                                // Any other failing rule reports an error and stops,
                                                // so nothing is saved.
                                                OnNotify(new NSNotify() { Type = enumNotifyType.PromptError, Data = Convert.ToString(dbq.GetValueString(1)) });
                                                return;
                                            }
                                        }
                                        catch
                                        {
                                            if (rule.Type == 1)
                                            {
                                                await DisplayAlert(AppLocalization.LBL_WARN, rule.Message, AppLocalization.LBL_CLOSE);
                                                continue;
                                            }

                                            OnNotify(new NSNotify() { Type = enumNotifyType.PromptError, Data = rule.Message });
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Saves only after every rule has passed or only warned. The page is then popped and a
            // toast confirms the save.
            AppVALVIVIO.odService.SaveWorkOrderTransaction(record);
            
            await Navigation.PopAsync();
             
            OnNotify(new NSNotify() { Type = enumNotifyType.Toast, Data = AppLocalization.MSG_SAVINGCOMPLETE });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribed on every appearance and removed in OnDisappearing. Without the removal,
            // returning to the page would attach the handler twice and reload the descriptions
            // twice.
            pkClosureState.SelectedIndexChanged += PkClosureState_SelectedIndexChanged;
        }

        /// <summary>
        /// When the closure state changes, the description selection is reset to N/A (index 0, OID
        /// -1). The state and status are then taken from the new choice, and the description list
        /// is reloaded for that state.
        /// </summary>
        private void PkClosureState_SelectedIndexChanged(object sender, EventArgs e)
        {
            record.ClosureStateDescriptionIndex = 0;
            record.ClosureStateDescription = -1;
            
            // Skipped when the picker has no selection, because index -1 cannot be used with the
            // list.
            if (record.ClosureStateIndex != -1)
            {
                npIDName closureState = closureStatesList[record.ClosureStateIndex];
                record.ClosureState = closureState.OID;
                record.Status = (enumWorkOrderStatus)Enum.ToObject(typeof(enumWorkOrderStatus), Convert.ToInt32(closureState.ExName));
            }

            PopulateStateDescription();
        }

        protected override void OnDisappearing()
        {
            pkClosureState.SelectedIndexChanged -= PkClosureState_SelectedIndexChanged;
            base.OnDisappearing();
        }
        
        /// <summary>
        /// Loads the rules and fills the closure-state, process-type and add-group pickers, setting
        /// each bound index from the record's stored OIDs. Any exception is reported as an error
        /// notification, and pickers not yet reached stay empty.
        /// </summary>
        private void PopulateSelectionItems()
        {
            try
            {
                _rules = AppVALVIVIO.odService.GetWorkOrderTransactionRules();
                
                pkClosureState.Items.Clear();
                // The first rule of type 100 gives the closure-state query; if there is none, an
                // empty command is passed to the service.
                string closureStateSQLCmd = "";
                foreach (NSWorkOrderTransactionRule rule in _rules)
                {
                    if (rule.Type == 100)
                    {
                        closureStateSQLCmd = BuildRuleSqlString(rule.Sql);
                        break;
                    }
                }

                closureStatesList = AppVALVIVIO.odService.GetClosureStates(closureStateSQLCmd);
                // The N/A entry with OID -1 goes at index 0, pushing every service item one place
                // down.
                closureStatesList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });
                
                foreach (npIDName elem in closureStatesList)
                {
                    pkClosureState.Items.Add(elem.Name);
                }

                // FindIndex returns -1 when the stored state is not in the list, which leaves the
                // picker without a selection.
                record.ClosureStateIndex = closureStatesList.FindIndex(x => x.OID == record.ClosureState);

                // The description list is loaded now only when a description is already stored;
                // otherwise it stays empty until the closure state changes.
                if (record.ClosureStateDescription != -1)
                {
                    PopulateStateDescription();
                }

                // The first type 102 rule gives the query passed with the work order's WGroup to
                // GetProcessDefs.
                string closureStateDefinitionSQLCmd = "";

                foreach (NSWorkOrderTransactionRule rule in _rules)
                {
                    if (rule.Type == 102)
                    {
                        closureStateDefinitionSQLCmd = BuildRuleSqlString(rule.Sql);
                        break;
                    }
                }

                processDefList = AppVALVIVIO.odService.GetProcessDefs(workOrder.WGroup, closureStateDefinitionSQLCmd);
                processDefList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });

                foreach (npIDName elem in processDefList)
                {
                    pkProcessType.Items.Add(elem.Name);
                }

                // Index of the stored process type, with -1 from the N/A entry matching index 0.
                record.ProcessTypeIndex = processDefList.FindIndex(x => x.OID == record.ProcessType);

                // The first type 103 rule gives the add-group query.
                string _cmdx = "";
                foreach (NSWorkOrderTransactionRule rule in _rules)
                {
                    if (rule.Type == 103)
                    {
                        _cmdx = BuildRuleSqlString(rule.Sql);
                        break;
                    }
                }

                addgroupsList = AppVALVIVIO.odService.GetAddGroups(workOrder.WGroup, _cmdx);
                addgroupsList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });

                foreach (npIDName elem in addgroupsList)
                {
                    pkClosureAddGroup.Items.Add(elem.Name);
                }

                // Picks the stored add group, or gives -1 when it is not in the list.
                record.AddGroupIndex = addgroupsList.FindIndex(x => x.OID == record.AddGroup);
            }
            catch(Exception ex)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }

        /// <summary>
        /// Reloads the description picker for record.ClosureState using the first type 101 rule,
        /// with the N/A entry at index 0.
        /// </summary>
        private void PopulateStateDescription()
        {
            pkClosureStateDescription.Items.Clear();
            
            string str = "";
            foreach (NSWorkOrderTransactionRule rule in _rules)
            {
                if (rule.Type == 101)
                {
                    str = BuildRuleSqlString(rule.Sql);
                    break;
                }
            }

            closureStateDefList = AppVALVIVIO.odService.GetClosureStateDes(record.ClosureState, str);
            closureStateDefList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });

            foreach (npIDName elem in closureStateDefList)
            {
                pkClosureStateDescription.Items.Add(elem.Name);
            }

            // The index is set only when a description OID is stored; otherwise it keeps its
            // current value, which is 0 after a state change.
            if (record.ClosureStateDescription != -1)
            {
                record.ClosureStateDescriptionIndex = closureStateDefList.FindIndex(x => x.OID == record.ClosureStateDescription);
            }
        }

        /// <summary>
        /// Expects Application.Current to be an NSApplication, which shows the notification.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
