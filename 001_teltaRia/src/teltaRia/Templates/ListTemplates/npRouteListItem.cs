/*
 * Holds one row of a route list and turns its raw fields into display-ready text and colors for a
 * list template. Most members are plain data set by the code that fills the list. The computed
 * getters read those fields on every access and branch on ItemMode: ServiceDesk rows show due-date
 * and work-order information, while other rows show distance, balance and a planned visit window.
 * The class raises no change notifications, so a bound view sees new values only when it reads
 * again; DueDateLineColor depends on the current time, so this matters there most.
 */
using teltaRia.Pages;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using System;
using Xamarin.Forms;
using teltaRia.Core.Objects;

namespace teltaRia.Templates.ListTemplates
{
    public class npRouteListItem
    {
        /// <summary>
        /// Selects the branch taken by FormattedBalance, BalanceColor, PlannedVisitTime and
        /// PlannedEndTime; any mode other than ServiceDesk takes the account-balance path.
        /// </summary>
        public enumRouteListOpenMode ItemMode;

        public int OId { get; set; }
        public string Code { get; set; }
        public String Title { get; set; }
        public Color BoxColor { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
        public double Distance { get; set; }
        public int? Priority { get; set; }
        public DateTime? EstimatedVTime { get; set; }
        public int? EstMinute { get; set; }
        public bool IsVisited { get; set; }
        public bool UnCompletedVisit { get; set; }
        public bool HasSalesOrder { get; set; }
        public bool HasSalesInvoice { get; set; }
        public bool HasSalesWaybill { get; set; }
        public bool HasReturn { get; set; }
        public bool HasCollection { get; set; }
        public bool HasNotes { get; set; }
        public bool HasSkip { get; set; }

        public String ESalesOrder { get; set; }
        public String EInvoice { get; set; }
        public String EWaybill { get; set; }
        public String EReturn { get; set; }
        public String ECollection { get; set; }
        public String ENote { get; set; }
        public String ESkip { get; set; }

        public bool HasLocationCoord { get; set; }
        public bool HasLoadingSlip { get; set; }
        public bool HasUrgent { get; set; }

        public int Type { get; set; }
        public int OrderNo { get; set; }

        public String PinImg
        {
            get { return (HasLocationCoord ? "ic_lpin" : "ic_lpinno"); }
        }

        public FontAttributes TitleFontAttribute {
            // Rows not yet visited are bold; visited rows use normal weight.
            get => IsVisited ? FontAttributes.None : FontAttributes.Bold;
        }

        public string FormattedDistance
        {
            get
            {
                // A Distance of exactly 99999999 is shown as a single space, the same as zero,
                // instead of being formatted.
                if (Distance == 99999999)
                    return " ";

                // Distances above 1000 are divided by 1000 and shown with at most two decimals
                // plus km, so 1500 gives 1.5km. Distances from just above zero up to 1000 keep the
                // raw number plus m, so 1000 gives 1000m and 250.5 gives 250.5m. Zero and negative
                // values give a single space.
                if (Distance > 0)
                    return Distance > 1000 ? (string.Format("{0:0.##}", (Distance / 1000))) + "km" : Distance.ToString() + "m";
                else return " ";
            }
        }

        public string FormattedBalance
        {
            get
            {
                if (ItemMode == enumRouteListOpenMode.ServiceDesk)
                {
                    if (DueDate.HasValue)
                    {
                        var dt = DueDate.Value;
                        // Midnight of the due date is compared with today. A due time at 14:30
                        // today shows as 14:30, while any other day, past or future, shows as
                        // dd.MM.yyyy 14:30.
                        return (new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0) == DateTime.Today ? string.Format("{0:HH:mm}", DueDate.Value) : string.Format("{0:dd.MM.yyyy HH:mm}", DueDate.Value));
                    }
                    else
                    {
                        // Returns null here rather than the single space the balance branch uses.
                        return null;
                    }
                }
                else
                {
                    // The balance is Debit minus Credit, and a zero balance gives a single space.
                    // Otherwise it gets thousands grouping and two to three decimals, followed by
                    // the application property LCRNC. For example, Debit 1250 and Credit 250 give
                    // 1,000.00 followed by that value, with separators from the current culture.
                    // The key must already exist, because the dictionary indexer throws on a
                    // missing key.
                    return (Debit - Credit == 0 ? " " : string.Format("{0:#,##0.00#}", Debit - Credit) + Application.Current.Properties["LCRNC"]);
                }
            }
        }

        public Color BalanceColor
        {
            get
            {
                if (ItemMode == enumRouteListOpenMode.ServiceDesk)
                {
                    if (DueDate.HasValue)
                    {
                        var dt = DueDate.Value;
                        // A due date today uses MainColor; every other day, overdue ones included,
                        // uses DarkGray.
                        return (new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0) == DateTime.Today ? Colors.MainColor : Colors.DarkGray);
                    }
                    else
                    {
                        return Colors.DarkGray;
                    }
                }
                else
                {
                    // A positive balance (Debit above Credit) is DarkGray; zero and negative
                    // balances use MainColor.
                    return (Debit - Credit > 0 ? Colors.DarkGray : Colors.MainColor);
                }
            }
        }

        public string PlannedVisitTime
        {
            get
            {
                if (ItemMode == enumRouteListOpenMode.ServiceDesk)
                {
                    // ServiceDesk rows format the estimated visit time the same way as the due
                    // date: only the time for today, otherwise the date and time.
                    if (!EstimatedVTime.HasValue)
                        return null;
                    var dt = EstimatedVTime.Value;
                    return new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0) == DateTime.Today ? string.Format("{0:HH:mm}", EstimatedVTime.Value) : string.Format("{0:dd.MM.yyyy HH:mm}", EstimatedVTime.Value);
                }
                else
                {
                    String plannedvtime = null;
                    if (EstimatedVTime.HasValue)
                    {
                        var estvstarttime = string.Format("{0:HH:mm}", EstimatedVTime.Value);
                        var estvendtime = "";
                        if (EstMinute.HasValue)
                        {
                            // EstMinute is added to the start to get the end, so start 09:30 with
                            // EstMinute 45 gives (09:30-10:15); without EstMinute only (09:30) is
                            // shown. Only times are printed, so a window that crosses midnight
                            // reads as 23:30-00:15.
                            estvendtime = string.Format("{0:HH:mm}", EstimatedVTime.Value.AddMinutes((double)EstMinute));
                            plannedvtime = "(" + estvstarttime + "-" + estvendtime + ")";
                        }
                        else
                        {
                            plannedvtime = "(" + estvstarttime + ")";
                        }
                    }
                    // Stays null when EstimatedVTime is unset, so a bound label shows nothing.
                    return plannedvtime;
                }
            }
        }

        public string PlannedEndTime
        {
            get
            {
                // In ServiceDesk mode this gives the same text as FormattedBalance; every other
                // mode returns null.
                if (ItemMode == enumRouteListOpenMode.ServiceDesk)
                {
                    if (DueDate.HasValue)
                    {
                        var dt = DueDate.Value;
                        return (new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0) == DateTime.Today ? string.Format("{0:HH:mm}", DueDate.Value) : string.Format("{0:dd.MM.yyyy HH:mm}", DueDate.Value));
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        public Color DueDateLineColor
        {
            get
            {
                if (DueDate.HasValue)
                {
                    // Remaining time is measured from DateTime.Now on each read and does not
                    // depend on ItemMode.
                    TimeSpan timeleft = (DueDate.Value - DateTime.Now);

                    // One day or more, or more than 4 hours, gives GreenYellow. More than 2 and up
                    // to 4 hours gives Yellow. Two hours or less, overdue, or no DueDate at all
                    // gives Tomato. For example, 3 hours left gives Yellow and 90 minutes gives
                    // Tomato.
                    if (timeleft.TotalDays >= 1)
                        return Color.GreenYellow;
                    else
                    {
                        if (timeleft.TotalHours > 0)
                            if (timeleft.TotalHours > 4)
                                return Color.GreenYellow;
                            else if (timeleft.TotalHours > 2)
                                return Color.Yellow;
                            else return Color.Tomato;
                        else
                            return Color.Tomato;
                    }
                }
                else
                {
                    return Color.Tomato;
                }
            }
        }

        public string NotifyIcon
        {
            // A null image name means no icon appears when there is no notification.
            get { return (HasNotify ? "ic_routenotif" : null); }
        }

        bool _isbalancecalculated;
        public bool IsBalanceCalculated
        {
            get { return _isbalancecalculated; }
            set { _isbalancecalculated = value; }
        }

        bool _hasnotify;
        public bool HasNotify
        {
            get { return _hasnotify; }
            set { _hasnotify = value; }
        }

        public String A1 { get; set; }
        public String A2 { get; set; }
        public String A3 { get; set; }
        public String A4 { get; set; }
        public String A5 { get; set; }
        public String A6 { get; set; }
        public String A7 { get; set; }
        public String A8 { get; set; }
        public String A9 { get; set; }
        public String A10 { get; set; }
        public String A11 { get; set; }
        public String A12 { get; set; }
        public String A13 { get; set; }
        public String A14 { get; set; }
        public String A15 { get; set; }

        public string Summary { get; set; }
        public string ServiceType { get; set; }
        public string ServiceSubType { get; set; }
        public string ServiceGroup { get; set; }
        public DateTime? DueDate { get; set; }
        public string WorkOrderOID { get; set; }

        public string FullAddress { get; set; }

        public String StateDescription
        {
            get
            {
                // Each listed status maps to a localized label with one space added on both sides.
                // Any other status value falls through to the waiting label.
                if (WorkOrderStatus == enumWorkOrderStatus.Assigned)
                    return " " + AppLocalization.LBL_WOASSIGNED + " ";
                else if (WorkOrderStatus == enumWorkOrderStatus.FollowUp)
                    return " " + AppLocalization.LBL_WOFOLLOWUP + " ";
                else if (WorkOrderStatus == enumWorkOrderStatus.InProcess)
                    return " " + AppLocalization.LBL_WOINPROCESS + " ";
                else if (WorkOrderStatus == enumWorkOrderStatus.Resolved)
                    return " " + AppLocalization.LBL_WORESOLVED + " ";
                else if (WorkOrderStatus == enumWorkOrderStatus.Unresolved)
                    return " " + AppLocalization.LBL_WOUNRESOLVED + " ";
                return " " + AppLocalization.LBL_WOWAITING + " ";
            }
        }

        public enumWorkOrderStatus WorkOrderStatus { get; set; }

        public bool HasAppointment
        {
            // Only a Priority of exactly -77 counts as an appointment; null and every other value
            // give false.
            get { return Priority == -77; }
        }

        public Color StateColor
        {
            get
            {
                // Checks statuses in the same order as StateDescription, and any status not listed
                // gets the last color.
                if (WorkOrderStatus == enumWorkOrderStatus.Assigned)
                    return Color.FromHex("#7986CB");
                else if (WorkOrderStatus == enumWorkOrderStatus.FollowUp)
                    return Color.FromHex("#FFA726");
                else if (WorkOrderStatus == enumWorkOrderStatus.InProcess)
                    return Color.FromHex("#0288D1");
                else if (WorkOrderStatus == enumWorkOrderStatus.Resolved)
                    return Color.FromHex("#009688");
                else if (WorkOrderStatus == enumWorkOrderStatus.Unresolved)
                    return Color.FromHex("#BA68C8");
                return Color.FromHex("#EC407A");
            }
        }

        public Color? BackGroundColor { get; set; }

        public npRouteListItem() { }
    }
}
