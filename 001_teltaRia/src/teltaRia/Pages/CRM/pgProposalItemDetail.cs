/*
 * Builds the detail panel for one proposal line: name and code, a quantity button with a unit
 * picker, a price button, a remove button and a green card of extra labels. SetBindingContext
 * attaches a product transaction, recalculates the proposal stored in the application properties
 * under "PROPOSAL", and fills the card labels from MDW rows after replacing their placeholders
 * with the line's formatted values. Quantity and price are entered through ppKeypad popups, whose
 * dismiss handlers validate the value, write it back and recalculate the proposal. Changing the
 * unit re-checks quantity limits and reprices the line unless its price was set by hand.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages.CRM
{
	public class pgProposalItemDetail : ContentView
	{
		/// <summary>
		/// Re-entry guard for SetBindingContext; it is set on entry and cleared once loading ends.
		/// </summary>
		private bool _isbusy;

		public bool IsBusy
		{
			get { return _isbusy; }
			set { _isbusy = value; }
		}

		/// <summary>
		/// The transaction last passed to SetBindingContext; the keypad and remove handlers act on
		/// it.
		/// </summary>
		private NSProductTransaction pd;

		private Button btQuantity;
		private Button btPrice;
		private Picker btnUnit;
		private Label lblprice;

		/// <summary>
		/// Keypads are created on first use and then reused, so their type is reset on every open.
		/// </summary>
		private ppKeypad keypadq;
		private ppKeypad keypadp;

		/// <summary>
		/// Semi-transparent overlay that holds the activity indicator and covers the whole panel
		/// while a transaction loads.
		/// </summary>
		public StackLayout stackind;
		public ActivityIndicator indicator;

		/// <summary>
		/// The argument is not read; the whole proposal from the application properties is
		/// recalculated. Because of ConfigureAwait(false), CalculateSlip may run off the UI thread.
		/// </summary>
		private async Task CalcItem(NSProductTransaction productTransaction)
		{
			await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(continueOnCapturedContext: false);
			NSProposal saleSlip = (AppVALVIVIO.Current.Properties["PROPOSAL"] as NSProposal);
			saleSlip.CalculateSlip();
		}


		/// <summary>
		/// Same as CalcItem, but recalculates the slip it is given instead of reading it from the
		/// application properties.
		/// </summary>
		private async Task CalcInSlipItem(NSProductTransaction productTransaction, NSProposal slip)
		{
			await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(continueOnCapturedContext: false);
			slip.CalculateSlip();
		}

		/// <summary>
		/// Parent list page, used for the delete confirmation and for refreshing the list after a
		/// removal.
		/// </summary>
		private pgProposalItems pageSlipItems;

		/// <summary>
		/// Because this is async void, callers cannot await it; a call made while a previous one is
		/// still running returns at once and is ignored.
		/// </summary>
		public async void SetBindingContext(NSProductTransaction productTransaction)
		{
			if (_isbusy) return;

			_isbusy = true;

			var saleSlip = AppVALVIVIO.Current.Properties["PROPOSAL"] as NSProposal;

			stackind.IsVisible = true;
			indicator.IsRunning = true;
			try
			{
				pd = productTransaction;
				pd.IsInEditMode = true;

				// Lines not yet in the slip get the proposal recalculated before binding; lines
				// already in it only have their price label greyed.
				if (!pd.IsInSlip)
				{
					await CalcItem(pd);
				}
				else
				{
					lblprice.TextColor = Colors.MediumGrey;
				}

				lblprice.FontAttributes = FontAttributes.None;
				lblprice.Text = Resx.AppLocalization.LBL_PRICE;

				// Assigning through the setter runs any setter logic again on the current value.
				pd.UnitPrice = pd.UnitPrice;
				// Saves the price before binding so that any change made to UnitPrice while the
				// new context is applied, such as the price Entry writing its text back, is undone
				// on the next line.
				double dbl = pd.UnitPrice;

				BindingContext = pd;
				pd.UnitPrice = dbl;

				// Each MDW row for this product maps by position to the label with the same index
				// in customLabels, which the constructor created.
				int iRow = 0;
				// The product number is written straight into the SQL text. Rows are read in the
				// order the query returns them.
				using (var _r = AppVALVIVIO.dbService.database.CreateQuery($"select Text1 from MDW where ViewOID = -2 and Numeric1={pd.Product}"))
				{
					while (_r.Read())
					{
						string txt = _r.GetValueString(0);
						if (!string.IsNullOrEmpty(txt))
						{
							// Each #Item.X# token is replaced with the line's value. For example,
							// a GrossTotal of 1234.5 formatted with "#,##0.00#" becomes "1,234.50"
							// in a culture that groups with commas.
							txt = txt.Replace("#Item.FormattedOrjSalesPrice#", pd.FormattedOrjSalesPrice);
							txt = txt.Replace("#Item.FormattedSalesPrice#", pd.FormattedSalesPrice);
							txt = txt.Replace("#Item.FormattedPrice#", pd.FormattedPrice);
							txt = txt.Replace("#Item.FormattedBalance#", pd.FormattedBalance);
							txt = txt.Replace("#Item.FormattedQuantity#", pd.FormattedQuantity);
							txt = txt.Replace("#Item.GrossTotal#", string.Format("{0:#,##0.00#}", pd.GrossTotal));
							txt = txt.Replace("#Item.NetTotal#", string.Format("{0:#,##0.00#}", pd.NetTotal));
							txt = txt.Replace("#Item.VATTotal#", string.Format("{0:#,##0.00#}", pd.VATTotal));
							txt = txt.Replace("#Item.DiscountTotal#", string.Format("{0:#,##0.00#}", pd.DiscountTotal));
							txt = txt.Replace("#Item.GrandTotal#", string.Format("{0:#,##0.00#}", pd.GrandTotal));
							if (txt.Contains("{") && txt.Contains("}"))
							{
								string IconCode = txt.Substring(txt.IndexOf("{") + 1, txt.IndexOf("}") - 1 - txt.IndexOf("{"));
							}
							// If the product has more rows than there are labels, this indexer
							// throws and the catch below reports it, leaving the remaining labels
							// unchanged. Rows with empty text leave their label as it was but
							// still advance the index.
							customLabels[iRow].Text = txt;
						}

						iRow++;
					}
				}
			}
			catch (Exception ex)
			{
				(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = ex.Message });
			}

			// Runs after the catch as well, so the overlay is hidden and the guard cleared on both
			// success and error.
			stackind.IsVisible = false;
			indicator.IsRunning = false;

			_isbusy = false;
		}

		/// <summary>
		/// Labels for the MDW card, created once in the constructor and filled in by
		/// SetBindingContext.
		/// </summary>
		private List<Label> customLabels = new List<Label>();

		/// <summary>
		/// Builds the whole view tree once; SetBindingContext later swaps only the bound
		/// transaction.
		/// </summary>
		public pgProposalItemDetail(pgProposalItems slipItemsPage)
		{
			pageSlipItems = slipItemsPage;
			var saleSlip = (Xamarin.Forms.Application.Current.Properties["PROPOSAL"] as NSProposal);

			Style styleRowCell = new Style(typeof(StackLayout))
			{
				Setters =
				{
					new Setter
					{
						Property = StackLayout.OrientationProperty,
						Value = StackOrientation.Vertical
					},
					new Setter
					{
						Property = StackLayout.HorizontalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = StackLayout.SpacingProperty,
						Value = 0
					},
				}
			};
			Style styleLabelCell = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter
					{
						Property = View.HorizontalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = View.VerticalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = Label.TextColorProperty,
						Value = Colors.MediumGrey
					},
					new Setter
					{
						Property = Label.VerticalTextAlignmentProperty,
						Value = TextAlignment.End
					},
					new Setter
					{
						Property = Label.MarginProperty,
						Value = new Thickness(0,0,0,0)
					}
				}
			};
			Style stylePriceCell = new Style(typeof(Label))
			{
				Setters =
				{
					new Setter
					{
						Property = View.HorizontalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = View.VerticalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
				}
			};
			Style styleButton = new Style(typeof(Button))
			{
				Setters =
				{
					new Setter
					{
						Property = View.BackgroundColorProperty,
						Value = Color.Transparent
					},
					new Setter
					{
						Property = View.HorizontalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = View.VerticalOptionsProperty,
						Value = LayoutOptions.FillAndExpand
					},
					new Setter
					{
						Property = Button.BorderWidthProperty,
						Value = 0
					},
					new Setter
					{
						Property = Button.BorderColorProperty,
						Value = Color.White
					}
				}
			};
			Label lblName = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Size9),
				FontAttributes = FontAttributes.Bold,
				TextColor = Color.FromHex("#696969")
			};
			Label lblNo = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Size7),
				FontAttributes = FontAttributes.Bold,
				TextColor = Color.FromHex("#696969"),
			};
			Entry edQty = new Entry
			{
				WidthRequest = 75,
				Keyboard = Keyboard.Numeric
			};
			// The transparent button is added to the grid after the Entry, so it sits on top and
			// catches taps, opening the keypad, while the Entry beneath shows the bound quantity.
			this.btQuantity = new Button { WidthRequest = 75, Style = styleButton };
			btQuantity.Clicked += BtQuantity_Clicked;
			Grid gpQuantity = new Grid
			{
				Padding = new Thickness(0, 0, 0, 0),
				WidthRequest = 75
			};
			gpQuantity.Children.Add(edQty);
			gpQuantity.Children.Add(btQuantity);

			Button btnClear1 = new Button { Text = Resx.AppLocalization.BTN_REMOVE, Style = Styles.ButtonStyleThemeRed };
			this.btnUnit = new Picker { Style = Styles.PickerStyle, WidthRequest = 70 };
			// The unit picker is enabled from the "UNTACCS" application property; when disabled it
			// is drawn with a light blue background.
			btnUnit.IsEnabled = Convert.ToBoolean(AppVALVIVIO.Current.Properties["UNTACCS"]);

			if (!btnUnit.IsEnabled)
				btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");

			this.lblprice = new Label { Text = Resx.AppLocalization.LBL_PRICE, Style = styleLabelCell };
			Entry edPrice = new Entry
			{
				Style = stylePriceCell,
				Keyboard = Keyboard.Numeric
			};
			// As with quantity, the transparent price button lies over the price Entry and opens
			// the price keypad.
			this.btPrice = new Button { Style = styleButton };
			// Copies the button's enabled state at construction time, which is the default value
			// because nothing has been bound to it yet.
			edPrice.IsEnabled = btPrice.IsEnabled;
			btPrice.Clicked += BtPrice_Clicked;
			Grid gpPrice = new Grid
			{
				Padding = new Thickness(0, 0, 0, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			gpPrice.Children.Add(edPrice);
			gpPrice.Children.Add(btPrice);

			
			Label lblVATRate = new Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
			Label lblunit1 = new Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
			Label lblunit2 = new Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
			Label lblunit3 = new Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };

			btnClear1.Clicked += BtRemove_Clicked;

			// All bindings below resolve against the NSProductTransaction set as BindingContext.
			// The remove button is shown only for lines already in the slip.
			btnClear1.SetBinding(View.IsVisibleProperty, "IsInSlip");
			lblVATRate.SetBinding(Label.TextProperty, "FormattedVATRate");
			lblunit1.SetBinding(Label.TextProperty, "FormattedUnit1");
			lblunit2.SetBinding(Label.TextProperty, "FormattedUnit2");
			lblunit3.SetBinding(Label.TextProperty, "FormattedUnit3");
			lblName.SetBinding(Label.TextProperty, "Label1");
			lblNo.SetBinding(Label.TextProperty, "Name");
			edPrice.SetBinding(Entry.TextProperty, "UnitPrice");
			edQty.SetBinding(Entry.TextProperty, "Quantity");
			// Both the quantity button and its Entry follow CanEditQuantity, so a locked quantity
			// cannot be changed by tapping or typing.
			btQuantity.SetBinding(View.IsEnabledProperty, "CanEditQuantity");
			edQty.SetBinding(View.IsEnabledProperty, "CanEditQuantity");
			btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
			btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");
			// Units are shown by their Name. The selection change handler reprices the line.
			btnUnit.ItemDisplayBinding = new Binding("Name");
			btnUnit.SelectedIndexChanged += BtnUnit_SelectedIndexChanged;


			this.indicator = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = Color.Transparent
			};
			this.stackind = new StackLayout
			{
				IsVisible = false,
				BackgroundColor = Color.FromRgba(0, 0, 0, 60),
				Children = { indicator }
			};

			StackLayout EditMDW = null;
			// If MDW holds rows with ViewOID -2, the card is made of configurable labels;
			// otherwise it shows fixed VAT-rate and three unit labels.
			if (AppVALVIVIO.odService.IsRecordExists("MDW", " ViewOID = -2"))
			{
				EditMDW = new StackLayout
				{
					Padding = new Thickness(0, 10, 0, 0),
					BackgroundColor = Color.FromHex("#81C784"),
					Style = styleRowCell
				};

				int rowID = 0;
				// Only the first product's Numeric1 is read here. Its row count decides how many
				// labels are created, and every product shown later reuses that count.
				using (var _r = AppVALVIVIO.dbService.database.CreateQuery($"select Numeric1 from MDW where ViewOID = -2 LIMIT 1"))
				{
					// If no row is returned, rowID stays 0 and the next query uses 0.
					if (_r.Read())
					{
						rowID = _r.GetValueInt32(0).Value;
					}
				}

				using (var _r = AppVALVIVIO.dbService.database.CreateQuery($"select * from MDW where ViewOID = -2 and Numeric1={rowID}"))
				{
					while (_r.Read())
					{
						customLabels.Add(new Label
						{
							TextColor = Color.White,
							FontAttributes = FontAttributes.Bold
						});
					}
				}

				// Each label is followed by a one-pixel separator line.
				foreach (var xLabel in customLabels)
				{
					EditMDW.Children.Add(xLabel);
					EditMDW.Children.Add(
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						}
					);
				}
			}
			else
			{
				EditMDW = new StackLayout
				{
					Padding = new Thickness(0, 10, 0, 0),
					BackgroundColor = Color.FromHex("#81C784"),
					Style = styleRowCell,
					Children =
					{
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						},
						lblVATRate,
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						},
						lblunit1,
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						},
						lblunit2,
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						},
						lblunit3,
						new BoxView
						{
							HeightRequest = 1,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							BackgroundColor = Color.LightGray
						}
					}
				};
			}

			var mainContainer = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						Spacing = 0,
						Padding = new Thickness(10, 4, 2, 0),
						Children =
						{
							new StackLayout
							{
								Orientation = StackOrientation.Vertical,
								HorizontalOptions = LayoutOptions.StartAndExpand,
								Spacing = 0,
								Children =
								{
									lblName,
									lblNo,
								}
							}
						}
					},
					new BoxView
					{
						BackgroundColor = Color.FromHex("#EAEAEA"),
						HeightRequest = 1
					},
					new ScrollView
					{
						Content = new StackLayout
						{
							Padding = new Thickness(10,4,8,10),
							Orientation = StackOrientation.Vertical,
							Spacing = 0,
							HorizontalOptions = LayoutOptions.FillAndExpand,
							VerticalOptions = LayoutOptions.FillAndExpand,
							Children =
							{
								new StackLayout
								{
									Orientation = StackOrientation.Horizontal,
									HorizontalOptions = LayoutOptions.Center,
									Spacing = 10,
									Children =
									{
										gpQuantity,
										new Label {Text = "X", VerticalTextAlignment = TextAlignment.Center},
										btnUnit
									}
								 },
								 new StackLayout{
									 Style = styleRowCell,
									 Children =
									 {
										 this.lblprice,
										 gpPrice,
									 }
								 },
								 btnClear1,
								 new Frame
								 {
									 Margin = new Thickness(4,10,4,10),
									 HasShadow = Styles.HasCardGroupShadow,
									 BackgroundColor = Color.FromHex("#81C784"),
									 BorderColor = Color.Gray,
									 HorizontalOptions = LayoutOptions.FillAndExpand,
									 Content = EditMDW,
								 }
							}
						}
					}
				}
			};

			// With proportional flags and bounds (1,1,1,1), both children fill the AbsoluteLayout.
			// stackind is added last, so it is drawn over the content.
			AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutFlags(mainContainer, AbsoluteLayoutFlags.All);
			AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
			AbsoluteLayout.SetLayoutBounds(mainContainer, new Rectangle(1, 1, 1, 1));

			AbsoluteLayout al = new AbsoluteLayout();
			al.Children.Add(mainContainer);
			al.Children.Add(stackind);

			Content = al;
		}

		/// <summary>
		/// Asks for confirmation through the parent page. On yes, it removes the line from the
		/// proposal, hides the parent's menu if one is set, flags the filter as changed and reloads
		/// the list.
		/// </summary>
		async void BtRemove_Clicked(object sender, EventArgs e)
		{
			if (await pageSlipItems.DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.MSG_ASKDELETERECORD, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO))
			{
				(AppVALVIVIO.Current.Properties["PROPOSAL"] as NSProposal).Items.Remove(pd);
				if (pageSlipItems.HideMenuAction != null)
					pageSlipItems.HideMenuAction();

				pageSlipItems.filterObject.IsChanged = true;
				pageSlipItems.RefreshItems();
			}
		}

		/// <summary>
		/// The local pd comes from BindingContext and shadows the field. Price lookup uses the
		/// "SLIP" property, while the rest of the file uses "PROPOSAL".
		/// </summary>
		private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
		{
			var pd = BindingContext as NSProductTransaction;
			NSProductSlip saleSlip = AppVALVIVIO.Current.Properties["SLIP"] as NSProductSlip;

			if (pd.Unit != null)
			{
				// A PRDQTYMAXASFOLD value above 1 turns on a per-unit min/max check. A quantity
				// outside [Min, Fold] is reset to 0 and reported, and the handler returns before
				// any repricing.
				int iMaxQtyAsFold = ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD");

				if (iMaxQtyAsFold > 1)
				{
					var pq = AppVALVIVIO.odService.GetProductQtyQuataMDW(iMaxQtyAsFold, pd.Code, pd.Unit.Name);
					if (pq != null)
					{
						if (pd.Quantity < pq.Min || pd.Quantity > pq.Fold)
						{
							pd.Quantity = 0;
							(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = string.Format("Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {0}{1}", pq.Min, pq.Fold) });
							return;
						}
					}
				}
			}

			// A price entered by hand is kept. Otherwise price and VAT are looked up again for the
			// new unit.
			if (!pd.IsPriceModified)
			{
				if (pd.Unit != null)
				{

					ProductPriceAndVAT prdPrice = ConditionHelper.GetProductPrice(pd, saleSlip);

					pd.VAT = prdPrice.VAT;
					pd.IsVATIncluded = prdPrice.IsVATInc;
					// One price is derived from the other with factor (VAT+100)/100. For example,
					// with VAT 18 and a VAT-inclusive price of 118, UnitPrice = 118 / 1.18 = 100;
					// with an exclusive price of 100, VATPrice = 100 * 1.18 = 118.
					if (pd.IsVATIncluded)
					{
						pd.VATPrice = prdPrice.Price;
						pd.UnitPrice = Convert.ToDouble(pd.VATPrice) / (((double)(pd.VAT + 100)) / 100);
					}
					else
					{
						pd.UnitPrice = prdPrice.Price;
						pd.VATPrice = Convert.ToDouble(pd.UnitPrice) * (((double)(pd.VAT + 100)) / 100);
					}

					// For products flagged discountless, every discount line is cleared and marked
					// modified.
					if (prdPrice.Discountless)
					{
						foreach (var discLine in pd.DiscountLines)
						{
							discLine.Rate = 0;
							discLine.GivenLimit = null;
							discLine.Discount = null;
							discLine.Given = null;
							discLine.IsModified = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// If the unit cannot be divided, isDivisible is set true and the keypad takes whole
		/// numbers (Int); otherwise it takes quantities. With no unit set, the Quantity type is
		/// used.
		/// </summary>
		private void BtQuantity_Clicked(object sender, EventArgs e)
		{
			bool isDivisible = false;
			if (pd.Unit != null && !pd.Unit.IsDivisible)
			{
				isDivisible = true;
			}

			if (keypadq == null)
			{
				if (isDivisible)
				{
					keypadq = new ppKeypad(enumKeypadType.Int);
				}
				else
				{
					keypadq = new ppKeypad(enumKeypadType.Quantity);
				}
				// The dismiss handler is subscribed only when the keypad is first created, so it
				// runs once per dismissal.
				keypadq.OnDismiss += Keypadq_OnDismiss;
			}

			keypadq.isClosing = false;

			// The type is set again on every open because the line's unit may have changed since
			// the keypad was created.
			if (isDivisible)
			{
				keypadq.ChangeType(enumKeypadType.Int);
			}
			else
			{
				keypadq.ChangeType(enumKeypadType.Quantity);
			}

			// Any open popup is closed before the keypad is pushed. Both calls are started without
			// awaiting, and errors thrown while starting them are ignored.
			try
			{
				PopupNavigation.Instance.PopAllAsync();
			}
			catch
			{
			}
			try
			{
				PopupNavigation.Instance.PushAsync(keypadq);
			}
			catch
			{
			}
		}


		/// <summary>
		/// Checks the keypad value and returns early with an error notice if it fails; the line
		/// keeps its old quantity in that case. Otherwise it writes the quantity and recalculates
		/// the proposal.
		/// </summary>
		private async void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
		{
			try
			{
				int iMaxQtyAsFold = ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD");

				// A PRDQTYMAXASFOLD value above 1 selects the per-unit [Min, Fold] range check.
				// Any other value falls back to the product's own quota.
				if (iMaxQtyAsFold > 1)
				{
					var pq = AppVALVIVIO.odService.GetProductQtyQuataMDW(iMaxQtyAsFold, pd.Code, pd.Unit.Name);
					if (pq != null)
					{
						if (keypadq.value < pq.Min || keypadq.value > pq.Fold)
						{
							(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = string.Format("Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {0}{1}", pq.Min, pq.Fold) });
							return;
						}
					}
				}
				else
				{
					var quata = AppVALVIVIO.odService.GetProductQtyQuata(pd.Product);
					if (quata.Min > 0)
					{
						// The quota is checked in the line's sales unit, eSalesUnit if set,
						// otherwise sSalesUnit.
						NSProductUnit pu = null;
						if (pd.eSalesUnit != null)
							pu = pd.Units.Find(_u => _u.OID == pd.eSalesUnit.Value);
						else
							pu = pd.Units.Find(_u => _u.OID == pd.sSalesUnit);
						// The value is multiplied and divided by the same ratio, so apart from
						// floating-point rounding dQty equals the keypad value. For example, 12
						// with Denominator 1 and Numerator 6 gives 12 * 1 / 6 * 6 / 1 = 12.
						double dQty = keypadq.value * pu.Denominator / pu.Numerator * pu.Numerator / pu.Denominator;
						if (dQty < quata.Min)
						{
							(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = String.Format(Resx.AppLocalization.ERR_MINQTYLIMIT, quata.Min, pu.Name) });
							return;
						}
						else if (quata.Fold > 0)
						{
							// When the parameter is true as a bool, Fold is an upper limit;
							// otherwise the quantity must be a multiple of Fold. For example, with
							// Fold 6, 12 passes and 14 (remainder 2) is rejected.
							if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
							{
								if (dQty > quata.Fold)
								{
									(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = String.Format("Max.Miktar kuralına uyulmadı! Min.Miktar. {0}{1}", quata.Fold, pu.Name) });
									return;
								}
							}
							else if ((dQty % quata.Fold) != 0)
							{
								(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = String.Format(Resx.AppLocalization.ERR_PRDFOLDLIMIT, quata.Fold, pu.Name) });
								return;
							}
						}
					}
				}

				var saleSlip = AppVALVIVIO.Current.Properties["PROPOSAL"] as NSProposal;
				// For lines already in the slip, a loading dialog is shown while Quantity is set.
				if (pd.IsInSlip)
				{
					UserDialogs.Instance.ShowLoading(Resx.AppLocalization.LBL_PROCESSING);
					pd.Quantity = keypadq.value;
					UserDialogs.Instance.HideLoading();
				}
				else
				{
					pd.Quantity = keypadq.value;
				}
				await CalcItem(pd);

			}
			catch (Exception ex)
			{
				(AppVALVIVIO.Current as NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.ERROR, Data = ex.Message });
			}
		}

		/// <summary>
		/// Each click attaches a further anonymous dismiss handler to the reused price keypad.
		/// </summary>
		private async void BtPrice_Clicked(object sender, EventArgs e)
		{						
			if (keypadp == null)
			{
				keypadp = new ppKeypad(enumKeypadType.Price);
			}

			keypadp.isClosing = false;
			keypadp.ChangeType(enumKeypadType.Price);
			keypadp.OnDismiss += delegate (object s, KeypadDismissEvent ev)
			{
				// This removes a new empty lambda, not the handler it runs in.
				keypadp.OnDismiss -= (object sx, KeypadDismissEvent ex) => { };
				var saleSlip = AppVALVIVIO.Current.Properties["PROPOSAL"] as NSProposal;
				var pd = BindingContext as NSProductTransaction;

				// Writes the keypad value into the bound line's UnitPrice, then recalculates the
				// whole proposal.
				pd.UnitPrice = keypadp.value;

				saleSlip.CalculateSlip();
			};
			// Unlike the quantity button, both popup calls here are awaited, and their exceptions
			// are ignored.
			try
			{
				await PopupNavigation.Instance.PopAllAsync();
			}
			catch
			{
			}
			try
			{
				await PopupNavigation.Instance.PushAsync(keypadp);
			}
			catch
			{
			}
		}
	}
}
