/*
 * Builds a slide-in filter page for a map page: it gathers the distinct category values from the
 * map page's template pins into five lists, adds a "-" entry and sorts each list. It then shows a
 * labelled picker only for a category that has values and a non-empty label parameter. Each picker
 * binds its items and selection to one shared MDOFilterTemp, which becomes the BindingContext at
 * the end of the constructor. When the page disappears, that object is stored in application
 * properties under "2GOF". The constructor must assign the source page before PrepareData runs,
 * because PrepareData reads its pins.
 */
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Logic;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
namespace teltaRia.Pages.ToGO
{
    public class pgToGOFilterSlideMenu : MenuContainerPage
    {
        public const string strStatic = "Static";
        /// <summary>
        /// Source map page whose _pinstemplate supplies every category value; assigned first in the
        /// constructor so PrepareData can read it.
        /// </summary>
        pgtoGOMap page;
        Picker pkCat1;
        Picker pkCat2;
        Picker pkCat3;
        Picker pkCat4;
        Picker pkCat5;

        /// <summary>
        /// Replaces all five lists with new ones on each call, so calling it again rebuilds them
        /// instead of appending. Null pins and null or empty category strings are skipped, and
        /// IndexOf uses the list's default case-sensitive string equality for de-duplication. For
        /// example, pins with CAT1 "B", "A", "B" give Filter1Items ["B", "A"] after the loop.
        /// </summary>
        public void PrepareData() {
            FilterData.Filter1Items = new List<string>();
            FilterData.Filter2Items = new List<string>();
            FilterData.Filter3Items = new List<string>();
            FilterData.Filter4Items = new List<string>();
            FilterData.Filter5Items = new List<string>();
            foreach(NSToGoMapPin p in page._pinstemplate) {
                if (p!=null) {
                    if (!string.IsNullOrEmpty(p.CAT1) && FilterData.Filter1Items.IndexOf(p.CAT1) == -1)
                        FilterData.Filter1Items.Add(p.CAT1);
                    if (!string.IsNullOrEmpty(p.CAT2) && FilterData.Filter2Items.IndexOf(p.CAT2) == -1)
                        FilterData.Filter2Items.Add(p.CAT2);
                    if (!string.IsNullOrEmpty(p.CAT3) && FilterData.Filter3Items.IndexOf(p.CAT3) == -1)
                        FilterData.Filter3Items.Add(p.CAT3);
                    if (!string.IsNullOrEmpty(p.CAT4) && FilterData.Filter4Items.IndexOf(p.CAT4) == -1)
                        FilterData.Filter4Items.Add(p.CAT4);
                    if (!string.IsNullOrEmpty(p.CAT5) && FilterData.Filter5Items.IndexOf(p.CAT5) == -1)
                        FilterData.Filter5Items.Add(p.CAT5);
                }
            }
            // "-" is added only when at least one real value exists, so each list ends up with
            // either 0 items or at least 2. OrderBy returns a new list, so the property is
            // reassigned and any earlier reference to the old list is not updated. For example,
            // ["B", "A"] becomes three sorted entries including "-".
            if(FilterData.Filter1Items.Count>0) {
                FilterData.Filter1Items.Add("-");
                FilterData.Filter1Items = FilterData.Filter1Items.OrderBy(x => x).ToList();
            }
            if (FilterData.Filter2Items.Count > 0) {
                FilterData.Filter2Items.Add("-");
                FilterData.Filter2Items = FilterData.Filter2Items.OrderBy(x => x).ToList(); 
            }
            if (FilterData.Filter3Items.Count > 0) {
                FilterData.Filter3Items.Add("-");
                FilterData.Filter3Items = FilterData.Filter3Items.OrderBy(x => x).ToList();
            }
            if (FilterData.Filter4Items.Count > 0) {
                FilterData.Filter4Items.Add("-");
                FilterData.Filter4Items = FilterData.Filter4Items.OrderBy(x => x).ToList();
            }
            if (FilterData.Filter5Items.Count > 0) {
                FilterData.Filter5Items.Add("-");
                FilterData.Filter5Items = FilterData.Filter5Items.OrderBy(x => x).ToList();
            }
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so FilterData already exists
        /// when PrepareData fills it.
        /// </summary>
        public MDOFilterTemp FilterData = new MDOFilterTemp();
        public pgToGOFilterSlideMenu(pgtoGOMap sourcePage)
        {
            this.page = sourcePage;
            var layout = new StackLayout { Padding = new Thickness(10), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            var pickerStyle = new Style(typeof(Picker)) {
                Setters ={
                    new Setter{Property=Picker.HorizontalOptionsProperty, Value=LayoutOptions.FillAndExpand},
                    new Setter{Property=Picker.BackgroundColorProperty, Value=Colors.LightGray},
                    new Setter{Property=Button.TextColorProperty, Value=Color.Black}
                }
            };
            Style buttonStyleHide = new Style(typeof(Button));
            buttonStyleHide.Setters.Add(new Setter { Property = Button.WidthRequestProperty, Value = 42 });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.End });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.BackgroundColorProperty, Value = Color.Red });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Large, typeof(Button)) });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            buttonStyleHide.Setters.Add(new Setter { Property = Button.TextProperty, Value = "X" });


            // Must run before the Count checks below, because they read the lists it builds.
            PrepareData();
            // Because of how PrepareData adds "-", Count > 1 means the category has at least one
            // real value. The picker is also skipped when parameter TG120 is empty, and that same
            // parameter supplies the label text. If the picker is not built, pkCat1 stays null.
            if (FilterData.Filter1Items.Count > 1 && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("TG120"))) {
                pkCat1 = new Picker { Style = pickerStyle, HorizontalOptions = LayoutOptions.FillAndExpand };
                // These binding paths are resolved against FilterData once BindingContext is set
                // below. Binding SelectedItem writes the chosen entry, which may be "-", back into
                // Filter1.
                this.pkCat1.SetBinding(Picker.ItemsSourceProperty, "Filter1Items");
                this.pkCat1.SetBinding(Picker.SelectedItemProperty, "Filter1");
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = ParamHelper.GetStringParameterValue("TG120") }, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { pkCat1 } } } });
            }
            // Same rule as the first category: the picker is built only when there is at least one
            // value and parameter TG121 is non-empty.
            if (FilterData.Filter2Items.Count > 1 && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("TG121"))) {
                pkCat2 = new Picker {Style=pickerStyle, HorizontalOptions = LayoutOptions.FillAndExpand };
                this.pkCat2.SetBinding(Picker.ItemsSourceProperty, "Filter2Items");
                this.pkCat2.SetBinding(Picker.SelectedItemProperty, "Filter2");
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = ParamHelper.GetStringParameterValue("TG121") }, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { pkCat2 } } } });
            }
            // Third category follows the same rule, gated by parameter TG122.
            if (FilterData.Filter3Items.Count > 1 && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("TG122"))) {
                pkCat3 = new Picker { Style = pickerStyle, HorizontalOptions = LayoutOptions.FillAndExpand };
                this.pkCat3.SetBinding(Picker.ItemsSourceProperty, "Filter3Items");
                this.pkCat3.SetBinding(Picker.SelectedItemProperty, "Filter3");
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = ParamHelper.GetStringParameterValue("TG122") }, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { pkCat3 } } } });
            }
            // Fourth category follows the same rule, gated by parameter TG123.
            if (FilterData.Filter4Items.Count > 1 && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("TG123"))) {
                pkCat4 = new Picker {Style=pickerStyle,  HorizontalOptions = LayoutOptions.FillAndExpand };
                this.pkCat4.SetBinding(Picker.ItemsSourceProperty, "Filter4Items");
                this.pkCat4.SetBinding(Picker.SelectedItemProperty, "Filter4");
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = ParamHelper.GetStringParameterValue("TG123") }, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { pkCat4 } } } });
            }
            // Fifth category follows the same rule, gated by parameter TG124.
            if (FilterData.Filter5Items.Count > 1 && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("TG124"))) {
                pkCat5 = new Picker { Style = pickerStyle, HorizontalOptions = LayoutOptions.FillAndExpand };
                this.pkCat5.SetBinding(Picker.ItemsSourceProperty, "Filter5Items");
                this.pkCat5.SetBinding(Picker.SelectedItemProperty, "Filter5");
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = ParamHelper.GetStringParameterValue("TG124") }, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { pkCat5 } } } });
            }
            // If no category passes its check, the page shows an empty padded layout.
            Content = layout;



            // Set last, so every binding made above attaches to FilterData now. Each picker starts
            // from whatever FilterData already holds, and any selection writes straight into
            // FilterData.
            BindingContext = FilterData;
        }
        protected override void OnDisappearing()
        {
            // Stores the same FilterData instance, holding the latest picker selections, under
            // "2GOF" so other code can read the filter choices after the menu closes. This runs
            // before the base handler.
            Application.Current.Properties["2GOF"] = this.FilterData;
            base.OnDisappearing();
        }
    }  
}
