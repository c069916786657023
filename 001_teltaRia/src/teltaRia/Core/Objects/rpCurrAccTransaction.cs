/*
 * Builds a current-account statement. rpCurrAccTransactionModel reads an account's rows from
 * CurrAccTr in date order and turns each one into an rpCurrAccTransaction with a separate credit
 * or debit amount, a running balance and a display name for its type code. The rows go into the
 * BindingList owned by the abstract repository base. The model fills that list once, inside its
 * constructor, so the statement is complete when construction returns and is not reloaded
 * afterwards.
 */
using System;

using System.ComponentModel;




namespace teltaRia.Core.Objects
{
    public class rpCurrAccTransaction : ModelObject
    {
        public DateTime ActualDate { get; set; }
        public DateTime DueDate { get; set; }
        public string TypeName { get; set; }
        public string SlipNo { get; set; }
        public string ReceiptNo { get; set; }
        public double Credit { get; set; }
        public double Debit { get; set; }
        public double Balance { get; set; }
        public string ShipTo { get; set; }
        public string Staff { get; set; }
    }

    /// <summary>
    /// Owns the list a statement model fills; the base constructor creates it before any subclass
    /// constructor body runs, so it already exists when BindData adds to it.
    /// </summary>
    public abstract class rpCurrAccTransactionRepository
    {
        private readonly BindingList<rpCurrAccTransaction> data;
        public rpCurrAccTransactionRepository()
        {
            data = new BindingList<rpCurrAccTransaction>();
        }

        /// <summary>
        /// Returns the same list instance every time, so rows added by the subclass show up in any
        /// binding that already holds it.
        /// </summary>
        public BindingList<rpCurrAccTransaction> Data
        {
            get { return data; }
        }
    }
    
    public class rpCurrAccTransactionModel : rpCurrAccTransactionRepository
    {
      


        /// <summary>
        /// The query runs during construction, so a database or conversion error is thrown from the
        /// constructor call itself.
        /// </summary>
        public rpCurrAccTransactionModel(int currAccID)
        {
            BindData(currAccID);
         }

        void BindData(int currAccID)
        {

            double total = 0;
            // The reader is disposed when the block ends, even if a row fails to convert. Rows
            // sharing an ActualDate come in whatever order the database returns, and that order
            // decides their running balances.
            using (var dr = AppVALVIVIO.dbService.database
              .CreateQuery(string.Format(
              "select ActualDate, DueDate, Type, SlipNo, ReceiptNo, IO, LocalAmount, Staff, ShipToName from CurrAccTr where CurrAcc = {0} order by ActualDate ",
             currAccID)))
            {
                while (dr.Read())
                {
                    // Column 5 picks the side: -1 puts the column 6 amount into Credit, 1 puts it
                    // into Debit, and any other value leaves both at zero.
                    var item = new rpCurrAccTransaction
                    {


                        ActualDate = Convert.ToDateTime(dr.GetValueDateTime(0)),
                        DueDate = Convert.ToDateTime(dr.GetValueDateTime(1)),

                        SlipNo = Convert.ToString(dr.GetValueString(3)),
                        ReceiptNo = Convert.ToString(dr.GetValueString(4)),

                        Credit = Convert.ToInt32(dr.GetValueInt32(5)) == -1 ? Convert.ToDouble(dr.GetValueDouble(6)) : 0,
                        Debit = Convert.ToInt32(dr.GetValueInt32(5)) == 1 ? Convert.ToDouble(dr.GetValueDouble(6)) : 0,

                        Staff = dr.GetValueString(7),
                        ShipTo = dr.GetValueString(8)

                    };

                    // The amount is multiplied by the column 5 value, so debits add and credits
                    // subtract. For example, a debit of 100 followed by a credit of 40 gives
                    // balances of 100 and then 60.
                    total += Convert.ToDouble(dr.GetValueDouble(6)) * Convert.ToInt32(dr.GetValueInt32(5));

                    item.Balance = total ;

                    // Maps the type code in column 2 to a display name. Some names come from
                    // localized resources and others are fixed strings, and a code with no branch
                    // leaves TypeName null.
                    if (dr.GetValueInt32(2).Value == 0)
                    {
                        item.TypeName = ("Devir");
                    }
                    else if (dr.GetValueInt32(2).Value == 1)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_STATEMENT);
                    }
                    else if (dr.GetValueInt32(2).Value == 2)
                    {
                        item.TypeName = (Resx.AppLocalization.BTN_CCCOLLECTION);
                    }
                    else if (dr.GetValueInt32(2).Value == 3)
                    {
                        item.TypeName = ("K.Kart Ödeme");
                    }
                    else if (dr.GetValueInt32(2).Value == 50)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_SALESINVOICE);
                    }
                    else if (dr.GetValueInt32(2).Value == 51)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_SALESRETURNINVOICE);
                    }
                    else if (dr.GetValueInt32(2).Value == 52)
                    {
                        item.TypeName = ("Satış Hizmet Faturası");
                    }
                    else if (dr.GetValueInt32(2).Value == 60)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_SALESWAYBILL);
                    }
                    else if (dr.GetValueInt32(2).Value == 61)
                    {
                        item.TypeName = ("Satıştan İade İrs.");
                    }
                    else if (dr.GetValueInt32(2).Value == 70)
                    {
                        item.TypeName = ("Alış Faturası");
                    }
                    else if (dr.GetValueInt32(2).Value == 72)
                    {
                        item.TypeName = ("Alış Hizmet Faturası");
                    }
                    else if (dr.GetValueInt32(2).Value == 150)
                    {
                        item.TypeName = (Resx.AppLocalization.BTN_CASHCOLLECTION);
                    }
                    else if (dr.GetValueInt32(2).Value == 181)
                    {
                        item.TypeName = (Resx.AppLocalization.BTN_CHECKCOLLECTION);
                    }
                    else if (dr.GetValueInt32(2).Value == 182)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_CHECKISSUED);
                    }
                    else if (dr.GetValueInt32(2).Value == 161)
                    {
                        item.TypeName = (Resx.AppLocalization.LBL_PNOTERECEIVED);
                    }
                    else if (dr.GetValueInt32(2).Value == 202)
                    {
                        item.TypeName = ("Banka Havale");
                    }

                    // Items are added in read order, which keeps them in the order in which the
                    // running balance was built.
                    Data.Add(item);
                }
            }
        }
    }
}
