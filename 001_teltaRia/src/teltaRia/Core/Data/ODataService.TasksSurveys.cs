/*
 * Reads task (Duty) and field survey definitions, their answers and warehouse stock from the local
 * database, and turns them into the app's in-memory objects. Each method builds raw SQL, opens its
 * own query through AppVALVIVIO.dbService.database and reads columns by position, so it depends on
 * each table's column order. The mandatory checks count unanswered mandatory entries, either
 * across the system or for one current account. GetTask and GetSurvey rebuild a definition
 * together with any unsent answer. For surveys, each item's values, photos and stored answers are
 * loaded later, item by item, by LoadSurveyItem, which then sets IsLoaded. The company and current
 * account come from Application.Current.Properties under "ACMP" and "CST".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib.BaseObject;
using mobileNSCoreLib.Db;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        /// <summary>
        /// Returns one entry for each product and matching balance row, giving the amount held in
        /// the given warehouse for the current company. The left joins keep products that have no
        /// WHBalance row, and ifnull turns their missing amount into 0. If warehouseOID matches no
        /// Warehouse of the company, w.OID is null, so every product comes back with 0.
        /// </summary>
        public List<tProductBalance> GetWarehouseTotalBalance(int warehouseOID)
        {
            List<tProductBalance> ret = new List<tProductBalance>();

            // {0} is the OID of the company stored under "ACMP" and {1} is the warehouse OID, so
            // both are placed straight into the SQL text.
            String sql = String.Format(@"select p.OID,   ifnull(wb.Amount,0)   from Product p  left join Warehouse w on (w.OID = {1} and w.Company = {0})  left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) ", (Application.Current.Properties["ACMP"] as NSCompany).OID, warehouseOID);
            using (var q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (q.Read())
                {
                    // p.OID is never null, so .Value on column 0 cannot fail here, and column 1 is
                    // never null because of ifnull.
                    ret.Add(new tProductBalance()
                    {
                        Product = q.GetValueInt32(0).Value,                      
                        Balance = (double)q.GetValueDouble(1).Value
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when at least one mandatory task is still open. Type 0 tasks count when no
        /// EDutyAnswer row exists for them at all. Type 10 tasks are checked only when an existing
        /// activity gives a date window. Both checks add to the same counter.
        /// </summary>
        public bool HasAvailableMandatoryTaskForWholeSystem()
        {
            int rslt = 0;

            using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select count(*) as ln from Duty 
 where Company = {0}
    and Type = 0
    and IsMandatory = 1
    and OID not in (select Duty from EDutyAnswer ) ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (q.Read())
                {
                    rslt = q.GetValueInt32(0).Value;
                }
            }

            // The window runs from the activity's start date, with its time dropped, up to today.
            // If there is no activity, only the Type 0 count decides the result.
            var act = GetExistingActivity();
            if (act != null)
            {
                // Selects mandatory Type 10 tasks that have no answer from any account that is
                // both assigned to the task and on the route inside the window. Column 0 of each
                // Duty row is then used as the task OID.
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select * from Duty fs 
 where Company = {0}
    and Type = 10
    and IsMandatory = 1
    and OID not in (select fsc.Duty from EDutyAnswer fsc where fsc.CurrAcc in (select rd.CurrAcc from RouteDef as rd where rd.RDate >= '{1}' and rd.RDate <= '{2}' and rd.CurrAcc in (select fcc.CurrAcc from DutyCurrAcc as fcc where fcc.Duty=fs.OID) ) ) ", (Application.Current.Properties["ACMP"] as NSCompany).OID, String.Format("{0:yyyy-MM-dd}", new DateTime(act.StartDate.Year, act.StartDate.Month, act.StartDate.Day)), String.Format("{0:yyyy-MM-dd}", DateTime.Today))))
                {
                    while (q.Read())
                    {
                        // For each such task, lists the assigned accounts routed in the window,
                        // and each one without a visit skip reason adds 1. Example: a task with
                        // three routed accounts, one of which has a skip reason, raises rslt by 2.
                        using (var qq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select fcc.CurrAcc  from DutyCurrAcc as fcc where fcc.Duty={0}    and fcc.CurrAcc in (select rd.CurrAcc from RouteDef as rd where rd.RDate >= '{1}' and rd.RDate <= '{2}')  ", q.GetValueInt32(0).ToString(), String.Format("{0:yyyy-MM-dd}", new DateTime(act.StartDate.Year, act.StartDate.Month, act.StartDate.Day)), String.Format("{0:yyyy-MM-dd}", DateTime.Today))))
                        {
                            while (qq.Read())
                            {
                                int cstoid = qq.GetValueInt32(0).Value;
                                if (this.GetVisitSkipReason(cstoid) == null)
                                {
                                    rslt++;
                                }
                            }
                        }
                    }
                }
            }
            // Only whether the combined count is above zero matters, not its size.
            return rslt > 0;
        }

        /// <summary>
        /// Counts mandatory Type 10 tasks that are linked to the given account and not yet answered
        /// for it. Unlike the system-wide check, it uses no date window and no skip reasons.
        /// </summary>
        public bool HasAvailableMandatoryTask(NSCurrAcc currAcc)
        {
            int rslt = 0;

            // {0} becomes "=42" for an account with OID 42, or " is null " when currAcc is null.
            // The same fragment goes into both subqueries, so a null account matches only rows
            // whose CurrAcc is null.
            using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select count(*) as ln from Duty 
 where Company = {1}
    and Type = 10
    and IsMandatory = 1
    and OID in (select Duty from DutyCurrAcc where CurrAcc {0})
    and OID not in (select Duty from EDutyAnswer where CurrAcc {0}) ", currAcc != null ? "=" + currAcc.OID.ToString() : " is null ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (q.Read())
                {
                    rslt = q.GetValueInt32(0).Value;
                }
            }

            return rslt>0;
        }

        /// <summary>
        /// Returns null when no Duty row has this OID. Otherwise it fills the task from positional
        /// columns, then loads its answer options, its data fields and the unsent answer for the
        /// current context.
        /// </summary>
        public NSTask GetTask(Int32 OID)
        {
            NSTask ret = null;
            using (var q = AppVALVIVIO.dbService.database.CreateQuery("select * from Duty where OID = " + OID.ToString()))
            {
                if (q.Read())
                {
                    ret = new NSTask();
                    ret.OID = OID;
                    ret.Name = q.GetValueString(1);
                    // The description is stored as Base64 text, decoded to bytes and turned back
                    // into a string by the IDeCompression service. Text that is not valid Base64
                    // makes Convert.FromBase64String throw a FormatException.
                    ret.Description = DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(q.GetValueString(2))) as string;
                    ret.Group = q.GetValueString(3);
                    ret.ClosureType = (enumTaskEntryClosureType)Enum.ToObject(typeof(enumTaskEntryClosureType), q.GetValueInt32(4));
                    ret.StartDate = q.GetValueDateTime(5).Value;
                    ret.EndDate = q.GetValueDateTime(6).Value;
                    ret.Type = (enumTaskType)Enum.ToObject(typeof(enumTaskType), q.GetValueInt32(7));
                    ret.IsMandatory = q.GetValueBool(8).Value;
                    ret.IsRegular = q.GetValueBool(9).Value;
                    ret.IsPhotoRequired = q.GetValueBool(10).Value;
                    ret.MinPhotoCount = q.GetValueInt32(11).Value;
                    ret.AllowSelectionFromFile = q.GetValueBool(12).Value;
                    ret.CreatedOn = q.GetValueDateTime(13).Value;
                    // Columns 14 and 21 of Duty are not read.
                    ret.CreatedByName = q.GetValueString(15);
                    ret.CreatedByAvatar = q.GetValueString(16);    

                    ret.File1Name = q.GetValueString(17);
                    ret.File2Name = q.GetValueString(18);
                    ret.File1Data = q.GetValueString(19);
                    ret.File2Data = q.GetValueString(20);

                    ret.DoDataSync = q.GetValueBool(22).Value;

                    // A marker in the name sets PhotoRequirement: "[@]" gives 2, "[+]" gives 0 and
                    // "[-]" gives 1. The markers are checked in that order and the first match
                    // wins. With no marker, PhotoRequirement keeps its default.
                    if (ret.Name.Contains("[@]"))
                    {
                        ret.PhotoRequirement = 2;
                    }
                    else if (ret.Name.Contains("[+]"))
                    {
                        ret.PhotoRequirement = 0;
                    }
                    else if (ret.Name.Contains("[-]"))
                    {
                        ret.PhotoRequirement = 1;
                    }

                    // All three markers are removed from the name that is shown. For example,
                    // "Shelf check [-]" becomes "Shelf check " and keeps its trailing space.
                    ret.Name = ret.Name.Replace("[@]", "").Replace("[-]", "").Replace("[+]", "");

                    // A task that requires a photo but has MinPhotoCount 0 is raised to 1, so at
                    // least one photo is always asked for.
                    if (ret.IsPhotoRequired && ret.MinPhotoCount == 0)
                    {
                        ret.MinPhotoCount = 1;
                    }

                    // Answer options keep their OID, type (column 2) and title (column 3). Column
                    // 1 is not read.
                    using (var qq = AppVALVIVIO.dbService.database.CreateQuery("select * from DutyAnswer where Duty = " + OID.ToString()))
                    {
                        while (qq.Read())
                        {
                            var a = new NSTaskAnswer();
                            a.OID = qq.GetValueInt32(0).Value;
                            a.AnswerType = (enumTaskAnswerType)Enum.ToObject(typeof(enumTaskAnswerType), qq.GetValueInt32(2));
                            a.AnswerTitle = qq.GetValueString(3);
                            ret.Answers.Add(a);
                        }
                    }
                    
                    // Each data field points back to its task. Its caption is read from column 3
                    // and its data type from column 4, after the visibility in column 2.
                    using (var qq = AppVALVIVIO.dbService.database.CreateQuery("select * from DutyData where Duty = " + OID.ToString()))
                    {
                        while (qq.Read())
                        {
                            var a = new NSTaskData();
                            a.OID = qq.GetValueInt32(0).Value;
                            a.Task= ret;
                            a.Visibility = (enumTaskDataVisibility)Enum.ToObject(typeof(enumTaskDataVisibility), qq.GetValueInt32(2));
                            a.DataType = (enumTaskDataType)Enum.ToObject(typeof(enumTaskDataType), qq.GetValueInt32(4));
                            a.Caption = qq.GetValueString(3);
                            ret.Datas.Add(a);
                        }
                    }

                    // EAnswer and its Datas list are always created, even when no saved answer
                    // exists, so callers never get a null EAnswer.
                    ret.EAnswer = new NSTaskEAnswer();
                    ret.EAnswer.Datas = new List<NSTaskEAnswerData>();
                    // Only unsent answers (IsSend = 0) are used. For OutletTask tasks they are
                    // filtered to the account stored under "CST"; for other types CurrAcc must be
                    // null. Only the first matching row is read.
                    using (var qq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select DutyAnswer, Note, OID from EDutyAnswer where Duty = {0} and CurrAcc {1} and IsSend = 0  ", OID, ret.Type == enumTaskType.OutletTask ? "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString() : " is null " )))
                    {
                        if (qq.Read())
                        {
                            ret.EAnswer.OID = qq.GetValueString(2);

                            // The chosen answer is looked up by OID among the options loaded
                            // above. It stays null when no option matches.
                            ret.EAnswer.Answer = ret.Answers.Find(x => x.OID == qq.GetValueInt32(0).Value);                              
                            ret.EAnswer.Note = qq.GetValueString(1);
                            // EAnswer.OID is a string key, so it is quoted in this SQL, unlike the
                            // numeric keys.
                            using (var qqq = AppVALVIVIO.dbService.database.CreateQuery("select Data from EDutyAnswerPhotos where DutyAnswer = '" + ret.EAnswer.OID.ToString() + "'  "))
                            {
                                while (qqq.Read())
                                {
                                    ret.EAnswer.Photos.Add(new NSTaskEAnswerPhotos()
                                    {
                                        Data = qqq.GetValueString(0)
                                    });
                                }
                            }

                            // Adds one entry per data field, in the order of ret.Datas, either
                            // holding the stored values or left blank. Position i of EAnswer.Datas
                            // therefore always matches position i of ret.Datas.
                            foreach (var d in ret.Datas)
                            {
                                var hasAnswer = false;
                                using (var qqq = AppVALVIVIO.dbService.database.CreateQuery("select TextValue, DateValue, NumericValue, BoolValue from EDutyAnswerData where DutyAnswer = '" + ret.EAnswer.OID.ToString() + "' and DutyData =  " + d.OID.ToString()))
                                {
                                    if (qqq.Read())
                                    {
                                        hasAnswer = true;
                                        // .Value is taken on the date, numeric and bool columns,
                                        // so a stored answer row must have all of them non-null,
                                        // or reading it throws.
                                        ret.EAnswer.Datas.Add(new NSTaskEAnswerData()
                                        {
                                            TextVal = qqq.GetValueString(0),
                                            DateTimeVal = qqq.GetValueDateTime(1).Value,
                                            NumbericVal = (double)qqq.GetValueDouble(2).Value,
                                            BoolVal = qqq.GetValueBool(3).Value,
                                            Data = d
                                        });
                                    }
                                }
                                if (!hasAnswer)
                                    ret.EAnswer.Datas.Add(new NSTaskEAnswerData()
                                    {
                                        Data = d
                                    });
                            }

                        }
                    }

                    // When no unsent answer was found, Datas is still empty and gets one blank
                    // entry per data field. A task without data fields leaves it empty in either
                    // case.
                    if (ret.EAnswer.Datas.Count == 0)
                    {
                        foreach (var d in ret.Datas)
                        {
                            ret.EAnswer.Datas.Add(new NSTaskEAnswerData()
                            {
                                Data = d
                            });
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Works like the task version but on FieldSurvey tables. Surveys with a null Company also
        /// count, alongside those of the current company.
        /// </summary>
        public bool HasAvailableMandatorySurveyForWholeSystem()
        {
            int rslt = 0;

            using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select count(*) as ln from FieldSurvey 
 where (Company is null or Company = {0})
    and Type = 0
    and IsMandatory = 1
    and OID not in (select FieldSurvey from EFieldSurveyAnswer ) ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (q.Read())
                {
                    rslt = q.GetValueInt32(0).Value;
                }
            }

            // Without an existing activity there is no date window, so Type 10 surveys are not
            // checked and only the Type 0 count decides.
            var act = GetExistingActivity();
            if (act != null)
            {
                // Selects mandatory Type 10 surveys that have no answer from any routed account
                // assigned to them between the activity start and today.
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select * from FieldSurvey fs 
 where (Company is null or Company = {0}) 
    and Type = 10
    and IsMandatory = 1
    and OID not in (select fsa.FieldSurvey from EFieldSurveyAnswer fsa where fsa.CurrAcc in (select rd.CurrAcc from RouteDef as rd where rd.RDate >= '{1}' and rd.RDate <= '{2}' and rd.CurrAcc in (select fcc.CurrAcc from FieldSurveyCurrAcc as fcc where fcc.FieldSurvey=fs.OID) ) ) ", (Application.Current.Properties["ACMP"] as NSCompany).OID, String.Format("{0:yyyy-MM-dd}", new DateTime(act.StartDate.Year, act.StartDate.Month, act.StartDate.Day)) , String.Format("{0:yyyy-MM-dd}", DateTime.Today))))
                {
                    while (q.Read())
                    {
                        // Every assigned account routed in the window adds 1 unless it has a visit
                        // skip reason.
                        using (var qq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select fcc.CurrAcc  from FieldSurveyCurrAcc as fcc where fcc.FieldSurvey={0}    and fcc.CurrAcc in (select rd.CurrAcc from RouteDef as rd where rd.RDate >= '{1}' and rd.RDate <= '{2}')  ", q.GetValueInt32(0).ToString(),  String.Format("{0:yyyy-MM-dd}", new DateTime(act.StartDate.Year, act.StartDate.Month, act.StartDate.Day)) , String.Format("{0:yyyy-MM-dd}", DateTime.Today))))
                        {
                            while (qq.Read())
                            {
                                int cstoid = qq.GetValueInt32(0).Value;
                                if (this.GetVisitSkipReason(cstoid) == null)
                                {
                                    rslt++;
                                }
                            }
                        }
                    }
                }
            }
            return rslt>0;
        }

        /// <summary>
        /// Counts mandatory Type 10 surveys linked to the given account and not yet answered for
        /// it. A null account turns both filters into "is null". There are no date or skip-reason
        /// checks.
        /// </summary>
        public bool HasAvailableMandatorySurvey(NSCurrAcc currAcc)
        {
            int rslt = 0;

            using (var q = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select count(*) as ln from FieldSurvey 
 where (Company is null or Company = {1})
    and Type = 10
    and IsMandatory = 1
    and OID in (select FieldSurvey from FieldSurveyCurrAcc where CurrAcc {0})
    and OID not in (select FieldSurvey from EFieldSurveyAnswer where CurrAcc {0}) ", currAcc != null ? "=" + currAcc.OID.ToString() : " is null ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                if (q.Read())
                {
                    rslt = q.GetValueInt32(0).Value;
                }
            }

            return rslt>0;
        }

        /// <summary>
        /// Copies only the two file names, from columns 9 and 10, onto the item passed in, since
        /// ret refers to that same object. If no row matches, the item is left unchanged.
        /// </summary>
        public void GetSurveyItemFiles(NSSurveyItem item)
        {
            using (var q = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItem where OID = " + item.OID.ToString() + "  "))
            {
                if (q.Read())
                {
                    var ret = item;
                    ret.File1Name = q.GetValueString(9);
                    ret.File2Name = q.GetValueString(10);
                }
            }
        }

        /// <summary>
        /// Returns null when the survey does not exist. Otherwise items are added in ItemNo order
        /// with IsLoaded false; their values and photos wait for LoadSurveyItem.
        /// </summary>
        public NSSurvey GetSurvey(Int32 OID)
        {
            NSSurvey ret = null;
            using (var q = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurvey where OID = " + OID.ToString()))
            {
                if (q.Read())
                {
                    ret = new NSSurvey();
                    ret.OID = OID;
                    ret.Name = q.GetValueString(1);
                    ret.Group = q.GetValueString(2);
                    // Here Group is column 2 and the compressed Base64 description is column 3,
                    // the reverse of the Duty layout.
                    ret.Description = DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(q.GetValueString(3))) as string;
                    ret.ClosureType = (enumSurveyEntryClosureType)Enum.ToObject(typeof(enumSurveyEntryClosureType), q.GetValueInt32(4));
                    ret.StartDate = q.GetValueDateTime(5).Value;
                    ret.EndDate = q.GetValueDateTime(6).Value;
                    ret.Type = (enumSurveyType)Enum.ToObject(typeof(enumSurveyType), q.GetValueInt32(7));
                    ret.IsMandatory = q.GetValueBool(8).Value;
                    ret.CreatedOn = q.GetValueDateTime(9).Value;
                    ret.DoDataSync = q.GetValueBool(11).Value;

                    using (var qq = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItem where FieldSurvey = " + OID.ToString() + " order by ItemNo "))
                    {
                        while (qq.Read())
                        {
                            var a = new NSSurveyItem();
                            a.Survey = ret;
                            a.OID = qq.GetValueInt32(0).Value;                            
                            a.Description = DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(qq.GetValueString(2))) as string;
                            a.ItemNo = qq.GetValueInt32(3).Value;                           
                            a.IsMandatory = qq.GetValueBool(4).Value;
                            
                            a.Type = (enumSurveyItemType)Enum.ToObject(typeof(enumSurveyItemType), qq.GetValueInt32(5));
                            a.IsPhotoRequired = qq.GetValueBool(6).Value;
                            a.MinPhotoCount = qq.GetValueInt32(7).Value;
                            a.AllowSelectionFromFile = qq.GetValueBool(8).Value;
                            a.File1Name = qq.GetValueString(9);
                            a.File2Name = qq.GetValueString(10);
                            // A null MaxPhotoCount in column 13 becomes 0.
                            a.MaxPhotoCount = qq.GetValueInt32(13).HasValue ? qq.GetValueInt32(13).Value : 0;
                            a.IsLoaded = false;

                            var hasAnswer = false;

                            // Looks for an unsent free-text answer, the row with a null
                            // FieldSurveyItemValue. Opinion surveys match a null account; other
                            // types match the account stored under "CST". If several rows match,
                            // the last one's text wins.
                            using (var qqq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select * from EFieldSurveyAnswer where FieldSurveyItemValue is null and FieldSurveyItem = " + a.OID.ToString() + " and CurrAcc {0} and Company = {1} and IsSend = 0 ", ret.Type == enumSurveyType.Opinion ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString(), (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                            {
                                while (qqq.Read())
                                {
                                    hasAnswer = true;
                                    a.TextValue = qqq.GetValueString(10);
                                }
                            }
                            if (!hasAnswer)
                            {

                                // Only when no saved answer exists does this read the temporary
                                // table's row for the item with FieldSurveyItemValue -1. The text
                                // sits in column 8 there, not column 10.
                                using (var qqq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select * from EFieldSurveyAnswerTemp where FieldSurveyItemValue = -1 and FieldSurveyItem = " + a.OID.ToString() + " and CurrAcc {0} ", ret.Type == enumSurveyType.Opinion ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString())))
                                {
                                    while (qqq.Read())
                                    {
                                        a.TextValue = qqq.GetValueString(8);
                                    }
                                }
                            }

                            ret.Items.Add(a);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Loads the values of one survey item (_an) of survey ret, and, unless the closure type is
        /// Multiple, its photos and saved selections. Nothing here clears the lists, so a second
        /// call on the same item appends everything again; IsLoaded lets callers tell whether
        /// loading has happened.
        /// </summary>
        public void LoadSurveyItem(NSSurveyItem _an, NSSurvey ret)
        {
            if (ret.ClosureType != enumSurveyEntryClosureType.Multiple)
            {
                // Reads photos of this item that belong to unsent answers of the same survey,
                // account and company.
                using (var qqqq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Data from EFieldSurveyAnswerPhotos where FieldSurveyItem = " + _an.OID.ToString() + " and CurrAcc {0} and AnswerOID in (select f.AnswerOID from EFieldSurveyAnswer f where f.FieldSurvey = {1} and f.CurrAcc {0} and f.Company = {2} and f.IsSend = 0)", ret.Type == enumSurveyType.Opinion ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString(), ret.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {
                    while (qqqq.Read())
                    {
                        var ap = new NSEFieldSurveyItemAnswerPhotos()
                        {
                            Data = qqqq.GetValueString(0)
                        };

                        // Each photo is decoded from Base64 and resized to 128 by 128 by the
                        // IImageResize service. The stream factory builds a new MemoryStream over
                        // the same bytes on every call, so the image source can be read more than
                        // once.
                        var imageAsBytes = DependencyService.Get<IImageResize>().ResizeImage(Convert.FromBase64String(ap.Data), 128, 128);
                        ap.Source = Xamarin.Forms.ImageSource.FromStream(() => new MemoryStream(imageAsBytes));
                        _an.Photos.Add(ap);

                    }
                }
            }

            // ItemNo is the 1-based position in Priority order, as text, so the third value read
            // gets "3" whatever its stored numbering.
            int itemCounter = 1;
            using (var qqq = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItemValue where FieldSurveyItem = " + _an.OID.ToString() + " order by Priority"))
            {
                while (qqq.Read())
                {
                    var av = new NSSurveyItemValue();
                    av.Item = _an;
                    av.OID = qqq.GetValueInt32(0).Value;
                    av.Description = DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(qqq.GetValueString(3))) as string;
                    av.ItemNo = itemCounter.ToString();
                    av.IsPhotoRequired = qqq.GetValueBool(5).Value;
                    // JumpTo is kept as a nullable int, so a missing jump target stays null
                    // instead of throwing.
                    av.JumpTo = qqq.GetValueInt32(6);
                    av.HasTextValue = qqq.GetValueBool(7).Value;
                    av.TextValueCaption = qqq.GetValueString(8);
                    av.HasNumericValue = qqq.GetValueBool(9).Value;
                    av.NumericValueCaption = qqq.GetValueString(10);
                    av.HasDateValue = qqq.GetValueBool(11).Value;
                    av.DateValueCaption = qqq.GetValueString(12);
                    av.FileName = qqq.GetValueString(13);
                    // HasFile is true only when a non-empty file name is stored.
                    if (!string.IsNullOrEmpty(av.FileName)){
                        av.HasFile = true;
                    }
                    else
					{
                        av.HasFile = false;
                    }



                    _an.Values.Add(av);
                    itemCounter++;
                }
            }

            if (ret.ClosureType != enumSurveyEntryClosureType.Multiple)
            {
                // The query is filtered by survey, account and company but not by item. Every
                // returned row sets IsAnswered, while only rows whose column 7 matches one of this
                // item's values update that value.
                using (var qqq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select * from EFieldSurveyAnswer where FieldSurvey = " + ret.OID.ToString() + " and CurrAcc {0} and Company = {1} and IsSend = 0 ", ret.Type == enumSurveyType.Opinion ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString(), (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {
                    while (qqq.Read())
                    {
                        _an.IsAnswered = true;
                        // Column 7 is a nullable int, so a null there never matches a value OID.
                        var av = _an.Values.Find(x => x.OID == qqq.GetValueInt32(7));
                        if (av != null)
                        {
                            av.IsSelected = qqq.GetValueBool(9).Value;
                            av.TextValue = qqq.GetValueString(10);
                            // A missing numeric answer becomes 0 and a missing date becomes today.
                            av.NumericValue = (double)(qqq.GetValueDouble(11).HasValue ? qqq.GetValueDouble(11).Value : 0);
                            av.DateValue = (DateTime)(qqq.GetValueDateTime(12).HasValue ? qqq.GetValueDateTime(12).Value : DateTime.Today);
                        }
                    }
                }

                // The temporary table is used only when no saved answer was found. Its layout
                // differs: value OID in column 2, selected flag in column 6, number in 7, date in
                // 5 and text in 8.
                if (!_an.IsAnswered)
                {
                    using (var qqq = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select * from EFieldSurveyAnswerTemp where FieldSurvey = " + ret.OID.ToString() + " and FieldSurveyItem = " + _an.OID.ToString() + " and CurrAcc {0}  ", ret.Type == enumSurveyType.Opinion ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString())))
                    {
                        while (qqq.Read())
                        {
                            _an.IsAnswered = true;
                            var av = _an.Values.Find(x => x.OID == qqq.GetValueInt32(2));
                            if (av != null)
                            {
                                av.IsSelected = qqq.GetValueBool(6).Value;
                                av.TextValue = qqq.GetValueString(8);
                                av.NumericValue = (double)(qqq.GetValueDouble(7).HasValue ? qqq.GetValueDouble(7).Value : 0);
                                av.DateValue = (DateTime)(qqq.GetValueDateTime(5).HasValue ? qqq.GetValueDateTime(5).Value : DateTime.Today);
                            }
                        }
                    }
                }
            }                       

            // Set at the end whether or not any answer, photo or value was found, so the item
            // counts as loaded even when it is empty.
            _an.IsLoaded = true;
        }
    }
}
