/*
 * Collects input values for fields of the record bound to `bindableObject` and writes them back
 * into that record. Each method handles one kind of input: gallery or camera pictures, decimal and
 * integer keypads, lookup search lists, web views built from templates, barcode scans and phone
 * dialing. Every method finds the active page through the "CURRVIEW" entry in
 * `Application.Current.Properties` and uses that page's keypads, layout, rules and navigation. The
 * keypad and scanner paths write a value the same way: by reflection they set the `MDOData`
 * property named after the field, then its "Is…Modified" flag.
 */
namespace teltaRia.Pages {
	using System;
	using System.Collections.Generic;
	using System.IO.IsolatedStorage;
	using System.Reflection;
	using System.Net.Http;
	using System.Net.Sockets;
	using Newtonsoft.Json;

	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using Xamarin.Forms.PlatformConfiguration;
	using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
	using Xamarin.Forms.Internals;
	
	using Acr.UserDialogs;
	using TK.CustomMap;
	using ImageCircle.Forms.Plugin.Abstractions;
	using DLToolkit.Forms.Controls;
	using Plugin.Media;
	using Plugin.Media.Abstractions;
	using Plugin.Geolocator;
	using Plugin.Geolocator.Abstractions;
	using Plugin.Permissions;
	using Plugin.Permissions.Abstractions;

	using teltaRia.Core.Utils;

	using mobileNSCoreLib.Paging;
	using teltaRia.Core.Objects;
	using teltaRia.Pages.Popups;

	using static Plugin.Media.CrossMedia;
	using SlideOverKit;
	using Plugin.FilePicker;
	using Plugin.FilePicker.Abstractions;
	using ZXing.Mobile;
	using ZXing.Net.Mobile.Forms;

	public partial class pgMDOContentPage : MenuContainerPage, mobileNSCoreLib.Paging.INSPage {

		/// <summary>
		/// Passes only the property OID to the gallery picker on the page stored under "CURRVIEW".
		/// It does not publish the record first, unlike the camera path below.
		/// </summary>
		void TakePictureLibrary(npMDOLayoutViewItem _l)
        {
            (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).TakePictureFromGalleryGrid(_l.Property.OID);
        }
        void TakePictureCamera(npMDOLayoutViewItem _l)
        {
            // The bound context is the record being edited. It can be null if the context is some
            // other type, because `as` is used.
            MDOData mSource = bindableObject.BindingContext as MDOData;
            ((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["AMDO"] = new MDOCurrent { CurrentData = mSource, CurrentProperty = _l.Property };
            (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).TakePicktureFromCameraGrid(_l.Property.OID);

        }
        /// <summary>
        /// Opens the shared decimal keypad popup for one field. When the keypad is dismissed, it
        /// checks the field's rules and writes the entered value into the record unless an Abort
        /// rule matches.
        /// </summary>
        async void TakePictureDecimal(npMDOLayoutViewItem _l)
        {
            MDOData mSource = bindableObject.BindingContext as MDOData;
            ppKeypad _kp = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).keypadDecimal;
            // The keypad carries the record and property in `selectedObject`, and the dismiss
            // handler reads them back from there rather than from the local variables.
            _kp.selectedObject = new MDOCurrent { CurrentData = mSource, CurrentProperty = _l.Property };
            _kp.isClosing = false;
            // The `dismissed` flag, captured by the closure, makes this subscription's body run at
            // most once even if OnDismiss is raised again.
            bool dismissed = false;
            _kp.OnDismiss += (s, ev) => {
                if (dismissed) { return; }
                dismissed = true;
                _kp.OnDismiss -= (sx, ex) => {
                };
                MDOData mdoMData = (MDOData)((MDOCurrent)_kp.selectedObject).CurrentData;
                // Grid rows are checked against the grid layout's GridRules with CheckRuleForGrid.
                // Other views use the page's mdo.Rules with CheckRuleForView. In both cases only
                // rules whose TargetProperty OID equals this property's OID are used.
                if (isGrid)
                {
                    npMDOProperty _prop = ((MDOCurrent)_kp.selectedObject).CurrentProperty;
                    if ((((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).gridLayout != null)
                    {
                        List<npMDORule> vRules = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).gridLayout.Property.GridRules;
                        if (vRules != null)
                        {
                            List<npMDORule> lRules = vRules.FindAll(x => x.TargetProperty.OID == _prop.OID);
                            if (lRules != null)
                            {
                                foreach (npMDORule r in lRules)
                                {
                                    if (npMDO.CheckRuleForGrid(r, ((MDOCurrent)_kp.selectedObject).CurrentProperty, ((MDOCurrent)_kp.selectedObject).CurrentData, _kp.value))
                                    {
                                        // A matching Abort rule returns from the handler before
                                        // the reflection write, so the record keeps its old value.
                                        // Matching rules with any other action do nothing here and
                                        // do not stop the loop.
                                        if (r.Action == enumMobileDataObjectRuleAction.Abort) { return; }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    npMDOProperty _prop = ((MDOCurrent)_kp.selectedObject).CurrentProperty;
                    if ((((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).mdo.Rules != null)
                    {
                        List<npMDORule> lRules = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).mdo.Rules.FindAll(x => x.TargetProperty.OID == _prop.OID);
                        if (lRules != null)
                        {
                            foreach (npMDORule r in lRules)
                            {
                                if (npMDO.CheckRuleForView(r, ((MDOCurrent)_kp.selectedObject).CurrentProperty, ((MDOCurrent)_kp.selectedObject).CurrentData, _kp.value))
                                {
                                    if (r.Action == enumMobileDataObjectRuleAction.Abort) { return; }
                                }
                            }
                        }
                    }
                }
                // The field enum's name picks the target property. For example, a field of
                // Numeric3 gets `_kp.value` written into the property "Numeric3", and a property
                // named "IsNumeric3Modified", if one exists, is set to true. If no name matches,
                // nothing is written.
                PropertyInfo[] pProperties = typeof(MDOData).GetProperties();
                // When the record is null, the rules have still been evaluated, but nothing is
                // written.
                if (mdoMData != null)
                {
                    foreach (PropertyInfo PropertyInfo in pProperties)
                    {
                        if (PropertyInfo.Name == ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString()) {
                            PropertyInfo.SetValue(mdoMData, _kp.value);
                        }
                        if (PropertyInfo.Name == "Is" + ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString() + "Modified")
                        {
                            PropertyInfo.SetValue(mdoMData, true);
                        }
                    }
                }
            };
            // The keypad is reset before it is shown. Any open popups are then closed without
            // animation, so the keypad ends up as the only popup. Exceptions from either popup
            // call are swallowed, so a failed push leaves no keypad on screen and raises no error.
            _kp.Reset();
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(false); } catch { }
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(_kp, true); } catch { }
        }
        /// <summary>
        /// Works the same way as the decimal path but uses the page's integer keypad. The
        /// reflection write runs without first checking that the record is non-null.
        /// </summary>
        async void TakePictureInt(npMDOLayoutViewItem _l)
        {
            MDOData mSource = bindableObject.BindingContext as MDOData;
            ppKeypad _kp = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).keypadInt;
            _kp.selectedObject = new MDOCurrent { CurrentData = mSource, CurrentProperty = _l.Property };
            _kp.isClosing = false;
            bool dismissed = false;
            // The handler body runs at most once for this subscription, guarded by the captured
            // `dismissed` flag.
            _kp.OnDismiss += (s, ev) => {
                if (dismissed) { return; }
                dismissed = true;
                _kp.OnDismiss -= (sx, ex) => {
                };
                MDOData mdoMData = (MDOData)((MDOCurrent)_kp.selectedObject).CurrentData;
                // Picks the rule set by view type, the same way the decimal path does: grid rules
                // for grids, mdo.Rules otherwise, filtered by target property OID.
                if (isGrid)
                {
                    npMDOProperty _prop = ((MDOCurrent)_kp.selectedObject).CurrentProperty;
                    if ((((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).gridLayout != null)
                    {
                        List<npMDORule> vRules = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).gridLayout.Property.GridRules;
                        if (vRules != null)
                        {
                            List<npMDORule> lRules = vRules.FindAll(x => x.TargetProperty.OID == _prop.OID);
                            if (lRules != null)
                            {
                                foreach (npMDORule r in lRules)
                                {
                                    if (npMDO.CheckRuleForGrid(r, ((MDOCurrent)_kp.selectedObject).CurrentProperty, ((MDOCurrent)_kp.selectedObject).CurrentData, _kp.value))
                                    {
                                        // A matching Abort rule stops the handler here, so neither
                                        // the value nor its modified flag is written.
                                        if (r.Action == enumMobileDataObjectRuleAction.Abort) { return; }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    npMDOProperty _prop = ((MDOCurrent)_kp.selectedObject).CurrentProperty;
                    if ((((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).mdo.Rules != null)
                    {
                        List<npMDORule> lRules = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).mdo.Rules.FindAll(x => x.TargetProperty.OID == _prop.OID);
                        if (lRules != null)
                        {
                            foreach (npMDORule r in lRules)
                            {
                                if (npMDO.CheckRuleForView(r, ((MDOCurrent)_kp.selectedObject).CurrentProperty, ((MDOCurrent)_kp.selectedObject).CurrentData, _kp.value))
                                {
                                    if (r.Action == enumMobileDataObjectRuleAction.Abort) { return; }
                                }
                            }
                        }
                    }
                }
                // Sets the property named after the field to the keypad value and sets its
                // "Is<Field>Modified" companion to true.
                PropertyInfo[] pProperties = typeof(MDOData).GetProperties();
                foreach (PropertyInfo PropertyInfo in pProperties)
                {
                    if (PropertyInfo.Name == ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString()) {
                        PropertyInfo.SetValue(mdoMData, _kp.value);
                    }
                    if (PropertyInfo.Name == "Is" + ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString() + "Modified")
                    {
                        PropertyInfo.SetValue(mdoMData, true);
                    }
                }
            };
            // Reset, clear the popup stack, then push. Popup exceptions are swallowed here as
            // well.
            _kp.Reset();
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(false); } catch { }
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(_kp, true); } catch { }
        }

        /// <summary>
        /// Chooses the lookup list that belongs to the field and opens a search list page for it on
        /// the current page's navigation stack.
        /// </summary>
        async void TakeSearchItem(npMDOLayoutViewItem _l)
        {
            // Only the fields Lookup1 through Lookup12 are mapped. Any other field leaves `lst`
            // null, and that null is what the search page receives.
            List<npMDOLookup> lst = null;
            MDOData mSource = bindableObject.BindingContext as MDOData;
            if (_l.Property.Field == enumMobileDataObjectFieldName.Lookup1) 
            {
                lst = mSource.Lookup1Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup2)
            {
                lst = mSource.Lookup2Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup3)
            {
                lst = mSource.Lookup3Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup4)
            {
                lst = mSource.Lookup4Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup5)
            {
                lst = mSource.Lookup5Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup6)
            {
                lst = mSource.Lookup6Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup7)
            {
                lst = mSource.Lookup7Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup8)
            {
                lst = mSource.Lookup8Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup9)
            {
                lst = mSource.Lookup9Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup10)
            {
                lst = mSource.Lookup10Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup11)
            {
                lst = mSource.Lookup11Data;
            }
            else if(_l.Property.Field == enumMobileDataObjectFieldName.Lookup12)
            {
                lst = mSource.Lookup12Data;
            }
            // The search page receives the list, the page's mdo, the property and the record, so
            // it has what it needs to apply a choice back to the record. The push has no
            // animation.
            await (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).Navigation.PushAsync(new ppCustomSearchList(lst, (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).mdo, _l.Property, mSource), false);
        }

        /// <summary>
        /// Builds a URL or text from the property's DisplayFormat template by swapping tokens for
        /// session and record values, then opens it in a web view page.
        /// </summary>
        async void TakeWebView(npMDOLayoutViewItem _l)
        {
            // This npMDO comes from the "MDO" application property, not from the page's own mdo
            // field.
            npMDO mdo = ((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["MDO"] as npMDO;
            MDOData mSource = bindableObject.BindingContext as MDOData;
            NSUser _u = ((IDictionary<String, Object>)Xamarin.Forms.Application.Current.Properties)["USR"] as NSUser;
            // If no user is cached under "USR", the user is fetched from the service instead.
            if (_u == null) { _u = AppVALVIVIO.odService.GetUser(); }
            // Backticks in the template become single quotes. Then the tokens for the service URL,
            // user, MDO, company and branch are replaced. The company and branch come from the
            // "ACMP" and "ABCH" properties. "#USERNAME", "#MDO", "#COMPANYID" and "#BRANCHID" are
            // matched without a trailing '#', so any character that follows them in the template
            // is kept.
            string _disp = _l.Property.DisplayFormat.Replace("`", "'")
            .Replace("#URL#", AppVALVIVIO.restServiceManager.restService.GetServiceURL())
            .Replace("#USERID#", _u.OId.ToString())
            .Replace("#USERNAME", _u.UserName)
            .Replace("#MDO", mdo.OID.ToString())
            .Replace("#COMPANYID", (((IDictionary<String, Object>)Xamarin.Forms.Application.Current.Properties)["ACMP"] as NSCompany).OID.ToString())
            .Replace("#BRANCHID", (((IDictionary<String, Object>)Xamarin.Forms.Application.Current.Properties)["ABCH"] as NSBranch).OID.ToString());
            NSCurrAcc _currAcc = ((IDictionary<String, Object>)Xamarin.Forms.Application.Current.Properties)["CST"] as NSCurrAcc;
            // Customer account tokens are replaced only when a "CST" account is stored. Otherwise
            // "#CURRACCID#" and "#CURRACCCODE#" stay in the text as written.
            if (_currAcc != null)
            {
                _disp = _disp.Replace("#CURRACCID#", _currAcc.OID.ToString())
                .Replace("#CURRACCCODE#", _currAcc.Code);
            }
            if (isGrid)
            {
                // Record-level tokens apply only to grid rows. Each token ends in '#', so
                // "#NUMERIC1#" does not match inside "#NUMERIC10#" and "#TEXT1#" does not match
                // inside "#STATICTEXT1#". Because of this, the order of these replacements does
                // not change the result.
                _disp = _disp.Replace("#KEYID#", mSource.OID).Replace("#NUMERIC1#", mSource.Numeric1.ToString()).Replace("#NUMERIC2#", mSource.Numeric2.ToString()).Replace("#NUMERIC3#", mSource.Numeric3.ToString()).Replace("#NUMERIC4#", mSource.Numeric4.ToString()).Replace("#NUMERIC5#", mSource.Numeric5.ToString()).Replace("#NUMERIC6#", mSource.Numeric6.ToString()).Replace("#NUMERIC7#", mSource.Numeric7.ToString()).Replace("#NUMERIC8#", mSource.Numeric8.ToString()).Replace("#NUMERIC9#", mSource.Numeric9.ToString()).Replace("#NUMERIC10#", mSource.Numeric10.ToString()).Replace("#STATICTEXT1#", Convert.ToString(mSource.StaticText1)).Replace("#STATICTEXT2#", Convert.ToString(mSource.StaticText2)).Replace("#STATICTEXT3#", Convert.ToString(mSource.StaticText3)).Replace("#STATICTEXT4#", Convert.ToString(mSource.StaticText4)).Replace("#STATICTEXT5#", Convert.ToString(mSource.StaticText5)).Replace("#STATICTEXT6#", Convert.ToString(mSource.StaticText6)).Replace("#STATICTEXT7#", Convert.ToString(mSource.StaticText7)).Replace("#STATICTEXT8#", Convert.ToString(mSource.StaticText8)).Replace("#STATICTEXT9#", Convert.ToString(mSource.StaticText9)).Replace("#TEXT1#", mSource.Text1.ToString()).Replace("#TEXT2#", mSource.Text2.ToString()).Replace("#TEXT3#", mSource.Text3.ToString()).Replace("#TEXT4#", mSource.Text4.ToString()).Replace("#TEXT5#", mSource.Text5.ToString()).Replace("#TEXT6#", mSource.Text6.ToString()).Replace("#TEXT7#", mSource.Text7.ToString()).Replace("#TEXT8#", mSource.Text8.ToString()).Replace("#TEXT9#", mSource.Text9.ToString()).Replace("#TEXT10#", mSource.Text10.ToString());
            }
            // The "{@@}" marker is expanded into an embedded online document viewer prefix, so a
            // file URL written after the marker opens through that viewer.
            _disp = _disp.Replace("{@@}","https://drive.google.com/viewerng/viewer?embedded=true&url=");
            await (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).Navigation.PushAsync(new ppWebView(_disp));
        }

        /// <summary>
        /// Pushes a ZXing scanner page. When a code is read, the scanned text goes into both the
        /// button caption and the bound record field.
        /// </summary>
        async void TakeScanBarcode(npMDOLayoutViewItem _l, Button _uob)
        {
            // Autofocus stays enabled, and TryHarder asks the decoder to spend more effort on each
            // frame.
            var opt = new MobileBarcodeScanningOptions
            {
                DisableAutofocus = false,
                TryHarder = true
            };
            var scanPage = new ZXingScannerPage(opt);
            scanPage.OnScanResult += (result) =>
            {
                // Scanning is switched off first so that no further results arrive while this one
                // is being handled.
                scanPage.IsScanning = false;
                // Navigation and UI updates are moved to the main thread because the scan callback
                // is not guaranteed to run there.
                Device.BeginInvokeOnMainThread(() => {
                    (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).Navigation.PopAsync();
                    MDOData mSource = bindableObject.BindingContext as MDOData;
                    // The integer keypad's selectedObject is used to carry the record and
                    // property, so this overwrites whatever the keypad last held.
                    ppKeypad _kp = (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).keypadInt;
                    _kp.selectedObject = new MDOCurrent { CurrentData = mSource, CurrentProperty = _l.Property };
                    _uob.Text = result.Text;
                    MDOData mdoMData = (MDOData)((MDOCurrent)_kp.selectedObject).CurrentData;
                    PropertyInfo[] pProperties = typeof(MDOData).GetProperties();
                    // Unlike the keypad paths, no rules are checked here. The raw scanned string
                    // is written to the field's property, and the field's modified flag is set.
                    foreach (PropertyInfo PropertyInfo in pProperties)
                    {
                        if (PropertyInfo.Name == ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString()) {
                            PropertyInfo.SetValue(mdoMData, result.Text);
                        }
                        if (PropertyInfo.Name == "Is" + ((MDOCurrent)_kp.selectedObject).CurrentProperty.Field.ToString() + "Modified")
                        {
                            PropertyInfo.SetValue(mdoMData, true);
                        }
                    }
                });
            };
            await (((IDictionary<string, Object>)Xamarin.Forms.Application.Current.Properties)["CURRVIEW"] as pgMDOContentPage).Navigation.PushAsync(scanPage);
        }

        /// <summary>
        /// Dials a phone number. The number is read from the record field, or from the label's text
        /// when `_hascustomvalue` is true.
        /// </summary>
        void TakeDial(npMDOLayoutViewItem _l, Label _uob, bool _hascustomvalue)
        {
            if (!_hascustomvalue)
            {
                MDOData mdoData = bindableObject.BindingContext as MDOData;
                // The value is read through npMDO.GetPropertyValue using the record's MDO, the
                // property OID and the field name, then converted to a string.
                string mdoValue = Convert.ToString(npMDO.GetPropertyValue(mdoData.MDO, _l.Property.OID, _l.Property.Field.ToString()));
                if (!string.IsNullOrEmpty(mdoValue))
                {
                    string _val = mdoValue;
                    // A leading "0" is added when the number does not already start with one. For
                    // example, "123" becomes "0123", while "0123" is unchanged. An empty value
                    // dials nothing.
                    if ((_val[0]) != '0') { _val = "0" + _val; }
                    // Dialing is done by the platform's IPhoneDialer implementation, resolved
                    // through DependencyService.
                    DependencyService.Get<IPhoneDialer>().Dial(_val);
                }
            }
            else
            {
                // With a custom value, the number shown in the label is dialed instead of the
                // stored field. The same leading-zero rule applies.
                string _valu = _uob.Text;
                if (!string.IsNullOrEmpty(_valu))
                {
                    string _val = _valu;
                    if ((_val[0]) != '0') { _val = "0" + _val; }
                    DependencyService.Get<IPhoneDialer>().Dial(_val);
                }
            }
        }
    }
}
