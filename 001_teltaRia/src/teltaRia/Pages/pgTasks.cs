/*
 * Lists the tasks of one type from the local database, each marked with the status of its answer,
 * and opens a task's detail page when a row is tapped. OnAppearing calls RefreshItems.
 * RefreshItems shows an overlay spinner and awaits PopulateListAsync, which builds a fresh npTask
 * list. It then sorts that list by creation date and binds it to the ListView. The selection
 * handler is attached while the page is visible and detached when it disappears. ItemTemplate lays
 * out each row through bindings to npTask properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.UI;
using teltaRia.Core.Objects;
using teltaRia.Core.Data;
using Xamarin.Forms;
using static teltaRia.Core.Data.ODataService;
using teltaRia.Core.Helpers;

namespace teltaRia.Pages
{
    public class pgTasks : ContentPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Overlay layer that holds the activity indicator; it is shown only while RefreshItems is
        /// loading.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;
        ListView lst;

        /// <summary>
        /// Set once in the constructor. It filters Duty rows by Type, adds the Visit account
        /// subquery, and decides the CurrAcc condition of the answer query.
        /// </summary>
        enumTaskType type;

        /// <summary>
        /// Replaced as a whole by PopulateListAsync, never edited in place.
        /// </summary>
        List<npTask> itmList = new List<npTask>();

        public pgTasks(enumTaskType taskType)
        {
            type = taskType;

            ConstructUI();

        }

        void ConstructUI()
        {
            // Writes an Open log entry each time the page is constructed.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, enumMNo.Task, null, Resx.AppLocalization.LBL_AVAILABLETASKS);
            Title = Resx.AppLocalization.LBL_AVAILABLETASKS;

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // Rows are recycled and fixed at 76 units high, which matches the height of the
            // mandatory-marker BoxView in ItemTemplate.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 76
            };

            StackLayout slContent = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            slContent.Children.Add(lst);

            // An alpha of 10 out of 255 gives only a faint dimming over the list while loading.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };

            // Proportional bounds of (1,1,1,1) with all flags make both layers fill the whole
            // page; stackind is added after slContent, so it draws on top.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(slContent, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(slContent, AbsoluteLayoutFlags.All);

            AbsoluteLayout masterLayout = new AbsoluteLayout();
            masterLayout.Children.Add(slContent);
            masterLayout.Children.Add(stackind);

            Content = masterLayout;
        }

        async System.Threading.Tasks.Task PopulateListAsync()
        {
            // Yields at once with ConfigureAwait(false), so the database work below runs on a pool
            // thread rather than the caller's context.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            string cmd;

            // Dates are compared as yyyy-MM-dd HH:mm text. StartDate must already have passed to
            // the minute, and EndDate must reach at least 23:55 today, so a task ending today at
            // 18:00 is left out. Company must be null or the active company stored under "ACMP".
            cmd =
                $"select d.OID, d.Name, d.CreatedOn, d.CreatedByName, d.CreatedByAvatar, d.GroupN, d.EndDate, d.IsMandatory, d.ClosureType " +
                $"from Duty d " +
                $"where d.StartDate <= '{string.Format("{0:yyyy-MM-dd HH:mm}", DateTime.Now)}' " +
                $"and d.EndDate >= '{string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:55"}'" +
                $"  and d.Type = {(int)type} " +
                $"  and (d.Company is null or d.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID}) " +
                $"";

            // Visit tasks are further limited to those linked in DutyCurrAcc to the current
            // account stored under "CST".
            if (type == enumTaskType.Visit)
            {
                cmd +=
                    $" and d.OID in (select v.Duty from DutyCurrAcc v where v.Duty = d.OID and v.CurrAcc = {(Application.Current.Properties["CST"] as NSCurrAcc).OID}) " +
                    $"";
            }
            // Rows are collected locally and swapped in only at the end, so a failed read keeps
            // the previous itmList.
            var newList = new List<npTask>();
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(cmd))
            {
                while (q.Read())
                {
                    // Names are stripped of the "[@]", "[-]" and "[+]" markers, and a null group
                    // shows as "N/A". Status starts as Waiting and IsSend as false until an answer
                    // row says otherwise.
                    npTask itm = new npTask
                    {
                        OID = q.GetValueInt32(0).Value,
                        Name = q.GetValueString(1).Replace("[@]", "").Replace("[-]", "").Replace("[+]", ""),
                        Group = q.GetValueString(5) == null ? "N/A" : q.GetValueString(5),
                        CreatedOn = q.GetValueDateTime(2).Value,
                        CreatedBy = q.GetValueString(3),
                        EndDate = q.GetValueDateTime(6).Value,
                        CreatedByAvatar = q.GetValueString(4),
                        IsMandatory = q.GetValueBool(7).Value,
                        ClosureType = (enumTaskEntryClosureType)Enum.ToObject(typeof(enumTaskEntryClosureType), q.GetValueInt32(8)),
                        IsSend = false,
                        Status = enumTaskStatus.Waiting
                    };
                    // Runs one extra query per task. For type 0 it matches answers with no
                    // account, otherwise answers for the current account. Sorting by IsSend then
                    // AnswerType ascending decides which single row is read below.
                    cmd = $"select AnswerType, IsSend " +
                          $"from EDutyAnswer " +
                          $"where Duty = {itm.OID} " +
                          $"  and CurrAcc {((int)type == 0 ? " is null " : "=" + (Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString())} " +
                          $"  and Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} " +
                          $"order by IsSend asc, AnswerType asc " +
                          $"";
                    using (IDbQuery q2 = AppVALVIVIO.dbService.database.CreateQuery(cmd))
                    {
                        if (q2.Read())
                        {
                            // Only the first answer row counts. AnswerType 1 gives Cancelled, any
                            // other non-null value gives Completed, and null gives Waiting. For
                            // example, a first row of AnswerType 1 with IsSend 0 gives Cancelled
                            // and IsSend false.
                            itm.Status = q2.GetValueInt32(0).HasValue ? (q2.GetValueInt32(0).Value == 1 ? enumTaskStatus.Cancelled : enumTaskStatus.Completed) : enumTaskStatus.Waiting;
                            itm.IsSend = q2.GetValueBool(1).HasValue ? q2.GetValueBool(1).Value : false;
                        }
                    }
                    newList.Add(itm);
                }
            }
            itmList = newList;
        }

        public async void RefreshItems()
        {
            // The overlay is shown before the await and hidden after the try/catch, so it clears
            // on both success and failure.
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // Without ConfigureAwait here, execution resumes on the calling context, so
                // ItemsSource is assigned back where RefreshItems started.
                await PopulateListAsync();

                List<npTask> rpt = null;

                // Oldest tasks appear first.
                rpt = itmList.OrderBy(o => o.CreatedOn).ToList();

                lst.ItemsSource = rpt;
            }
            catch (Exception ex)
            {
                // On error the ListView keeps whatever ItemsSource it already had; the message is
                // shown and logged.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{Resx.AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.Task, null, $"RefreshItems() =>{ex.Message}");
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        /// <summary>
        /// Forwards notifications to the application-wide NSApplication handler.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Page-interface entry point that reloads the list the same way OnAppearing does.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshItems();

            // Paired with the removal in OnDisappearing, so returning to the page never attaches
            // the handler twice.
            lst.ItemSelected += Lst_ItemSelected;
        }

        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;

            base.OnDisappearing();
        }

        async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;
            // A sent task is blocked when its closure type is not OnPositiveAnswer, or when it is
            // OnPositiveAnswer and already Completed. Because && binds tighter than ||, a sent
            // OnPositiveAnswer task that is Waiting or Cancelled can still be opened.
            if ((e.SelectedItem as npTask).IsSend)
            {
                if ((e.SelectedItem as npTask).ClosureType == enumTaskEntryClosureType.OnPositiveAnswer &&
                    (e.SelectedItem as npTask).Status == enumTaskStatus.Completed ||
                    (e.SelectedItem as npTask).ClosureType != enumTaskEntryClosureType.OnPositiveAnswer)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = Resx.AppLocalization.WARN_TASKSENDED });
                    return;
                }
            }
            try
            {
                // Navigation happens only when the system time check passes; otherwise a warning
                // is shown instead.
                if (AppVALVIVIO.CheckSystemDateTimeCorrection(this))
                {
                    await this.Navigation.PushAsync(new pgTaskDetail((e.SelectedItem as npTask).OID));
                }
                else
                {
                    (Application.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Sistem saati doğrulaması yapılamadı!" });
                }
            }
            catch (Exception ex)
            {
                // Navigation failures are reported and logged the same way as load failures,
                // tagged with the task label.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{Resx.AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.Task, null, $"{Resx.AppLocalization.LBL_TASK}->Lst_ItemSelected() =>{ex.Message}");
            }
        }
        /// <summary>
        /// Row cell; every label is bound to a property of the npTask shown in that row.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblPositionName = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    FontAttributes = FontAttributes.Bold
                };
                Label lblGroup = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                Label lblDate = new Label
                {
                    TextColor = Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                
                // Red side bar, visible only for mandatory tasks through the IsMandatory binding.
                BoxView bv = new BoxView { BackgroundColor = Color.Red, WidthRequest = 6, HeightRequest = 76, VerticalOptions = LayoutOptions.FillAndExpand };
                Label lblDuration = new Label
                {
                    TextColor = Color.White,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    FontAttributes = FontAttributes.Bold
                };
                // Badge whose background comes from DurationColor and whose text comes from
                // FormattedDuration.
                Frame fDuration = new Frame
                {
                    CornerRadius = 6,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Green,
                    HorizontalOptions = LayoutOptions.End,
                    WidthRequest = 60,
                    Content = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Children = { lblDuration }
                    }
                };
                Image imgStatus = new Image { WidthRequest = 32, HeightRequest = 32 };

                // The binding paths must match npTask property names; an unknown path leaves the
                // view at its default value.
                lblPositionName.SetBinding(Label.TextProperty, "Name");
                lblDate.SetBinding(Label.TextProperty, "FormattedDate");
                lblGroup.SetBinding(Label.TextProperty, "Group");
                lblDuration.SetBinding(Label.TextProperty, "FormattedDuration");
                fDuration.SetBinding(BackgroundColorProperty, "DurationColor");
                imgStatus.SetBinding(Image.SourceProperty, "TaskStatusImage");
                bv.SetBinding(IsVisibleProperty, "IsMandatory");

                // Vertical stack with the mandatory bar first, then the name above the group and
                // duration badge, then the date and status icon aligned to the end.
                View = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        bv,
                        new StackLayout { //top row
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(6, 6, 0, 0),
                            Spacing = 2,
                            Children = {
                                lblPositionName,
                                new StackLayout {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Orientation = StackOrientation.Horizontal,
                                    Children = {
                                        new StackLayout {
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            Children = {
                                                lblGroup,

                                            }
                                        },
                                        fDuration
                                    }

                                }

                            }
                        },
                        new StackLayout { //bottom row
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.End,
                            Padding = new Thickness(6, 6, 6, 0),
                            Children = {
                                lblDate,
                                imgStatus
                            }
                        }
                    }
                };
            }
        }
    }
}
