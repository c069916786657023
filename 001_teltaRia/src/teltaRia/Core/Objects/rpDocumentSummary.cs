/*
 * Report row with a Code and Name and one double total per document kind: sales invoice, waybill,
 * order, cash, credit, check or note, and payable invoice. A repository base owns an empty
 * BindingList of these rows for a derived model to fill.
 */
using mobileNSCoreLib;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpDocumentSummary:ModelObject
    {
        public String Code
        {
            get;
            set;
        }
        public String Name
        {
            get;
            set;
        }
        public double SalesInvoice
        {
            get;
            set;
        }
        public double SalesWaybill
        {
            get;
            set;
        }
        public double SalesOrder
        {
            get;
            set;
        }
        public double Cash
        {
            get;
            set;
        }
        public double Credit
        {
            get;
            set;
        }
        public double CheckPNote
        {
            get;
            set;
        }
        public double PayableInvoice
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Data is created once and never replaced, so bindings made to it stay valid.
    /// </summary>
    public abstract class rpDocumentSummaryRepository
    {
        private readonly BindingList<rpDocumentSummary> data;
        public rpDocumentSummaryRepository()
        {
            data = new BindingList<rpDocumentSummary>();
        }
        public BindingList<rpDocumentSummary> Data
        {
            get { return data; }
        }
    }
}
