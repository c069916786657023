/*
 * Holds the state of the new-point page and prepares its record and category trees. The
 * constructor either creates a blank `NSNewPoint` (OID -1) or loads an existing one, and sets the
 * customer type and the navigation flags the save handlers read later. `PopulateCategories` runs
 * as a started Task. It reads the category and alternative category tables for the active company
 * into parent/child trees, and in edit mode fills `cat1`–`cat5` from the record's saved category.
 * `AttachPending` places rows whose parent had not yet been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib.Api;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Extensions;
using mobileNSCoreLib.Helpers;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Model;
using mobileNSCoreLib.Paging;
using teltaRia.Core;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;

using Acr.UserDialogs;
using DLToolkit.Forms.Controls;
using SlideOverKit;
using Plugin.Media.Abstractions;
using Plugin.Geolocator;
using Rg.Plugins.Popup.Extensions;

namespace teltaRia.Pages {
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage {
        /// <summary>
        /// The point being edited. OID -1 means it has not been stored yet, and both save paths
        /// read and change it.
        /// </summary>
        private NSNewPoint record;
        private StackLayout lastStack = null;
        private Picker pkCountry;
        private Picker pkProvince;
        private Picker pkDistrict;
        private Picker pkregion;
        private Entry edPhone;
        private Entry edMobilePhone;
        private Button pkTaxOfficeID;
        private FlowListView lstPhotos;
        private Image imgLoc;
        private int _lastgroupindex = -9991;
        private Button pkCategory;
        private Button pkCategory2;
        private Button pkCategory3;
        private Button pkCategory4;
        private Button pkCategory5;
        private Button btCatRemove;
        private Button btCat2Remove;
        private Button btCat3Remove;
        private Button btCat4Remove;
        private Button btCat5Remove;
        /// <summary>
        /// Filled elsewhere and read by `CheckRecordForMandatory`. Each item carries a field code,
        /// plus an AddFieldId for additional fields.
        /// </summary>
        private List<MandoItem> mandatoryList = new List<MandoItem>();
        private List<Button> btnAddFields = new List<Button>();
        private int _maxstrlen = 25;
        private StackLayout stackCat;
        private StackLayout stackCat2;
        private StackLayout stackCat3;
        private StackLayout stackCat4;
        private StackLayout stackCat5;
        private Entry edIdentification;
        private Entry edTaxNumber;
        private Entry edTaxOffice;
        /// <summary>
        /// Whether these sections exist and are visible decides whether identification and tax
        /// checks run at save time.
        /// </summary>
        private StackLayout sdIdentification;
        private StackLayout sdTaxNumber;
        private StackLayout sdTaxOffice;
        private StackLayout sdTaxOfficeID;

        private string defCountry;
        private List<npCategory> categories = new List<npCategory>();
        /// <summary>
        /// Selected category at each depth, from root (`cat1`) down to depth five. They are set in
        /// edit mode by `PopulateCategories`, and the save handlers use the deepest non-null one.
        /// </summary>
        private npCategory cat1 = null;
        private npCategory cat2 = null;
        private npCategory cat3 = null;
        private npCategory cat4 = null;
        private npCategory cat5 = null;
        private List<npCategory> altCategories = new List<npCategory>();
        private Button btNew = null;
        private Button btCheck = null;
        private Button btVerification = null;
        private Button btnCurrAcc = null;
        /// <summary>
        /// Loading dialog shown during the server post. It is null whenever no dialog is open.
        /// </summary>
        private IProgressDialog pbp = null;
        /// <summary>
        /// `_verificationresult` holds the first verification reply, whose SMSID is sent with the
        /// post. `_secondverificationresult` holds the reply to the post itself.
        /// </summary>
        private NSCurrAccCheckResult _verificationresult;
        private NSCurrAccCheckResult _secondverificationresult;
        /// <summary>
        /// Passed to `SaveNewPoint` on the local path. It becomes true after a successful verified
        /// post.
        /// </summary>
        private bool _isverificationcomplete;
        private string _smsCode;
        private string _smsCode2;
        /// <summary>
        /// Mobile number of the loaded record when the page opened. It stays "" for new records.
        /// </summary>
        public string oldPhoneNumber = "";
        /// <summary>
        /// True only when the constructor received a positive OID. It routes the no-verify save to
        /// `pgCurrAcc`.
        /// </summary>
        private bool _availablecurracc;
        private enumFieldCurrAccRuleCurrAccType _type;
        /// <summary>
        /// True for loaded records unless an explicit type was given and the record is a potential
        /// customer.
        /// </summary>
        public bool _isnoverify;
        /// <summary>
        /// `record` and `_type` must be settled before `ConstructUI` is called at the end.
        /// </summary>
        public pgNewPoint(int OID, enumFieldCurrAccRuleCurrAccType type) {
            _type = type;
            if (OID > 0) {
                _availablecurracc = true;
            }

            // New record. A type of None, or any type other than the two named ones, is stored as
            // Customer.
            if (OID == -1) {
                record = new NSNewPoint();
                if (_type == enumFieldCurrAccRuleCurrAccType.Customer) {
                    record.Type = enumCurrAccType.Customer;
                } else if (_type == enumFieldCurrAccRuleCurrAccType.PotentialCustomer) {
                    record.Type = enumCurrAccType.PotentialCustomer;
                } else {
                    record.Type = enumCurrAccType.Customer;
                }
            } else {
                // Every OID except -1 loads from the local store, including 0 and other negatives.
                // Only positive OIDs also set `_availablecurracc`.
                _isnoverify = true;
                record = AppVALVIVIO.odService.GetNewPoint(OID);
                // With type None, the page type follows the stored record. With an explicit type,
                // that type wins, and a stored potential customer keeps the verification path by
                // clearing `_isnoverify`.
                if (type == enumFieldCurrAccRuleCurrAccType.None) {
                    _type = record.Type == enumCurrAccType.PotentialCustomer ? enumFieldCurrAccRuleCurrAccType.PotentialCustomer : enumFieldCurrAccRuleCurrAccType.Customer;
                } else {
                    if (record.Type == enumCurrAccType.PotentialCustomer) {
                        _isnoverify = false;
                    }
                    _type = type;
                }
                oldPhoneNumber = record.MobilePhone;
            }

            ConstructUI();
        }
        /// <summary>
        /// Returns a Task that has already been started. Any exception inside it faults the Task,
        /// so callers must await it or observe it to see failures.
        /// </summary>
        private Task PopulateCategories() {
            Task result = new Task(() => {
                string query = "";
                try {
                    categories.Clear();
                    // The company comes from the "ACMP" application property. Rows with no company
                    // are shared by all companies. Ordering by parent id only lowers how many rows
                    // end up pending, because a child can still come before its parent.
                    query = string.Format("select pgc.OID, pgc.Name, pgc.ParentCategory from CurrAccCategory pgc where (pgc.Company is null or pgc.Company = {0})  order by pgc.ParentCategory",
                                          (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    List<Tuple<int, string, int>> pending = new List<Tuple<int, string, int>>();
                    using (IDbQuery rec = AppVALVIVIO.dbService.database.CreateQuery(query)) {
                        while (rec.Read()) {
                            int? cOID = rec.GetValueInt32(2);
                            // Rows with no parent become roots. Others are attached under a
                            // matching node found by searching each root tree.
                            if (cOID == null) {
                                categories.Add(new npCategory
                                {
                                    OID = rec.GetValueInt32(0).Value,
                                    Name = rec.GetValueString(1),
                                    Parent = null,
                                });
                            } else {
                                npCategory ParentOne = null;
                                bool added = false;
                                foreach (npCategory Cat in categories) {
                                    ParentOne = ConditionHelper.FindnpCategory(Cat, cOID.Value);
                                    if (ParentOne != null) {
                                        added = true;
                                        ParentOne.Children.Add(new npCategory
                                        {
                                            OID = rec.GetValueInt32(0).Value,
                                            Name = rec.GetValueString(1),
                                            Parent = ParentOne,
                                        });
                                    }
                                }
                                // A row whose parent is not yet in any tree is set aside, with its
                                // parent id, for `AttachPending`.
                                if (!added) pending.Add(Tuple.Create(rec.GetValueInt32(0).Value, rec.GetValueString(1), cOID.Value));
                            }
                        }
                    }
                    AttachPending(categories, pending);
                    // The final list of roots is sorted by Code. Children keep the order in which
                    // they were read.
                    categories = categories.OrderBy(o => o.Code).ToList();

                    // Edit mode only. It rebuilds the picker chain for the stored category.
                    if (record.OID != -1) {
                        if (record.Category != null) {
                            // Collects the stored category's OID followed by up to five of its
                            // ancestors, stopping at the root. For example, leaf 42 under 7 under
                            // root 3 gives [42, 7, 3].
                            List<int> possibleCats = new List<int>();
                            foreach (npCategory cat in categories) {
                                var Foundcat = ConditionHelper.FindnpCategory(cat, record.Category.OID);
                                if (Foundcat != null) {
                                    possibleCats.Add(Foundcat.OID);
                                    if (Foundcat.Parent == null) break;
                                    possibleCats.Add(Foundcat.Parent.OID);
                                    if (Foundcat.Parent.Parent == null) break;
                                    possibleCats.Add(Foundcat.Parent.Parent.OID);
                                    if (Foundcat.Parent.Parent.Parent == null) break;
                                    possibleCats.Add(Foundcat.Parent.Parent.Parent.OID);
                                    if (Foundcat.Parent.Parent.Parent.Parent == null) break;
                                    possibleCats.Add(Foundcat.Parent.Parent.Parent.Parent.OID);
                                    if (Foundcat.Parent.Parent.Parent.Parent.Parent == null) break;
                                    possibleCats.Add(Foundcat.Parent.Parent.Parent.Parent.Parent.OID);
                                    break;
                                }
                            }

                            if (possibleCats.Count > 0) {
                                int i = 0;
                                // Walking the list in reverse assigns root-first. [42, 7, 3]
                                // reversed gives cat1=3, cat2=7, cat3=42, and cat4 and cat5 stay
                                // null. Each id is searched again across all roots.
                                foreach (int catid in possibleCats.AsEnumerable().Reverse()) {
                                    if (i == 0) {
                                        foreach (npCategory cat in categories) {
                                            cat1 = ConditionHelper.FindnpCategory(cat, catid);
                                            if (cat1 != null)
                                                break;
                                        }
                                    } else if (i == 1) {
                                        foreach (npCategory cat in categories) {
                                            cat2 = ConditionHelper.FindnpCategory(cat, catid);
                                            if (cat2 != null)
                                                break;
                                        }
                                    } else if (i == 2) {
                                        foreach (npCategory cat in categories) {
                                            cat3 = ConditionHelper.FindnpCategory(cat, catid);
                                            if (cat3 != null)
                                                break;
                                        }

                                    } else if (i == 3) {
                                        foreach (npCategory cat in categories) {
                                            cat4 = ConditionHelper.FindnpCategory(cat, catid);
                                            if (cat4 != null)
                                                break;
                                        }
                                    } else if (i == 4) {
                                        foreach (npCategory cat in categories) {
                                            cat5 = ConditionHelper.FindnpCategory(cat, catid);
                                            if (cat5 != null)
                                                break;
                                        }
                                    }
                                    i = i + 1;
                                }
                            }
                        }
                    }
                } catch (Exception ex) {
                    // Rethrows with only the message, which faults the Task and skips loading the
                    // alternative categories.
                    throw new Exception(ex.Message);
                }
                // Builds the alternative category tree with the same roots, pending and attach
                // steps, but sorts its roots by Name.
                try {
                    query = string.Format("select pgc.OID, pgc.Name, pgc.ParentCategory from CurrAccAltCategory pgc where (pgc.Company is null or pgc.Company = {0})  order by pgc.ParentCategory",
                                          (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    List<Tuple<int, string, int>> pending = new List<Tuple<int, string, int>>();
                    using (IDbQuery rec = AppVALVIVIO.dbService.database.CreateQuery(query)) {
                        while (rec.Read()) {
                            int? cOID = rec.GetValueInt32(2);
                            if (cOID == null) {
                                altCategories.Add(new npCategory
                                {
                                    OID = rec.GetValueInt32(0).Value,
                                    Name = rec.GetValueString(1),
                                    Parent = null,
                                });
                            } else {
                                npCategory ParentOne = null;
                                bool added = false;
                                foreach (npCategory Cat in altCategories) {
                                    ParentOne = ConditionHelper.FindnpCategory(Cat, cOID.Value);
                                    if (ParentOne != null) {
                                        added = true;
                                        ParentOne.Children.Add(new npCategory
                                        {
                                            OID = rec.GetValueInt32(0).Value,
                                            Name = rec.GetValueString(1),
                                            Parent = ParentOne,
                                        });
                                    }
                                }
                                if (!added) pending.Add(Tuple.Create(rec.GetValueInt32(0).Value, rec.GetValueString(1), cOID.Value));
                            }
                        }
                    }
                    AttachPending(altCategories, pending);
                    altCategories = altCategories.OrderBy(o => o.Name).ToList();
                } catch (Exception ex) {
                    throw new Exception(ex.Message);
                }
            });
            // Starts the Task on the current task scheduler. The body runs off the caller as soon
            // as this returns.
            result.Start();

            return result;
        }
        /// <summary>
        /// Makes repeated passes over the rows that could not be placed, attaching each one under
        /// the first root tree that contains its parent. A pass that places nothing ends the loop,
        /// and rows whose parent never appears are dropped. For example, rows Z (9, root), X (3,
        /// parent 8) and Y (8, parent 9) read in that order leave X pending. Y is then attached
        /// under Z, and the first pass here places X under Y.
        /// </summary>
        private static void AttachPending(List<npCategory> roots, List<Tuple<int, string, int>> pending) {
            bool progress = true;
            while (progress && pending.Count > 0) {
                progress = false;
                // Iterates over a copy because placed rows are removed from `pending` during the
                // pass.
                foreach (Tuple<int, string, int> p in pending.ToList()) {
                    foreach (npCategory Cat in roots) {
                        npCategory ParentOne = ConditionHelper.FindnpCategory(Cat, p.Item3);
                        if (ParentOne != null) {
                            ParentOne.Children.Add(new npCategory { OID = p.Item1, Name = p.Item2, Parent = ParentOne });
                            pending.Remove(p);
                            progress = true;
                            break;
                        }
                    }
                }
            }
        }
    }
}
