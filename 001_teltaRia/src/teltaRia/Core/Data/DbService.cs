/*
 * Prepares the local database at startup by deciding whether its structure must be built and, if
 * so, building it from a text resource embedded in the app assembly. Init reports progress through
 * the OnNotify event: it signals zero percent first, then checks whether the database exists and
 * whether its stored version matches dbVer. A missing database, a version mismatch or any
 * exception while reading the version all lead to the same path. On that path it forwards the
 * database's own progress as OnNotify events, creates the structure from the resource lines, then
 * loads settings from file. Two public static lists hold table names.
 */
using System;
using System.IO;
using System.Reflection;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Data
{
	public class DbService
    {
        /// <summary>
        /// Compared for exact equality with the version stored in the database, so any change to
        /// this number, up or down, sends every existing installation down the structure-creation
        /// path in Init.
        /// </summary>
        private const int dbVer = 258;

        /// <summary>
        /// The database abstraction supplied by the caller; every existence check, connect, version
        /// read and creation in Init goes through it.
        /// </summary>
        public IDatabase database { get; }

        public DbService(IDatabase db)
        {
            database = db;
        }

        /// <summary>
        /// Raised with this service as sender; only the first event of Init carries a Label, and
        /// the later ones set just Percentage.
        /// </summary>
        public event EventHandler<NotifyDbEventArgs> OnNotify;

        public void Init()
        {
            OnNotify?.Invoke(this, new NotifyDbEventArgs(this, new NotifyDbEventData
            {
                Percentage = 0,
                Label = Resx.AppLocalization.DB_INITIALIZING,
            }));

            // Set when the structure has to be created; the database is only connected here when
            // it already exists.
            bool isCreateStructure = false;
            if (!database.IsDatabaseExists())
            {
                isCreateStructure = true;
            }
            else
            {
                database.Connect();
                try
                {
                    // A stored version of, say, 257 against dbVer 258 differs, so the structure is
                    // created again; a newer stored version is treated the same way.
                    if (database.GetDbVersion() != dbVer)
                    {
                        isCreateStructure = true;
                    }
                }
                catch
                {
                    // Any exception from GetDbVersion is treated the same as a version mismatch
                    // instead of being rethrown; an exception from Connect is not caught here.
                    isCreateStructure = true;
                }
            }

            if (isCreateStructure)
            {
                OnNotify?.Invoke(this, new NotifyDbEventArgs(this, new NotifyDbEventData
                {
                    Percentage = 0,
                }));

                // Each progress report from the database is re-raised as a new OnNotify event
                // carrying only its percentage, so subscribers see progress coming from this
                // service rather than from the database.
                database.OnNotifyDb += (s, e) => OnNotify?.Invoke(this, new NotifyDbEventArgs(this, new NotifyDbEventData
                {
                    Percentage = e.Data.Percentage,
                }));

                database.CreateDatabase(GetDbStructure());
                // Runs only on the creation path and only after CreateDatabase has returned, so it
                // always follows the structure creation.
                AppVALVIVIO.odService.LoadSettingsFromFile();

                database.OnNotifyDb -= (s, e) => { };
            }
        }

        private Assembly GetAssembly(out string assemblystring)
        {
            assemblystring = typeof(AppVALVIVIO).AssemblyQualifiedName.Split(',')[1].Trim();
            return Assembly.Load(new AssemblyName(assemblystring));
        }

        private string[] GetDbStructure()
        {
            string dbStructure = string.Empty;
            string assemblystring = string.Empty;
            // The resource name is the assembly name plus ".Resx.dbStructures.txt", which matches
            // only if the embedded resource was compiled under a root namespace equal to the
            // assembly name; if no such resource exists the stream is null and the StreamReader
            // constructor throws.
            using (Stream textStreamReader = GetAssembly(out assemblystring).GetManifestResourceStream(string.Format("{0}.{1}", assemblystring, "Resx.dbStructures.txt")))
            {
                using (StreamReader streamReader = new StreamReader(textStreamReader))
                {
                    dbStructure = streamReader.ReadToEnd();
                }
            }
            
            // Splits on "\r\n" only and keeps empty entries, so blank lines become empty strings,
            // a trailing CRLF adds a final empty element, and a file saved with bare "\n" endings
            // arrives as one single string.
            return dbStructure?.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        }

        /// <summary>
        /// Public, static and mutable: any code can add or remove names, and the change is visible
        /// everywhere for the life of the process.
        /// </summary>
        public static System.Collections.Generic.List<string> masterTables = new System.Collections.Generic.List<string>()
        {
            "Country",
            "Province",
            "District",
            "TaxOffice",
            "Currency",
            "Parameters",
            "DiscountType",
            "BarType",
            "SpecCode",
            "ProjectCode",
            "Bank",
            "CreditCardPlan",
            "AddFields",
            "AddFieldItems",
            "CurrAccSpec",
            "CurrAccCategory",
            "SkipReason",
            "ReturnReason",
            "CancelReason",
            "CurrAccAltCategory",
            "CurrAccAddGrp",
            "CurrAccBranches",
            "CurrAccAttachedSpecs",
            "CurrAccAddFieldValues",
            "RegionDef",
            "CurrAccAddFieldMValues",
            "CurrAccCGI",
            "CurrAccBalance",
            "CurrAccRiskValues",
            "RouteDef",
            "SyncDateLog",
            "ProductSpec",
            "ProductCategory",
            "ProductAltCategory",
            "ProductAddGrp",
            "Product",
            "ProdCatList",
            "ProdAltCatList",
            "ProductBranches",
            "ProductExtra",
            "ProductUnit",
            "ProductBar",
            "ProductAttachedSpecs",
            "PrdAFV",
            "Warehouse",
            "WHBalance",
            "SRBalance",
            "ProductPrice",
            "PriceGroupEntry",
            "PGEBranches",
            "PGECurrAccs",
            "PGESlips",
            "PGEItems",
            "ProductCGI",
            "Discount",
            "DisBr",
            "DisCur",
            "DiscountSlips",
            "DisPr",
            "DiscountLevels",
            "DiscountLevelCrits",
            "DiscountLevelGiven",
            "OC",
            "OCBr",
            "OCCur",
            "OCSlips",
            "OCPr",
            "OCPd",
            "OCLevel",
            "OCGiven",
            "OCUS",
            "ExpenseDef",
            "MaturityGroupItem",
            "PrdList",
            "PrdListBranches",
            "PrdListCurrAccs",
            "PrLP",
            "SlipParsing",
            "SlipParsingBranches",
            "SlipParsingCurrAccs",
            "SlipParsingSlips",
            "SlipParsingPrd",
            "Duty",
            "DutyCurrAcc",
            "DutyAnswer",
            "DutyData",
            "FieldNotification",
            "FieldNotificationCurrAcc",
            "FNUS",
            "FieldSurvey",
            "FieldSurveyCurrAcc",
            "FieldSurveyItem",
            "FieldSurveyItemValue",
            "PrnDsgn", 
            "PrnDsgnItm",
            "CCRule",
            "VisitOldNotes",
            "MDO",
            "MDOPr",
            "MDOPrGrd",
            "MDOGrLy",
            "MDOVLy",
            "MDOPrRule",
            "MDOGrdFLayout",
            "MDOGrdFRule",
            "MDOCurrAcc",
            "MDOBr",
            "MDW",
            "MDWInfo",
            "Invoice",
            "InvoiceItem",
            "POrderItem",
            "CurrAccTr",
            "CurrAccTrUnC",
            "SecurityUser",
            "Branch",
            "Company",
            "EMDODataMaster",
            "EMDOData",
            "EMDODataPhotos",
            "EMDODataSigns",
            "PendingDisp",
            "PendingDispItem",
            "Proposal",
            "ProposalItem",
            "ProposalEvent",
            "ProposalPaymentType",
            "ProposalEventType",
            "ProposalLostReason",
            "ProposalStage",
            "WorkOrder",
            "WorkOrderCustomFields",
            "WorkOrderType",
            "WorkOrderMDO",
            "WorkOrderSubType",
            "WorkOrderClosureState",
            "WorkOrderClosureStateDescription",
            "WorkOrderGroup",
            "WorkOrderProject",
            "WorkOrderAddGroup1",
            "WorkOrderAddGroup2",
            "WorkOrderConditionalStateDef",
            "WorkOrderTrRule",
            "WorkOrderFieldCaption",
            "WorkOrderTrProcessType",
            "WorkOrderMobileListTemplate",
            "WorkOrderClosureAddGroup",
            "EFieldSurveyAnswerTemp",
            "EFieldSurveyAnswerPhotosTemp"
        };

        /// <summary>
        /// Both names here also appear in masterTables; like that list, this one is public, static
        /// and mutable.
        /// </summary>
        public static System.Collections.Generic.List<string> masterLiteTables = new System.Collections.Generic.List<string>()
        {
            "CurrAccRiskValues",
            "WHBalance",
        };

    }
}
