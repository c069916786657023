/*
 * Lets the user switch the active company and branch. Companies are read from the Company table
 * into a picker and a parallel list. Branches of the selected company are then read the same way.
 * Each picker preselects the entry stored under the ACMP or ABCH application property, or else its
 * first entry. A company change reloads the branches through a handler attached in OnAppearing and
 * removed in OnDisappearing. When the page disappears with both pickers set, the choice is written
 * into the login parameters, related application properties are recomputed, the login parameters
 * are saved, and the startup page rebuilds its module items.
 */
using mobileNSCoreLib.Db;
using mobileNSCoreLib.eTrans.Core;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgChangeCompany : NSPage
    {
        Picker pkCompany, pkBranch;

        /// <summary>
        /// Each list is kept index-aligned with its picker: picker item i shows the Name of list
        /// element i, so SelectedIndex can look up the OID directly. List and picker are cleared
        /// together before every refill.
        /// </summary>
        List<NSCompany> lstCompanies = new List<NSCompany>();
        List<NSBranch> lstBranches = new List<NSBranch>();


        public override void ConstructUI()
        {
            Title = AppLocalization.LBL_CHANGECOMP;
            Icon = null;

            pkCompany = new Picker();
            pkBranch = new Picker();

            Content = new StackLayout
            {
                Children =
                {
                        new StackLayout
                        {
                            BackgroundColor = Colors.HavyLightGrey,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                    new Frame()
                                    {
                                        Margin = new Thickness(10,10,10,10),
                                        BorderColor = Colors.OutLineColor,
                                        HasShadow = Styles.HasCardGroupShadow,
                                        Content = new StackLayout
                                        {
                                            Padding = new Thickness(8,8,8,8),
                                            Orientation = StackOrientation.Vertical,
                                            BackgroundColor = Color.White,
                                            Children =
                                            {
                                                new StackLayout
                                                {
                                                     Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_COMPANY,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        pkCompany
                                                    }
                                                },
                                                new StackLayout
                                                {
                                                     Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_BRANCH,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        pkBranch
                                                    }
                                                }
                                            }
                                        }
                                    }
                            }
                        }
                }
            };
            // Companies must load first, because the branch query filters by the company selected
            // here.
            PopulateCompanies();
            PopulateBranches();
        }

        /// <summary>
        /// Reads every company in query order and selects the stored company by OID. If ACMP holds
        /// OID 5 and it is the third row read, index 2 is selected; if the OID is not found, or
        /// nothing is stored, the first entry is chosen. An exception inside the try block is shown
        /// as a critical notification rather than thrown.
        /// </summary>
        private void PopulateCompanies()
        {
            string sqlQuery = "select OID, Code, Name from Company ";
            try
            {
                lstCompanies.Clear();
                pkCompany.Items.Clear();

                using (IDbQuery mySQL = AppVALVIVIO.dbService.database.CreateQuery(sqlQuery))
                {
                    while (mySQL.Read())
                    {
                        lstCompanies.Add(new NSCompany
                        {
                            OID = mySQL.GetValueInt32(0).Value,
                            Code = mySQL.GetValueString(1),
                            Name = mySQL.GetValueString(2)
                        });

                        pkCompany.Items.Add(mySQL.GetValueString(2));
                    }
                }

                if (Application.Current.Properties["ACMP"] != null)
                {
                    int index = lstCompanies.FindIndex(x => x.OID == (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    if (index != -1)
                    {
                        pkCompany.SelectedIndex = index;
                    }
                    else
                        pkCompany.SelectedIndex = 0;
                }
                else
                    pkCompany.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Critic,
                    Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });
            }
        }

        private void PopulateBranches()
        {
            // With no company selected there is no OID to filter by, so the branch picker and list
            // are left untouched.
            if (pkCompany.SelectedIndex == -1)
                return;

            // The company OID is an int formatted into the SQL; OID 7 gives "... where Company = 7
            // order by Name", so branches appear sorted by name.
            string sqlQuery = string.Format("select OID, Code, Name from Branch where Company = {0} order by Name  ", lstCompanies[pkCompany.SelectedIndex].OID);
            try
            {
                lstBranches.Clear();
                pkBranch.Items.Clear();

                using (IDbQuery mySQL = AppVALVIVIO.dbService.database.CreateQuery(sqlQuery))
                {
                    while (mySQL.Read())
                    {
                        lstBranches.Add(new NSBranch
                        {
                            OID = mySQL.GetValueInt32(0).Value,
                            Code = mySQL.GetValueString(1),
                            Name = mySQL.GetValueString(2)
                        });

                        pkBranch.Items.Add(mySQL.GetValueString(2));
                    }
                }
                // Same rule as for companies: keep the stored branch if it is in the newly loaded
                // list, otherwise fall back to the first branch.
                if (Application.Current.Properties["ABCH"] != null)
                {
                    int index = lstBranches.FindIndex(x => x.OID == (Application.Current.Properties["ABCH"] as NSBranch).OID);
                    if (index != -1)
                    {
                        pkBranch.SelectedIndex = index;
                    }
                    else
                        pkBranch.SelectedIndex = 0;
                }
                else
                    pkBranch.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Critic,
                    Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribed here and unsubscribed in OnDisappearing, so repeated appearances do not
            // stack duplicate handlers.
            pkCompany.SelectedIndexChanged += PkCompany_SelectedIndexChanged;
        }

        protected override void OnDisappearing()
        {
            // The selection is only committed when both pickers have an entry; otherwise no
            // application property is changed.
            if (pkCompany.SelectedIndex != -1 && pkBranch.SelectedIndex != -1)
            {
                (Application.Current.Properties["LPRMS"] as Core.Data.LoginParams).Company = lstCompanies[pkCompany.SelectedIndex].OID;
                (Application.Current.Properties["LPRMS"] as Core.Data.LoginParams).Branch = lstBranches[pkBranch.SelectedIndex].OID;

                // Storing ACMP and ABCH makes the next visit preselect this choice.
                Application.Current.Properties["ACMP"] = lstCompanies[pkCompany.SelectedIndex];
                Application.Current.Properties["ABCH"] = lstBranches[pkBranch.SelectedIndex];
                // LCRNC, DPRM and PRMS are recomputed after the new company and branch are stored;
                // DPRM is read for the chosen company's OID.
                Application.Current.Properties["LCRNC"] = AppVALVIVIO.odService.GetLocalCurrencyCode();

                Application.Current.Properties["DPRM"] = ParamHelper.GetDecimalParameters(lstCompanies[pkCompany.SelectedIndex].OID);
                Application.Current.Properties["PRMS"] = ParamHelper.GetParameterList();

                // The updated LoginParams object is passed to the platform's ILoginParameters
                // implementation to be saved.
                DependencyService.Get<Core.Data.ILoginParameters>().SaveParameters(Application.Current.Properties["LPRMS"] as Core.Data.LoginParams);

                (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();

            }
            // Removed whether or not anything was committed.
            pkCompany.SelectedIndexChanged -= PkCompany_SelectedIndexChanged;
            base.OnDisappearing();
        }

        /// <summary>
        /// Reloads branches for the newly selected company; PopulateBranches keeps the stored
        /// branch only if it belongs to that company.
        /// </summary>
        private void PkCompany_SelectedIndexChanged(object sender, EventArgs e)
        {        
            PopulateBranches();
        }
    }
}
